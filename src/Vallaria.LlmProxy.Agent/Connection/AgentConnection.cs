/*
 * Keeps one WebSocket session with the server alive and reports how it ended. RunAsync connects
 * and runs a challenge, hello and welcome handshake under one connect timeout. It then starts two
 * loops. The receive loop routes server messages to the runtime state, the request executor and
 * the model report. The tick loop recomputes state, applies request deadlines and sends
 * heartbeats, both on a schedule and when a state change kicks it. Every send after the handshake
 * goes through one lock, and the caller decides from the returned ConnectionResult whether to
 * reconnect.
 */
using System.Buffers;
using System.Net.WebSockets;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Agent.Switching;
using Vallaria.LlmProxy.Contracts;
using Vallaria.LlmProxy.Contracts.Messages;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Connection;

/// <summary>Ergebnis einer Verbindungsphase: ob der Server den Agenten angenommen hat und warum die Verbindung endete.</summary>
/// <param name="Welcomed">Ob der Server den Hello angenommen hat.</param>
/// <param name="Reason">Warum die Verbindung endete.</param>
/// <param name="ConnectedFor">Wie lange die Sitzung nach dem Welcome bestand.</param>
public sealed record ConnectionResult(bool Welcomed, string Reason, TimeSpan ConnectedFor = default)
{
    /// <summary>
    /// Ob der Server die Verbindung aus einem Grund abgelehnt hat, der ein Neuverbinden nicht lohnt.
    /// </summary>
    public bool Fatal => IsFatal(Reason);

    /// <summary>Ob ein Close-Grund zu diesen Gründen gehört.</summary>
    /// <param name="reason">Der Close-Grund, wie ihn der Server sendet.</param>
    public static bool IsFatal(string? reason) =>
        reason is "revoked" or "auth_failed" or "protocol_unsupported";
}

/// <summary>Identität des Agenten: dauerhaft vergebene ID, Serveradresse und privater Schlüssel.</summary>
/// <param name="AgentId">Dauerhaft vergebene ID.</param>
/// <param name="Server">Serveradresse.</param>
/// <param name="Key">Privater Schlüssel.</param>
public sealed record AgentIdentity(Guid AgentId, string Server, System.Security.Cryptography.ECDsa Key);

/// <summary>
/// Hält eine WebSocket-Verbindung zum Server, solange sie lebt: Handshake, Empfangsschleife, Ticker und selbst angestoßene Heartbeats.
/// Beendet sich die Verbindung, kehrt RunAsync mit einem Grund zurück — die Aufrufer setzen das Neuverbinden auf.
/// </summary>
public sealed class AgentConnection
{
    private readonly AgentIdentity _identity;
    private readonly AgentConfig _config;
    private readonly IWebSocketConnector _connector;
    private readonly AgentRuntimeState _runtime;
    private readonly SlotManager _slots;
    private readonly IModelReport _report;
    private readonly BackendForwarder _forwarder;
    private readonly AgentRuntimeOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _logger;

    /// <summary>
    /// Serialises writes: the tick loop's heartbeats and the executor's replies both send on the
    /// same socket, and a WebSocket allows one send at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Wake-up signal for the tick loop. Capacity 1 with DropWrite folds any number of state
    /// changes made before the loop reads into one pending signal, and writing never blocks the
    /// caller.
    /// </summary>
    private readonly System.Threading.Channels.Channel<bool> _kick =
        System.Threading.Channels.Channel.CreateBounded<bool>(new System.Threading.Channels.BoundedChannelOptions(capacity: 1)
        {
            FullMode = System.Threading.Channels.BoundedChannelFullMode.DropWrite,
        });

    /// <summary>
    /// Set as soon as the connection is made; SendAsync reads it and treats a closed or disposed
    /// socket as an unsent message.
    /// </summary>
    private WebSocket? _socket;

    /// <summary>Erzeugt die Verbindung mit ihren Helfergrößen.</summary>
    /// <param name="identity">Identität des Agenten.</param>
    /// <param name="config">Ausgelesene Agent-Einstellungen.</param>
    /// <param name="connector">WebSocket-Verbindungsaufbau.</param>
    /// <param name="runtime">Gemeinsamer Laufzeitzustand des Agenten.</param>
    /// <param name="slots">Anfrageplätze.</param>
    /// <param name="report">Modelllisten-Berichte.</param>
    /// <param name="forwarder">Backend-Weiterleitung.</param>
    /// <param name="options">Laufzeitoptionen.</param>
    /// <param name="time">Zeitquelle.</param>
    /// <param name="logger">Protokoll.</param>
    public AgentConnection(AgentIdentity identity, AgentConfig config, IWebSocketConnector connector, AgentRuntimeState runtime,
        SlotManager slots, IModelReport report, BackendForwarder forwarder, AgentRuntimeOptions options, TimeProvider time, ILogger logger)
    {
        _identity = identity;
        _config = config;
        _connector = connector;
        _runtime = runtime;
        _slots = slots;
        _report = report;
        _forwarder = forwarder;
        _options = options;
        _time = time;
        _logger = logger;
    }

