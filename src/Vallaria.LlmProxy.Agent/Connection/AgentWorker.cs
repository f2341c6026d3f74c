using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Agent.Switching;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Connection;

/// <summary>
///     Hält die Verbindung zum Server dauerhaft aufrecht.
///     Bei Trennung steigt der Wiederverbindungsabstand automatisch an.
/// </summary>
public sealed class AgentWorker(
    AgentIdentity identity,
    AgentConfig config,
    AgentPaths paths,
    IWebSocketConnector connector,
    AgentRuntimeState runtime,
    SlotManager slots,
    IModelReport report,
    BackendForwarder forwarder,
    AgentRuntimeOptions options,
    TimeProvider time,
    IHostApplicationLifetime lifetime,
    IHostLifetime hostLifetime,
    ILogger<AgentWorker> logger) : BackgroundService
{
    /// <summary>
    ///     Prozess-Exitcode, wenn sich agent.json/agent.key nach einer endgültigen Absage geändert
    ///     haben (WaitFatalAsync) und der Agent neu gestartet werden soll. Windows: hängt an der
    ///     Recovery-Aktion des Dienstes (FailureActionsOnNonCrashFailures); systemd: Unit mit
    ///     RestartForceExitStatus=3 anlegen.
    /// </summary>
    public const int ExitCodeRestartRequested = 3;

    /// <summary>
    /// The loop runs until shutdown. Every attempt gets a fresh AgentConnection. A fatal rejection
    /// skips the backoff and waits FatalRetryDelay instead.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var backoff = new ReconnectBackoff(options.ReconnectMin, options.ReconnectMax);
        var attempt = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            var connection = new AgentConnection(identity, config, connector, runtime, slots, report, forwarder, options, time, logger);
            ConnectionResult result;
            // An exception thrown after stoppingToken is cancelled is not caught here. Any other
            // exception counts as a failed attempt that was never welcomed, so it moves the
            // backoff up.
            try
            {
                result = await connection.RunAsync(stoppingToken);
            }
            catch (Exception e) when (!stoppingToken.IsCancellationRequested)
            {
                logger.LogError(e, "Unerwarteter Fehler in der Verbindung");
                result = new ConnectionResult(Welcomed: false, Reason: "error: " + e.GetType().Name, ConnectedFor: TimeSpan.Zero);
            }

            // This is checked whatever the result was, so a shutdown never starts a backoff delay
            // or the fatal wait.
            if (stoppingToken.IsCancellationRequested)
            {
                runtime.OnDisconnected("shutdown", null);
                break;
            }

            if (result.Fatal)
            {
                var message = FatalMessage(result.Reason);
                logger.LogError("Server lehnt den Agent ab ({Reason}): {Message}. Nächster Versuch in {Minutes:F0} min.", result.Reason, message, options.FatalRetryDelay.TotalMinutes);
                runtime.OnDisconnected(result.Reason, message);
                // True only if agent.json or agent.key changed. On timeout or cancellation it
                // returns false, and the loop then checks the token again.
                if (await WaitFatalAsync(stoppingToken))
                {
                    // agent.json/agent.key wurden ersetzt: mit Neustart-Exitcode beenden, damit
                    // der Agent mit der neuen Identität neu gestartet wird.
                    logger.LogWarning("agent.json/agent.key geändert – Agent wird neu gestartet");
                    // The exit code is set before StopApplication so that the code is already in
                    // place when the host ends the process.
                    RequestExitCode(hostLifetime, ExitCodeRestartRequested);
                    lifetime.StopApplication();
                    return;
                }

                // The fatal wait took the place of a backoff delay, so the next failure starts
                // again at the bottom of the backoff.
                attempt = 0;
                continue;
            }

            runtime.OnDisconnected(result.Reason, null);
            // Example: previous attempt 3 and the connection was welcomed and held for at least
            // StableConnection, so the result is 1. If it was not welcomed, the result is 4. A
            // negative previous attempt counts as 0.
            attempt = NextAttempt(attempt, result, options.StableConnection);
            // Example: backoff gives 2 s and ReplacedReconnectDelay is 30 s, so the wait is 30 s.
            // If backoff gives 60 s, the wait stays 60 s.
            var delay = NextDelay(backoff.Delay(attempt), result, options.ReplacedReconnectDelay);
            if (result.Reason == "replaced_by_new_connection")
            {
                logger.LogWarning("Verbindung durch eine neue Verbindung derselben Agent-ID ersetzt – läuft der Agent doppelt?");
            }

            if (result.Welcomed)
                logger.LogInformation("Verbindung beendet ({Reason}); neu verbinden in {Delay:F1} s", result.Reason, delay.TotalSeconds);
            else
                logger.LogWarning("Verbindung fehlgeschlagen ({Reason}); neuer Versuch in {Delay:F1} s", result.Reason, delay.TotalSeconds);

            try
            {
                // The injected TimeProvider makes the delay controllable in tests.
                await Task.Delay(delay, time, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    ///     Der Rücksetz-Schritt des ReconnectBackoff: wer begrüßt war und mindestens stableAfter
    ///     verbunden blieb, fängt danach unten im Backoff an statt oben.
    /// </summary>
    internal static int NextAttempt(int previousAttempt, ConnectionResult result, TimeSpan stableAfter) =>
        result.Welcomed && result.ConnectedFor >= stableAfter ? 1 : Math.Max(0, previousAttempt) + 1;

    /// <summary>
    ///     Wurde die Verbindung durch eine neue derselben Agent-ID ersetzt, wird mindestens
    ///     replacedDelay gewartet, statt im Backoff-Takt wiederzukommen.
    /// </summary>
    internal static TimeSpan NextDelay(TimeSpan backoffDelay, ConnectionResult result, TimeSpan replacedDelay) =>
        result.Reason == "replaced_by_new_connection" && backoffDelay < replacedDelay ? replacedDelay : backoffDelay;

    /// <summary>
    ///     Den Prozess mit gewünschtem Exitcode beenden: Environment.ExitCode für alle Plattformen,
    ///     auf Windows zusätzlich am ServiceBase – sonst sieht die Recovery-Aktion nur einen
    ///     sauberen Stopp.
    /// </summary>
    internal static void RequestExitCode(IHostLifetime hostLifetime, int exitCode)
    {
        Environment.ExitCode = exitCode;
        if (OperatingSystem.IsWindows() && hostLifetime is System.ServiceProcess.ServiceBase service) service.ExitCode = exitCode;
    }

    /// <summary>Was eine endgültige Absage dem Benutzer sagen soll – REASON-Codes wie revoked ersetzen.</summary>
    internal static string FatalMessage(string reason) => reason switch
    {
        "revoked" => "Agent wurde auf dem Server gesperrt (revoke). Neu registrieren: 'llmproxy-agent enroll --force'",
        "auth_failed" => "Authentifizierung abgelehnt: Agent-ID unbekannt oder Signatur passt nicht zum registrierten Schlüssel (agent.key ersetzt? Server-Adresse in agent.json geändert?). Neu registrieren: 'llmproxy-agent enroll --force'",
        "protocol_unsupported" => "Server unterstützt die Protokollversion dieses Agents nicht – Agent aktualisieren",
        _ => reason
    };

    /// <summary>
    ///     Wartet fatalRetryDelay auf eine neue agent.json/agent.key. Ändert sich eine der Dateien,
    ///     ist ein Neustart fällig: der Worker beendet sich dann mit ExitCodeRestartRequested.
    /// </summary>
    private async Task<bool> WaitFatalAsync(CancellationToken ct)
    {
        // A missing file stamps as default, so creating or deleting either file also counts as a
        // change.
        var stamp = Stamp();
        var until = time.GetUtcNow() + options.FatalRetryDelay;
        try
        {
            while (time.GetUtcNow() < until)
            {
                // The files are checked every 10 s. A change is noticed up to 10 s late, and the
                // whole wait can run up to one step past FatalRetryDelay.
                await Task.Delay(TimeSpan.FromSeconds(10), time, ct);
                if (Stamp() != stamp) return true;
            }
        }
        catch (OperationCanceledException)
        {
        }

        // Reached on timeout and on cancellation alike. The caller tells the two apart through the
        // token.
        return false;
    }

    private (DateTime Config, DateTime Key) Stamp() => (
        File.Exists(paths.ConfigFile) ? File.GetLastWriteTimeUtc(paths.ConfigFile) : default,
        File.Exists(paths.KeyFile) ? File.GetLastWriteTimeUtc(paths.KeyFile) : default);
}
