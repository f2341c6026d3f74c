using System.Net.WebSockets;

namespace Vallaria.LlmProxy.Agent.Connection;

/// <summary>Reale WebSocket-Verbindung zum Server.</summary>
public sealed class ClientWebSocketConnector(AgentRuntimeOptions options) : IWebSocketConnector
{
    public async Task<WebSocket> ConnectAsync(Uri uri, CancellationToken ct)
    {
        var socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = options.WebSocketKeepAlive;
        socket.Options.KeepAliveTimeout = options.WebSocketKeepAliveTimeout;
        socket.Options.SetRequestHeader("User-Agent", "llmproxy-agent/" + AgentVersion.Current);
        try
        {
            await socket.ConnectAsync(uri, ct);
            return socket;
        }
        catch
        {
            // The caller never receives a socket whose connect failed, so it is disposed here.
            // After a successful connect the caller owns it.
            socket.Dispose();
            throw;
        }
    }
}

/// <summary>Aus der konfigurierten Server-Basis-URL die enroll- und connect-URL ableiten.</summary>
public static class ServerUris
{
    public static Uri ConnectUri(string server) => Build(server, "/agent/v1/connect", "wss", "ws");

    public static Uri EnrollUri(string server) => Build(server, "/agent/v1/enroll", "https", "http");

    // https/wss -> sicheres Schema, alles andere -> unverschlüsseltes. Der Standardport der
    // Basis-URL (443/80) geht nicht mit in die abgeleitete URL.
    private static Uri Build(string server, string path, string secureScheme, string plainScheme)
    {
        var builder = new UriBuilder(server.TrimEnd('/') + path);
        builder.Scheme = builder.Scheme is "https" or "wss" ? secureScheme : plainScheme;
        // Port -1 drops a port that matches the new scheme's default, such as 443 for wss.
        if (builder.Uri.IsDefaultPort) builder.Port = -1;
        return builder.Uri;
    }
}