    /// <summary>Verbindet, begrüßt den Server und bleibt verbunden, bis gestoppt wird, der Server schließt oder die Verbindung abreißt.</summary>
    /// <param name="stopping">Signal zum Beenden des Dienstes.</param>
    public async Task<ConnectionResult> RunAsync(CancellationToken stopping)
    {
        var uri = ServerUris.ConnectUri(_identity.Server);
        WebSocket socket;
        WelcomeMessage? welcome;
        using (var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(stopping))
        {
            // One budget covers both the connect and the handshake, so a server that accepts the
            // socket but never sends a challenge also times out.
            handshakeCts.CancelAfter(_options.ConnectTimeout);
            try
            {
                _socket = socket = await _connector.ConnectAsync(uri, handshakeCts.Token);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                // Only cancellation from the service stopping is reported as "stopping"; a
                // CancelAfter timeout reaches the next filter as OperationCanceledException and
                // reads "connect failed".
                return new ConnectionResult(false, "stopping");
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or OperationCanceledException or IOException or InvalidOperationException)
            {
                return new ConnectionResult(false, "connect failed: " + ex.Message);
            }

            try
            {
                welcome = await HandshakeAsync(socket, handshakeCts.Token);
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
                // Each failed handshake path disposes the socket itself, because the using block
                // below only covers a successful welcome.
                socket.Dispose();
                return new ConnectionResult(false, "stopping");
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or MessageTooLargeException)
            {
                socket.Dispose();
                return new ConnectionResult(false, "handshake failed: " + ex.Message);
            }

            if (welcome is null)
            {
                // A missing welcome usually means the server closed the socket, so its close
                // description becomes the reason; values such as "auth_failed" then make
                // ConnectionResult.Fatal true and stop reconnecting.
                var reason = socket.CloseStatusDescription ?? "no welcome";
                socket.Dispose();
                return new ConnectionResult(false, reason);
            }
        }

        using (socket)
        {
            _logger.LogInformation("Verbunden mit {Uri} als Agent {AgentId}", uri, _identity.AgentId);
            var welcomedAt = _time.GetUtcNow();
            _runtime.OnWelcome(welcome);

            // The executor gets SendAsync as its send delegate, so its replies share the send lock
            // with heartbeats.
            var executor = new RequestExecutor(_slots, _forwarder, _runtime, SendAsync, _time, _logger);
            using var sessionCts = new CancellationTokenSource();
            // State changes kick the tick loop into an immediate heartbeat; the handler is removed
            // again in the finally block so it stops firing once this session ends.
            _runtime.StateChanged += Kick;

            Task? receive = null;
            Task? tick = null;
            string reasonText;
            try
            {
                // Erste Meldung unmittelbar nach dem Handshake.
                await SendHeartbeatAsync();

                // The initial heartbeat above is sent before either loop starts, so the server
                // learns the effective state before any request can arrive.
                var receiveLoop = ReceiveLoopAsync(socket, executor, sessionCts.Token);
                receive = receiveLoop;
                tick = TickLoopAsync(executor, sessionCts.Token);

                // This task never finishes on its own; it ends as cancelled when stopping fires,
                // and WhenAny returns it without throwing.
                var stop = Task.Delay(Timeout.Infinite, stopping);
                if (await Task.WhenAny(receiveLoop, stop) == stop)
                {
                    reasonText = "shutdown";
                    await ShutdownAsync(socket, executor, receiveLoop);
                }
                else
                {
                    // When the receive loop ends first, its returned string is the reason, for
                    // example "closed by server" or "connection lost: ...".
                    reasonText = await receiveLoop;
                }
            }
            finally
            {
                _runtime.StateChanged -= Kick;
                // Order matters: pending requests are aborted first, then cancelling the session
                // ends both loops, and Suppress swallows their expected exceptions so the reason
                // above is kept.
                executor.AbortAll(AbortReason.ConnectionLost);
                await sessionCts.CancelAsync();
                if (tick is not null)
                {
                    await Suppress(tick);
                }

                if (receive is not null)
                {
                    await Suppress(receive);
                }
            }

            // Welcomed is true on every path past the handshake; ConnectedFor is measured from the
            // moment the welcome arrived.
            return new ConnectionResult(true, reasonText, _time.GetUtcNow() - welcomedAt);
        }
    }

