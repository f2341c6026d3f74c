namespace Vallaria.LlmProxy.Agent.Switching;

/// <summary>Configured vs currently advertised models. <paramref name="Standby"/> is null in fixed mode.</summary>
public sealed record ModelLists(IReadOnlyList<Contracts.Messages.ModelInfo> Loaded, IReadOnlyList<Contracts.Messages.ModelInfo>? Standby);

/// <summary>
/// Point-in-time snapshot of the switching state machine, for the CLI diagnostics.
/// </summary>
public sealed record SwitchStatus(
    string Phase,
    DateTimeOffset PhaseSince,
    string? Waiting,
    IReadOnlyList<ProfileStatus> Profiles);

public sealed record ProfileStatus(
    string Name,
    bool Active,
    double? LoadSeconds,
    DateTimeOffset? DemandSince,
    DateTimeOffset? DemandUntil,
    int FailedLoads,
    DateTimeOffset? CoolDownUntil);

/// <summary>Fixed-mode report: the slot layout, no switching state machine.</summary>
public sealed class FixedModelReport : IModelReport
{
    private readonly Relay.SlotManager slots;

    public FixedModelReport(Relay.SlotManager slots) => this.slots = slots;

    /// <summary>
    /// Fixed mode never has an active profile, so this is always null.
    /// </summary>
    public string? ActiveProfile => null;

    /// <summary>
    /// Standby stays null to mark fixed mode for consumers of ModelLists; Loaded is the current
    /// slot layout.
    /// </summary>
    public ModelLists Lists() => new(slots.Snapshot(), Standby: null);

    /// <summary>
    /// Null rather than an empty snapshot, since fixed mode has no switching state machine to
    /// report.
    /// </summary>
    public SwitchStatus? Switching() => null;

    public void OnDemand(Contracts.Messages.DemandMessage demand)
    {
        // Fixed mode serves all configured models and does not switch between profiles.
    }
}

/// <summary>Builds the backend for a named profile; switcher and tests override it.</summary>
public sealed record ProfileBackendFactory(Func<Configuration.ProfileConfig, Backend.IBackend> Create);
