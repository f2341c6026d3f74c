// Stand-in for llama.cpp's llama-server (cannot be had here): serves /health, /v1/models and
// /v1/chat/completions; a completion echoes the last user message, usage counts words.
using System.Text.Json;
using System.Text.Json.Nodes;

string model = "model.gguf", host = "127.0.0.1", port = "8080", apiKeyEnv = "LLAMA_API_KEY";
double loadSeconds = 0;
int delayMs = 0;
for (var i = 0; i < args.Length; i++)
{
    // Both "--port 8080" and "--port=8080"; unknown arguments are ignored.
    var (name, inline) = args[i].Split('=', 2) is [var n, var v] && n.StartsWith("--") ? (n, v) : (args[i], null);
    string Value() => inline ?? (i + 1 < args.Length ? args[++i] : "");
    switch (name)
    {
        case "-m" or "--model": model = Path.GetFileName(Value()); break;
        case "--host": host = Value(); break;
        case "--port": port = Value(); break;
        // llama-server uses --parallel to set how many requests it serves at once and queues the
        // rest. This stub reads the value and ignores it, so it serves any number of requests in
        // parallel.
        case "--parallel" or "-np": Value(); break;
        case "--api-key-env": apiKeyEnv = Value(); break;
        case "--load-seconds": loadSeconds = double.Parse(Value(), System.Globalization.CultureInfo.InvariantCulture); break;
        case "--delay-ms": delayMs = int.Parse(Value(), System.Globalization.CultureInfo.InvariantCulture); break;
    }
}

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls($"http://{host}:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var readyAt = DateTimeOffset.UtcNow.AddSeconds(loadSeconds);
var apiKey = Environment.GetEnvironmentVariable(apiKeyEnv);

static int Words(string? text) => text?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
static IResult Error(int status, string message) =>
    Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["code"] = status } }, statusCode: status);

// Bearer check only when the key variable is set.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/v1") && !string.IsNullOrEmpty(apiKey)
        && context.Request.Headers.Authorization.ToString() != $"Bearer {apiKey}")
    {
        await Error(401, "Invalid API Key").ExecuteAsync(context);
        return;
    }
    await next();
});

app.MapGet("/health", () => DateTimeOffset.UtcNow < readyAt
    ? Error(503, "Loading model")
    : Results.Json(new JsonObject { ["status"] = "ok" }));

app.MapGet("/v1/models", () => Results.Json(new JsonObject
{
    ["object"] = "list",
    ["data"] = new JsonArray(new JsonObject { ["id"] = model, ["object"] = "model", ["owned_by"] = "llamacpp" }),
}));

app.MapPost("/v1/chat/completions", async (HttpContext context) =>
{
    if (DateTimeOffset.UtcNow < readyAt) return Error(503, "Loading model");
    JsonNode? body;
    try { body = await JsonNode.ParseAsync(context.Request.Body); }
    catch (JsonException) { return Error(400, "invalid JSON"); }
    if (body?["messages"] is not JsonArray messages) return Error(400, "'messages' is required");

    static string? Text(JsonNode? m) => m?["content"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    var content = Text(messages.LastOrDefault(m => (string?)m?["role"] == "user")) ?? "";
    var promptTokens = messages.Sum(m => Words(Text(m)));
    var completionTokens = Words(content);
    var usage = new JsonObject { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens };
    var id = "chatcmpl-" + Guid.NewGuid().ToString("N");
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var modelName = (string?)body["model"] ?? model;
    JsonObject Envelope(string kind, JsonArray choices) => new()
    {
        ["id"] = id, ["object"] = kind, ["created"] = created, ["model"] = modelName, ["choices"] = choices,
    };

    if (body["stream"]?.GetValueKind() != JsonValueKind.True)
    {
        var whole = Envelope("chat.completion", new JsonArray(new JsonObject
        {
            ["index"] = 0,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = content },
            ["finish_reason"] = "stop",
        }));
        whole["usage"] = usage;
        return Results.Json(whole);
    }

    context.Response.ContentType = "text/event-stream";
    async Task Send(JsonNode data)
    {
        await context.Response.WriteAsync($"data: {data.ToJsonString()}\n\n", context.RequestAborted);
        await context.Response.Body.FlushAsync(context.RequestAborted);
    }
    JsonArray Choice(JsonObject delta, string? finish) =>
        new(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = finish });

    var words = content.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
    for (var w = 0; w < words.Length; w++)
    {
        if (w > 0 && delayMs > 0) await Task.Delay(delayMs, context.RequestAborted);
        var delta = new JsonObject { ["content"] = (w > 0 ? " " : "") + words[w] };
        if (w == 0) delta["role"] = "assistant";
        await Send(Envelope("chat.completion.chunk", Choice(delta, null)));
    }
    await Send(Envelope("chat.completion.chunk", Choice(new JsonObject(), "stop")));
    if (body["stream_options"]?["include_usage"]?.GetValueKind() == JsonValueKind.True)
    {
        var last = Envelope("chat.completion.chunk", []);
        last["usage"] = usage;
        await Send(last);
    }
    await context.Response.WriteAsync("data: [DONE]\n\n", context.RequestAborted);
    return Results.Empty;
});

app.Run();
