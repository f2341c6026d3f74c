using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>
/// Sends a relayed request to the LLM backend and reports the outcome back to the client:
/// the full JSON body as one <see cref="ResponseMessage"/>, or a sequence of
/// <see cref="ChunkMessage"/>s closed by an <see cref="EndMessage"/>. The session owns the
/// wire; the forwarder picks one reply through the <see cref="IForwardContext"/>, so a
/// cancelled request (<see cref="CancelMessage"/>) can never answer a second time.
/// </summary>
public sealed class BackendForwarder(BackendHttp http, IBackend backend)
{
    private readonly BackendHttp http = http;
    private readonly IBackend backend = backend;

    /// <summary>
    /// Forwards the request and replies through <paramref name="context"/>. Returns the
    /// outcome for logging and accounting; never throws for backend or I/O failures (those
    /// become an <see cref="ErrorMessage"/>), but propagates cancellation.
    /// </summary>
    public async Task<ForwardResult> ForwardAsync(RequestMessage request,
        IForwardContext context, CancellationToken ct)
    {
        var watch = Stopwatch.StartNew();
        // Streaming asks the backend for a final usage chunk (stream_options.include_usage);
        // relayed, that chunk becomes the relay's token accounting. A client that asked for
        // usage itself gets its request verbatim; one that did not gets the chunk filtered.
        var (bodyBytes, forwardUsageChunk) = PrepareBody(request);
        using var httpRequest = new HttpRequestMessage(HttpMethod.Post, backend.ChatCompletionsUri)
        {
            Content = new ByteArrayContent(bodyBytes)
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
            },
        };
        // Without an API key the request carries no Authorization header at all.
        if (!string.IsNullOrEmpty(backend.ApiKey))
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", backend.ApiKey);

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so a streamed body is read
            // chunk by chunk instead of being buffered whole.
            response = await http.Http.SendAsync(httpRequest,
                HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            await context.SendAsync(new ErrorMessage(request.RequestId, 502,
                $"Backend unreachable or timed out: {ex.Message}", Retryable: false));
            return new ForwardResult(null, watch.Elapsed);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorMessageAsync(response, ct);
                // A 400 is not retryable because the request itself was rejected. Other statuses
                // are retryable only while nothing has reached the client.
                await context.SendAsync(new ErrorMessage(request.RequestId,
                    (int)response.StatusCode, error,
                    Retryable: !context.Started && response.StatusCode != System.Net.HttpStatusCode.BadRequest));
                return new ForwardResult(null, watch.Elapsed);
            }

            // This catch covers the connection dropping while the body is being read, after the
            // status was already received.
            try
            {
                return request.Stream
                    ? await StreamAsync(request, response, context, forwardUsageChunk, watch, ct)
                    : await RespondAsync(request, response, context, watch, ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException)
            {
                await context.SendAsync(new ErrorMessage(request.RequestId, 502,
                    $"Backend connection lost: {ex.Message}", Retryable: !context.Started));
                return new ForwardResult(null, watch.Elapsed);
            }
        }
    }

    private static async Task<ForwardResult> RespondAsync(RequestMessage request,
        HttpResponseMessage response, IForwardContext context, Stopwatch watch, CancellationToken ct)
    {
        JsonElement body;
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
            // Clone detaches the element from the document, which is disposed when the using block
            // ends.
            body = document.RootElement.Clone();
        }
        catch (JsonException)
        {
            await context.SendAsync(new ErrorMessage(request.RequestId, 502,
                "Backend returned invalid JSON", Retryable: false));
            return new ForwardResult(null, watch.Elapsed);
        }
        // Started is set only after the body parsed. Invalid JSON above is reported as an error
        // that no output has preceded.
        context.MarkStarted();
        await context.SendAsync(new ResponseMessage(request.RequestId, (int)response.StatusCode, body));
        return new ForwardResult(Usage.FromBody(body)?.CompletionTokens, watch.Elapsed);
    }

    /// <summary>
    /// Serializes the request body, enabling include_usage for streamed requests so the
    /// backend's closing usage chunk reaches the relay. Returns whether that usage chunk
    /// may be forwarded to the client (false when the relay injected the usage request).
    /// </summary>
    internal static (byte[] Bytes, bool ForwardUsageChunk) PrepareBody(RequestMessage request)
    {
        // Bodies that are not streamed, bodies that are not objects, and requests where the client
        // set include_usage itself go out unchanged, and the usage chunk is then passed on.
        if (!request.Stream || request.Body.ValueKind != JsonValueKind.Object
            || ClientRequestedUsage(request.Body))
        {
            return (JsonSerializer.SerializeToUtf8Bytes(request.Body), true);
        }

        var node = JsonObject.Create(request.Body)!;
        // An existing stream_options object keeps its other members. A stream_options value that
        // is not an object is replaced, for example "stream_options": 1 becomes {"include_usage":
        // true}.
        if (node["stream_options"] is JsonObject options)
            options["include_usage"] = true;
        else
            node["stream_options"] = new JsonObject { ["include_usage"] = true };
        return (JsonSerializer.SerializeToUtf8Bytes(node), false);
    }

    /// <summary>True when the client asked for usage itself in stream_options.</summary>
    private static bool ClientRequestedUsage(JsonElement body) =>
        body.TryGetProperty("stream_options", out var options)
        && options.ValueKind == JsonValueKind.Object
        && options.TryGetProperty("include_usage", out var enabled)
        && enabled.ValueKind == JsonValueKind.True;

    private static async Task<ForwardResult> StreamAsync(RequestMessage request,
        HttpResponseMessage response, IForwardContext context, bool forwardUsageChunk,
        Stopwatch watch, CancellationToken ct)
    {
        UsageInfo? usageInfo = null;
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var baseReader = new StreamReader(stream, Encoding.UTF8);
        var reader = new SseEventReader(baseReader);
        while (true)
        {
            var data = await reader.ReadDataAsync(ct);
            // A stream that ends without a [DONE] marker still closes normally with an EndMessage.
            if (data is null or SseParser.Done)
                break;
            // An in-band error event ends the stream with an error, not an end marker;
            // relaying it as a chunk would look like a successful short answer.
            if (StreamChunk.TryGetError(data, out var errorStatus, out var errorMessage))
            {
                // Retryable only before any chunk: a stream that already started cannot
                // be retried (tokens were already delivered to the client).
                await context.SendAsync(new ErrorMessage(request.RequestId, errorStatus,
                    errorMessage, Retryable: !context.Started && errorStatus >= 500));
                return new ForwardResult(null, watch.Elapsed);
            }
            // The closing chunk carries usage (no choices); when the usage request was
            // relay-injected the client never sees it.
            var hideChunk = false;
            // This substring test is a cheap filter. Only chunks that mention "usage" get parsed.
            if (data.Contains("\"usage\"", StringComparison.Ordinal))
            {
                // A chunk whose usage cannot be read leaves the last value found unchanged.
                usageInfo = Usage.FromChunk(data) ?? usageInfo;
                hideChunk = !forwardUsageChunk && StreamChunk.IsUsageOnly(data);
            }
            if (hideChunk)
                continue;
            if (!context.Started)
                context.MarkStarted();
            // A failed send means the connection is gone. Reading stops and no EndMessage is sent.
            if (!await context.SendAsync(new ChunkMessage(request.RequestId, data)))
                return new ForwardResult(null, watch.Elapsed);
        }
        // The EndMessage carries the last usage seen, or null if the backend reported none.
        await context.SendAsync(new EndMessage(request.RequestId, usageInfo));
        return new ForwardResult(usageInfo?.CompletionTokens, watch.Elapsed);
    }

    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // This generic message is used when the error body is missing, is not JSON, or holds no
        // message.
        var generic = $"Backend returned status {(int)response.StatusCode}";
        try
        {
            var text = await response.Content.ReadAsStringAsync(ct);
            using var document = JsonDocument.Parse(text);
            return StreamChunk.ErrorMessage(document.RootElement) ?? generic;
        }
        catch (Exception ex) when (ex is JsonException or IOException or HttpRequestException)
        {
            return generic;
        }
    }
}

