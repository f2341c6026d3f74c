/*
 * Resolves the data directory to an absolute path once and derives every agent file location from
 * it, so config, key, pause marker, status and logs always share one root.
 */
namespace Vallaria.LlmProxy.Agent;

public sealed class AgentPaths
{
    public AgentPaths(string dataDirectory)
    {
        // A relative argument is resolved against the current working directory when the object is
        // constructed.
        DataDirectory = Path.GetFullPath(dataDirectory);
    }

    public string DataDirectory { get; }
    public string ConfigFile => Path.Combine(DataDirectory, "agent.json");
    public string KeyFile => Path.Combine(DataDirectory, "agent.key");
    public string PauseFile => Path.Combine(DataDirectory, "pause");
    public string StatusFile => Path.Combine(DataDirectory, "status.json");

    public static string DefaultDataDirectory => !OperatingSystem.IsWindows()
        ? "/var/lib/llmproxy-agent"
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Vallaria", "LlmProxyAgent");

    public string LogDirectory => Path.Combine(DataDirectory, "logs");
}
