// Stand-in for the LLM proxy server (the real one is not part of this repository): enrolls agents with one-time
// tokens, holds their WebSocket connections and relays OpenAI chat requests from clients to them.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Vallaria.LlmProxy.Contracts;
using Vallaria.LlmProxy.Contracts.Availability;
using Vallaria.LlmProxy.Contracts.Messages;

var tokens = new HashSet<string>(StringComparer.Ordinal);
var heartbeatSeconds = 10;
var policy = new AvailabilityPolicy(PolicyMode.Always);
for (var i = 0; i + 1 < args.Length; i++)
{
    switch (args[i])
    {
        case "--token": tokens.Add(args[++i]); break;
        case "--heartbeat-seconds": heartbeatSeconds = int.Parse(args[++i]); break;
        case "--policy":
            policy = JsonSerializer.Deserialize<AvailabilityPolicy>(File.ReadAllText(args[++i]), LlmProxyJson.Options)
                ?? throw new InvalidDataException("policy file is empty");
            break;
    }
}

// --urls is read by ASP.NET itself.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
builder.Logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
var app = builder.Build();
app.UseWebSockets();
var log = app.Logger;

var publicKeys = new ConcurrentDictionary<Guid, string>();
var agents = new ConcurrentDictionary<Guid, AgentSession>();

static IResult Error(int status, string message) => Results.Json(new { error = new { message } }, statusCode: status);

app.MapPost("/agent/v1/enroll", async (HttpContext context) =>
{
    EnrollRequest? request;
    try { request = await JsonSerializer.DeserializeAsync<EnrollRequest>(context.Request.Body, LlmProxyJson.Options); }
    catch (JsonException) { request = null; }
    if (request is null || string.IsNullOrEmpty(request.Token) || string.IsNullOrEmpty(request.PublicKey))
        return Error(400, "invalid enroll request");
    lock (tokens)
    {
        if (!tokens.Remove(request.Token))
            return Error(401, "unknown or already used token");
    }
    var agentId = Guid.NewGuid();
    publicKeys[agentId] = request.PublicKey;
    log.LogInformation("Agent {AgentId} ({Name}, {Version}) registriert", agentId, request.Name, request.AgentVersion);
    return Results.Json(new EnrollResponse(agentId), LlmProxyJson.Options);
});

app.Map("/agent/v1/connect", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var nonce = AgentSignature.CreateNonce();
    await socket.SendAsync(LlmProxyJson.SerializeToUtf8(new ChallengeMessage(nonce)).AsMemory(), WebSocketMessageType.Text, true, context.RequestAborted);
    var (first, _) = await ReceiveAsync(socket, context.RequestAborted);
    // The agent signs the host of its configured server URL; here that is the Host it connected to.
    var host = AgentSignature.HostOf(new Uri($"http://{context.Request.Host}"));
    var reject = first switch
    {
        HelloMessage { Version: not 1 } => "protocol_unsupported",
        HelloMessage hello when publicKeys.TryGetValue(hello.AgentId, out var key)
            && AgentSignature.VerifyChallenge(key, hello.Signature, nonce, hello.AgentId, host) => null,
        HelloMessage => "auth_failed",
        _ => "hello_expected",
    };
    if (reject is not null)
    {
        log.LogWarning("Verbindung abgewiesen: {Reason}", reject);
        using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, reject, closeTimeout.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        return;
    }

    var session = new AgentSession(socket, (HelloMessage)first!);
    agents[session.Hello.AgentId] = session;
    await session.SendAsync(new WelcomeMessage(heartbeatSeconds, new DesiredState(DesiredStateKind.Running, null, null), policy));
    log.LogInformation("Agent {AgentId} verbunden: {Models}", session.Hello.AgentId, string.Join(", ", session.Hello.Models.Select(m => m.Alias)));
    // Ends with the client or with the relay (Ctrl+C), so that shutdown does not wait for the agent.
    using var receiving = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
    try
    {
        while (true)
        {
            var (message, closed) = await ReceiveAsync(socket, receiving.Token);
            if (closed)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                break;
            }
            if (message is HeartbeatMessage heartbeat)
                session.Heartbeat = heartbeat;
            var requestId = message switch
            {
                ResponseMessage m => m.RequestId,
                ChunkMessage m => m.RequestId,
                EndMessage m => m.RequestId,
                ErrorMessage m => m.RequestId,
                ReleasedMessage m => m.RequestId,
                _ => null,
            };
            if (requestId is not null && session.Pending.TryGetValue(requestId, out var pending))
                pending.Writer.TryWrite(message!);
        }
    }
    catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException) { }
    finally
    {
        session.Connected = false;
        foreach (var pending in session.Pending.Values)
            pending.Writer.TryComplete();
        log.LogInformation("Agent {AgentId} getrennt: {Reason}", session.Hello.AgentId, socket.CloseStatusDescription ?? socket.State.ToString());
    }
});

