using System.Text.Json;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Local;

namespace Vallaria.LlmProxy.Agent.State;

/// <summary>Inhalt der Pausedatei; alle Angaben fehlen bei einer unlesbaren Datei.</summary>
/// <param name="Reason">Grund der Pause.</param>
/// <param name="Since">Beginn der Pause.</param>
/// <param name="Until">Ende der Pause; <b>null</b> bis zum Fortsetzen.</param>
/// <param name="By">Wer pausiert hat (Aufrufer des Steuerkanals).</param>
public sealed record PauseInfo(string? Reason, DateTimeOffset? Since, DateTimeOffset? Until, string? By);

/// <summary>
/// Die Datei <c>pause</c> im Datenverzeichnis: geschrieben von <c>pause</c> und dem
/// Steuerkanal, entfernt von <c>resume</c>. Solange sie besteht, ist der Agent lokal pausiert.
/// </summary>
public static class PauseFile
{
    /// <summary>Schreibt die Pausedatei (atomar); Beginn ist jetzt.</summary>
    public static void Write(string path, string? reason, DateTimeOffset? until, string? by, TimeProvider? time)
    {
        // Since is always the current time. The reason is cut to the maximum length before it is
        // stored.
        var pause = new PauseInfo(Shorten(reason), (time ?? TimeProvider.System).GetUtcNow(), until, by);
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(pause, AgentConfigFile.JsonOptions));
    }

    /// <summary>
    /// Liest die Pausedatei; <b>null</b> ohne Datei. Eine Datei, die kein gültiges JSON
    /// enthält, bedeutet trotzdem Pause, nur ohne Angaben.
    /// </summary>
    public static PauseInfo? Read(string path)
    {
        string text;
        try
        {
            // Only a missing file or directory means no pause. Access and sharing errors propagate
            // to the caller.
            text = File.ReadAllText(path);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        try
        {
            // A file holding the JSON literal null still counts as a pause.
            return JsonSerializer.Deserialize<PauseInfo>(text, AgentConfigFile.JsonOptions) ?? Unknown;
        }
        catch (JsonException)
        {
            return Unknown;
        }
    }

    /// <summary>Die Pause, wenn sie zu <paramref name="now"/> gilt; <b>null</b> ohne Datei oder nach ihrem Ende.</summary>
    public static PauseInfo? ReadActive(string path, DateTimeOffset now) =>
        Read(path) is { } pause && !(pause.Until <= now) ? pause : null;

    /// <summary>Entfernt die Pausedatei; <b>true</b>, wenn es eine gab.</summary>
    public static bool Delete(string path)
    {
        // File.Delete does not throw on a missing file, so a deletion between the check and the
        // call does no harm.
        if (!File.Exists(path))
            return false;
        File.Delete(path);
        return true;
    }

    /// <summary>Kürzt einen Grund auf <see cref="LocalControlHandler.MaxReasonLength"/> Zeichen.</summary>
    public static string? Shorten(string? text) =>
        text is { Length: > LocalControlHandler.MaxReasonLength } ? text[..LocalControlHandler.MaxReasonLength] : text;

    private static readonly PauseInfo Unknown = new(null, null, null, null);
}
