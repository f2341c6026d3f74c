namespace Vallaria.LlmProxy.Agent.State;

/// <summary>
/// Its lower-cased name is the Backend value in the status file.
/// </summary>
public enum BackendHealth
{
    Starting,
    Up,
    Down,
    Restarting,
}
