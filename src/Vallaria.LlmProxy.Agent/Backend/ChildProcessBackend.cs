/*
 * Runs a backend program as a child process in a start, watch and restart loop until the token is
 * cancelled. RunAsync drives one RunOnceAsync call per cycle. Each cycle takes a StartSpec from
 * the subclass, launches the process and polls the health URL until it answers or the startup
 * deadline passes. It then monitors the process for an exit or repeated unanswered probes, and
 * finally kills the process and any leftover descendants. While a cycle runs, the volatile fields
 * publish the current base URL, process IDs and crash-retry flag to readers; they are cleared
 * after teardown. Between cycles the runtime health state is updated and a backoff delay that
 * depends on consecutive failures is awaited, unless the service is shutting down.
 */
using System.Net;
using System.Runtime.ExceptionServices;
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Contracts;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Backend;

/// <summary>
/// Basis der Backends, die der Agent als Kindprozess startet:
/// <b>startet</b> den Prozess, wartet bis das Backend über seine Health-URL
/// antwortet, beobachtet es und startet es bei Absturz neu.
/// </summary>
public abstract class ChildProcessBackend : IBackend
{
    private readonly IProcessLauncher _launcher;
    private readonly BackendHttp _http;
    private readonly AgentRuntimeState _runtime;
    private readonly AgentRuntimeOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;
    /// <summary>
    /// Set only while a process from the current cycle exists and reset to null after teardown, so
    /// readers never get the URL of a process that has been killed.
    /// </summary>
    private volatile Uri? _baseUrl;
    /// <summary>
    /// Always replaced as a whole new array and never changed in place, so OwnProcessIds readers
    /// get a consistent snapshot even while Track refreshes it.
    /// </summary>
    private volatile int[] _pids;
    /// <summary>
    /// Raised after the first failure in a row unless that failure was a startup timeout; cleared
    /// again as soon as a restarted backend is up, or on shutdown.
    /// </summary>
    private volatile bool _retryingAfterCrash;
    /// <summary>Ob der laufende Start an der Bereitschaftsfrist gescheitert ist;
    /// ein solcher Fehlschlag gilt nicht als Absturz.</summary>
    private bool _startupTimedOut;

    protected ChildProcessBackend(IProcessLauncher launcher, BackendHttp http, AgentRuntimeState runtime,
        AgentRuntimeOptions options, TimeProvider time, ILogger logger)
    {
        _launcher = launcher;
        _http = http;
        _runtime = runtime;
        _options = options;
        _time = time;
        _logger = logger;
        // Starts empty so OwnProcessIds is never null before the first launch.
        _pids = Array.Empty<int>();
    }

    /// <inheritdoc />
    public Uri? BaseUrl => _baseUrl;

    /// <inheritdoc />
    public IReadOnlyCollection<int> OwnProcessIds => _pids;

    /// <inheritdoc />
    public bool RetryingAfterCrash => _retryingAfterCrash;

    /// <inheritdoc />
    public abstract string ApiKey { get; }

    /// <summary>Anzeigename für das Log.</summary>
    protected abstract string DisplayName { get; }

    /// <summary>Timeout bis das Backend bereit ist, in Sekunden.</summary>
    protected abstract int StartupTimeoutSeconds { get; }

    /// <summary>Erzeugt den zu startenden Aufruf samt URLs.</summary>
    protected abstract StartSpec CreateStart();

    /// <summary>Erzeugt einen frischen Zufallsschlüssel für einen Kindprozess.</summary>
    protected static string CreateRandomKey() => AgentSignature.CreateNonce();