    /// <summary>
    /// Writes directly on the socket and bypasses the send lock; the executor and tick loop, which
    /// also send, only start after this returns.
    /// </summary>
    private async Task<WelcomeMessage?> HandshakeAsync(WebSocket socket, CancellationToken ct)
    {
        var first = await ReceiveAsync(socket, ct);
        if (first.Message is not ChallengeMessage challenge)
        {
            // A close frame also produces a null message here, so a server that closes instead of
            // sending a challenge ends in a null welcome.
            return null;
        }

        var lists = _report.Lists();
        // The signature binds the server's nonce to this agent's ID and the server host, and the
        // hello also carries hardware and the loaded and standby model lists.
        var hello = new HelloMessage(
            Version: 1,
            AgentId: _identity.AgentId,
            Signature: AgentSignature.SignChallenge(_identity.Key, challenge.Nonce, _identity.AgentId,
                AgentSignature.HostOf(new Uri(_identity.Server))),
            AgentVersion.Current,
            HardwareProbe.Describe(_runtime.Gpus),
            lists.Loaded,
            lists.Standby);
        await socket.SendAsync(LlmProxyJson.SerializeToUtf8(hello), WebSocketMessageType.Text, endOfMessage: true, ct);

        var reply = await ReceiveAsync(socket, ct);
        // Any reply other than a welcome, including a close, yields null.
        return reply.Message as WelcomeMessage;
    }

    private async Task ShutdownAsync(WebSocket socket, RequestExecutor executor, Task receive)
    {
        var grace = TimeSpan.FromSeconds(_config.ShutdownGraceSeconds);
        _logger.LogInformation("Dienst wird beendet: {Count} laufende Anfrage(n), Frist {Grace} s", executor.Count, grace.TotalSeconds);
        // The runtime learns the deadline first, so later heartbeats can report it while requests
        // drain.
        _runtime.BeginShutdown(_time.GetUtcNow() + grace);

        // Waits three seconds beyond the grace period. With ShutdownGraceSeconds 30, the runtime
        // deadline is 30 s from now and the wait gives up after 33 s.
        using (var wait = new CancellationTokenSource(grace + TimeSpan.FromSeconds(3)))
        {
            try
            {
                await executor.WaitIdleAsync(wait.Token);
            }
            catch (OperationCanceledException)
            {
                // A timeout only logs; the socket is closed regardless, and the abort in
                // RunAsync's finally ends whatever is still running.
                _logger.LogWarning("Laufende Anfragen nicht rechtzeitig beendet");
            }
        }

        await CloseAsync(socket, WebSocketCloseStatus.NormalClosure, "shutdown");
        // Gives the receive loop up to three seconds to read the server's closing reply before
        // RunAsync cancels it.
        await Task.WhenAny(receive, Task.Delay(TimeSpan.FromSeconds(3)));
    }

    private async Task<string> ReceiveLoopAsync(WebSocket socket, RequestExecutor executor, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var (message, closed) = await ReceiveAsync(socket, ct);
                if (closed)
                {
                    var description = socket.CloseStatusDescription;
                    return description is { Length: > 0 } ? description : "closed by server";
                }

                switch (message)
                {
                    case DesiredMessage desired:
                        _runtime.SetDesired(desired.ToState());
                        break;
                    case RequestMessage request:
                        // Awaited, so the next server message is read only after HandleAsync
                        // returns.
                        await executor.HandleAsync(request);
                        break;
                    case CancelMessage cancel:
                        executor.Cancel(cancel.RequestId);
                        break;
                    case DemandMessage demand:
                        _report.OnDemand(demand);
                        break;
                    // The server may send another welcome during the session; it is applied like
                    // the first one.
                    case WelcomeMessage newerWelcome:
                        _runtime.OnWelcome(newerWelcome);
                        // Message types not listed here are ignored.
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Sitzung beendet — keine Fehlermeldung.
            return "stopped";
        }
        catch (MessageTooLargeException)
        {
            await CloseAsync(socket, WebSocketCloseStatus.MessageTooBig, "message_too_big");
            // The server is told why with the MessageTooBig close status before the session ends.
            return "message too big";
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            return "connection lost: " + ex.Message;
        }
    }

