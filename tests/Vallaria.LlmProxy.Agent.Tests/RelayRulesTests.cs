/*
 * Runs BackendForwarder and RequestExecutor without a network. Handler replaces the HTTP message
 * handler inside BackendHttp, so each test scripts the backend's answer and can record what was
 * sent. Forward pushes one request through the forwarder and returns the AgentMessages its Context
 * collected. Relay wires a RequestExecutor to a SlotManager, an AgentRuntimeState and a
 * FakeTimeProvider, and queues every reply. The tests check SSE framing, hiding of usage chunks,
 * how backend failures map to ErrorMessage, and executor rejections that must happen before any
 * backend call.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Weiterleitung ans Backend mit ersetztem HTTP-Handler, SSE-Rahmung und die Ablehnungen des Executors.</summary>
public sealed class RelayRulesTests
{
    /// <summary>
    /// Relay's fake clock starts at this instant, and every Request carries T0 plus one minute as
    /// its last argument.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2025, 1, 6, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Passes each outgoing request and its token to the test's delegate, so no socket is opened.
    /// Because the delegate gets the forwarder's own token, the cancel test can watch for the
    /// abort.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(request, ct);
    }

    /// <summary>
    /// Its key "k" is what appears as "Bearer k" in the Authorization header that Answering
    /// records. It has no own process ids, and RunAsync completes at once.
    /// </summary>
    private sealed class Backend : IBackend
    {
        public Uri? BaseUrl => new("http://127.0.0.1:9/v1");
        public string ApiKey => "k";
        public IReadOnlyCollection<int> OwnProcessIds => [];
        public Task RunAsync(CancellationToken ct) => Task.CompletedTask;
    }

    /// <summary>
    /// Keeps every message the forwarder sends, in order, and reports each send as successful.
    /// Started only changes through MarkStarted.
    /// </summary>
    private sealed class Context(string requestId) : IForwardContext
    {
        public List<AgentMessage> Sent { get; } = [];
        public string RequestId => requestId;
        public bool Started { get; private set; }
        public void MarkStarted() => Started = true;
        public Task<bool> SendAsync(AgentMessage message)
        {
            Sent.Add(message);
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// The handler factory wraps the same delegate in a new Handler each time it is called, so
    /// every forwarded request reaches the delegate.
    /// </summary>
    private static BackendForwarder Forwarder(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer) =>
        new(new BackendHttp(new BackendHandlerFactory(() => new Handler(answer))), new Backend());

    /// <summary>
    /// Every call gets the same status and UTF-8 body. When requests is given, each entry is the
    /// Authorization header, a space and the body exactly as forwarded, which lets a test see
    /// fields the forwarder added.
    /// </summary>
    private static BackendForwarder Answering(HttpStatusCode status, string body, List<string>? requests = null) =>
        Forwarder(async (request, ct) =>
        {
            requests?.Add($"{request.Headers.Authorization} {await request.Content!.ReadAsStringAsync(ct)}");
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8) };
        });

    /// <summary>
    /// Clone gives an element that does not depend on the parsed JsonDocument. The alias defaults
    /// to "m", the only alias Relay's configuration serves.
    /// </summary>
    private static RequestMessage Request(string id, string body, bool stream = false, string alias = "m") =>
        new(id, alias, JsonDocument.Parse(body).RootElement.Clone(), stream, null, T0.AddMinutes(1));

    /// <summary>
    /// Uses a fresh Context for each call, so messages from different requests never mix. The list
    /// is complete once ForwardAsync has returned.
    /// </summary>
    private static async Task<List<AgentMessage>> Forward(BackendForwarder forwarder, RequestMessage request)
    {
        var context = new Context(request.RequestId);
        await forwarder.ForwardAsync(request, context, CancellationToken.None);
        return context.Sent;
    }

    /// <summary>
    /// UsageChunk has empty choices and counts 3 + 2 = 5, which match UsageInfo(3, 2, 5) in the
    /// first test.
    /// </summary>
    private const string Hi = """{"choices":[{"delta":{"content":"Hi"}}]}""";
    private const string UsageChunk = """{"choices":[],"usage":{"prompt_tokens":3,"completion_tokens":2,"total_tokens":5}}""";

    [Fact]
    public async Task Usage_chunk_is_hidden_unless_the_client_asked()
    {
        var requests = new List<string>();
        // The body holds three SSE events: Hi, the usage chunk and [DONE]. The same forwarder
        // serves both requests below.
        var forwarder = Answering(HttpStatusCode.OK, $"data: {Hi}\n\ndata: {UsageChunk}\n\ndata: [DONE]\n\n", requests);
        var usage = new UsageInfo(3, 2, 5);

        // The client body has no stream_options, so the forwarder adds include_usage:true, as
        // requests[0] shows. The usage chunk then stays hidden and its counts arrive only in
        // EndMessage.
        var hidden = await Forward(forwarder, Request("r1", """{"messages":[]}""", stream: true));
        Assert.Equal([new ChunkMessage("r1", Hi), new EndMessage("r1", usage)], hidden);
        Assert.Equal("""Bearer k {"messages":[],"stream_options":{"include_usage":true}}""", requests[0]);

        // Here the client asked for usage itself, so the usage chunk is passed on as a
        // ChunkMessage and its counts also go into EndMessage.
        var asked = await Forward(forwarder, Request("r2", """{"stream_options":{"include_usage":true}}""", stream: true));
        Assert.Equal([new ChunkMessage("r2", Hi), new ChunkMessage("r2", UsageChunk), new EndMessage("r2", usage)], asked);
    }

    [Fact]
    public async Task Backend_errors_become_error_messages()
    {
        // An error object inside a 200 SSE stream ends the stream with an ErrorMessage. Its code,
        // 503, comes from the JSON, it is marked not retryable, and the Hi chunk already sent
        // stays sent.
        var inBand = Answering(HttpStatusCode.OK, $"data: {Hi}\n\ndata: {{\"error\":{{\"code\":503,\"message\":\"overloaded\"}}}}\n\n");
        Assert.Equal([new ChunkMessage("s", Hi), new ErrorMessage("s", 503, "overloaded", Retryable: false)],
            await Forward(inBand, Request("s", "{}", stream: true)));

        // A non-success status with a JSON error body passes that body's message on with the HTTP
        // status and no retry.
        var badRequest = Answering(HttpStatusCode.BadRequest, """{"error":{"message":"context too long"}}""");
        Assert.Equal([new ErrorMessage("b", 400, "context too long", Retryable: false)], await Forward(badRequest, Request("b", "{}")));

        // A body that is not JSON gives a generic text built from the status. Retryable is omitted
        // here, so ErrorMessage's default applies.
        var failing = Answering(HttpStatusCode.ServiceUnavailable, "<html>");
        Assert.Equal([new ErrorMessage("f", 503, "Backend returned status 503")], await Forward(failing, Request("f", "{}")));

        // A 200 whose body does not parse as JSON is reported as 502 and not retryable.
        var invalid = Answering(HttpStatusCode.OK, "not json");
        Assert.Equal([new ErrorMessage("i", 502, "Backend returned invalid JSON", Retryable: false)], await Forward(invalid, Request("i", "{}")));

        // The connection breaks after one event: the chunk still goes out, then a 502 follows with
        // the IOException's message appended.
        var dropped = Forwarder((_, _) => Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StreamContent(new DroppingStream($"data: {Hi}\n\n")) }));
        Assert.Equal([new ChunkMessage("d", Hi), new ErrorMessage("d", 502, "Backend connection lost: reset", Retryable: false)],
            await Forward(dropped, Request("d", "{}", stream: true)));
    }

    /// <summary>A backend body that breaks off with an I/O error after its text, like a reset connection.</summary>
    private sealed class DroppingStream(string text) : MemoryStream(Encoding.UTF8.GetBytes(text))
    {
        /// <summary>
        /// Only this Memory overload is overridden. Once the text is used up and the base read
        /// returns 0, it throws instead of signalling end of stream.
        /// </summary>
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            var read = await base.ReadAsync(buffer, ct);
            return read > 0 ? read : throw new IOException("reset");
        }
    }

    [Fact]
    public async Task SseEventReader_joins_lines_and_frames_on_blank_lines()
    {
        // Traced: the leading blank line ends no event. ": ping" is a comment. "data: a" and
        // "data:b" join with a newline into "a\nb". "event: x" with a bare "data" gives "". The
        // final "data: last" is still returned without a closing blank line, and the reader
        // returns null after that.
        var reader = new SseEventReader(new StringReader("\n: ping\ndata: a\ndata:b\n\nevent: x\ndata\n\ndata: {\"c\":1}\n\ndata: last"));
        var events = new List<string?>();
        for (var i = 0; i < 5; i++)
            events.Add(await reader.ReadDataAsync(CancellationToken.None));
        Assert.Equal(["a\nb", "", "{\"c\":1}", "last", null], events);
    }

    /// <summary>
    /// Serves one alias "m" with one slot. Backend health is Up and the fake clock stands at T0.
    /// Every message the executor sends is queued in Sent.
    /// </summary>
    private sealed class Relay
    {
        public readonly AgentRuntimeState Runtime;
        public readonly SlotManager Slots;
        public readonly RequestExecutor Executor;
        public readonly ConcurrentQueue<AgentMessage> Sent = new();

        public Relay(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> answer)
        {
            var config = new AgentConfig { Models = [new ModelConfig { Alias = "m", BackendModel = "b", Slots = 1 }] };
            var time = new FakeTimeProvider(T0);
            Runtime = new AgentRuntimeState(config, time, NullLogger<AgentRuntimeState>.Instance);
            Runtime.SetBackendHealth(BackendHealth.Up);
            Slots = new SlotManager(config, time);
            Executor = new RequestExecutor(Slots, Forwarder(answer), Runtime,
                message => { Sent.Enqueue(message); return Task.FromResult(true); }, time, NullLogger.Instance);
        }

        /// <summary>
        /// Sent collects replies across calls, so the filter on request id keeps earlier replies
        /// out. It expects exactly one ErrorMessage or ReleasedMessage for this request once
        /// HandleAsync has returned.
        /// </summary>
        public async Task<AgentMessage> Reply(RequestMessage request)
        {
            await Executor.HandleAsync(request);
            return Assert.Single(Sent, m => m is ErrorMessage e ? e.RequestId == request.RequestId
                : m is ReleasedMessage r && r.RequestId == request.RequestId);
        }
    }

    [Fact]
    public async Task Executor_rejects_before_the_backend()
    {
        // The handler throws if it is called, so each rejection below must happen before the
        // backend is asked.
        var relay = new Relay((_, _) => throw new InvalidOperationException("Backend darf nicht gefragt werden"));

        // The body check comes first: a JSON array is rejected even though no desired state has
        // been set yet.
        Assert.Equal(new ErrorMessage("body", 400, "Request body must be a JSON object", Retryable: false),
            await relay.Reply(Request("body", "[]")));
        // No desired state has been received, so "{}" is refused with 503 even though backend
        // health is Up.
        Assert.Equal(new ErrorMessage("ready", 503, "Backend not ready"), await relay.Reply(Request("ready", "{}")));

        relay.Runtime.SetDesired(new DesiredState(DesiredStateKind.Running, null, null));
        // With the desired state Running, the next check is whether this agent serves the alias.
        Assert.Equal(new ErrorMessage("alias", 404, "Alias 'x' not served by this agent"), await relay.Reply(Request("alias", "{}", alias: "x")));

        // SetLoaded(null) leaves no model loaded, and the request is refused as switching.
        relay.Slots.SetLoaded(null);
        Assert.Equal(new ErrorMessage("loaded", 503, "Model not loaded (switching)"), await relay.Reply(Request("loaded", "{}")));

        // A user pause does not return an ErrorMessage. The request is handed back as
        // ReleasedMessage with reason "pause".
        relay.Runtime.SetUserPause(new PauseInfo("test", T0, null, null));
        Assert.Equal(new ReleasedMessage("pause", "pause"), await relay.Reply(Request("pause", "{}")));
    }

    [Fact]
    public async Task Executor_rejects_when_slots_are_full_and_cancel_aborts_the_running_request()
    {
        // started fires once the backend has been reached. aborted fires when the forwarder's
        // token is canceled. The handler then waits until that cancellation.
        var started = new TaskCompletionSource();
        var aborted = new TaskCompletionSource();
        var relay = new Relay(async (_, ct) =>
        {
            started.TrySetResult();
            ct.Register(() => aborted.TrySetResult());
            await Task.Delay(Timeout.Infinite, ct);
            return new HttpResponseMessage();
        });
        relay.Runtime.SetDesired(new DesiredState(DesiredStateKind.Running, null, null));
        // Bounds every wait below to ten seconds.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        // HandleAsync returns while "run" is still in progress, and "run" keeps holding the only
        // slot.
        await relay.Executor.HandleAsync(Request("run", "{}"));
        await started.Task.WaitAsync(timeout.Token);
        // The single slot is taken, so a second request gets 429.
        Assert.Equal(new ErrorMessage("full", 429, "All slots busy"), await relay.Reply(Request("full", "{}")));

        // Cancel must reach the handler's token. After the executor goes idle, the slot is free
        // again, and the canceled request sends neither ErrorMessage nor ReleasedMessage.
        relay.Executor.Cancel("run");
        await aborted.Task.WaitAsync(timeout.Token);
        await relay.Executor.WaitIdleAsync(timeout.Token);
        Assert.Equal(0, relay.Slots.Busy("m"));
        Assert.DoesNotContain(relay.Sent, m => m is ErrorMessage { RequestId: "run" } or ReleasedMessage { RequestId: "run" });
    }
}
