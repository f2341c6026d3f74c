/*
 * Keeps the agent's runtime picture in one place: local conditions such as pause, foreign GPU use,
 * backend health and shutdown or switch deadlines; the desired state and policy received from the
 * server; plus connection details, GPU list and a throughput average. Local setters go through
 * Update, which replaces the immutable LocalConditions record under _gate and then calls
 * Recompute. Recompute derives the effective state and active-until time through
 * AgentStateEvaluator. Events are raised only after the lock is released: StateChanged when either
 * result differs, Changed also on every forced recompute.
 */
using Microsoft.Extensions.Logging;
using Vallaria.LlmProxy.Contracts.Availability;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.State;

public sealed class AgentRuntimeState
{
    private readonly Agent.Configuration.AgentConfig _config;
    private readonly TimeProvider _time;
    private readonly ILogger<AgentRuntimeState> _logger;
    private readonly AvailabilityCalculator _calculator;
    /// <summary>
    /// Guards the private fields below and their swaps; event handlers are always invoked outside
    /// it.
    /// </summary>
    private readonly Lock _gate = new();
    private LocalConditions _local = new();
    /// <summary>
    /// Null until a welcome or desired message arrives, and reset to null on disconnect, so the
    /// evaluator then works without a server target.
    /// </summary>
    private ReceivedDesired? _desired;
    private AvailabilityPolicy _policy;
    private IReadOnlyList<GpuInfo> _gpus = [];
    private EffectiveState _effective;
    private DateTimeOffset? _activeUntil;
    private double? _tokensPerSecond;

    /// <summary>
    /// Stays at 10 until a welcome supplies a positive value.
    /// </summary>
    public int HeartbeatSeconds { get; private set; } = 10;

