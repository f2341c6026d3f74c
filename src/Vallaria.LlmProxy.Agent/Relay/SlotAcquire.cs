namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>Esito di <see cref="SlotManager.Acquire"/> per un alias.</summary>
public enum SlotAcquire
{
    /// <summary>
    /// Slot taken. The caller must later call SlotManager.Release with the same alias, or the slot
    /// stays occupied.
    /// </summary>
    Acquired,

    /// <summary>Alias non configurato su questo agent.</summary>
    Unknown,

    /// <summary>Alias non nel profilo caricato.</summary>
    NotLoaded,

    /// <summary>Tutti gli slot dell'alias occupati.</summary>
    Full,
}
