/*
 * Keeps one model profile's backend running at a time and replaces it with another when demand
 * calls for it. RunAsync polls on a fixed interval. On each pass, ObserveReady marks the loading
 * profile ready once local health reports the backend up, and Decide packs demands, slot activity
 * and local conditions into a snapshot for SwitchPlanner. A chosen switch is carried out by
 * SwitchAsync: it drains slots, stops the old backend, waits for GPU memory via nvidia-smi, waits
 * out any pause and starts the new backend. OnDemand, Lists and Switching are called from outside
 * the loop and share the same state under _gate, while BaseUrl, ApiKey and OwnProcessIds forward
 * to whichever backend is current.
 */
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Contracts.Messages;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Switching;

/// <summary>
/// Hält genau ein Profil geladen und wechselt es auf Nachfrage. Die Entscheidung trifft
/// <see cref="SwitchPlanner"/>; dieser Dienst sammelt die Sachlage aus Nachfragen, Slots und
/// lokalem Zustand, setzt den Wechsel um (Drain → Entladen → freier Grafikspeicher → Laden)
/// und liefert die Modelllisten. Für den Relay ist er ein Backend.
/// </summary>
public sealed class ModelSwitcher : IBackend, IModelReport
{
    /// <summary>
    /// Extra time past the drain deadline in SwitchAsync before busy slots are abandoned and the
    /// backend is stopped anyway.
    /// </summary>
    private static readonly TimeSpan DrainSlack = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Minimum gap between repeated log lines for an unchanged blocker target and reason.
    /// </summary>
    private static readonly TimeSpan BlockerLogInterval = TimeSpan.FromSeconds(60);

    private readonly AgentRuntimeState _runtime;
    private readonly SlotManager _slots;
    private readonly NvidiaSmi _nvidiaSmi;
    private readonly AgentRuntimeOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<ModelSwitcher> _logger;
    private readonly SwitchSettings _settings;

    /// <summary>
    /// Guards the switching state. The fields from _activeBackend onward are written outside it,
    /// only from RunAsync and the SwitchAsync it awaits; the two volatile ones are also read by
    /// other callers.
    /// </summary>
    private readonly Lock _gate = new();

    private readonly IReadOnlyList<ProfileConfig> _profiles;
    /// <summary>
    /// One backend per profile, all created in the constructor; switching only starts and stops
    /// them.
    /// </summary>
    private readonly Dictionary<string, IBackend> _backends;
    /// <summary>
    /// Maps each model alias to its profile name; the same alias in two profiles makes ToDictionary
    /// throw in the constructor.
    /// </summary>
    private readonly Dictionary<string, string> _profileOfAlias;
    /// <summary>
    /// Open demands for profiles other than the chosen one, keyed by profile name; Decide drops
    /// expired entries on every pass.
    /// </summary>
    private readonly Dictionary<string, ProfileDemand> _demands = new(StringComparer.Ordinal);
    /// <summary>
    /// Estimated load time per profile, averaged on each successful load; a profile without an
    /// entry uses SwitchSettings.DefaultLoadTime.
    /// </summary>
    private readonly Dictionary<string, TimeSpan> _loadTimes = new(StringComparer.Ordinal);
    /// <summary>
    /// Consecutive loads that never became ready, counted when a switch leaves a profile before
    /// ObserveReady saw it up, and cleared once it does.
    /// </summary>
    private readonly Dictionary<string, int> _failedLoads = new(StringComparer.Ordinal);
    /// <summary>
    /// End of a profile's lock-out after failed loads; entries stay after expiry and
    /// CoolingUntilLocked ignores past ones.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _coolDownUntil = new(StringComparer.Ordinal);

    /// <summary>
    /// The chosen profile: during a switch this is already the target, even though its backend is
    /// not yet running.
    /// </summary>
    private ProfileConfig _active;
    /// <summary>
    /// Profile left by the last switch, passed to the planner in the snapshot.
    /// </summary>
    private string? _previous;
    private SwitchPhase _phase;
    private DateTimeOffset _phaseSince;
    /// <summary>
    /// Drain deadline of the current switch, used for the remaining-time estimate while draining.
    /// </summary>
    private DateTimeOffset _drainDeadline;
    /// <summary>
    /// Start of the running load measurement; in a switch it is the unload start, later moved
    /// forward by any pause, so the learned load time covers unloading, GPU wait and startup.
    /// </summary>
    private DateTimeOffset? _loadStartedAt;
    /// <summary>
    /// Null while the chosen profile has not yet been seen up, which includes the whole switch.
    /// </summary>
    private DateTimeOffset? _readySince;
    /// <summary>
    /// Protection deadline handed to the planner: at least RetryGrace after ready, extended to the
    /// expiry of the demand the switch served.
    /// </summary>
    private DateTimeOffset _protectUntil;
    /// <summary>
    /// Expiry of the demand a switch serves, held until ObserveReady folds it into _protectUntil.
    /// </summary>
    private DateTimeOffset? _pendingProtect;
    /// <summary>
    /// Slot acquisition count at ready; a higher count later means the profile has been used since.
    /// </summary>
    private long _acquisitionsAtReady;
    /// <summary>
    /// Latest reason a demanded switch is waiting, shown by Switching.
    /// </summary>
    private SwitchBlocker? _blocker;
    /// <summary>
    /// Start of the current uninterrupted Down report for the active backend, reset while
    /// switching.
    /// </summary>
    private DateTimeOffset? _downSince;