    public AgentRuntimeState(Agent.Configuration.AgentConfig config, TimeProvider time, ILogger<AgentRuntimeState> logger)
    {
        _config = config;
        _time = time;
        _logger = logger;
        // The starting effective state comes from default local conditions with no desired state,
        // so the property is valid before any server contact.
        _effective = AgentStateEvaluator.Compute(_local, null, PauseGrace);
        try
        {
            _calculator = new AvailabilityCalculator();
        }
        catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or TypeInitializationException)
        {
            logger.LogWarning("Zeitzone Europe/Berlin nicht verfügbar ({Error}); activeUntil nur vom Server", ex.Message);
        }
    }

    public event Action? StateChanged;
    /// <summary>Jede Zustandsänderung, auch ohne Wechsel des effektiven Zustands.</summary>
    public event Action? Changed;
    private TimeSpan PauseGrace => TimeSpan.FromSeconds(_config.PauseGraceSeconds);

    public EffectiveState Effective { get { lock (_gate) return _effective; } }
    public LocalConditions Local { get { lock (_gate) return _local; } }
    public DesiredState? Desired { get { lock (_gate) return _desired?.State; } }
    public DateTimeOffset? ActiveUntil { get { lock (_gate) return _activeUntil; } }
    public IReadOnlyList<GpuInfo> Gpus { get { lock (_gate) return _gpus; } }
    public double? TokensPerSecond { get { lock (_gate) return _tokensPerSecond; } }
    public PauseInfo? UserPause { get; private set; }
    public string? UserPauseReason => UserPause?.Reason;
    public string? ForeignProcess { get; private set; }
    public bool Connected { get; private set; }
    public DateTimeOffset? ConnectedSince { get; private set; }
    public string? LastDisconnectReason { get; private set; }
    public DateTimeOffset? LastDisconnectAt { get; private set; }
    public string? FatalError { get; private set; }
    public AvailabilityPolicy Policy { get { lock (_gate) return _policy; } }

    public void SetUserPause(PauseInfo? pause)
    {
        bool paused = pause is not null;
        // The also callback runs even when the flag is unchanged, so a new PauseInfo with a
        // different reason still replaces UserPause without a recompute.
        Update(local =>
        {
            if (local.UserPaused == paused)
            {
                return local;
            }
            _logger.LogInformation(paused ? "Lokale Pause gesetzt" : "Lokale Pause aufgehoben");
            return local with { UserPaused = paused, UserPausedSince = paused ? _time.GetUtcNow() : null };
        }, also: () => UserPause = pause);
    }

    public void SetForeignGpu(bool blocked, DateTimeOffset? since, string processName, string? reason = null)
    {
        // A blocked call without a reason gets "foreign-gpu-process", so reason-based equality
        // below still works; unblocking clears the reason.
        string? effectiveReason = blocked ? (reason ?? "foreign-gpu-process") : null;
        Update(local =>
        {
            if (local.ForeignGpu == blocked && local.ForeignGpuReason == effectiveReason)
            {
                return local;
            }
            // Only the transition into blocked is logged as a pause; a changed reason while
            // already blocked updates silently.
            if (blocked && !local.ForeignGpu)
            {
                _logger.LogInformation("Fremde GPU-Nutzung erkannt ({Reason}: {Process}); pausiere", effectiveReason, processName);
            }
            else if (!blocked)
            {
                _logger.LogInformation("Keine fremde GPU-Nutzung mehr; wieder bereit");
            }
            // While the GPU stays blocked the first ForeignGpuSince is kept, so repeated reports
            // do not restart the timer; only then does it fall back to since, then to now.
            return local with
            {
                ForeignGpu = blocked,
                ForeignGpuSince = blocked ? local.ForeignGpuSince ?? since ?? _time.GetUtcNow() : null,
                ForeignGpuReason = effectiveReason
            };
        }, also: () => ForeignProcess = blocked ? processName : null);
    }

    public void SetBackendHealth(BackendHealth health) => Update(local => local.Backend == health ? local : local with { Backend = health });

    /// <summary>
    /// Records compare by value, so repeating the same deadline yields an equal record and Update
    /// skips the recompute.
    /// </summary>
    public void BeginShutdown(DateTimeOffset deadline) => Update(local => local with { ShutdownDeadline = deadline });

    public void BeginSwitch(DateTimeOffset drainDeadline) => Update(local => local with { SwitchDeadline = drainDeadline });

    public void EndSwitch() => Update(local => local with { SwitchDeadline = null });

    /// <summary>
    /// Fires both events without recomputing, because model changes do not enter the effective
    /// state.
    /// </summary>
    public void NotifyModelsChanged()
    {
        StateChanged?.Invoke();
        Changed?.Invoke();
    }

    public void OnWelcome(WelcomeMessage welcome)
    {
        lock (_gate)
        {
            _policy = welcome.Policy;
            // Zero or negative heartbeat values fall back to 10 seconds.
            HeartbeatSeconds = welcome.HeartbeatSeconds > 0 ? welcome.HeartbeatSeconds : 10;
            Connected = true;
            ConnectedSince = _time.GetUtcNow();
            FatalError = null;
        }

        SetDesired(welcome.Desired);
    }

    public void SetDesired(DesiredState desired)
    {
        lock (_gate)
        {
            // The receive time is stored with the state so the evaluator can relate later checks
            // to it.
            _desired = new ReceivedDesired(desired, _time.GetUtcNow());
        }

        _logger.LogInformation("Soll-Zustand vom Server: {State} (activeUntil {ActiveUntil}, drainDeadline {DrainDeadline})",
            desired.State, desired.ActiveUntil, desired.DrainDeadline);
        Recompute(force: true);
    }

    public void OnDisconnected(string reason, string? fatalError)
    {
        lock (_gate)
        {
            Connected = false;
            ConnectedSince = null;
            LastDisconnectReason = reason;
            LastDisconnectAt = _time.GetUtcNow();
            FatalError = fatalError;
            _desired = null;
        }

        Recompute(force: true);
    }

    /// <summary>
    /// Only replaces the list; no event is raised.
    /// </summary>
    public void SetGpus(IReadOnlyList<GpuInfo> gpus) { lock (_gate) _gpus = gpus; }

    public void RecordThroughput(int completionTokens, TimeSpan duration)
    {
        // Empty or zero-length samples are dropped, which also avoids dividing by zero.
        if (completionTokens <= 0 || duration <= TimeSpan.Zero)
        {
            return;
        }

        double instant = completionTokens / duration.TotalSeconds;
        lock (_gate)
        {
            // Exponential moving average weighted 80/20: with a current 50 and a sample of 100
            // tokens/s the result is 50*0.8+100*0.2 = 60.
            _tokensPerSecond = _tokensPerSecond is { } current ? current * 0.8 + instant * 0.2 : instant;
        }
    }

    /// <summary>Berechnet den effektiven Zustand neu; Ereignisse nur bei Änderung (force → immer).</summary>
    public void Recompute(bool force = false)
    {
        bool changed;
        lock (_gate)
        {
            EffectiveState computed = AgentStateEvaluator.Compute(_local, _desired, PauseGrace);
            DateTimeOffset? activeUntil = null;
            // Time zone or argument errors from the calculator are swallowed, leaving activeUntil
            // null for this round.
            try
            {
                activeUntil = AgentStateEvaluator.ActiveUntil(_desired?.State, _policy, _time.GetUtcNow(), _calculator);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
            {
            }
            // A change in active-until alone also counts as a change, so listeners see new expiry
            // times.
            changed = computed != _effective || activeUntil != _activeUntil;
            _effective = computed;
            _activeUntil = activeUntil;
        }

        if (changed)
        {
            StateChanged?.Invoke();
        }

        if (changed || force)
        {
            Changed?.Invoke();
        }
    }

    private void Update(Func<LocalConditions, LocalConditions> change, Action? also = null)
    {
        bool applied;
        lock (_gate)
        {
            // The transform and the also callback both run under the lock, so the record swap and
            // the related property update appear together.
            LocalConditions updated = change(_local);
            applied = updated != _local;
            _local = updated;
            also?.Invoke();
        }

        // Recompute is forced here, so Changed fires even when the effective state stays the same.
        if (applied)
        {
            Recompute(force: true);
        }
    }
}
