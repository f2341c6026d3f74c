/*
 * Turns an OpenAI-style usage object into a UsageInfo, either from a whole completion body or from
 * one stream data event, which is parsed and then read through the body path. A usage object with
 * none of the three counts yields null, not an empty UsageInfo.
 */
using System.Text.Json;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>Token accounting from OpenAI usage objects.</summary>
public static class Usage
{
    /// <summary>Reads body.usage from a non-streaming completion body.</summary>
    public static UsageInfo? FromBody(JsonElement body) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty("usage", out var usage)
            ? Parse(usage)
            : null;

    /// <summary>Extracts the usage part of a stream data chunk; null when the chunk has none.</summary>
    public static UsageInfo? FromChunk(string data)
    {
        try
        {
            using var document = JsonDocument.Parse(data);
            return FromBody(document.RootElement);
        }
        catch (JsonException)
        {
            // A chunk that is not valid JSON counts as carrying no usage instead of throwing.
            return null;
        }
    }

    private static UsageInfo? Parse(JsonElement usage)
    {
        if (usage.ValueKind != JsonValueKind.Object) return null;
        var prompt = GetInt(usage, "prompt_tokens");
        var completion = GetInt(usage, "completion_tokens");
        var total = GetInt(usage, "total_tokens");
        return prompt is null && completion is null && total is null
            ? null
            : new UsageInfo(prompt, completion, total);
    }

    /// <summary>
    /// A missing, non-numeric, fractional or out-of-int-range count becomes null; completion_tokens
    /// 12.5 gives null.
    /// </summary>
    private static int? GetInt(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : null;
}
