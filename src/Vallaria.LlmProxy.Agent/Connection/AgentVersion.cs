using System.Reflection;

namespace Vallaria.LlmProxy.Agent.Connection;

/// <summary>
///     Die Version des Agents – u.a. als User-Agent auf der Verbindung. Aus der
///     InformationalVersion ohne die SemVer-Build-Metadaten hinter '+'.
/// </summary>
public static class AgentVersion
{
    public static string Current { get; } = Read();

    private static string Read()
    {
        var assembly = typeof(AgentVersion).Assembly;
        var info = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion;
        if (!string.IsNullOrEmpty(info))
        {
            var plus = info.IndexOf('+', StringComparison.Ordinal);
            // Cuts "1.4.2+abc123" to "1.4.2"; a leading '+' is kept so the result is never empty.
            return plus > 0 ? info[..plus] : info;
        }

        // Fallback when no informational version exists: the assembly version, else "0.0.0".
        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
