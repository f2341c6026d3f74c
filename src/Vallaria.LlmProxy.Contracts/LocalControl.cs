using System.Buffers.Binary;
using System.Text.Json;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Contracts.Local;

/// <summary>Befehl des Tray-Programms an den Agenten.</summary>
/// <param name="Command"><c>status</c>, <c>pause</c> oder <c>resume</c>.</param>
/// <param name="Reason">Grund der Pause.</param>
/// <param name="Until">Ende der Pause; ohne bis zum Fortsetzen.</param>
public sealed record LocalRequest(string Command, string? Reason = null, DateTimeOffset? Until = null);

/// <summary>Antwort des Agenten auf einen <see cref="LocalRequest"/>.</summary>
/// <param name="Ok">Ob der Befehl ausgeführt wurde.</param>
/// <param name="Error">Fehlertext, falls nicht.</param>
/// <param name="Status">Zustand danach.</param>
public sealed record LocalResponse(bool Ok, string? Error, LocalStatus? Status);

/// <summary>Zustand des Agenten für das Tray-Programm.</summary>
/// <param name="AgentVersion">Programmversion.</param>
/// <param name="State">Gemeldeter Zustand.</param>
/// <param name="PauseReason">Warum keine Anfragen angenommen werden.</param>
/// <param name="Connected">Ob die Verbindung zum Server steht.</param>
/// <param name="AcceptsRequests">Ob Anfragen angenommen werden.</param>
/// <param name="Busy">Belegte Plätze.</param>
/// <param name="Slots">Plätze der geladenen Modelle.</param>
/// <param name="Pause">Lokale Pause, falls gesetzt.</param>
/// <param name="FatalError">Grund, aus dem der Server den Agenten abweist.</param>
/// <param name="ActiveUntil">Ende der Verfügbarkeit.</param>
public sealed record LocalStatus(string AgentVersion, AgentReportedState State, string? PauseReason, bool Connected, bool AcceptsRequests,
    int Busy, int Slots, LocalPause? Pause, string? FatalError, DateTimeOffset? ActiveUntil);

/// <summary>Eine lokale Pause, wie sie in der Pausedatei steht.</summary>
/// <param name="Reason">Grund.</param>
/// <param name="Since">Beginn.</param>
/// <param name="Until">Ende; ohne bis zum Fortsetzen.</param>
/// <param name="By">Wer pausiert hat.</param>
public sealed record LocalPause(string? Reason, DateTimeOffset? Since, DateTimeOffset? Until, string? By);

/// <summary>
/// Nachrichten auf dem lokalen Steuerkanal: 4 Byte Länge (Little Endian), dann so viele Bytes UTF-8-JSON
/// mit <see cref="LlmProxyJson.Options"/>.
/// </summary>
public static class LocalControlStream
{
    private const int MaxMessageBytes = 64 * 1024;

    /// <summary>
    /// Liest eine Nachricht. Wirft <see cref="EndOfStreamException"/>, wenn der Strom vorher endet, und
    /// <see cref="InvalidDataException"/> bei zu großer Länge oder leerem Inhalt.
    /// </summary>
    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[sizeof(int)];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 0 or > MaxMessageBytes)
            throw new InvalidDataException($"Ungültige Nachrichtenlänge {length} (höchstens {MaxMessageBytes} Bytes).");

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body, LlmProxyJson.Options) ?? throw new InvalidDataException("Leere Nachricht.");
    }

    /// <summary>Schreibt eine Nachricht und leert den Puffer.</summary>
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, LlmProxyJson.Options);
        var frame = new byte[sizeof(int) + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, sizeof(int));
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }
}