    /// <summary>
    /// Volatile because the IBackend properties read it without the lock while SwitchAsync replaces
    /// it.
    /// </summary>
    private volatile IBackend _activeBackend;
    private string _runningProfile;
    /// <summary>
    /// Task of the running backend; RunAsync rethrows its exception if it faults.
    /// </summary>
    private Task _activeTask = Task.CompletedTask;
    private CancellationTokenSource? _activeCts;
    /// <summary>
    /// GPU process ids present before the current backend started; anything not in it counts as the
    /// backend's own. Null when nvidia-smi could not be queried, which makes every GPU process
    /// count as own.
    /// </summary>
    private IReadOnlySet<int>? _gpuBefore;
    /// <summary>
    /// Ids of old backends' processes, kept so OwnProcessIds still reports them alongside the
    /// active backend; cleared or narrowed by the GPU check.
    /// </summary>
    private volatile int[] _retired = [];
    /// <summary>
    /// Target/reason key of the last logged blocker, and below it the time it was logged, for
    /// throttling.
    /// </summary>
    private string? _blockerLogged;
    private DateTimeOffset _blockerLoggedAt;

    /// <summary>
    /// Builds every profile's backend and the alias index; duplicate profile names or aliases make
    /// ToDictionary throw. The initial profile's backend becomes current, but nothing starts before
    /// RunAsync.
    /// </summary>
    public ModelSwitcher(
        AgentConfig config,
        AgentRuntimeState runtime,
        SlotManager slots,
        NvidiaSmi nvidiaSmi,
        ProfileBackendFactory backends,
        AgentRuntimeOptions options,
        TimeProvider time,
        ILogger<ModelSwitcher> logger,
        SwitchSettings? settings = null)
    {
        _runtime = runtime;
        _slots = slots;
        _nvidiaSmi = nvidiaSmi;
        _options = options;
        _time = time;
        _logger = logger;
        _settings = settings ?? SwitchSettings.From(config.Switching);

        _profiles = config.EffectiveProfiles();
        _backends = _profiles.ToDictionary(p => p.Name, backends.Create, StringComparer.Ordinal);
        _profileOfAlias = _profiles
            .SelectMany(p => p.Models, (p, m) => (m.Alias, Profile: p.Name))
            .ToDictionary(x => x.Alias, x => x.Profile, StringComparer.Ordinal);

        _active = config.InitialProfile();
        _activeBackend = _backends[_active.Name];
        _runningProfile = _active.Name;
        _phaseSince = time.GetUtcNow();
    }

    public Uri BaseUrl => _activeBackend.BaseUrl;

    public string ApiKey => _activeBackend.ApiKey;

    public IReadOnlyCollection<int> OwnProcessIds
    {
        get
        {
            // _retired is read once into a local so a replacement by SwitchAsync cannot mix two
            // arrays; without retired ids the active collection is returned as is.
            var retired = _retired;
            if (retired is not { Length: > 0 })
            {
                return _activeBackend.OwnProcessIds;
            }

            var active = _activeBackend.OwnProcessIds;
            // Example: active ids 10 and 11 with retired id 7 give [10, 11, 7].
            var combined = new int[active.Count + retired.Length];
            var index = 0;
            foreach (var pid in active)
            {
                combined[index++] = pid;
            }

            retired.AsSpan().CopyTo(combined.AsSpan(index));
            return combined;
        }
    }

    /// <summary>
    /// Das geladene Profil. Alias und Regeln werden je Anfrage gegen diesen Stand geprüft,
    /// sonst lehnte der Relay einen Alias des neuen Profils ab, bevor die Umschaltung den
    /// ausstehenden Start aushändigt.
    /// </summary>
    public string ActiveProfile
    {
        get { using var _ = _gate.EnterScope(); return _active.Name; }
    }