app.MapPost("/v1/chat/completions", async (HttpContext context) =>
{
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(context.Request.Body); }
    catch (JsonException) { return Error(400, "invalid JSON"); }
    if (body is not JsonObject || body["model"] is not JsonValue modelValue || !modelValue.TryGetValue<string>(out var alias))
        return Error(400, "'model' is required");

    var connected = agents.Values.Where(a => a.Connected).ToList();
    var (session, model) = connected
        .Select(a => (a, a.Lists().Models.FirstOrDefault(m => m.Alias == alias)))
        .FirstOrDefault(x => x.Item2 is not null);
    if (session is null || model is null)
    {
        var (standbyAgent, standby) = connected
            .Select(a => (a, a.Lists().Standby?.FirstOrDefault(m => m.Alias == alias)))
            .FirstOrDefault(x => x.Item2 is not null);
        if (standbyAgent is null || standby is null)
            return Error(404, $"model '{alias}' not found");
        var retryAfter = standby.ReadyInSeconds ?? 60;
        await standbyAgent.SendAsync(new DemandMessage(alias, retryAfter));
        context.Response.Headers.RetryAfter = retryAfter.ToString();
        return Error(503, $"model '{alias}' is loading, retry after {retryAfter} s");
    }

    body["model"] = model.BackendModel;
    var stream = body["stream"]?.GetValueKind() == JsonValueKind.True;
    var requestId = Guid.NewGuid().ToString("N");
    var replies = Channel.CreateUnbounded<AgentMessage>();
    session.Pending[requestId] = replies;
    var started = false;
    async Task WriteEvent(string data)
    {
        if (!started)
        {
            context.Response.ContentType = "text/event-stream";
            started = true;
        }
        await context.Response.WriteAsync($"data: {data}\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }
    async Task<IResult> Fail(int status, string message)
    {
        if (!started) return Error(status, message);
        await WriteEvent(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString());
        return Results.Empty;
    }

    try
    {
        var request = new RequestMessage(requestId, alias, JsonSerializer.SerializeToElement(body), stream, null, DateTimeOffset.UtcNow.AddMinutes(10));
        if (!await session.SendAsync(request))
            return Error(502, "agent unreachable");
        await foreach (var reply in replies.Reader.ReadAllAsync(context.RequestAborted))
        {
            switch (reply)
            {
                case ResponseMessage response:
                    return Results.Text(response.Body.GetRawText(), "application/json", statusCode: response.Status);
                case ChunkMessage chunk:
                    await WriteEvent(chunk.Data);
                    break;
                case EndMessage:
                    await WriteEvent("[DONE]");
                    return Results.Empty;
                case ErrorMessage error:
                    return await Fail(error.Status, error.Message);
                case ReleasedMessage released:
                    return await Fail(503, $"released: {released.Reason}");
            }
        }
        return await Fail(502, "agent disconnected");
    }
    catch (OperationCanceledException) when (context.RequestAborted.IsCancellationRequested)
    {
        log.LogInformation("Client gegangen, Anfrage {RequestId} abgebrochen", requestId);
        await session.SendAsync(new CancelMessage(requestId));
        return Results.Empty;
    }
    finally
    {
        session.Pending.TryRemove(requestId, out _);
    }
});

app.MapPost("/admin/desired", async (DesiredBody body) =>
{
    if (!Enum.TryParse<DesiredStateKind>(body.State, ignoreCase: true, out var state))
        return Error(400, "state must be running, draining or stopped");
    var sent = 0;
    foreach (var session in agents.Values.Where(a => a.Connected))
        if (await session.SendAsync(new DesiredMessage(state, null, body.DrainDeadline)))
            sent++;
    return Results.Json(new { sent });
});

app.MapGet("/admin/agents", () => Results.Json(agents.Values.Select(a =>
{
    var heartbeat = a.Heartbeat;
    var (models, standby) = a.Lists();
    return new
    {
        agentId = a.Hello.AgentId,
        connected = a.Connected,
        state = heartbeat?.State,
        pauseReason = heartbeat?.PauseReason,
        models,
        standby,
        gpus = heartbeat?.Gpus ?? a.Hello.Hardware.Gpus,
        tokensPerSecond = heartbeat?.TokensPerSecond,
        activeUntil = heartbeat?.ActiveUntil,
    };
}).ToList(), LlmProxyJson.Options));

app.Run();

static async Task<(AgentMessage? Message, bool Closed)> ReceiveAsync(WebSocket socket, CancellationToken ct)
{
    var buffer = new byte[16 * 1024];
    using var message = new MemoryStream();
    while (true)
    {
        var result = await socket.ReceiveAsync(buffer.AsMemory(), ct);
        if (result.MessageType == WebSocketMessageType.Close)
            return (null, true);
        message.Write(buffer, 0, result.Count);
        if (result.EndOfMessage)
            return (LlmProxyJson.Deserialize(message.GetBuffer().AsSpan(0, (int)message.Length)), false);
    }
}

/// <summary>Body of POST /admin/desired.</summary>
record DesiredBody(string State, DateTimeOffset? DrainDeadline);

/// <summary>One agent connection: its hello, latest heartbeat and the requests waiting for replies.</summary>
sealed class AgentSession(WebSocket socket, HelloMessage hello)
{
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public HelloMessage Hello { get; } = hello;
    public volatile bool Connected = true;
    public HeartbeatMessage? Heartbeat { get; set; }
    public ConcurrentDictionary<string, Channel<AgentMessage>> Pending { get; } = new();

    /// <summary>Loaded and standby models from the latest heartbeat, or from the hello before the first one.</summary>
    public (IReadOnlyList<ModelInfo> Models, IReadOnlyList<ModelInfo>? Standby) Lists()
        => Heartbeat is { } heartbeat ? (heartbeat.Models, heartbeat.Standby) : (Hello.Models, Hello.Standby);

    public async Task<bool> SendAsync(AgentMessage message)
    {
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(LlmProxyJson.SerializeToUtf8(message).AsMemory(), WebSocketMessageType.Text, true, CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
