using Vallaria.LlmProxy.Contracts.Availability;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.State;

/// <summary>
/// Geprüfter Wunschzustand mit Empfangszeitpunkt (lokale Instanz == einzige Uhr).
/// </summary>
public sealed record ReceivedDesired(DesiredState State, DateTimeOffset ReceivedAt);

/// <summary>
/// Ergebnis der Berechnung: der <b>gemeldete</b> Zustand und der lokal abgeleitete
/// Ablehnungsgrund. Nur dieses Ergebnis öffnet Eingangs-Relays.
/// </summary>
public sealed record EffectiveState(
    AgentReportedState Reported,
    string? PauseReason,
    RejectKind Reject,
    DateTimeOffset? AbortRunningAt,
    RejectKind AbortKind
)
{
    /// <summary>
    /// Requests are accepted only when no reject reason applies.
    /// </summary>
    public bool AcceptsRequests => Reject == RejectKind.None;
}

/// <summary>
/// Reine Berechnungstabelle aus Wunschzustand, lokaler Backend-Gesundheit,
/// Switch- und Pausebedingungen zu (Reported, Reject, AbortRunningAt).
/// Rein zustandsberechnend: keine Uhr, kein I/O; alle Zeitpunkte kommen
/// aus den Eingaben.
/// </summary>
public static class AgentStateEvaluator
{
    public static EffectiveState Compute(
        LocalConditions local,
        ReceivedDesired? desired,
        TimeSpan pauseGrace)
    {
        AgentReportedState reported;
        string? pauseReason = null;
        // The order is the priority: shutdown, user pause, foreign GPU, switching, then backend
        // health. The first match sets reported and pauseReason.
        if (local.ShuttingDown)
        {
            reported = AgentReportedState.Stopped;
            pauseReason = "shutdown";
        }
        else if (local.UserPaused)
        {
            reported = AgentReportedState.Stopped;
            pauseReason = "user";
        }
        else if (local.ForeignGpu)
        {
            // Fremd-GPU ist ein Pause-Grund wie user; keine eigene
            // wire-rejectReason, Eingangs-Rejects bleiben "paused",
            // der konkrete Grund steht im Guard-/Event-Abbild.
            reported = AgentReportedState.Stopped;
            pauseReason = local.ForeignGpuReason ?? "foreign-gpu-process";
        }
        else if (local.Switching)
        {
            // Eigener Backend-Neustart nach einem Modellwechsel ist kein
            // Fehlerzustand; der Heartbeat darf den laufenden Wechsel nicht
            // mit "backend-down" überschreiben.
            reported = AgentReportedState.Starting;
        }
        else if (local.Backend == BackendHealth.Down)
        {
            reported = AgentReportedState.Stopped;
            pauseReason = "backend-down";
        }
        else if (local.Backend is BackendHealth.Starting or BackendHealth.Restarting)
        {
            reported = AgentReportedState.Starting;
        }
        else
        {
            reported = AgentReportedState.Running;
        }

        // Kandidaten für einen harten Abbruch laufender Anfragen: der
        // früheste erzwungene Stopp gewinnt.
        DateTimeOffset? abortAt = null;
        RejectKind abortKind = RejectKind.None;
        // Keeps the earliest time. On a tie the kind considered first stays, because only a
        // strictly earlier time replaces it.
        void Consider(DateTimeOffset at, RejectKind kind)
        {
            if (abortAt is null || at < abortAt)
            {
                abortAt = at;
                abortKind = kind;
            }
        }

        if (local.ShutdownDeadline is { } shutdownDeadline)
        {
            Consider(shutdownDeadline, RejectKind.Shutdown);
        }

        if (local.UserPaused)
        {
            // A missing since time falls back to MinValue, so the grace has already passed and
            // running requests are due for abort at once. Example: paused at 10:00 with 30 s grace
            // gives 10:00:30.
            Consider((local.UserPausedSince ?? DateTimeOffset.MinValue) + pauseGrace,
                RejectKind.Pause);
        }

        if (local.ForeignGpu)
        {
            // Dieselbe Grace-Logik wie bei der Nutzerpause.
            Consider((local.ForeignGpuSince ?? DateTimeOffset.MinValue) + pauseGrace,
                RejectKind.Pause);
        }

        if (local.SwitchDeadline is { } switchDeadline)
        {
            Consider(switchDeadline, RejectKind.Drain);
        }

        if (desired is not null)
        {
            switch (desired.State.State)
            {
                case DesiredStateKind.Draining:
                    // Without an explicit deadline, draining allows pauseGrace from the moment of
                    // receipt.
                    Consider(desired.State.DrainDeadline
                            ?? (desired.ReceivedAt + pauseGrace),
                        RejectKind.Drain);
                    break;
                case DesiredStateKind.Stopped:
                    // Vorgabe stopped: Abbruch ab Empfang.
                    Consider(desired.ReceivedAt, RejectKind.Drain);
                    break;
            }
        }

        // Reject reasons follow the same priority as reported; only after the local conditions
        // does the desired state count.
        RejectKind reject;
        if (local.ShuttingDown)
        {
            reject = RejectKind.Shutdown;
        }
        else if (local.UserPaused || local.ForeignGpu)
        {
            reject = RejectKind.Pause;
        }
        else if (local.Switching || local.Backend != BackendHealth.Up)
        {
            reject = RejectKind.Unavailable;
        }
        else if (desired is null)
        {
            // Default laut Wire-Kontrakt: nicht ausgeliefert.
            reject = RejectKind.Unavailable;
        }
        else if (desired.State.State != DesiredStateKind.Running)
        {
            // Any desired state other than Running, such as Draining or Stopped, rejects as Drain.
            reject = RejectKind.Drain;
        }
        else
        {
            reject = RejectKind.None;
        }

        return new EffectiveState(reported, pauseReason, reject, abortAt, abortKind);
    }

    /// <summary>
    /// Gemeldetes <c>activeUntil</c> des Agenten: der vorgegebene, sonst der selbst
    /// berechnete Fenster-Endzeitpunkt; außerhalb des Fensters keiner.
    /// </summary>
    public static DateTimeOffset? ActiveUntil(
        DesiredState? desired,
        AvailabilityPolicy? policy,
        DateTimeOffset now,
        AvailabilityCalculator? calculator)
    {
        // Outside Running there is no active window to report.
        if (desired is null || desired.State != DesiredStateKind.Running)
        {
            return null;
        }

        if (desired.ActiveUntil is not null)
        {
            return desired.ActiveUntil;
        }

        // Only window mode derives an end time. Other modes, or a missing policy or calculator,
        // report none.
        if (policy is null || policy.Mode != PolicyMode.Window || calculator is null)
        {
            return null;
        }

        var status = calculator.Evaluate(policy, now);
        // An inactive window gives no end time, even with a window policy.
        return status.IsActive ? status.ActiveUntil : null;
    }
}
