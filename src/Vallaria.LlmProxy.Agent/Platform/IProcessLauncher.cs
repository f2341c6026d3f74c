namespace Vallaria.LlmProxy.Agent.Platform;

/// <summary>
/// Startet Backends als Kindprozess, abstrahiert wegen der Testbarkeit.
/// </summary>
public interface IProcessLauncher
{
    /// <summary>Startet <paramref name="fileName"/> mit den angegebenen
    /// Argumenten und Umgebungsvariablen.</summary>
    IChildProcess Start(string fileName, IReadOnlyList<string> arguments,
        IReadOnlyDictionary<string, string>? environment = null);
}