    private async Task TickLoopAsync(RequestExecutor executor, CancellationToken ct)
    {
        // The first periodic heartbeat is due HeartbeatSeconds after the loop starts, because
        // RunAsync has just sent one.
        var nextHeartbeat = _time.GetUtcNow() + TimeSpan.FromSeconds(_runtime.HeartbeatSeconds);
        while (!ct.IsCancellationRequested)
        {
            var kicked = false;
            try
            {
                // Eine wartende Meldung kommt sofort statt erst zur nächsten Taktmarke.
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(_options.TickInterval);
                // Returns true as soon as a kick is pending; when TickInterval passes first, the
                // wait is cancelled and the catch below treats that as a normal tick.
                kicked = await _kick.Reader.WaitToReadAsync(wait.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Taktmarke überschritten — der reguläre Weg.
            }
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // Drains the pending signal; if it stayed in the channel, WaitToReadAsync would return
            // at once on every pass.
            while (_kick.Reader.TryRead(out _))
            {
                kicked = true;
            }

            _runtime.Recompute();
            var now = _time.GetUtcNow();
            // Deadlines are checked against the freshly recomputed effective state on every tick,
            // kicked or not.
            executor.ApplyDeadlines(_runtime.Effective, now);
            if (kicked || now >= nextHeartbeat)
            {
                await SendHeartbeatAsync();
                // The schedule restarts from now, so a kicked heartbeat also delays the periodic
                // one. With HeartbeatSeconds 15 and a kick at t=5, the next regular heartbeat
                // comes at t=20.
                nextHeartbeat = now + TimeSpan.FromSeconds(_runtime.HeartbeatSeconds);
            }
        }
    }

    private void Kick() => _kick.Writer.TryWrite(true);

    private Task<bool> SendHeartbeatAsync()
    {
        var lists = _report.Lists();
        var state = _runtime.Effective;
        var heartbeat = new HeartbeatMessage(state.Reported, state.PauseReason, _runtime.ActiveUntil, _runtime.Gpus, lists.Loaded,
            _runtime.TokensPerSecond is { } tokens ? Math.Round(tokens, 1) : null, lists.Standby);
        return SendAsync(heartbeat);
    }

    /// <summary>
    /// Schreibt eine Nachricht auf die Verbindung; Sendevorgänge laufen nacheinander.
    /// Zurück kommt, ob die Nachricht gesendet wurde.
    /// </summary>
    /// <param name="message">Die Nachricht.</param>
    private async Task<bool> SendAsync(AgentMessage message)
    {
        var socket = _socket;
        if (socket is null)
        {
            return false;
        }

        // Serialising happens before the lock is taken, so only the socket write itself is
        // serialised.
        var payload = LlmProxyJson.SerializeToUtf8(message);
        await _sendLock.WaitAsync();
        try
        {
            // Checked inside the lock because the state can change while a caller waits for
            // another send to finish.
            if (socket.State != WebSocketState.Open)
            {
                return false;
            }

            // Höchstgrenze, damit ein hängender Versand nicht unbegrenzt blockiert.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            await socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, timeout.Token);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException)
        {
            // Failures return false instead of throwing; a lost connection is noticed and reported
            // by the receive loop.
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Nimmt eine ganze Nachricht entgegen (mehrere Rahmen werden zusammengesetzt).</summary>
    /// <param name="socket">Offene Verbindung.</param>
    /// <param name="ct">Abbruchsignal.</param>
    private async Task<(AgentMessage? Message, bool Closed)> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new ArrayBufferWriter<byte>(16 * 1024);
        ValueWebSocketReceiveResult result;
        do
        {
            // Each read asks the buffer for at least 16 KiB of free space, and the buffer grows as
            // frames of one message arrive.
            result = await socket.ReceiveAsync(buffer.GetMemory(16 * 1024), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                // When the server started the close, it is answered here so the closing handshake
                // completes.
                if (socket.State == WebSocketState.CloseReceived)
                {
                    await CloseAsync(socket, WebSocketCloseStatus.NormalClosure);
                }

                return (null, true);
            }

            buffer.Advance(result.Count);
            // The limit is checked after each read, so up to one read beyond MaxMessageBytes is
            // buffered before the message is rejected.
            if (buffer.WrittenCount > _options.MaxMessageBytes)
            {
                throw new MessageTooLargeException();
            }
        }
        while (!result.EndOfMessage);

        return (LlmProxyJson.Deserialize(buffer.WrittenSpan), false);
    }

    /// <summary>Schließt die Verbindung, falls sie noch offen ist; Fehler beim Schließen werden übergangen.</summary>
    /// <param name="socket">Die Verbindung.</param>
    /// <param name="status">Schließschlüssel.</param>
    /// <param name="reason">Grund.</param>
    private async Task CloseAsync(WebSocket socket, WebSocketCloseStatus status, string? reason = null)
    {
        try
        {
            // A close is only attempted while the socket can still send one, and it is capped at
            // five seconds.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                await socket.CloseAsync(status, reason, timeout.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or IOException)
        {
            // Die Verbindung ist ohnehin weg.
        }
    }

    /// <summary>
    /// Only the listed exception types are swallowed; any other failure of a loop still propagates
    /// out of RunAsync's finally block.
    /// </summary>
    private static async Task Suppress(Task task)
    {
        try
        {
            await task;
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or ObjectDisposedException or IOException)
        {
            // Abbruch am Ende wird übergangen.
        }
    }

    /// <summary>
    /// Thrown by ReceiveAsync; the handshake reports it as a failed handshake, and the receive loop
    /// answers it with a MessageTooBig close.
    /// </summary>
    private sealed class MessageTooLargeException : Exception;
}