    /// <inheritdoc />
    public async Task RunAsync(CancellationToken ct)
    {
        // Counts consecutive failed cycles and selects the backoff step; everUp records whether
        // any cycle ever reached readiness.
        var failures = 0;
        var everUp = false;
        var backoff = new ReconnectBackoff(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
        while (!ct.IsCancellationRequested)
        {
            // Only the very first attempt is reported as Starting; every later attempt, after a
            // success or a failure, is reported as Restarting.
            _runtime.SetBackendHealth(everUp || failures > 0 ? BackendHealth.Restarting : BackendHealth.Starting);
            // Reset for each cycle because only WaitUntilHealthyAsync sets it, and only when the
            // readiness deadline expires.
            _startupTimedOut = false;
            var healthy = await RunOnceAsync(ct, onUp: () =>
            {
                everUp = true;
                _retryingAfterCrash = false;
            });
            if (ct.IsCancellationRequested) break;
            // A cycle that became healthy resets the count to 1, not 0, so a crash after a good
            // run waits the first backoff step. Example: healthy then crash gives 1; two more
            // failed starts give 2 and 3.
            failures = healthy ? 1 : failures + 1;
            // A count of 1 also occurs when the very first start fails, so that case sets the flag
            // too; a start that hit the deadline never does.
            _retryingAfterCrash = failures == 1 && !_startupTimedOut;
            _runtime.SetBackendHealth(BackendHealth.Down);
            // On shutdown no restart happens; the method stays pending on an infinite delay until
            // the token is cancelled and only then returns.
            if (_runtime.Local.ShuttingDown)
            {
                _retryingAfterCrash = false;
                _logger.LogInformation("{Backend} beendet; kein Neustart, der Dienst wird beendet", DisplayName);
                try { await Task.Delay(Timeout.InfiniteTimeSpan, _time, ct); }
                catch (OperationCanceledException) { /* Dienst wird beendet */ }
                return;
            }
            // The delay is chosen from the consecutive failure count by the backoff configured at
            // the top of the method.
            var delay = backoff.Delay(failures);
            _logger.LogWarning("{Backend} neu starten in {Delay:F0} s", DisplayName, delay.TotalSeconds);
            // Cancellation during the wait ends the loop normally instead of throwing.
            try { await Task.Delay(delay, _time, ct); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Ein Start-Zyklus. <b>true</b>: das Backend war bereit.
    /// </summary>
    private async Task<bool> RunOnceAsync(CancellationToken ct, Action onUp)
    {
        // The spec is rebuilt on every cycle, so a subclass can supply fresh values such as a
        // newly chosen port for each restart.
        var spec = CreateStart();
        IChildProcess process;
        // Only InvalidOperationException from the launcher counts as a failed start; any other
        // exception leaves RunAsync.
        try { process = _launcher.Start(spec.Executable, spec.Arguments, spec.Environment); }
        catch (InvalidOperationException ex)
        {
            _logger.LogError("{Backend} startet nicht: {Error}", DisplayName, ex.Message);
            return false;
        }
        // Disposal happens when the method ends, after the kill and the exit waits below.
        using var ownedProcess = process;
        // Only the root PID is known at first; Track adds descendants while polling.
        _pids = [process.Id];
        _baseUrl = spec.BaseUrl;
        _logger.LogInformation("{Backend} gestartet (PID {Pid}, {Detail})", DisplayName, process.Id, spec.Detail);
        var healthy = false;
        // The exception is held instead of propagating, so the teardown below always runs; it is
        // rethrown afterwards with its original stack.
        Exception? failure = null;
        try
        {
            healthy = await WaitUntilHealthyAsync(process, spec.HealthUrl, ct);
            if (healthy)
            {
                _runtime.SetBackendHealth(BackendHealth.Up);
                onUp();
                _logger.LogInformation("{Backend} bereit", DisplayName);
                await MonitorAsync(process, spec.HealthUrl, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex) { failure = ex; }
        // Beenden des Prozesses samt übrig gebliebener Unterprozesse.
        var exited = process.HasExited;
        // HasExited is read once, so the later steps can tell a process killed here apart from one
        // that ended by itself.
        if (!exited)
        {
            _logger.LogInformation("{Backend} wird beendet (PID {Pid})", DisplayName, process.Id);
            process.Kill();
        }
        // Orphan cleanup runs in both cases because descendants can outlive the root process.
        var orphans = await process.KillOrphansAsync(_options.ChildExitTimeout);
        // Only a process that was killed here is waited for; for one that exited by itself, the
        // number of reaped descendants is logged instead.
        if (!exited) await WaitForExitAsync(process);
        else if (orphans > 0) _logger.LogWarning("{Backend}: {Count} übrig gebliebene Unterprozesse beendet", DisplayName, orphans);
        // Cleared before any rethrow, so no stale PIDs or URL stay visible between cycles.
        _pids = [];
        _baseUrl = null;
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return healthy;
    }

    /// <summary>
    /// Bounded by ChildExitTimeout; a timeout is only logged, and InvalidOperationException or
    /// Win32Exception are swallowed so teardown does not throw from here.
    /// </summary>
    private async Task WaitForExitAsync(IChildProcess process)
    {
        try { await process.WaitForExitAsync().WaitAsync(_options.ChildExitTimeout, _time); }
        catch (TimeoutException)
        {
            _logger.LogWarning("{Backend} (PID {Pid}) nach {Seconds} s noch nicht beendet", DisplayName, process.Id,
                _options.ChildExitTimeout.TotalSeconds);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
    }

    /// <summary>
    /// Wartet bis das Backend seine Health-URL beantwortet. <b>false</b>: das
    /// Backend ist beendet oder innerhalb der Frist nicht bereit.
    /// </summary>
    private async Task<bool> WaitUntilHealthyAsync(IChildProcess process, Uri healthUrl, CancellationToken ct)
    {
        // The deadline comes from the TimeProvider. Example: with 120 seconds, polling stops at
        // the first check made 120 s or more after the start.
        var until = _time.GetUtcNow() + TimeSpan.FromSeconds(StartupTimeoutSeconds);
        while (_time.GetUtcNow() < until)
        {
            // Descendants are tracked and exit is checked before each probe, so a process that
            // dies while loading ends the wait at once.
            Track(process);
            if (process.HasExited)
            {
                _logger.LogError("{Backend} beim Laden beendet (Exit {ExitCode})", DisplayName, await ExitCodeAsync(process));
                return false;
            }
            // Only 200 OK counts as ready; any other status or no answer keeps polling.
            if (await HealthAsync(healthUrl, ct) == HttpStatusCode.OK) return true;
            await Task.Delay(_options.LlamaHealthPollInterval, _time, ct);
        }
        _logger.LogError("{Backend} nach {Seconds} s nicht bereit; wird neu gestartet", DisplayName, StartupTimeoutSeconds);
        // Marks the failure as a timeout so RunAsync does not raise the crash-retry flag.
        _startupTimedOut = true;
        return false;
    }

    /// <summary>
    /// Beobachtet ein bereites Backend bis zum Absturz. Eine nicht beantwortete
    /// Health-URL gilt erst nach <see cref="MaxFailedProbes"/> Fehlschlägen
    /// hintereinander als Absturz.
    /// </summary>
    private async Task MonitorAsync(IChildProcess process, Uri healthUrl, CancellationToken ct)
    {
        // The exit task is created once and raced against each interval, so an exit is noticed
        // immediately rather than at the next probe.
        var exit = process.WaitForExitAsync(ct);
        var failedProbes = 0;
        while (failedProbes < MaxFailedProbes)
        {
            var delay = Task.Delay(_options.LlamaHealthRunningInterval, _time, ct);
            if (await Task.WhenAny(exit, delay) == exit)
            {
                _logger.LogError("{Backend} abgestürzt (Exit {ExitCode})", DisplayName, await exit);
                return;
            }
            // Awaiting the finished delay makes a cancelled token throw here; RunOnceAsync catches
            // it as a normal stop.
            await delay;
            Track(process);
            if (process.HasExited)
            {
                _logger.LogError("{Backend} abgestürzt (Exit {ExitCode})", DisplayName, await ExitCodeAsync(process));
                return;
            }
            // Only a missing answer (null) counts as a failed probe; any HTTP status, even an
            // error, resets the count. Example: no answer, no answer, 503, no answer gives 1, 2,
            // 0, 1. Three misses in a row end the loop and lead to a restart.
            failedProbes = await HealthAsync(healthUrl, ct) == null ? failedProbes + 1 : 0;
        }
        _logger.LogError("{Backend} antwortet nicht mehr; Neustart", DisplayName);
    }

    /// <summary>
    /// Also used by the loop condition in MonitorAsync.
    /// </summary>
    private const int MaxFailedProbes = 3;

    /// <summary>
    /// Waits at most ExitCodeWait for the exit code; gives null on timeout or when the process
    /// state cannot be read.
    /// </summary>
    private async Task<int?> ExitCodeAsync(IChildProcess process)
    {
        try { return await process.WaitForExitAsync().WaitAsync(_options.ExitCodeWait, _time); }
        catch (Exception ex) when (ex is TimeoutException or InvalidOperationException or System.ComponentModel.Win32Exception) { return null; }
    }

    /// <summary>Übernimmt die Prozess-IDs der Kindprozesse, siehe
    /// <see cref="IChildProcess.TrackDescendants"/>.</summary>
    private void Track(IChildProcess process)
    {
        // Descendants are refreshed first, then the whole PID array is replaced.
        process.TrackDescendants();
        _pids = process.ProcessIds.ToArray();
    }

    /// <summary>GET der Health-URL: Status, <b>null</b> wenn das
    /// Backend nicht antwortet.</summary>
    private Task<HttpStatusCode?> HealthAsync(Uri healthUrl, CancellationToken ct) =>
        _http.ProbeAsync(healthUrl, ApiKey, ct);

    /// <summary>Der zu startende Backend-Aufruf.</summary>
    /// <param name="BaseUrl">Die Basis-URL des Backends.</param>
    /// <param name="HealthUrl">Die Bereitschafts-URL.</param>
    /// <param name="Detail">Kurzbeschreibung für das Log.</param>
    protected sealed record StartSpec(
        string Executable,
        IReadOnlyList<string> Arguments,
        IReadOnlyDictionary<string, string> Environment,
        Uri BaseUrl,
        Uri HealthUrl,
        string Detail);
}
