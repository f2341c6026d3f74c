namespace Vallaria.LlmProxy.Agent.Connection;

/// <summary>
///     Exponentieller Wiederverbindungs-Abstand mit Streuung: exponentielles Wachstum,
///     harte Obergrenze, plus Jitter pro Instanz, damit viele Agents nicht gleichzeitig
///     zurückkehren.
/// </summary>
public sealed class ReconnectBackoff(TimeSpan min, TimeSpan max, Random? random = null)
{
    private readonly Random _random = random ?? Random.Shared;

    public TimeSpan Delay(int attempt)
    {
        // Exponent begrenzen; die Obergrenze max ist ohnehin lange vorher erreicht
        var exponent = Math.Clamp(attempt - 1, 0, 30);
        // Attempts of 0 or below count as 1. Example with min 1s, max 60s, attempt 4: 8s, jittered
        // to 6.4–9.6s.
        var raw = Math.Min(max.TotalSeconds, min.TotalSeconds * Math.Pow(2, exponent));
        // ±20 % Streuung, insgesamt weiter begrenzt ([min, max])
        var jittered = raw * (0.8 + _random.NextDouble() * 0.4);
        // Math.Clamp throws if min exceeds max.
        return TimeSpan.FromSeconds(Math.Clamp(jittered, min.TotalSeconds, max.TotalSeconds));
    }
}