/// <summary>Classification of one backend stream data event.</summary>
public static class StreamChunk
{
    private const int MaxErrorMessageLength = 300;

    /// <summary>
    /// Whether a stream data event carries an in-band error (an {"error": ...} member,
    /// optionally with a "code" and a "message"). Such an event would otherwise relay as an
    /// ordinary chunk and the failure would look like success to the client.
    /// </summary>
    public static bool TryGetError(string data, out int status, out string message)
    {
        status = 0;
        message = "";
        // Most chunks never contain "error", so this check spares a JSON parse for each of them.
        if (!data.Contains("\"error\"", StringComparison.Ordinal)) return false;
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("error", out var error)
                || error.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return false;
            // The code under error is tried first, then the top-level code, and 500 is the
            // fallback. Only integers from 400 to 599 count. For example, "code": 429 gives 429,
            // while "code": "rate_limit" or 200 gives 500.
            var code = HttpStatus(error) ?? HttpStatus(root) ?? 500;
            status = code;
            message = ErrorMessage(root) ?? $"Backend error in stream (status {code})";
            return true;
        }
        catch (JsonException)
        {
            // Data that is not JSON is relayed as an ordinary chunk.
            return false;
        }
    }

    /// <summary>
    /// The human-readable message inside a stream error event or a non-streaming error
    /// body, capped in length.
    /// </summary>
    public static string? ErrorMessage(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("error", out var error)) return null;
        string? message = error.ValueKind switch
        {
            JsonValueKind.Object when error.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String => m.GetString(),
            JsonValueKind.String => error.GetString(),
            _ => null,
        };
        if (string.IsNullOrWhiteSpace(message)) return null;
        // A 450-character message is cut to its first 300 characters.
        return message.Length <= MaxErrorMessageLength
            ? message
            : message[..MaxErrorMessageLength];
    }

    /// <summary>
    /// True for OpenAI's final usage chunk: an object with a usage member and no
    /// choices. It is relayed only to a client that asked for usage itself.
    /// </summary>
    public static bool IsUsageOnly(string data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("usage", out var usage)
                && usage.ValueKind == JsonValueKind.Object
                && (!root.TryGetProperty("choices", out var choices)
                    || choices.ValueKind == JsonValueKind.Null
                    || (choices.ValueKind == JsonValueKind.Array && choices.GetArrayLength() == 0));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static int? HttpStatus(JsonElement element) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty("code", out var code)
        && code.ValueKind == JsonValueKind.Number
        && code.TryGetInt32(out var value)
        && value is >= 400 and <= 599
            ? value
            : null;
}
