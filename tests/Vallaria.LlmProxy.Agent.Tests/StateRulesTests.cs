/*
 * Checks three state rules. AgentStateEvaluator.Compute turns LocalConditions, an optional
 * ReceivedDesired and a grace period into the reported state, pause reason, reject kind and the
 * forced-stop time. PauseUntil.Next finds the next local clock time in the Europe/Berlin zone
 * around daylight-saving changes. PauseFile writes a pause, reads it back, expires it at its end
 * time and still reports a pause when the file cannot be read.
 */
using Microsoft.Extensions.Time.Testing;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Zustandstabelle, Pausenende und Pausedatei.</summary>
public sealed class StateRulesTests
{
    /// <summary>
    /// T0 serves as both the receipt time of the desired state and the "now" of the pause file.
    /// Grace is added to pause and drain start times to give the forced-stop time.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 6, 12, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Grace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Rows are in priority order. A healthy backend with no desired state still rejects as
    /// Unavailable. Draining and Stopped both reject with Drain while the state reported is still
    /// Running. A foreign GPU with no reason of its own is reported as "foreign-gpu-process".
    /// </summary>
    [Theory]
    [InlineData("shutdown", DesiredStateKind.Running, AgentReportedState.Stopped, "shutdown", RejectKind.Shutdown)]
    [InlineData("user", DesiredStateKind.Running, AgentReportedState.Stopped, "user", RejectKind.Pause)]
    [InlineData("gpu", DesiredStateKind.Running, AgentReportedState.Stopped, "foreign-gpu-load", RejectKind.Pause)]
    [InlineData("gpu-process", DesiredStateKind.Running, AgentReportedState.Stopped, "foreign-gpu-process", RejectKind.Pause)]
    [InlineData("switching", DesiredStateKind.Running, AgentReportedState.Starting, null, RejectKind.Unavailable)]
    [InlineData("down", DesiredStateKind.Running, AgentReportedState.Stopped, "backend-down", RejectKind.Unavailable)]
    [InlineData("starting", DesiredStateKind.Running, AgentReportedState.Starting, null, RejectKind.Unavailable)]
    [InlineData("restarting", DesiredStateKind.Running, AgentReportedState.Starting, null, RejectKind.Unavailable)]
    [InlineData("up", null, AgentReportedState.Running, null, RejectKind.Unavailable)]
    [InlineData("up", DesiredStateKind.Running, AgentReportedState.Running, null, RejectKind.None)]
    [InlineData("up", DesiredStateKind.Draining, AgentReportedState.Running, null, RejectKind.Drain)]
    [InlineData("up", DesiredStateKind.Stopped, AgentReportedState.Running, null, RejectKind.Drain)]
    public void Compute_follows_the_table(string local, DesiredStateKind? desired,
        AgentReportedState reported, string? pauseReason, RejectKind reject)
    {
        // Jede Zeile setzt auch die Bedingungen der folgenden Zeilen: die frühere muss gewinnen.
        LocalConditions conditions = local switch
        {
            "shutdown" => new(UserPaused: true, ForeignGpu: true, Backend: BackendHealth.Down, ShutdownDeadline: T0),
            "user" => new(UserPaused: true, ForeignGpu: true, Backend: BackendHealth.Down, SwitchDeadline: T0),
            "gpu" => new(ForeignGpu: true, ForeignGpuReason: "foreign-gpu-load", Backend: BackendHealth.Down, SwitchDeadline: T0),
            "gpu-process" => new(ForeignGpu: true, Backend: BackendHealth.Up),
            "switching" => new(Backend: BackendHealth.Down, SwitchDeadline: T0),
            "down" => new(Backend: BackendHealth.Down),
            "starting" => new(Backend: BackendHealth.Starting),
            "restarting" => new(Backend: BackendHealth.Restarting),
            _ => new(Backend: BackendHealth.Up),
        };
        // A null desired value means nothing has been received yet. Otherwise the desired state
        // arrives at T0 with no deadlines.
        var received = desired is { } kind ? new ReceivedDesired(new DesiredState(kind, null, null), T0) : null;

        var state = AgentStateEvaluator.Compute(conditions, received, Grace);

        Assert.Equal(reported, state.Reported);
        Assert.Equal(pauseReason, state.PauseReason);
        Assert.Equal(reject, state.Reject);
    }

