namespace Vallaria.LlmProxy.Agent.State;

public enum RejectKind
{
    /// <summary>
    /// First member has value zero, so default(RejectKind) and unset fields read as None.
    /// </summary>
    None,
    Pause,
    Drain,
    Shutdown,
    Unavailable,
}
