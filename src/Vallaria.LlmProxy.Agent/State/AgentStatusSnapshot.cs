/*
 * Builds a snapshot of the agent's runtime state, stores it as JSON and keeps that file current.
 * StatusWriter runs as a background service and subscribes to the runtime's Changed handler, which
 * only sets a dirty flag. A loop checks every 250 ms and writes when that flag was set or the
 * configured interval has elapsed. Each write uses Capture to read the runtime state, model report
 * and backend, then Write serializes the snapshot and hands it to AtomicFile. On shutdown, one
 * last snapshot with Running false is written. TryRead is the reader side and returns null instead
 * of throwing.
 */
using System.Text.Json;
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Switching;
using Vallaria.LlmProxy.Contracts.Messages;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.State;

public sealed record AgentStatusSnapshot(
    DateTimeOffset UpdatedAt,
    int Pid,
    string AgentVersion,
    bool Running,
    bool Connected,
    DateTimeOffset? ConnectedSince,
    string? LastDisconnectReason,
    DateTimeOffset? LastDisconnectAt,
    string? FatalError,
    DesiredState Desired,
    AgentReportedState State,
    string? PauseReason,
    string? UserPauseReason,
    string? ForeignGpuProcess,
    bool AcceptsRequests,
    string Backend,
    string? BackendUrl,
    DateTimeOffset? ActiveUntil,
    IReadOnlyList<ModelInfo> Models,
    IReadOnlyList<GpuInfo> Gpus,
    double? TokensPerSecond,
    IReadOnlyList<ModelInfo>? Standby = null,
    SwitchStatus? Switching = null);

/// <summary>
/// Atomare Statusdatei mit dem Runtime-Zustand des Agents; Leser lesen nur.
/// </summary>
public static class StatusFile
{
    /// <summary>
    /// Shares the config file's serializer settings, so Write and TryRead use the same JSON shape.
    /// </summary>
    private static readonly JsonSerializerOptions Options = AgentConfigFile.JsonOptions;

    public static void Write(string path, AgentStatusSnapshot snapshot) =>
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(snapshot, Options));

    public static AgentStatusSnapshot? TryRead(string path)
    {
        try
        {
            // A missing file gives null, and so does a file that is unreadable or holds malformed
            // JSON; other exception types still propagate.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<AgentStatusSnapshot>(File.ReadAllText(path), Options)
                : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static AgentStatusSnapshot Capture(
        AgentRuntimeState runtime,
        IModelReport report,
        IBackend backend,
        TimeProvider time,
        bool running)
    {
        // Lists() is called once, so Loaded and Standby below come from the same result.
        var lists = report.Lists();
        // Effective is read once, so State, PauseReason and AcceptsRequests all come from the same
        // value.
        var effective = runtime.Effective;
        return new AgentStatusSnapshot(
            UpdatedAt: time.GetUtcNow(),
            Pid: Environment.ProcessId,
            AgentVersion: AgentVersion.Current,
            Running: running,
            Connected: runtime.Connected,
            ConnectedSince: runtime.ConnectedSince,
            LastDisconnectReason: runtime.LastDisconnectReason,
            LastDisconnectAt: runtime.LastDisconnectAt,
            FatalError: runtime.FatalError,
            Desired: runtime.Desired,
            State: effective.Reported,
            PauseReason: effective.PauseReason,
            UserPauseReason: runtime.UserPauseReason,
            ForeignGpuProcess: runtime.ForeignProcess,
            AcceptsRequests: effective.AcceptsRequests,
            Backend: runtime.Local.Backend.ToString().ToLowerInvariant(),
            BackendUrl: backend.BaseUrl?.ToString(),
            ActiveUntil: runtime.ActiveUntil,
            Models: lists.Loaded,
            Gpus: runtime.Gpus,
            TokensPerSecond: runtime.TokensPerSecond,
            Standby: lists.Standby,
            Switching: report.Switching());
    }
}

/// <summary>
/// Aktualisiert periodisch und bei jeder Statusänderung. Schreibfehler
/// werden nur als Debug-Logs ausgegeben.
/// </summary>
public sealed class StatusWriter : BackgroundService
{
    private readonly AgentPaths _paths;
    private readonly AgentRuntimeState _runtime;
    private readonly IBackend _backend;
    private readonly IModelReport _report;
    private readonly AgentRuntimeOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<StatusWriter> _logger;
    /// <summary>
    /// 1 means a change is waiting to be written and 0 means none. It is an int so Interlocked can
    /// set and clear it across the thread raising Changed and the write loop.
    /// </summary>
    private int _dirty;

    public StatusWriter(
        AgentPaths paths,
        AgentRuntimeState runtime,
        IBackend backend,
        IModelReport report,
        AgentRuntimeOptions options,
        TimeProvider time,
        ILogger<StatusWriter> logger)
    {
        _paths = paths;
        _runtime = runtime;
        _backend = backend;
        _report = report;
        _options = options;
        _time = time;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The subscription is removed in the finally block, so MarkDirty is not called after the
        // loop has ended.
        _runtime.Changed += MarkDirty;
        try
        {
            // MinValue makes the interval check true on the first pass, so a status file appears
            // right after start.
            var lastWrite = DateTimeOffset.MinValue;
            while (!stoppingToken.IsCancellationRequested)
            {
                var now = _time.GetUtcNow();
                // The flag is cleared before writing, so a change during the write sets it again
                // and the next pass writes again. Example: with a 5 s interval and no changes, a
                // write happens every 5 s; a change is written within about 250 ms.
                if (Interlocked.Exchange(ref _dirty, 0) == 1 || now - lastWrite >= _options.StatusWriteInterval)
                {
                    Write(running: true);
                    lastWrite = now;
                }

                try
                {
                    // The delay runs on the injected TimeProvider. Cancellation here ends the loop
                    // without an exception.
                    await Task.Delay(TimeSpan.FromMilliseconds(250), _time, stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
            }
        }
        finally
        {
            _runtime.Changed -= MarkDirty;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // The base call cancels the loop and waits for it to finish, so a loop write with running
        // true cannot overwrite the final write below.
        await base.StopAsync(cancellationToken);
        Write(running: false);
    }

    private void MarkDirty() => Interlocked.Exchange(ref _dirty, 1);

    private void Write(bool running)
    {
        try
        {
            // Only IO and access errors are caught here; exceptions from Capture or serialization
            // are not.
            StatusFile.Write(_paths.StatusFile, StatusFile.Capture(_runtime, _report, _backend, _time, running));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug("status.json nicht schreibbar: {Error}", ex.Message);
        }
    }
}
