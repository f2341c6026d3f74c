/*
 * Pure timing rules for leaving the currently loaded profile in favour of another demanded one.
 * Decide picks a target and reason, while Blocker explains why the first target must still wait.
 * UntilLeave, StandbyEta and FreshHold turn the same rules into durations. All results depend only
 * on the arguments, including the supplied now.
 */
namespace Vallaria.LlmProxy.Agent.Switching;

public static class SwitchPlanner
{
    public static SwitchDecision? Decide(LoadedProfile loaded, IReadOnlyDictionary<string, ProfileDemand> demands,
        SwitchSettings settings, DateTimeOffset now)
    {
        // While the profile is still loading and its backend is up, no switch is proposed.
        if (loaded.ReadySince is null && !loaded.BackendDown)
        {
            return null;
        }

        // Every target is tried because the idle protection can depend on the target, so a later
        // target may leave when the first cannot.
        foreach (string target in Targets(loaded, demands, now))
        {
            string? reason = LeaveReason(loaded, target, settings, now);
            if (reason is not null)
            {
                return new SwitchDecision(target, reason);
            }
        }

        return null;
    }

    public static SwitchBlocker? Blocker(LoadedProfile loaded, IReadOnlyDictionary<string, ProfileDemand> demands,
        SwitchSettings settings, DateTimeOffset now)
    {
        // Returns null when nothing is waiting or the first target could leave now, backend-down
        // included.
        string? target = FirstTarget(loaded, demands, now);
        if (target is null || LeaveReason(loaded, target, settings, now) is not null)
        {
            return null;
        }

        if (loaded.ReadySince is not { } ready)
        {
            return new SwitchBlocker(target, "loading");
        }

        // Busy profiles report only the time left until the minimum load time expires.
        TimeSpan minDuration = Positive(settings.MinLoaded - (now - ready));
        if (loaded.Busy > 0)
        {
            return new SwitchBlocker(target, "busy", minDuration);
        }

        DateTimeOffset idleSince = loaded.LastActivity > ready ? loaded.LastActivity : ready;
        TimeSpan idle = Positive(settings.Idle - (now - idleSince));
        TimeSpan wait = UntilLeave(loaded, target, settings, now);
        // "protect" means the protection window, not idle time, is what still blocks the switch.
        return new SwitchBlocker(target, wait > idle ? "protect" : "idle", wait);
    }

    public static string? FirstTarget(LoadedProfile loaded, IReadOnlyDictionary<string, ProfileDemand> demands, DateTimeOffset now)
        => Targets(loaded, demands, now).FirstOrDefault();

    /// <summary>
    /// Skips the loaded profile and expired demands, oldest FirstAt first, with name as an ordinal
    /// tie-break.
    /// </summary>
    private static IEnumerable<string> Targets(LoadedProfile loaded,
        IReadOnlyDictionary<string, ProfileDemand> demands, DateTimeOffset now)
        => demands
            .Where(d => d.Key != loaded.Name && d.Value.ExpiresAt > now)
            .OrderBy(d => d.Value.FirstAt).ThenBy(d => d.Key, StringComparer.Ordinal)
            .Select(d => d.Key);

    public static string? LeaveReason(LoadedProfile loaded, string target, SwitchSettings settings, DateTimeOffset now)
    {
        if (loaded.BackendDown)
        {
            return "backend-down";
        }

        if (loaded.ReadySince is not { } ready)
        {
            return null;
        }

        // Once the minimum load time has passed, the profile may leave even while busy.
        if (now - ready >= settings.MinLoaded)
        {
            return "min-loaded";
        }

        return loaded.Busy == 0 && UntilIdleLeave(loaded, target, settings, now) <= TimeSpan.Zero ? "idle" : null;
    }

    public static TimeSpan UntilLeave(LoadedProfile loaded, string target, SwitchSettings settings, DateTimeOffset now)
    {
        // A down backend or a profile that is not yet ready has no waiting time to report.
        if (loaded.BackendDown || loaded.ReadySince is not { } ready)
        {
            return TimeSpan.Zero;
        }

        TimeSpan minDuration = Positive(settings.MinLoaded - (now - ready));
        if (loaded.Busy > 0)
        {
            return minDuration;
        }

        // Example: MinLoaded 10 min, ready 4 min ago gives 6 min; Idle 2 min with activity 1 min
        // ago gives 1 min; with no protection the result is 1 min.
        return Min(minDuration, UntilIdleLeave(loaded, target, settings, now));
    }

    /// <summary>
    /// A drain period is added only when requests are in flight and the backend is up, then the
    /// target's load time.
    /// </summary>
    public static TimeSpan StandbyEta(LoadedProfile loaded, string target, TimeSpan loadTime, SwitchSettings settings, DateTimeOffset now)
        => UntilLeave(loaded, target, settings, now)
           + (loaded.Busy > 0 && !loaded.BackendDown ? settings.Drain : TimeSpan.Zero) + loadTime;

    /// <summary>
    /// Example: MinLoaded 10 min, Idle 2 min, RetryGrace 5 min gives 5 min.
    /// </summary>
    public static TimeSpan FreshHold(SwitchSettings settings)
        => Min(settings.MinLoaded, Max(settings.Idle, settings.RetryGrace));

    private static TimeSpan UntilIdleLeave(LoadedProfile loaded, string target, SwitchSettings settings, DateTimeOffset now)
    {
        // Needs ReadySince to be set, which the callers check first; idle time counts from the
        // later of ready and last activity.
        DateTimeOffset last = loaded.LastActivity > loaded.ReadySince ? loaded.LastActivity : loaded.ReadySince!.Value;
        TimeSpan idle = Positive(settings.Idle - (now - last));
        // Protection is waived once the profile has served since loading, unless the target is the
        // previous profile.
        TimeSpan protection = loaded.ServedSinceLoad
                              && !string.Equals(target, loaded.Previous, StringComparison.Ordinal)
            ? TimeSpan.Zero : Positive(loaded.ProtectUntil - now);
        return Max(idle, protection);
    }

    /// <summary>
    /// Clamps elapsed deadlines to zero so the waits above never go negative.
    /// </summary>
    private static TimeSpan Positive(TimeSpan value) => value > TimeSpan.Zero ? value : TimeSpan.Zero;
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    private static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
