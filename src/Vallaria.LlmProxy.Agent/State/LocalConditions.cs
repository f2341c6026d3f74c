/*
 * Immutable snapshot of the agent's local conditions; the switching and shutting-down flags are
 * derived from whether their deadline is set.
 */
namespace Vallaria.LlmProxy.Agent.State;

public sealed record LocalConditions(
    bool UserPaused = false,
    DateTimeOffset? UserPausedSince = null,
    bool ForeignGpu = false,
    DateTimeOffset? ForeignGpuSince = null,
    BackendHealth Backend = BackendHealth.Starting,
    DateTimeOffset? ShutdownDeadline = null,
    string? ForeignGpuReason = null,
    DateTimeOffset? SwitchDeadline = null)
{
    public bool Switching => SwitchDeadline is not null;
    public bool ShuttingDown => ShutdownDeadline is not null;
}
