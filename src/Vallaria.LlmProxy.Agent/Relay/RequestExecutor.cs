/*
 * Runs relay requests against the backend, each holding one model slot from acceptance until its
 * forwarding task ends. HandleAsync validates a request, checks the runtime state and takes a slot
 * from SlotManager, then registers an InFlight entry keyed by RequestId and starts RunAsync on the
 * thread pool. The InFlight object carries the cancellation source, the one-time abort reason and
 * the started flag, and it is the context BackendForwarder works through. Deadlines, server
 * cancels, pause/drain/shutdown fristen and AbortAll all cancel through InFlight.Abort. RunAsync's
 * finally block is the single place that removes the entry, returns the slot and disposes the
 * flight.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>
/// Führt Aufträge aus. Ein Auftrag trägt genau einen Slot bis zur letzten Antwort-Byte
/// oder bis er stirbt – nicht länger.
/// </summary>
public sealed class RequestExecutor
{
    /// <summary>
    /// Holds every accepted request by RequestId with ordinal comparison; WaitIdleAsync and the
    /// abort loops read it while other threads add and remove entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, InFlight> _inFlight = new(StringComparer.Ordinal);

    private SlotManager _slots;

    private BackendForwarder _forwarder;

    private AgentRuntimeState _runtime;

    private Func<AgentMessage, Task<bool>> _send;

    private TimeProvider _time;

    private ILogger _logger;

    /// <summary>Anzahl der laufenden Aufträge.</summary>
    public int Count => _inFlight.Count;

    public RequestExecutor(
        SlotManager slots,
        BackendForwarder forwarder,
        AgentRuntimeState runtime,
        Func<AgentMessage, Task<bool>> send,
        TimeProvider time,
        ILogger logger)
    {
        _slots = slots;
        _forwarder = forwarder;
        _runtime = runtime;
        _send = send;
        _time = time;
        _logger = logger;
    }

    /// <summary>
    /// Nimmt einen Auftrag entgegen. Ablehnungen werden sofort gemeldet; angenommene laufen
    /// von selbst zu Ende.
    /// </summary>
    public async Task HandleAsync(RequestMessage request)
    {
        // A request without an id gets no reply, because an ErrorMessage would have nothing to
        // refer to.
        if (string.IsNullOrEmpty(request.RequestId))
        {
            _logger.LogWarning("Auftrag ohne requestId ignoriert");
        }
        else if (string.IsNullOrWhiteSpace(request.Alias))
        {
            _logger.LogWarning("Auftrag {RequestId} ohne Alias abgelehnt", request.RequestId);
            await _send(new ErrorMessage(request.RequestId, 400, "Request without alias", Retryable: false));
        }
        else if (request.Body.ValueKind != JsonValueKind.Object)
        {
            _logger.LogWarning("Auftrag {RequestId} ohne gültigen Body abgelehnt", request.RequestId);
            await _send(new ErrorMessage(request.RequestId, 400, "Request body must be a JSON object", Retryable: false));
        }
        else
        {
            EffectiveState effective = _runtime.Effective;
            // Non-accepting states are answered before a slot is touched, so a rejection never has
            // to give a slot back.
            if (!effective.AcceptsRequests)
            {
                await RejectAsync(request.RequestId, effective.Reject);
                return;
            }

            // Only the Acquired result falls through the switch; every other case has already sent
            // its error and returned.
            switch (_slots.Acquire(request.Alias))
            {
                case SlotAcquire.Unknown:
                    {
                        _logger.LogWarning("Auftrag {RequestId} für nicht konfigurierten Alias {Alias}", request.RequestId, request.Alias);
                        await _send(new ErrorMessage(request.RequestId, 404, "Alias '" + request.Alias + "' not served by this agent"));
                        return;
                    }

                case SlotAcquire.NotLoaded:
                    {
                        _logger.LogInformation("Auftrag {RequestId} abgelehnt: {Alias} ist nicht geladen", request.RequestId, request.Alias);
                        await _send(new ErrorMessage(request.RequestId, 503, "Model not loaded (switching)"));
                        return;
                    }

                case SlotAcquire.Full:
                    {
                        _logger.LogInformation("Auftrag {RequestId} abgelehnt: alle Slots für {Alias} belegt", request.RequestId, request.Alias);
                        await _send(new ErrorMessage(request.RequestId, 429, "All slots busy"));
                        return;
                    }
            }

            InFlight flight = new InFlight(request, _send);
            // A RequestId that is already in flight is dropped without a reply; the slot taken
            // just before is returned and the unused flight disposed.
            if (!_inFlight.TryAdd(request.RequestId, flight))
            {
                _slots.Release(request.Alias);
                flight.Dispose();
            }
            else
            {
                // A positive remaining time arms a one-shot timer; zero or less aborts at once, so
                // RunAsync starts with a cancelled token and reports nothing for a Deadline
                // reason.
                TimeSpan remaining = RemainingTime(request, _time.GetUtcNow());
                if (remaining > TimeSpan.Zero)
                {
                    flight.AbortAfter(remaining, AbortReason.Deadline, _time);
                }
                else
                {
                    flight.Abort(AbortReason.Deadline);
                }

                // Task.Run lets HandleAsync return without waiting for the forwarding; Task stays
                // null until this assignment, which WaitIdleAsync has to tolerate.
                flight.Task = Task.Run(() => RunAsync(flight));
                // Re-checks the running-abort frist right after registration, so a flight added
                // once AbortRunningAt has already passed is cancelled as well.
                ApplyDeadlines(_runtime.Effective, _time.GetUtcNow());
            }
        }
    }

    /// <summary>
    /// TimeoutMs wins over Deadline when present, and a negative value is clamped to zero. Example:
    /// TimeoutMs 30000 gives 30 s regardless of Deadline; without it, a Deadline 2 s after
    /// receivedAt gives 2 s, and one already past gives a negative span.
    /// </summary>
    internal static TimeSpan RemainingTime(RequestMessage request, DateTimeOffset receivedAt)
    {
        if (!request.TimeoutMs.HasValue)
        {
            return request.Deadline - receivedAt;
        }

        return TimeSpan.FromMilliseconds(Math.Max(0L, request.TimeoutMs.GetValueOrDefault()));
    }

    /// <summary>Bricht einen Auftrag auf Anweisung des Servers ab.</summary>
    public void Cancel(string requestId)
    {
        if (_inFlight.TryGetValue(requestId, out InFlight? flight))
        {
            _logger.LogInformation("Auftrag {RequestId} vom Server abgebrochen", requestId);
            flight.Abort(AbortReason.ServerCancel);
        }
    }

    /// <summary>
    /// Bricht laufende Aufträge ab, wenn die im Zustand zugesicherte Frist abgelaufen ist.
    /// </summary>
    public void ApplyDeadlines(EffectiveState effective, DateTimeOffset now)
    {
        if (!effective.AbortRunningAt.HasValue)
        {
            return;
        }

        // Before AbortRunningAt nothing happens; from that moment on every call aborts all flights
        // still registered.
        DateTimeOffset deadline = effective.AbortRunningAt.GetValueOrDefault();
        if (now < deadline)
        {
            return;
        }

        AbortReason reason;
        switch (effective.AbortKind)
        {
            case RejectKind.Drain:
                reason = AbortReason.Drain;
                break;
            case RejectKind.Shutdown:
                reason = AbortReason.Shutdown;
                break;
            // Any AbortKind other than Drain or Shutdown is treated as a pause.
            default:
                reason = AbortReason.Pause;
                break;
        }
        foreach (InFlight flight in _inFlight.Values)
        {
            // Abort returns true only for the first abort of a flight, so repeated calls log each
            // request once.
            if (flight.Abort(reason))
            {
                _logger.LogInformation("Auftrag {RequestId} nach Ablauf der Frist abgebrochen ({Reason})", flight.Request.RequestId, reason);
            }
        }
    }

    /// <summary>Bricht alle Aufträge ab – beim Shutdown.</summary>
    public void AbortAll(AbortReason reason)
    {
        foreach (InFlight flight in _inFlight.Values)
        {
            flight.Abort(reason);
        }
    }

    /// <summary>
    /// Wartet, bis keine Aufträge mehr laufen. Aufträge kommen im selben Takt dazu wie welche
    /// fertig werden, deshalb wird wiederholt geprüft.
    /// </summary>
    public async Task WaitIdleAsync(CancellationToken ct)
    {
        // Waits on a snapshot of the tasks and loops, since requests accepted meanwhile are not in
        // that snapshot.
        while (!_inFlight.IsEmpty)
        {
            Task[] tasks = _inFlight.Values.Select(f => f.Task).OfType<Task>().ToArray();
            // Entries exist briefly before their Task is assigned; the short delay covers that gap
            // instead of spinning.
            if (tasks.Length == 0)
            {
                await Task.Delay(10, ct);
                continue;
            }

            await Task.WhenAll(tasks).WaitAsync(ct);
        }
    }

    private async Task RunAsync(InFlight flight)
    {
        RequestMessage request = flight.Request;
        try
        {
            try
            {
                // Forwarding gets the flight as context, which lets the forwarder send messages
                // and mark the response as started.
                ForwardResult forwardResult = await _forwarder.ForwardAsync(request, flight, flight.Token);
                if (forwardResult.CompletionTokens is { } completionTokens)
                {
                    _runtime.RecordThroughput(completionTokens, forwardResult.Duration);
                }
            }
            catch (OperationCanceledException) when (flight.Token.IsCancellationRequested)
            {
                await ReportAbortAsync(flight);
            }
            catch (Exception ex)
            {
                _logger.LogError("Auftrag {RequestId} fehlgeschlagen: {ErrorType}", request.RequestId, ex.GetType().Name);
                // The error is marked retryable only while nothing has been sent back yet.
                await _send(new ErrorMessage(request.RequestId, 500, "Agent error", !flight.Started));
            }
        }
        finally
        {
            // Every accepted request ends here exactly once, so each Acquired slot is released
            // once and the entry disappears before the slot becomes free.
            _inFlight.TryRemove(request.RequestId, out _);
            _slots.Release(request.Alias);
            flight.Dispose();
        }
    }

    private async Task ReportAbortAsync(InFlight flight)
    {
        string requestId = flight.Request.RequestId;
        string? text;
        switch (flight.Reason)
        {
            case AbortReason.Pause:
                text = "pause";
                break;
            case AbortReason.Drain:
                text = "drain";
                break;
            case AbortReason.Shutdown:
                text = "shutdown";
                break;
            // Deadline and ServerCancel map to no text, so those aborts send no message from here.
            default:
                text = null;
                break;
        }
        if (text == null)
        {
            return;
        }

        // Before the first response bytes the request is handed back as released; after that, the
        // partial response can only be ended with a 503 error.
        if (!flight.Started)
        {
            await _send(new ReleasedMessage(requestId, text));
        }
        else
        {
            await _send(new ErrorMessage(requestId, 503, "Aborted by agent (" + text + ")"));
        }
    }

    private Task RejectAsync(string requestId, RejectKind kind)
    {
        _logger.LogInformation("Auftrag {RequestId} abgelehnt ({Reason})", requestId, kind);
        switch (kind)
        {
            case RejectKind.Pause:
                return _send(new ReleasedMessage(requestId, "pause"));
            case RejectKind.Drain:
                return _send(new ReleasedMessage(requestId, "drain"));
            case RejectKind.Shutdown:
                return _send(new ReleasedMessage(requestId, "shutdown"));
            // Any other reject kind means the backend is not ready and is reported as a plain 503
            // error.
            default:
                return _send(new ErrorMessage(requestId, 503, "Backend not ready"));
        }
    }

    /// <summary>Ein laufender Auftrag samt Abbruchgrund und Fristtimer.</summary>
    private sealed class InFlight : IForwardContext, IDisposable
    {
        private readonly Func<AgentMessage, Task<bool>> _send;

        private readonly CancellationTokenSource _cts = new();

        /// <summary>
        /// Stays 0 until Abort stores the first reason; CompareExchange makes later reasons lose.
        /// </summary>
        private int _reason;

        /// <summary>
        /// Set to 1 by MarkStarted and read with Volatile so the aborting thread sees it.
        /// </summary>
        private int _started;

        private ITimer? _deadlineTimer;

        public InFlight(RequestMessage request, Func<AgentMessage, Task<bool>> send)
        {
            _send = send;
            Request = request;
        }

        public RequestMessage Request { get; }

        public string RequestId => Request.RequestId;

        public CancellationToken Token => _cts.Token;

        public Task? Task { get; set; }

        public AbortReason Reason => (AbortReason)Volatile.Read(in _reason);

        public bool Started => Volatile.Read(in _started) == 1;

        public void MarkStarted()
        {
            Volatile.Write(ref _started, 1);
        }

        public Task<bool> SendAsync(AgentMessage message)
        {
            return _send(message);
        }

        /// <summary>Setzt den Abbruchgrund einmalig und bricht ab. Liefert false, wenn schon abgebrochen.</summary>
        public bool Abort(AbortReason reason)
        {
            if (Interlocked.CompareExchange(ref _reason, (int)reason, 0) != 0)
            {
                return false;
            }

            try
            {
                // Abort can race with Dispose, from the deadline timer or a late cancel, so a
                // disposed source is ignored.
                _cts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            return true;
        }

        public void AbortAfter(TimeSpan delay, AbortReason reason, TimeProvider time)
        {
            // One-shot timer: the period is infinite, and its callback goes through Abort, so the
            // first reason still wins.
            _deadlineTimer = time.CreateTimer(_ => Abort(reason), null, delay, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            // Stopping the timer first keeps a pending deadline from firing into a disposed
            // source.
            _deadlineTimer?.Dispose();
            _cts.Dispose();
        }
    }
}
