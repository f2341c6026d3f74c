using System.Net.WebSockets;

namespace Vallaria.LlmProxy.Agent.Connection;

/// <summary>Öffnet die WebSocket-Verbindung zur Relay; in Tests ersetzt.</summary>
public interface IWebSocketConnector
{
    /// <summary>Öffnet eine WebSocket-Verbindung zu <paramref name="uri"/>.</summary>
    Task<WebSocket> ConnectAsync(Uri uri, CancellationToken ct);
}
