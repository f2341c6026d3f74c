/*
 * SwitchPlanner.Decide and Blocker are each given the loaded profile "a", per-profile demands,
 * settings and a fixed Now. Decide returns the profile to switch to and the reason. Blocker
 * returns what currently holds the switch back, with the time remaining where the tests expect
 * one. Plan calls both with the same inputs, so every case also checks that a decision comes with
 * no blocker and a blocker with no decision.
 */
using Vallaria.LlmProxy.Agent.Switching;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Wann der Modellwechsel das geladene Profil verlässt, und was ihn sonst aufhält.</summary>
public sealed class SwitchPlannerTests
{
    private static readonly DateTimeOffset Now = new(2025, 1, 6, 12, 0, 0, TimeSpan.Zero);

    // minLoaded 600 s, idle 30 s.
    private static readonly SwitchSettings Settings = new(TimeSpan.FromSeconds(600), TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(60));

    /// <summary>
    /// Profile "b" was first demanded one second before Now and its demand expires 60 s after Now.
    /// </summary>
    private static readonly Dictionary<string, ProfileDemand> DemandForB = new() { ["b"] = Demand(-1) };

    /// <summary>
    /// Both times are given in seconds relative to Now. An expiry of 0 falls exactly on Now, which
    /// the last test treats as expired.
    /// </summary>
    private static ProfileDemand Demand(int firstSeconds, int expiresSeconds = 60) =>
        new(Now.AddSeconds(firstSeconds), Now.AddSeconds(expiresSeconds));

    /// <summary>Profil "a", seit <paramref name="readyAgo"/> s bereit (null = lädt noch), zuvor "c" geladen.</summary>
    private static LoadedProfile Loaded(int? readyAgo, int busy = 0, int activityAgo = 1000, bool served = true,
        int protectFor = 0, bool down = false, string previous = "c") =>
        new("a", readyAgo is { } ago ? Now.AddSeconds(-ago) : null, down, busy, Now.AddSeconds(-activityAgo),
            served, Now.AddSeconds(protectFor), previous);

    /// <summary>
    /// Falls back to the demand for "b" when no demands are given.
    /// </summary>
    private static (SwitchDecision? Decision, SwitchBlocker? Blocker) Plan(LoadedProfile loaded,
        IReadOnlyDictionary<string, ProfileDemand>? demands = null) =>
        (SwitchPlanner.Decide(loaded, demands ?? DemandForB, Settings, Now),
         SwitchPlanner.Blocker(loaded, demands ?? DemandForB, Settings, Now));

    [Fact]
    public void Leaves_when_backend_down_min_loaded_or_idle()
    {
        // A down backend leaves even while the profile is still loading (readyAgo null).
        Assert.Equal((new SwitchDecision("b", "backend-down"), null), Plan(Loaded(null, down: true)));
        // Having been ready for 600 s reaches minLoaded, which forces the switch despite three
        // busy slots and activity right now.
        Assert.Equal((new SwitchDecision("b", "min-loaded"), null), Plan(Loaded(600, busy: 3, activityAgo: 0)));
        // The last activity was 30 s ago, which reaches the 30 s idle limit. The switch goes ahead
        // despite protectFor because "a" has served requests and "c" was loaded before.
        Assert.Equal((new SwitchDecision("b", "idle"), null), Plan(Loaded(100, activityAgo: 30, protectFor: 300)));
    }

    [Fact]
    public void Blocks_while_loading_busy_idle_or_protected()
    {
        // A profile that is still loading blocks, with no time given.
        Assert.Equal((null, new SwitchBlocker("b", "loading")), Plan(Loaded(null)));
        // Ready for 100 s with a busy slot: 600 − 100 = 500 s remain until minLoaded.
        Assert.Equal((null, new SwitchBlocker("b", "busy", TimeSpan.FromSeconds(500))), Plan(Loaded(100, busy: 1)));
        // The last activity was 10 s ago: 30 − 10 = 20 s remain until idle.
        Assert.Equal((null, new SwitchBlocker("b", "idle", TimeSpan.FromSeconds(20))), Plan(Loaded(100, activityAgo: 10)));
        // Frisch geladen und noch nichts bedient: der Schutz hält es, auch wenn es ruht.
        Assert.Equal((null, new SwitchBlocker("b", "protect", TimeSpan.FromSeconds(200))),
            Plan(Loaded(100, served: false, protectFor: 200)));
        // Zurück zum vorigen Profil schützt auch nach bedienten Anfragen.
        Assert.Equal((null, new SwitchBlocker("b", "protect", TimeSpan.FromSeconds(200))),
            Plan(Loaded(100, protectFor: 200, previous: "b")));
    }

    [Fact]
    public void Expired_and_own_demands_are_ignored_the_earliest_wins()
    {
        // The demand for "a" is the loaded profile's own, and the demand for "b" expires at Now,
        // so both are ignored. Of "c" (5 s ago) and "d" (10 s ago), "d" was demanded first and
        // wins.
        var demands = new Dictionary<string, ProfileDemand>
        {
            ["a"] = Demand(-30), ["b"] = Demand(-20, expiresSeconds: 0), ["c"] = Demand(-5), ["d"] = Demand(-10),
        };
        Assert.Equal((new SwitchDecision("d", "min-loaded"), null), Plan(Loaded(600), demands));

        var expired = new Dictionary<string, ProfileDemand> { ["b"] = Demand(-20, expiresSeconds: 0) };
        // With only an expired demand there is nowhere to go, so there is neither a decision nor a
        // blocker, even though the backend is down.
        Assert.Equal((null, null), Plan(Loaded(600, down: true), expired));
    }
}
