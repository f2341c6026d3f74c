/*
 * Tracks, per configured model alias, how many concurrent requests may run and which aliases the
 * loaded profile offers. Acquire checks the alias, the loaded set and a free semaphore slot under
 * one lock, so a profile swap in SetLoaded cannot interleave with a grant; Release returns the
 * slot without a loaded check, so slots held across a swap still come back. Busy count,
 * acquisition count and last-activity ticks are kept with Interlocked for IsIdle and status
 * snapshots.
 */
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>
/// Verwaltet die Slots pro Modell. Ein Slot trägt genau einen laufenden Auftrag.
/// </summary>
public sealed class SlotManager
{
    /// <summary>
    /// Each semaphore starts full with the model's slot count, so CurrentCount is the number of
    /// free slots.
    /// </summary>
    private readonly Dictionary<string, (ModelConfig Config, SemaphoreSlim Slots)> _models;

    private readonly Lock _gate = new();

    private readonly TimeProvider _time;

    /// <summary>
    /// Replaced as a whole set and never changed in place, which lets IsLoaded and Snapshot read it
    /// without the lock.
    /// </summary>
    private volatile HashSet<string> _loaded;

    private int _busy;

    private long _acquisitions;

    /// <summary>
    /// Starting at MinValue makes the time since last activity huge, so IsIdle is true from the
    /// start as long as nothing is busy.
    /// </summary>
    private long _lastActivityTicks = DateTimeOffset.MinValue.UtcTicks;

    public SlotManager(AgentConfig config, TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        _models = config.AllModels().ToDictionary(m => m.Alias, m => (m, new SemaphoreSlim(m.Slots, m.Slots)), StringComparer.Ordinal);
        _loaded = Aliases(config.InitialProfile());
    }

    /// <summary>Prüft ohne Sperre.</summary>
    public bool IsLoaded(string alias)
    {
        return _loaded.Contains(alias);
    }

    /// <summary>Meldet ein Profil als geladen.</summary>
    public void SetLoaded(ProfileConfig? profile)
    {
        HashSet<string> loaded = profile == null ? new HashSet<string>(StringComparer.Ordinal) : Aliases(profile);
        using (_gate.EnterScope())
        {
            _loaded = loaded;
        }
    }

    public bool TryAcquire(string alias)
    {
        return Acquire(alias) == SlotAcquire.Acquired;
    }

    public SlotAcquire Acquire(string alias)
    {
        if (!_models.TryGetValue(alias, out (ModelConfig Config, SemaphoreSlim Slots) entry))
        {
            return SlotAcquire.Unknown;
        }

        using (_gate.EnterScope())
        {
            if (!_loaded.Contains(alias))
            {
                return SlotAcquire.NotLoaded;
            }

            // Wait(0) never blocks: a full model is reported immediately instead of queueing the
            // request.
            if (!entry.Slots.Wait(0))
            {
                return SlotAcquire.Full;
            }

            Interlocked.Increment(ref _busy);
            Interlocked.Increment(ref _acquisitions);
        }

        Touch();
        return SlotAcquire.Acquired;
    }

    public void Release(string alias)
    {
        if (_models.TryGetValue(alias, out (ModelConfig Config, SemaphoreSlim Slots) entry))
        {
            // Each call must match an earlier Acquired result; an alias outside the configuration
            // is ignored.
            entry.Slots.Release();
            Interlocked.Decrement(ref _busy);
            Touch();
        }
    }

    public int Busy(string alias)
    {
        if (!_models.TryGetValue(alias, out (ModelConfig Config, SemaphoreSlim Slots) entry))
        {
            return 0;
        }

        // Example: 4 configured slots with CurrentCount 1 gives 3 busy.
        return entry.Config.Slots - entry.Slots.CurrentCount;
    }

    public int TotalBusy => Volatile.Read(in _busy);

    public long Acquisitions => Interlocked.Read(in _acquisitions);

    /// <summary>Zeitpunkt der letzten Auftragsannahme oder -freigabe.</summary>
    public DateTimeOffset LastActivity => new DateTimeOffset(Interlocked.Read(in _lastActivityTicks), TimeSpan.Zero);

    /// <summary>
    /// Gibt es seit mindestens <paramref name="quietFor"/> nichts als Ruhe – alle Slots frei
    /// und keine Auftragsannahme oder -freigabe in der Zeit.
    /// </summary>
    public bool IsIdle(TimeSpan quietFor)
    {
        // Example: quietFor 5 min, nothing busy, last release 6 min ago gives true; a release 2
        // min ago gives false.
        return TotalBusy == 0 && _time.GetUtcNow() - LastActivity >= quietFor;
    }

    /// <summary>
    /// Bestandsaufnahme der angebotenen Modelle.
    /// </summary>
    public IReadOnlyList<ModelInfo> Snapshot()
    {
        HashSet<string> loaded = _loaded;
        // Lists loaded models only, with configured and busy slot counts; the last field is always
        // null here.
        return [.. (from e in _models.Values
                where loaded.Contains(e.Config.Alias)
                select new ModelInfo(e.Config.Alias, e.Config.BackendModel, e.Config.Slots, e.Config.Slots - e.Slots.CurrentCount, null))];
    }

    private static HashSet<string> Aliases(ProfileConfig profile)
    {
        return profile.Models.Select(m => m.Alias).ToHashSet(StringComparer.Ordinal);
    }

    private void Touch()
    {
        Interlocked.Exchange(ref _lastActivityTicks, _time.GetUtcNow().UtcTicks);
    }
}
