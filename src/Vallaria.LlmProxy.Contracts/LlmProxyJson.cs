using System.Text.Json;
using System.Text.Json.Serialization;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Contracts;

/// <summary>Gemeinsame JSON-Einstellungen der Nachrichten zwischen Server, Agent und Tray-Programm.</summary>
public static class LlmProxyJson
{
    /// <summary>Web-Vorgaben (camelCase) plus <see cref="Apply"/>; für Nachrichten und HTTP-Körper.</summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    /// <summary>
    /// Ergänzt Einstellungen: Aufzählungen als camelCase-Zeichenketten, und <c>type</c> einer <see cref="AgentMessage"/>
    /// darf an beliebiger Stelle im Objekt stehen.
    /// </summary>
    public static void Apply(JsonSerializerOptions options)
    {
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        options.AllowOutOfOrderMetadataProperties = true;
    }

    /// <summary>Schreibt eine Nachricht samt <c>type</c> als UTF-8-JSON.</summary>
    public static byte[] SerializeToUtf8(AgentMessage message) => JsonSerializer.SerializeToUtf8Bytes(message, Options);

    /// <summary>Liest eine Nachricht; <c>null</c> bei unbekanntem <c>type</c> oder ungültigem JSON, damit der Empfänger sie überspringt.</summary>
    public static AgentMessage? Deserialize(ReadOnlySpan<byte> utf8)
    {
        try
        {
            return JsonSerializer.Deserialize<AgentMessage>(utf8, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        Apply(options);
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }
}
