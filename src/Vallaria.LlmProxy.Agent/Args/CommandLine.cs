namespace Vallaria.LlmProxy.Agent.Args;

/// <summary>
/// Parsed command line: the command (first word) and its options <c>--name value</c>;
/// flags take no value.
/// </summary>
public sealed class CommandLine
{
    private readonly Dictionary<string, string?> _options;

    private CommandLine(string command, Dictionary<string, string?> options)
    {
        Command = command;
        _options = options;
    }

    /// <summary>The command; empty when the command line starts with an option or is empty.</summary>
    public string Command { get; }

    /// <summary>
    /// Parses <paramref name="args"/>. A missing value, a stray word or a repeated option is an
    /// <see cref="ArgumentException"/> with a message for the user.
    /// </summary>
    /// <param name="flags">Option names that take no value.</param>
    public static CommandLine Parse(string[] args, IReadOnlySet<string> flags)
    {
        // A first word that starts with "--" is an option, not the command. In that case parsing
        // begins at index 0 and Command is empty.
        var command = args.Length > 0 && !args[0].StartsWith("--", StringComparison.Ordinal) ? args[0] : "";
        var options = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Example: ["enroll", "--server", "x", "--force"] with flags {force} gives command
        // "enroll", server = "x" and force = null.
        for (var i = command.Length > 0 ? 1 : 0; i < args.Length; i++)
        {
            var arg = args[i];
            // A bare "--" and any word that is not an option value are rejected.
            if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length == 2)
                throw new ArgumentException($"Unerwartetes Argument '{arg}'.");
            var name = arg[2..];
            string? value = null;
            if (!flags.Contains(name))
            {
                // A following word that starts with "--" counts as a missing value, so a value can
                // never begin with "--".
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException($"Option --{name} braucht einen Wert.");
                value = args[++i];
            }
            // Names are compared ordinally, so case matters. A repeat is rejected for flags too.
            if (!options.TryAdd(name, value))
                throw new ArgumentException($"Option --{name} ist mehrfach angegeben.");
        }
        return new CommandLine(command, options);
    }

    /// <summary>Whether the option or flag was given.</summary>
    public bool Has(string name) => _options.ContainsKey(name);

    /// <summary>The option's value; null when it was not given (or is a flag).</summary>
    public string? Get(string name) => _options.GetValueOrDefault(name);

    /// <summary>Throws an <see cref="ArgumentException"/> naming the first given option that is not in <paramref name="names"/>.</summary>
    public void EnsureOnly(params string[] names)
    {
        foreach (var name in _options.Keys)
        {
            if (!names.Contains(name))
                throw new ArgumentException($"Option --{name} gilt nicht für '{Command}'.");
        }
    }
}
