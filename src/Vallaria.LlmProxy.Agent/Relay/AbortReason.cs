namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>Warum ein Backend-Aufruf abgebrochen wurde.</summary>
public enum AbortReason
{
    /// <summary>
    /// None is the zero default, so an unset reason reads as no abort.
    /// </summary>
    None,
    ServerCancel,
    Deadline,
    ConnectionLost,
    Pause,
    Drain,
    Shutdown
}