    [Fact]
    public void AbortRunningAt_is_the_earliest_forced_stop()
    {
        // Backend is forced to Up, so only the pause, switch and desired inputs decide the forced
        // stop.
        EffectiveState Compute(LocalConditions local, DesiredStateKind? kind = null, DateTimeOffset? drainDeadline = null) =>
            AgentStateEvaluator.Compute(local with { Backend = BackendHealth.Up },
                kind is { } k ? new ReceivedDesired(new DesiredState(k, null, drainDeadline), T0) : null, Grace);
        void Expect(EffectiveState state, DateTimeOffset? at, RejectKind kind)
        {
            Assert.Equal(at, state.AbortRunningAt);
            Assert.Equal(kind, state.AbortKind);
        }

        // Running with no local conditions schedules no forced stop.
        Expect(Compute(new(), DesiredStateKind.Running), null, RejectKind.None);

        // The shutdown at T0+10 comes before the user pause at T0+30 (T0 plus grace) and the drain
        // deadline at T0+60, so Shutdown wins.
        Expect(Compute(new(UserPaused: true, UserPausedSince: T0, ShutdownDeadline: T0.AddSeconds(10)),
            DesiredStateKind.Draining, T0.AddSeconds(60)), T0.AddSeconds(10), RejectKind.Shutdown);
        // No desired state is given. The user pause at T0+30 comes before the shutdown at T0+60,
        // so the kind is Pause.
        Expect(Compute(new(UserPaused: true, UserPausedSince: T0, ShutdownDeadline: T0.AddSeconds(60))),
            T0 + Grace, RejectKind.Pause);
        // The foreign GPU started 60 s before T0, so its stop time is 30 s before T0. That beats
        // Stopped's stop at receipt time, even though it is already past.
        Expect(Compute(new(ForeignGpu: true, ForeignGpuSince: T0.AddMinutes(-1)), DesiredStateKind.Stopped),
            T0.AddMinutes(-1) + Grace, RejectKind.Pause);
        // Stopped stops at receipt time T0, which comes before the switch deadline at T0+5.
        Expect(Compute(new(SwitchDeadline: T0.AddSeconds(5)), DesiredStateKind.Stopped), T0, RejectKind.Drain);
        // Draining ohne Frist: Empfang + Grace; eine frühere Switch-Frist gewinnt.
        Expect(Compute(new(), DesiredStateKind.Draining), T0 + Grace, RejectKind.Drain);
        // The switch deadline at T0+5 comes before T0 plus grace (T0+30).
        Expect(Compute(new(SwitchDeadline: T0.AddSeconds(5)), DesiredStateKind.Draining), T0.AddSeconds(5), RejectKind.Drain);
    }

    [Fact]
    public void PauseUntil_Next_across_daylight_saving_changes()
    {
        var berlin = TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin");
        DateTimeOffset Utc(int month, int day, int hour, int minute = 0) => new(2025, month, day, hour, minute, 0, TimeSpan.Zero);
        TimeOnly At(int hour, int minute = 0) => new(hour, minute);

        // Sa 29.03. 23:00 MEZ; in der Nacht springt die Uhr von 02:00 auf 03:00.
        var spring = Utc(3, 29, 22);
        // spring is 23:00 CET (UTC+1). Expected values after the change are CEST (UTC+2). For
        // example, 12:00 CEST on the next day is 10:00 UTC.
        Assert.Equal(Utc(3, 30, 1), PauseUntil.Next(At(2, 30), spring, berlin));   // Lücke → 03:00 MESZ
        Assert.Equal(Utc(3, 30, 10), PauseUntil.Next(At(12), spring, berlin));     // 12:00 MESZ
        Assert.Equal(Utc(3, 29, 22, 30), PauseUntil.Next(At(23, 30), spring, berlin)); // heute
        // 22:00 CET has already passed at 23:00, so the next 22:00 is on the following day in
        // CEST, which is 20:00 UTC.
        Assert.Equal(Utc(3, 30, 20), PauseUntil.Next(At(22), spring, berlin));     // schon vorbei → morgen

        // 26.10.: 02:30 gibt es zweimal, zuerst MESZ (00:30 UTC), dann MEZ (01:30 UTC).
        Assert.Equal(Utc(10, 26, 0, 30), PauseUntil.Next(At(2, 30), Utc(10, 25, 22), berlin));
        // At 00:45 UTC the local time is 02:45 CEST, after the first 02:30. The repeated 02:30 in
        // CET is still ahead and is chosen, rather than the next day's.
        Assert.Equal(Utc(10, 26, 1, 30), PauseUntil.Next(At(2, 30), Utc(10, 26, 0, 45), berlin));
    }

    [Fact]
    public void PauseFile_expires_at_until_and_stays_paused_when_unreadable()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(directory.FullName, "pause");
            // A missing file means no active pause.
            Assert.Null(PauseFile.ReadActive(path, T0));

            // The pause start comes from the fake clock at T0. It ends at T0 plus one hour, and
            // "cli" is passed as the fourth value.
            PauseFile.Write(path, "wartung", T0.AddHours(1), "cli", new FakeTimeProvider(T0));
            Assert.Equal(new PauseInfo("wartung", T0, T0.AddHours(1), "cli"), PauseFile.ReadActive(path, T0.AddMinutes(59)));
            // Expiry is inclusive: read exactly at the end time, the pause is gone.
            Assert.Null(PauseFile.ReadActive(path, T0.AddHours(1)));

            File.WriteAllText(path, "{kaputt");
            // Content that cannot be parsed still counts as an active pause, with every field
            // null, even a year later.
            Assert.Equal(new PauseInfo(null, null, null, null), PauseFile.ReadActive(path, T0.AddYears(1)));

            // Delete reports true for the file it removed. After that, nothing is read back.
            Assert.True(PauseFile.Delete(path));
            Assert.Null(PauseFile.ReadActive(path, T0));
        }
        finally
        {
            // Removes the temporary directory even when an assertion fails.
            directory.Delete(recursive: true);
        }
    }
}