    /// <summary>
    /// Runs until ct is cancelled: marks the initial profile as loading, starts its backend, then
    /// polls every SwitchCheckInterval. Cancellation by ct ends quietly; any other exception,
    /// including a faulted backend task, leaves the method after the finally block has stopped the
    /// backend.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        lock (_gate)
        {
            // The load clock starts here so the first ready report yields a load time estimate.
            var now = _time.GetUtcNow();
            _loadStartedAt = now;
            SetPhaseLocked(SwitchPhase.Loading, now);
        }

        _logger.LogInformation(
            "Modellwechsel zwischen {Profiles}; zuerst geladen: {Profile}",
            string.Join(", ", _profiles.Select(p => p.Name)),
            _runningProfile);
        try
        {
            // Grafikprozesse vor dem Start gehören nicht dem Agenten; was danach erscheint,
            // ordnet die Umschaltung dem Backend zu.
            _gpuBefore = Pids(await ComputeProcessesAsync(ct));
            // The GPU baseline is taken before Start, so the backend's processes appear as new in
            // the next WaitForFreeGpuAsync.
            Start(_active, ct);

            while (true)
            {
                await Task.Delay(_options.SwitchCheckInterval, _time, ct);
                if (_activeTask.IsFaulted)
                {
                    // Schlägt der Einstieg des Backend-Laufs fehl, hinge der Dienst sonst reglos.
                    await _activeTask;
                }

                // Readiness is checked before deciding, so a backend that just came up is judged
                // as ready in this pass.
                ObserveReady();
                var now = _time.GetUtcNow();
                var decision = Decide(now);
                if (decision is not null)
                {
                    // Awaited inline: no further decision is made until the new backend has been
                    // started.
                    await SwitchAsync(decision, ct);
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        finally
        {
            // Stops whichever backend is current, also after a failure; if a cancelled SwitchAsync
            // had already stopped it, StopActiveAsync finds no token source and returns.
            await StopActiveAsync();
        }
    }

    /// <summary>Geladenes Profil voran, damit der Server es zuerst fragt.</summary>
    public ModelLists Lists()
    {
        // ObserveReady runs first, so a backend that came up since the last poll reports no
        // remaining load time.
        ObserveReady();
        var now = _time.GetUtcNow();
        var local = _runtime.Local;
        using var _ = _gate.EnterScope();
        // Null once ready; otherwise the remaining load rounded up, e.g. a 90 s estimate with 30.4
        // s elapsed gives 60.
        var readyIn = _readySince is null ? Seconds(RemainingLoadLocked(now)) : (int?)null;

        var loaded = _active.Models
            .Select(m => new ModelInfo(m.Alias, m.BackendModel, m.Slots, _slots.Busy(m.Alias), readyIn))
            .ToList();
        var other = new List<ModelInfo>();
        foreach (var profile in _profiles.Where(p => p.Name != _active.Name))
        {
            // Each other profile carries the estimated time until it could be loaded and ready.
            var eta = Seconds(EtaLocked(profile, local, now));
            other.AddRange(profile.Models.Select(m => new ModelInfo(
                m.Alias, m.BackendModel, m.Slots, _slots.Busy(m.Alias), eta)));
        }

        return new ModelLists(loaded, other);
    }

    /// <summary>
    /// Status snapshot: the phase with its start time, the current blocker text and per-profile
    /// figures.
    /// </summary>
    public SwitchStatus Switching()
    {
        ObserveReady();
        var now = _time.GetUtcNow();
        using var _ = _gate.EnterScope();
        // First time and expiry of a demand appear only while it is open; an expired entry that
        // Decide has not yet removed counts as none.
        var profiles = _profiles.Select(p => new ProfileStatus(
            p.Name,
            p.Name == _active.Name,
            _loadTimes.TryGetValue(p.Name, out var load) ? Math.Round(load.TotalSeconds, 1) : null,
            _demands.TryGetValue(p.Name, out var demand) && demand.ExpiresAt > now ? demand.FirstAt : null,
            _demands.TryGetValue(p.Name, out var asked) && asked.ExpiresAt > now ? asked.ExpiresAt : null,
            _failedLoads.GetValueOrDefault(p.Name), CoolingUntilLocked(p.Name, now))).ToList();
        // Phase names are lower-case enum names, with GpuWait shown as gpu-wait.
        return new SwitchStatus(PhaseName(_phase), _phaseSince, _blocker is null ? null : Describe(_blocker), profiles);
    }

    /// <summary>
    /// Merkt eine Nachfrage nach einem nicht geladenen Profil. Eine Nachfrage innerhalb der
    /// laufenden Frist verlängert sie nur; der Zeitpunkt der ersten bleibt erhalten.
    /// </summary>
    public void OnDemand(DemandMessage demand)
    {
        // Relay-Namen sind ohne Bedeutung für die Zuordnung: gewählt wird nach Alias.
        if (!_profileOfAlias.TryGetValue(demand.Alias, out var profile))
        {
            _logger.LogDebug("demand für nicht konfigurierten Alias {Alias} ignoriert", demand.Alias);
            return;
        }

        var now = _time.GetUtcNow();
        // Example: RetryAfterSeconds 30 keeps the demand until now plus 30 s plus RetryGrace; a
        // negative value counts as 0.
        var expiry = now + TimeSpan.FromSeconds(Math.Max(0, demand.RetryAfterSeconds)) + _settings.RetryGrace;

        using (var _ = _gate.EnterScope())
        {
            // A demand for the chosen profile is dropped, also while that profile is still loading
            // after a switch.
            if (profile == _active.Name)
            {
                return;
            }

            if (_demands.TryGetValue(profile, out var current) && current.ExpiresAt > now)
            {
                // Only the expiry moves, and only later; FirstAt is kept so the planner sees how
                // long the demand has waited. An extension is not logged.
                _demands[profile] = current with { ExpiresAt = current.ExpiresAt > expiry ? current.ExpiresAt : expiry };
                return;
            }

            // A missing or expired entry restarts with now as its first time.
            _demands[profile] = new ProfileDemand(now, expiry);
        }

        _logger.LogInformation("Nachfrage nach Profil {Profile} ({Alias}, Retry-After {Seconds} s)",
            profile, demand.Alias, demand.RetryAfterSeconds);
    }

    /// <summary>
    /// Makes the profile's backend current and runs it on the thread pool with a token linked to
    /// ct, so both host shutdown and StopActiveAsync stop it. An exception from the backend's run
    /// surfaces only through _activeTask.
    /// </summary>
    private void Start(ProfileConfig profile, CancellationToken ct)
    {
        var backend = _backends[profile.Name];
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _activeBackend = backend;
        _runningProfile = profile.Name;
        _activeCts = cts;
        // CancellationToken.None makes Task.Run start the delegate even if ct is already
        // cancelled; cancellation reaches the backend through cts.
        _activeTask = Task.Run(() => backend.RunAsync(cts.Token), CancellationToken.None);
    }

    /// <summary>
    /// Cancels and awaits the running backend, then disposes its token source. Clearing _activeCts
    /// first makes a repeated call return at once. Cancellation is swallowed and other backend
    /// failures are logged instead of thrown.
    /// </summary>
    private async Task StopActiveAsync()
    {
        var cts = _activeCts;
        if (cts is null)
        {
            return;
        }

        _activeCts = null;
        await cts.CancelAsync();
        try
        {
            await _activeTask;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Backend von Profil {Profile} mit Fehler beendet", _runningProfile);
        }
        finally
        {
            cts.Dispose();
        }
    }

    /// <summary>
    /// Erkennt, dass das ladende Profil bereit ist, sobald das Backend als erreichbar gemeldet
    /// wird, und schreibt die Schätzung der Ladezeit fort.
    /// </summary>
    private void ObserveReady()
    {
        string profile;
        TimeSpan elapsed, estimate;

        lock (_gate)
        {
            // Only the first Up report during Loading counts; _readySince then stays set until the
            // next switch.
            if (_phase != SwitchPhase.Loading || _readySince is not null)
            {
                return;
            }

            if (_runtime.Local.Backend != BackendHealth.Up)
            {
                return;
            }

            var now = _time.GetUtcNow();
            profile = _active.Name;
            elapsed = now - (_loadStartedAt ?? now);
            // Example: a prior estimate of 60 s and a measured 40 s give 50 s; without a prior the
            // measurement is used as is. A negative elapsed time keeps the existing estimate or
            // the default.
            estimate = elapsed >= TimeSpan.Zero
                ? _loadTimes.TryGetValue(profile, out var prior) ? (prior + elapsed) / 2 : elapsed
                : LoadTime(_active);
            _loadTimes[profile] = estimate;
            _readySince = now;
            // A successful load clears the profile's failure count and any lock-out.
            _failedLoads.Remove(profile);
            _coolDownUntil.Remove(profile);
            _acquisitionsAtReady = _slots.Acquisitions;
            var grace = now + _settings.RetryGrace;
            // Protection lasts at least RetryGrace, or until the served demand's expiry if that is
            // later.
            _protectUntil = _pendingProtect is { } pending && pending > grace ? pending : grace;
            _pendingProtect = null;
            SetPhaseLocked(SwitchPhase.Ready, now);
        }

        _logger.LogInformation(
            "Profil {Profile} bereit, Ladezeit {Seconds:F0} s (Schätzung {Estimate:F0} s)",
            profile, elapsed.TotalSeconds, estimate.TotalSeconds);
    }

    /// <summary>
    /// Runs one planning pass under the lock and records why a demand is waiting; the log line is
    /// written after the lock is released. While a switch is in progress it returns null and leaves
    /// _blocker unchanged.
    /// </summary>
    private SwitchDecision? Decide(DateTimeOffset now)
    {
        var local = _runtime.Local;
        SwitchDecision? decision = null;
        SwitchBlocker? blocker = null;

        lock (_gate)
        {
            // Expired demands are removed on every pass, also during a switch.
            foreach (var expired in _demands.Where(d => d.Value.ExpiresAt <= now).Select(d => d.Key).ToList())
            {
                _demands.Remove(expired);
            }

            if (IsSwitching(_phase))
            {
                return null;
            }

            var loaded = LoadedLocked(local, now);
            // Ein Modell in der Kühlphase zählt weder als Wechselziel noch blockiert es den
            // anderen; der Blocker meldet die Kühlphase erst, wenn kein anderes Ziel mehr bleibt.
            var demands = _demands
                .Where(d => loaded.BackendDown || CoolingUntilLocked(d.Key, now) is null)
                .ToDictionary(d => d.Key, d => d.Value, StringComparer.Ordinal);

            // While paused, shutting down or with foreign GPU use nothing is planned; only the
            // first waiting target is reported, and foreign GPU use shows as paused.
            if (!MayLoad(local))
            {
                var waiting = SwitchPlanner.FirstTarget(loaded, demands, now);
                if (waiting is not null)
                {
                    blocker = new SwitchBlocker(waiting, local.ShuttingDown ? "shutdown" : "paused");
                }
            }
            else
            {
                decision = SwitchPlanner.Decide(loaded, demands, _settings, now);
                blocker = decision is null ? SwitchPlanner.Blocker(loaded, demands, _settings, now) : null;
            }

            // When no demand remains eligible, one held back only by a lock-out is reported as
            // cool-down with its remaining time.
            if (decision is null && blocker is null)
            {
                var cooling = _demands.Keys.FirstOrDefault(p => CoolingUntilLocked(p, now) is not null);
                if (cooling is not null)
                {
                    blocker = new SwitchBlocker(cooling, "cool-down", _coolDownUntil[cooling] - now);
                }
            }

            _blocker = blocker;
        }

        LogBlocker(blocker, now);
        return decision;
    }

    private static bool MayLoad(LocalConditions local) =>
        !local.ShuttingDown && !local.UserPaused && !local.ForeignGpu;

    /// <summary>
    /// Every phase other than Loading and Ready counts as switching.
    /// </summary>
    private static bool IsSwitching(SwitchPhase phase) => phase
        is not (SwitchPhase.Loading or SwitchPhase.Ready);

    private void LogBlocker(SwitchBlocker? blocker, DateTimeOffset now)
    {
        if (blocker is null)
        {
            // Clearing the key means a blocker that reappears is logged at once.
            _blockerLogged = null;
            return;
        }

        // Der Durchlauf wiederholt sich laufend, der Stand aber bleibt oft lange unverändert;
        // ohne Drosselung füllte dieselbe Meldung das Log.
        var key = $"{blocker.Target}/{blocker.Reason}";
        // The remaining time is not part of the key, so a countdown alone writes no new line.
        if (key == _blockerLogged && now - _blockerLoggedAt < BlockerLogInterval)
        {
            return;
        }

        _blockerLogged = key;
        _blockerLoggedAt = now;
        _logger.LogInformation(
            "Nachfrage nach Profil {Profile}, Wechsel wartet: {Waiting}",
            blocker.Target, Describe(blocker));
    }

    private static string Describe(SwitchBlocker blocker)
    {
        // Remaining time is rounded up, e.g. 12.3 s shows as 13 s; unknown reasons are shown as
        // their raw code.
        var rest = blocker.Remaining is { } span ? $" noch {Math.Ceiling(span.TotalSeconds):F0} s" : "";
        return blocker.Reason switch
        {
            "loading" => "geladenes Profil lädt noch",
            "busy" => $"Anfragen in Arbeit, Mindestverweildauer{rest}",
            "idle" => $"Leerlauf{rest}",
            "protect" => $"Schutzfrist{rest}",
            "paused" => "Agent pausiert",
            "shutdown" => "Dienst wird beendet",
            "cool-down" => $"Profil {blocker.Target} nach gescheiterten Ladeversuchen gesperrt{rest}",
            _ => blocker.Reason,
        };
    }

    /// <summary>
    /// Lässt laufende Anfragen auslaufen, entlädt das geladene Profil, wartet auf freien
    /// Grafikspeicher und lädt das Ziel.
    /// </summary>
    private async Task SwitchAsync(SwitchDecision decision, CancellationToken ct)
    {
        // The drain deadline is published to runtime state before the profile is swapped.
        var now = _time.GetUtcNow();
        var drainUntil = now + _settings.Drain;
        _runtime.BeginSwitch(drainUntil);

        ProfileConfig from;
        ProfileConfig to;
        lock (_gate)
        {
            from = _active;
            to = _profiles.First(p => p.Name == decision.Target);
            // Leaving a profile that never became ready counts as a failed load for it, which may
            // lock it out.
            if (_readySince is null)
            {
                RecordFailedLoadLocked(from.Name, now);
            }

            // The served demand is removed, and its expiry is kept for the protection period after
            // ready.
            _pendingProtect = _demands.Remove(to.Name, out var served) ? served.ExpiresAt : null;
            _previous = from.Name;
            // _active moves to the target now, so ActiveProfile and the model lists show the
            // target throughout the switch.
            _active = to;
            _readySince = null;
            _loadStartedAt = null;
            _drainDeadline = drainUntil;
            _blocker = null;
            _downSince = null;
            SetPhaseLocked(SwitchPhase.Draining, now);
        }

        // During the switch no profile is loaded in the slots, and runtime state is told that the
        // model set changed.
        _slots.SetLoaded(null);
        _runtime.NotifyModelsChanged();
        _logger.LogInformation(
            "Modellwechsel {From} → {To} ({Reason}); {Busy} laufende Anfrage(n), Frist {Drain:F0} s",
            from.Name, to.Name, decision.Reason, _slots.TotalBusy, _settings.Drain.TotalSeconds);

        // Waits for running requests at most until the drain deadline plus DrainSlack, e.g. with a
        // Drain of 30 s at most 40 s, checking every SwitchCheckInterval.
        var giveUpAt = drainUntil + DrainSlack;
        while (_slots.TotalBusy > 0 && _time.GetUtcNow() < giveUpAt)
        {
            await Task.Delay(_options.SwitchCheckInterval, _time, ct);
        }

        if (_slots.TotalBusy > 0)
        {
            _logger.LogWarning("Modellwechsel: {Busy} Anfrage(n) nach der Frist nicht beendet; entlade trotzdem",
                _slots.TotalBusy);
        }

        var unloadStarted = _time.GetUtcNow();
        // Own processes are collected before stopping: the old backend's plus those still retired.
        // They stay in _retired so OwnProcessIds keeps reporting them until the GPU check clears
        // them.
        var own = _activeBackend.OwnProcessIds.Concat(_retired).ToHashSet();
        _retired = own.ToArray();
        lock (_gate)
        {
            // The load clock restarts at unload, so the next ready measurement covers unloading,
            // GPU wait and startup.
            _loadStartedAt = unloadStarted;
            SetPhaseLocked(SwitchPhase.Unloading, unloadStarted);
        }
        await StopActiveAsync();
        // Health is reset to Starting after the stop; ObserveReady then waits for a fresh Up
        // report.
        _runtime.SetBackendHealth(BackendHealth.Starting);

        lock (_gate)
        {
            SetPhaseLocked(SwitchPhase.GpuWait, _time.GetUtcNow());
        }
        // Returns the foreign GPU processes still present, which become the baseline for the next
        // switch.
        var baseline = await WaitForFreeGpuAsync(unloadStarted, own, ct);

        // Runs after the GPU wait, so the old backend is already stopped during a pause; the pause
        // length is returned.
        var pausedFor = await WaitUntilMayLoadAsync(to, ct);

        // The new baseline is set before Start so the new backend's processes count as its own.
        _gpuBefore = baseline;
        _slots.SetLoaded(to);
        Start(to, ct);
        // Example: unload started at 0 s and a 20 s pause move the load start to 20 s.
        lock (_gate)
        {
            // Eine Pause verdreht die Ladezeit nicht.
            _loadStartedAt = _loadStartedAt + pausedFor;
            SetPhaseLocked(SwitchPhase.Loading, _time.GetUtcNow());
        }
        // EndSwitch runs only after the new backend has been started.
        _runtime.EndSwitch();
    }

    /// <summary>
    /// Wartet, bis weder Prozesse des alten Backends noch neu hinzugekommene Prozesse
    /// Grafikspeicher halten oder die Frist verstrichen ist. Gibt die dann verbleibenden fremden
    /// Prozesse als Grundmenge zurück, ohne verfügbare Abfrage null.
    /// </summary>
    private async Task<IReadOnlySet<int>?> WaitForFreeGpuAsync(
        DateTimeOffset since, IReadOnlySet<int> own, CancellationToken ct)
    {
        // The deadline counts from the unload start, so the time spent stopping the backend is
        // included.
        var until = since + _settings.UnloadTimeout;
        while (true)
        {
            var apps = await ComputeProcessesAsync(ct);
            // Without nvidia-smi there is no baseline and nothing retired; the next switch then
            // counts every GPU process as own.
            if (apps is null)
            {
                _retired = [];
                return null;
            }

            // A process is ours if it belonged to an old backend or was absent before the last
            // start. Example: baseline {100}, own {200}, running 100, 200 and 300 gives ours 200
            // and 300; the wait ends once only 100 is left, which becomes the new baseline.
            var ours = apps.Where(a => own.Contains(a.Pid) || _gpuBefore is null || !_gpuBefore.Contains(a.Pid)).ToList();
            if (ours.Count == 0)
            {
                _retired = [];
                return Pids(apps);
            }

            if (_time.GetUtcNow() >= until)
            {
                var stale = ours.Where(a => own.Contains(a.Pid)).ToList();
                var intruder = ours.Where(a => !own.Contains(a.Pid)).ToList();
                if (stale.Count > 0)
                {
                    _logger.LogError(
                        "Modellwechsel: Prozesse des alten Backends halten nach {Seconds:F0} s noch Grafikspeicher ({Processes}); das neue Backend kann am Speicher scheitern",
                        _settings.UnloadTimeout.TotalSeconds, Describe(stale));
                }
                if (intruder.Count > 0)
                {
                    _logger.LogWarning(
                        "Modellwechsel: GPU nach {Seconds:F0} s noch von fremden Prozessen belegt ({Processes}); lade trotzdem",
                        _settings.UnloadTimeout.TotalSeconds, Describe(intruder));
                }

                // Hängengebliebene Prozesse des alten Backends zählen weiter zu den eigenen.
                _retired = stale.Select(a => a.Pid).ToArray();
                // Intruders enter the new baseline and count as foreign from now on.
                return apps.Where(a => !own.Contains(a.Pid)).Select(a => a.Pid).ToHashSet();
            }

            await Task.Delay(_options.SwitchCheckInterval, _time, ct);
        }
    }

    private static string Describe(IEnumerable<GpuProcess> processes) =>
        string.Join(", ", processes.Select(a => $"{a.ProcessName} {a.Pid}"));

    /// <summary>Null, wenn nvidia-smi nicht abfragbar ist.</summary>
    private async Task<IReadOnlyList<GpuProcess>?> ComputeProcessesAsync(CancellationToken ct)
    {
        // Any failure, including a cancellation not caused by ct, gives null; cancellation by ct
        // propagates.
        try
        {
            return await _nvidiaSmi.QueryComputeAppsAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("Modellwechsel: nvidia-smi nicht abfragbar ({Error}); ohne Prüfung des Grafikspeichers weiter", ex.Message);
            return null;
        }
    }

    private static HashSet<int>? Pids(IReadOnlyList<GpuProcess>? apps) =>
        apps is null ? null : apps.Select(a => a.Pid).ToHashSet();

    /// <summary>
    /// Wartet, bis geladen werden darf; wird der Dienst beendet, bis zum Abbruch. Gibt die Dauer
    /// der Pause zurück.
    /// </summary>
    private async Task<TimeSpan> WaitUntilMayLoadAsync(ProfileConfig profile, CancellationToken ct)
    {
        // Start of the pause as first observed; the phase change and log line happen only once per
        // call.
        DateTimeOffset? pausedSince = null;
        while (true)
        {
            var local = _runtime.Local;
            if (local.ShuttingDown)
            {
                // During shutdown this returns only by throwing when ct is cancelled.
                await Task.Delay(Timeout.Infinite, ct);
            }

            if (MayLoad(local))
            {
                return pausedSince is { } at ? _time.GetUtcNow() - at : TimeSpan.Zero;
            }

            if (pausedSince is null)
            {
                pausedSince = _time.GetUtcNow();
                lock (_gate)
                {
                    SetPhaseLocked(SwitchPhase.Paused, pausedSince.Value);
                }
                _logger.LogInformation("Modellwechsel: pausiert; {Profile} wird erst danach geladen", profile.Name);
            }

            await Task.Delay(_options.SwitchCheckInterval, _time, ct);
        }
    }

    /// <summary>
    /// Zählt einen gescheiterten Ladeversuch. Ab der von den Einstellungen bestimmten Zahl wird
    /// das Profil für die dort festgelegte Dauer gesperrt.
    /// </summary>
    private void RecordFailedLoadLocked(string profile, DateTimeOffset now)
    {
        // The count is reset only by a successful load, not by a lock-out; CoolDownAfter decides
        // from the count whether and for how long to lock the profile.
        var failed = _failedLoads.GetValueOrDefault(profile) + 1;
        _failedLoads[profile] = failed;
        if (_settings.CoolDownAfter(failed) is { } coolDown)
        {
            _coolDownUntil[profile] = now + coolDown;
            _logger.LogError(
                "Profil {Profile} nach {Failed} Ladeversuchen ohne Erfolg für {Minutes:F0} min gesperrt: Nachfrage lädt es so lange nicht. Backend prüfen (validate-config, Log)",
                profile, failed, coolDown.TotalMinutes);
            return;
        }

        _logger.LogWarning("Profil {Profile} wurde nicht bereit (Ladeversuch {Failed} in Folge ohne Erfolg)", profile, failed);
    }

    private DateTimeOffset? CoolingUntilLocked(string profile, DateTimeOffset now) =>
        _coolDownUntil.TryGetValue(profile, out var until) && until > now ? until : null;

    private void SetPhaseLocked(SwitchPhase phase, DateTimeOffset now)
    {
        // Setting the current phase again keeps its start time, so phase durations run from first
        // entry.
        if (_phase == phase)
        {
            return;
        }

        _phase = phase;
        _phaseSince = now;
    }

    private static string PhaseName(SwitchPhase phase) =>
        phase == SwitchPhase.GpuWait ? "gpu-wait" : phase.ToString().ToLowerInvariant();

    /// <summary>
    /// Snapshot for SwitchPlanner; the used flag turns true once any slot has been acquired since
    /// ready.
    /// </summary>
    private LoadedProfile LoadedLocked(LocalConditions local, DateTimeOffset now) => new(
        _active.Name,
        _readySince,
        BackendDownLocked(local, now),
        _slots.TotalBusy,
        _slots.LastActivity,
        _slots.Acquisitions > _acquisitionsAtReady,
        _protectUntil,
        _previous);

    /// <summary>
    /// The backend counts as down only after Down was reported continuously for DownGrace outside a
    /// switch, and not while it retries after a crash; the timer keeps running during retries.
    /// </summary>
    private bool BackendDownLocked(LocalConditions local, DateTimeOffset now)
    {
        if (local.Backend != BackendHealth.Down || IsSwitching(_phase))
        {
            _downSince = null;
            return false;
        }

        _downSince ??= now;
        return !_activeBackend.RetryingAfterCrash && now - _downSince.Value >= _settings.DownGrace;
    }

    private TimeSpan EtaLocked(ProfileConfig profile, LocalConditions local, DateTimeOffset now)
    {
        var load = LoadTime(profile);
        var loaded = LoadedLocked(local, now);
        // A settled profile, ready or dead, lets the planner estimate from standby; otherwise the
        // wait is the current remaining load plus FreshHold plus the target's load.
        var eta = !IsSwitching(_phase) && (_readySince is not null || loaded.BackendDown)
            ? SwitchPlanner.StandbyEta(loaded, profile.Name, load, _settings, now)
            : RemainingLoadLocked(now) + SwitchPlanner.FreshHold(_settings) + load;

        // A locked-out profile needs at least the rest of its lock-out plus its load, e.g. 120 s
        // left and a 60 s load give 180 s.
        return CoolingUntilLocked(profile.Name, now) is { } cool && cool - now + load > eta
            ? cool - now + load
            : eta;
    }

    /// <summary>Restzeit bis zur Bereitschaft des geladenen Profils.</summary>
    private TimeSpan RemainingLoadLocked(DateTimeOffset now)
    {
        var load = LoadTime(_active);
        // A paused switch has not started the new backend, so the full estimate remains.
        if (_phase == SwitchPhase.Paused)
        {
            return load;
        }

        if (_phase == SwitchPhase.Draining)
        {
            // While draining, the time to the drain deadline is added only if requests are still
            // running.
            var drain = _slots.TotalBusy > 0 && _drainDeadline > now ? _drainDeadline - now : TimeSpan.Zero;
            return drain + load;
        }

        // Example: a 90 s estimate with 30 s since the load start leaves 60 s; past the estimate
        // the result floors at zero.
        var remaining = load - (now - (_loadStartedAt ?? now));
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    private TimeSpan LoadTime(ProfileConfig profile) =>
        _loadTimes.GetValueOrDefault(profile.Name, SwitchSettings.DefaultLoadTime);

    /// <summary>
    /// Rounds up and turns negative values into 0, e.g. 59.2 s gives 60.
    /// </summary>
    private static int Seconds(TimeSpan value) => (int)Math.Ceiling(Math.Max(0, value.TotalSeconds));
}
