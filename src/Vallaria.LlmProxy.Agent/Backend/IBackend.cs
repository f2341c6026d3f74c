namespace Vallaria.LlmProxy.Agent.Backend;

/// <summary>
/// Das LLM-Backend, an das der Agent Anfragen weiterreicht: extern betrieben
/// oder als Kindprozess vom Agent gestartet.
/// </summary>
public interface IBackend
{
    /// <summary>Basis-URL der OpenAI-kompatiblen API (z. B. <c>http://127.0.0.1:8000/v1</c>);
    /// <b>null</b>, solange keine bekannt ist.</summary>
    Uri? BaseUrl { get; }

    /// <summary>Schlüssel für <c>Authorization: Bearer</c>; leer ohne Schlüssel.</summary>
    string ApiKey { get; }

    /// <summary>PIDs der Prozesse, die zum Backend des Agenten gehören (für den GPU-Wächter).</summary>
    IReadOnlyCollection<int> OwnProcessIds { get; }

    /// <summary>Betreibt bzw. beobachtet das Backend bis zum Abbruch.</summary>
    Task RunAsync(CancellationToken ct);

    /// <summary>Ob das Backend nach einem Absturz gerade neu gestartet wird.</summary>
    bool RetryingAfterCrash => false;

    /// <summary>URL für Chat-Completions: <see cref="BaseUrl"/> + <c>chat/completions</c>.</summary>
    Uri ChatCompletionsUri => BackendHttp.Combine(BaseUrl!, "chat/completions");
}
