namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>
/// Splits an OpenAI Server-Sent-Events stream into its raw data events. The terminator is
/// returned as-is so the streamer can recognise the end of the stream; data that is not
/// valid JSON is passed through unchanged.
/// </summary>
public static class SseParser
{
    public const string Done = "[DONE]";

    /// <summary>Returns the data payload of one SSE line, or null for lines that carry none.</summary>
    public static string? GetData(string line)
    {
        // Strips a trailing CR so data lines from CRLF streams still match.
        line = line.TrimEnd('\r');
        // A field name without a colon counts as an empty payload, per the SSE field rules.
        if (line == "data") return "";
        if (!line.StartsWith("data:", StringComparison.Ordinal)) return null;
        var data = line.AsSpan(5);
        // Only one leading space is removed; the rest belongs to the payload. Example: "data:  x"
        // yields " x".
        if (data.Length > 0 && data[0] == ' ') data = data[1..];
        return data.ToString();
    }
}

/// <summary>
/// Reads one SSE event at a time from a line reader: consecutive data: lines of one event
/// are joined with '\n' into a single payload (the SSE rule for an event's data buffer), and
/// blank-line event framing is handled here instead of by each consumer.
/// </summary>
public sealed class SseEventReader(TextReader reader)
{
    private readonly TextReader reader = reader;

    /// <summary>
    /// The next event's payload, or null at the end of the stream. The backend sends one
    /// data line per payload, but legal multi-line events must not be truncated to their
    /// first fragment.
    /// </summary>
    public async Task<string?> ReadDataAsync(CancellationToken ct)
    {
        System.Text.StringBuilder? data = null;
        while (true)
        {
            var line = await reader.ReadLineAsync(ct);
            // End of stream delivers a pending event even without its closing blank line. With
            // nothing pending it returns null.
            if (line is null) return data?.ToString();
            if (line.Length == 0)
            {
                // Framing blank line: completes an event that carried data lines; a blank
                // line before any of them is ignored.
                if (data is not null) return data.ToString();
                continue;
            }
            var slice = SseParser.GetData(line);
            // Comment lines, event:, id: and other fields give null and are skipped.
            if (slice is not null)
            {
                if (data is null) data = new System.Text.StringBuilder(slice);
                else data.Append('\n').Append(slice);
            }
        }
    }
}
