/*
 * Watches a backend that runs outside the agent by probing its models endpoint in a loop until
 * cancellation. Every probe result is written to the shared runtime state as Up or Down, but a log
 * entry is written only when the state changes. BaseUrl and ApiKey come straight from the
 * configuration, and no processes are owned.
 */
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.State;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Backend;

/// <summary>
/// Backend der Art <c>external</c>: läuft außerhalb des Agenten. Der Agent
/// startet es nicht, sondern prüft nur regelmäßig, ob es antwortet.
/// </summary>
public sealed class ExternalBackend(
    AgentConfig config,
    BackendHttp http,
    AgentRuntimeState runtime,
    AgentRuntimeOptions options,
    TimeProvider time,
    ILogger<ExternalBackend> logger) : IBackend
{
    /// <inheritdoc />
    public Uri? BaseUrl { get; } = string.IsNullOrWhiteSpace(config.Backend.BaseUrl) ? null : new Uri(config.Backend.BaseUrl);

    /// <inheritdoc />
    public string ApiKey { get; } = config.Backend.ApiKey ?? "";

    /// <inheritdoc />
    public IReadOnlyCollection<int> OwnProcessIds => [];

    /// <inheritdoc />
    public async Task RunAsync(CancellationToken ct)
    {
        // backend.baseUrl prüft AgentConfig.Validate vor dem Start.
        var healthUrl = BackendHttp.Combine(BaseUrl!, "models");
        // Starts as null so that the first probe logs in either direction.
        bool? wasUp = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // ProbeAsync returns null on a timeout or connection error. Cancelling ct surfaces
                // as OperationCanceledException, which the catch below turns into a quiet return.
                var status = await http.ProbeAsync(healthUrl, ApiKey, ct);
                // Only 2xx counts as up. For example, 401, 503 or no answer at all (null) all set
                // Down.
                var up = status is { } code && (int)code is >= 200 and < 300;
                runtime.SetBackendHealth(up ? BackendHealth.Up : BackendHealth.Down);
                if (up != wasUp)
                {
                    if (up)
                        logger.LogInformation("Externes Backend {Url} erreichbar", BaseUrl);
                    else
                        logger.LogWarning("Externes Backend {Url} nicht erreichbar ({Status})", BaseUrl,
                            status is { } s ? $"HTTP {(int)s}" : "keine Antwort");
                    wasUp = up;
                }
                // The delay runs on the injected TimeProvider, so the polling interval follows
                // that clock.
                await Task.Delay(options.ExternalHealthInterval, time, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
        }
    }
}
