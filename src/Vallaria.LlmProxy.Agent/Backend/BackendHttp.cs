using System.Net;
using System.Net.Http.Headers;

namespace Vallaria.LlmProxy.Agent.Backend;

/// <summary>
/// HTTP-Zugang zum Backend. Ohne Gesamt-Timeout: Anfragen tragen ihre eigenen Fristen.
/// </summary>
public sealed class BackendHttp(BackendHandlerFactory factory)
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Der Client für alle Backend-Aufrufe.</summary>
    public HttpClient Http { get; } = new(factory.Create()) { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// GET auf <paramref name="url"/> mit kurzem Timeout: der Status der Antwort,
    /// <b>null</b> wenn nichts antwortet.
    /// </summary>
    public async Task<HttpStatusCode?> ProbeAsync(Uri url, string? apiKey, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (!string.IsNullOrEmpty(apiKey))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        // The linked source keeps the caller's cancellation. Only the probe's own 5 s limit is
        // turned into null below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ProbeTimeout);
        try
        {
            // Only the status is needed. Reading stops at the headers, and disposing the response
            // drops the body.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            return response.StatusCode;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>Hängt <paramref name="relative"/> an den Pfad von <paramref name="baseUrl"/> an:
    /// <c>http://127.0.0.1:8000/v1</c> + <c>models</c> → <c>http://127.0.0.1:8000/v1/models</c>.</summary>
    public static Uri Combine(Uri baseUrl, string relative)
    {
        var builder = new UriBuilder(baseUrl);
        // Without a trailing slash, relative resolution would replace the last segment: /v1 +
        // models would become /models.
        if (!builder.Path.EndsWith('/'))
            builder.Path += "/";
        return new Uri(builder.Uri, relative);
    }
}
