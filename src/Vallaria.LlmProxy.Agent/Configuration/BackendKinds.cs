namespace Vallaria.LlmProxy.Agent.Configuration;

/// <summary>
/// Kennungen der Backends, die der Agent kennt.
/// </summary>
public static class BackendKinds
{
    /// <summary>Ein fremdes Backend, der Agent startet es nicht.</summary>
    public const string External = "external";

    /// <summary>Das eingebaute <b>llama-server</b>, der Agent startet es als
    /// Kindprozess.</summary>
    public const string LlamaServer = "llama-server";

    /// <summary>Ein beliebiges Backend als Kindprozess.</summary>
    public const string Process = "process";
}
