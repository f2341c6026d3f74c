namespace Vallaria.LlmProxy.Agent.Relay;

/// <summary>
/// Ergebnis einer Weiterleitung an den Anbieter: Ausgabe-Tokens und Dauer.
/// </summary>
/// <param name="CompletionTokens">
/// Tokenzahl der Anbieter-Antwort; null, wo die Anbieter-Antwort keine verwertbaren
/// Nutzungsdaten enthält.
/// </param>
public sealed record ForwardResult(int? CompletionTokens, TimeSpan Duration);
