using Vallaria.LlmProxy.Agent.Configuration;

namespace Vallaria.LlmProxy.Agent.Switching;

/// <summary>
/// Impostazioni dell'inserimento "automatico": il config dell'agente, reso nella
/// forma che la policy capisce. Record immutabile, provato senza orologio.
/// </summary>
public sealed record SwitchSettings(
    TimeSpan MinLoaded,
    TimeSpan Idle,
    TimeSpan Drain,
    TimeSpan UnloadTimeout,
    TimeSpan RetryGrace)
{
    /// <summary>Tempo di avvio se il profilo non ne ha uno dichiarato.</summary>
    public static readonly TimeSpan DefaultLoadTime = TimeSpan.FromSeconds(120);

    /// <summary>Caricamenti a vuoto (falliti o abortiti) prima di mettere il profilo in raffreddamento.</summary>
    public int FailedLoadsBeforeCoolDown { get; init; } = 2;

    /// <summary>Prima attesa del raffreddamento; raddoppia ad ogni caricamento a vuoto ulteriore.</summary>
    public TimeSpan CoolDown { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Durata massima del raffreddamento.</summary>
    public TimeSpan MaxCoolDown { get; init; } = TimeSpan.FromHours(1);

    /// <summary>Quanto il server può stare giù prima che il cambio venga giudicato a vuoto.</summary>
    public TimeSpan DownGrace { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Attesa del raffreddamento dopo <paramref name="failedLoads"/> caricamenti a vuoto.</summary>
    public TimeSpan? CoolDownAfter(int failedLoads)
    {
        if (failedLoads < FailedLoadsBeforeCoolDown) return null;
        var factor = Math.Pow(2, Math.Min(failedLoads - FailedLoadsBeforeCoolDown, 16));
        return TimeSpan.FromTicks((long)Math.Min(CoolDown.Ticks * factor, MaxCoolDown.Ticks));
    }

    /// <summary>Le impostazioni dell'agente nella forma della policy.</summary>
    public static SwitchSettings From(SwitchingConfig config) => new(
        TimeSpan.FromSeconds(config.MinLoadedSeconds),
        TimeSpan.FromSeconds(config.IdleSeconds),
        TimeSpan.FromSeconds(config.DrainSeconds),
        TimeSpan.FromSeconds(config.UnloadTimeoutSeconds),
        TimeSpan.FromSeconds(config.RetryGraceSeconds));
}

/// <summary>
/// Domanda di un profilo che non è attivo: un client lo ha chiesto e non c'è (ancora) un posto
/// dove metterlo. Conta al massimo alla scadenza, poi viene dimenticata: arriva di nuovo col
/// client successivo.
/// </summary>
public sealed record ProfileDemand(DateTimeOffset FirstAt, DateTimeOffset ExpiresAt);

/// <summary>Lo stato rilevante del profilo attivo, estratto per la policy.</summary>
public sealed record LoadedProfile(
    string Name,
    DateTimeOffset? ReadySince,
    bool BackendDown,
    int Busy,
    DateTimeOffset LastActivity,
    bool ServedSinceLoad,
    DateTimeOffset ProtectUntil,
    string Previous);

/// <summary>Cambio del profilo attivo da attuare: caricare <paramref name="Target"/>.</summary>
public sealed record SwitchDecision(string Target, string Reason);

/// <summary>
/// Motivo per cui un cambio c'è ma non si fa ancora, ad esempio quando il client chiama
/// un profilo indisponibile o un caricamento va lento.
/// </summary>
public sealed record SwitchBlocker(string? Target, string Reason, TimeSpan? Remaining = null);
