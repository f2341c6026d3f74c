/*
 * Holds the agent's timing and size limits as settable properties with built-in defaults. Every
 * interval is a TimeSpan, and nothing here checks how the values relate to each other.
 */
namespace Vallaria.LlmProxy.Agent;

public sealed class AgentRuntimeOptions
{
    public TimeSpan PauseCheckInterval { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan TickInterval { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan ExternalHealthInterval { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan LlamaHealthPollInterval { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan LlamaHealthRunningInterval { get; set; } = TimeSpan.FromSeconds(10);
    public TimeSpan ChildExitTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan ExitCodeWait { get; set; } = TimeSpan.FromSeconds(2);
    public TimeSpan SwitchCheckInterval { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Defaults are 1 second for ReconnectMin and 60 seconds for ReconnectMax; no rule here keeps
    /// the minimum at or below the maximum.
    /// </summary>
    public TimeSpan ReconnectMin { get; set; } = TimeSpan.FromSeconds(1);
    public TimeSpan ReconnectMax { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan StableConnection { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan ReplacedReconnectDelay { get; set; } = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Defaults to one hour, far longer than the other delays.
    /// </summary>
    public TimeSpan FatalRetryDelay { get; set; } = TimeSpan.FromHours(1);
    public TimeSpan StatusWriteInterval { get; set; } = TimeSpan.FromSeconds(5);
    public TimeSpan WebSocketKeepAlive { get; set; } = TimeSpan.FromSeconds(20);
    public TimeSpan WebSocketKeepAliveTimeout { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Default is 64 MiB: 64 * 1024 * 1024 = 67,108,864 bytes.
    /// </summary>
    public int MaxMessageBytes { get; set; } = 64 * 1024 * 1024;
    public string LocalControlPipeName { get; set; } = "llmproxy-agent";
}
