/*
 * Runs two polling loops side by side until the host stops. One reads the pause file and stores
 * the result as the user pause in the shared runtime state. The other queries GPU data and stores
 * it; when the guard is enabled, it also builds a sample for the GPU guard and copies the guard's
 * blocked state into the runtime state. A failed pass in either loop is logged and skipped, so the
 * loop keeps running. Both loops wait on the injected TimeProvider and end once cancellation
 * interrupts a wait.
 */
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Relay;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.State;

/// <summary>
/// Lokale Bedingungen des Agenten: zwei Schleifen prüfen periodisch die
/// Pausedatei und die GPU-Belegung und schreiben das Ergebnis in den
/// Laufzeitzustand.
/// </summary>
public sealed class ConditionMonitor : BackgroundService
{
    private readonly AgentConfig _config;
    private readonly AgentPaths _paths;
    private readonly AgentRuntimeState _runtime;
    private readonly NvidiaSmi _nvidiaSmi;
    private readonly GpuGuard _guard;
    private readonly IBackend _backend;
    private readonly SlotManager _slots;
    private readonly AgentRuntimeOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<ConditionMonitor> _logger;

    public ConditionMonitor(
        AgentConfig config,
        AgentPaths paths,
        AgentRuntimeState runtime,
        NvidiaSmi nvidiaSmi,
        GpuGuard guard,
        IBackend backend,
        SlotManager slots,
        AgentRuntimeOptions options,
        TimeProvider time,
        ILogger<ConditionMonitor> logger)
    {
        _config = config;
        _paths = paths;
        _runtime = runtime;
        _nvidiaSmi = nvidiaSmi;
        _guard = guard;
        _backend = backend;
        _slots = slots;
        _options = options;
        _time = time;
        _logger = logger;
    }

    /// <summary>Ein Durchlauf des Pausedatei-Takts.</summary>
    public void CheckPauseFile()
    {
        // The current time comes from the injected TimeProvider rather than the system clock, the
        // same clock the loop delays use.
        _runtime.SetUserPause(PauseFile.ReadActive(_paths.PauseFile, _time.GetUtcNow()));
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // ExecuteAsync completes only after both loops have returned, which happens only on
        // cancellation.
        return Task.WhenAll(
            PauseLoopAsync(stoppingToken),
            GpuLoopAsync(stoppingToken));
    }

    private async Task PauseLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                CheckPauseFile();
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Pausedatei nicht prüfbar: {Error}", ex.Message);
            }

            // DelayAsync returns false on cancellation, so the loop ends without throwing.
            if (!await DelayAsync(_options.PauseCheckInterval, ct))
            {
                return;
            }
        }
    }

    private async Task GpuLoopAsync(CancellationToken ct)
    {
        // Clamped to at least one second: a configured 0 or -5 gives a 1 s interval instead of a
        // tight loop.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _config.GpuGuard.IntervalSeconds));
        var ownPid = Environment.ProcessId;
        var settings = new GpuGuardSettings(
            _config.GpuGuard.AllowProcesses,
            TimeSpan.FromSeconds(_config.GpuGuard.ClearSeconds),
            _config.GpuGuard.ForeignUtilizationPercent);

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var gpus = await _nvidiaSmi.QueryGpusAsync(ct);
                // The GPU list is stored on every pass, even when the guard is disabled.
                _runtime.SetGpus(gpus);

                if (_config.GpuGuard.Enabled)
                {
                    var processes = await _nvidiaSmi.QueryComputeAppsAsync(ct);
                    // The agent's own PID and the backend's current process IDs are read on each
                    // pass, so these processes never count as foreign.
                    var ownPids = new[] { ownPid }
                        .Concat(_backend.OwnProcessIds)
                        .ToArray();
                    // Hochlast zählt nur, wenn das Backend läuft und der Agent
                    // zuletzt keine Anfrage bearbeitet hat.
                    var agentIdle = _runtime.Local.Backend == BackendHealth.Up
                        && _slots.IsIdle(GpuGuard.AgentIdleAfter);
                    _guard.Update(new GpuSample(processes, ownPids, gpus, agentIdle), settings);
                    // Copied on every pass, whether or not Update reported a change.
                    _runtime.SetForeignGpu(
                        _guard.IsBlocked,
                        _guard.BlockedSince,
                        _guard.ForeignProcess,
                        _guard.Reason);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only a cancellation from the stopping token ends the loop here; any other
                // OperationCanceledException falls through to the warning below.
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("GPU-Abfrage fehlgeschlagen: {Error}", ex.Message);
            }

            if (!await DelayAsync(interval, ct))
            {
                return;
            }
        }
    }

    private async Task<bool> DelayAsync(TimeSpan delay, CancellationToken ct)
    {
        try
        {
            // Waiting through the TimeProvider lets a fake clock drive both loops.
            await Task.Delay(delay, _time, ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
