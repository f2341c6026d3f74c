/*
 * Reads, checks, writes and displays agent.json through one shared, frozen set of serializer
 * options. Load, TryLoad and Parse turn a JSON null or a JSON error into InvalidDataException.
 * DuplicateProperties scans the raw text with its own reader, because deserialization silently
 * keeps the last of two equal keys. Save goes through AtomicFile. ToDisplayJson masks secrets in a
 * round-tripped copy rather than in the caller's object.
 */
using System.Text;
using System.Text.Json;
using Vallaria.LlmProxy.Contracts;

namespace Vallaria.LlmProxy.Agent.Configuration;

public static class AgentConfigFile
{
    public static JsonSerializerOptions JsonOptions { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        LlmProxyJson.Apply(options);
        options.WriteIndented = true;
        options.ReadCommentHandling = JsonCommentHandling.Skip;
        options.AllowTrailingCommas = true;
        // Freezes the shared instance so later code cannot change it; passing true fills in the
        // default resolver if none was set.
        options.MakeReadOnly(true);
        return options;
    }

    public static AgentConfig? TryLoad(string path)
    {
        // Returns null only for a missing file; a file that exists but holds bad JSON still throws
        // from Load.
        return File.Exists(path) ? Load(path) : null;
    }

    public static AgentConfig Load(string path)
    {
        using var stream = File.OpenRead(path);

        try
        {
            // A file holding just the JSON literal null deserializes to null and is reported as
            // empty.
            return JsonSerializer.Deserialize<AgentConfig>(stream, JsonOptions)
                   ?? throw new InvalidDataException(path + " ist leer");
        }
        catch (JsonException exception)
        {
            // Only JsonException is wrapped; I/O errors from OpenRead propagate unchanged.
            throw new InvalidDataException(path + " ist kein gültiges JSON: " + exception.Message, exception);
        }
    }

    public static AgentConfig Parse(string json)
    {
        return JsonSerializer.Deserialize<AgentConfig>(json, JsonOptions) ?? throw new InvalidDataException("leere Konfiguration");
    }

    /// <summary>Eigenschaften, die im selben Objekt mehrfach vorkommen – gilt sonst stillschweigend der letzte Eintrag.</summary>
    public static IReadOnlyList<string> DuplicateProperties(string json)
    {
        var found = new List<string>();
        // Holds one entry per open object or array, with its dotted path; arrays carry a null key
        // set. Example: in {"profiles":[{"name":"a","name":"b"}]} the inner object gets the path
        // "profiles[]", so the duplicate is reported as "profiles[].name".
        var scopes = new Stack<(string Path, HashSet<string>? Seen)>();
        string? property = null;
        var reader = new Utf8JsonReader(
            Encoding.UTF8.GetBytes(json),
            new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        try
        {
            while (reader.Read())
            {
                switch (reader.TokenType)
                {
                    case JsonTokenType.StartObject or JsonTokenType.StartArray:
                        var path = scopes.TryPeek(out var parent)
                            ? parent.Seen == null
                                ? parent.Path + "[]"
                                : parent.Path.Length == 0 ? property! : parent.Path + "." + property
                            : "";
                        // Keys are compared case-insensitively, because the Web defaults match
                        // property names that way, so "Name" and "name" land on the same property.
                        scopes.Push((path, reader.TokenType == JsonTokenType.StartObject ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : null));
                        property = null;
                        break;
                    case JsonTokenType.EndObject or JsonTokenType.EndArray:
                        scopes.Pop();
                        break;
                    case JsonTokenType.PropertyName:
                        property = reader.GetString();
                        var (scope, keys) = scopes.Peek();
                        // A property name can only appear inside an object, so the top scope here
                        // always has a key set.
                        if (!keys!.Add(property!))
                        {
                            found.Add(scope.Length == 0 ? property! : scope + "." + property);
                        }
                        break;
                    default:
                        // After any value token the remembered name is cleared, so only a name
                        // directly before '{' or '[' becomes part of a nested path.
                        property = null;
                        break;
                }
            }
        }
        catch (JsonException)
        {
            // Ungültiges JSON meldet die Deserialisierung.
        }
        // A key repeated three times, or the same key repeated in several array elements, is
        // recorded more than once, so the list is deduplicated here.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static string DuplicatePropertyMessage(string key)
    {
        return "'" + key + "' steht mehrfach in agent.json; es gilt nur der letzte Eintrag (z. B. das leere \"profiles\" von enroll) – doppelte Einträge entfernen";
    }

    /// <summary>Ob der Schlüssel zu den Abschnitten profiles oder switching gehört.</summary>
    public static bool AffectsSwitching(string key)
    {
        // Keeps only the top-level section: "profiles[].name" gives "profiles" and
        // "switching.initial" gives "switching".
        var section = key.Split('.', '[')[0];
        return section.Equals("profiles", StringComparison.OrdinalIgnoreCase)
            || section.Equals("switching", StringComparison.OrdinalIgnoreCase);
    }

    public static void Save(string path, AgentConfig config)
    {
        AtomicFile.WriteAllText(path, JsonSerializer.Serialize(config, JsonOptions));
    }

    /// <summary>Konfiguration als JSON mit geheim gehaltenen Werten maskiert.</summary>
    public static string ToDisplayJson(AgentConfig config)
    {
        // Serializing and parsing again produces independent objects, so masking never alters the
        // caller's config.
        var copy = Parse(JsonSerializer.Serialize(config, JsonOptions));
        // Covers every profile backend as well as the top-level backend. An empty ApiKey stays
        // empty, while every environment value is masked and its name is kept.
        foreach (var backend in copy.Profiles.Select(profile => profile.Backend).Append(copy.Backend))
        {
            if (!string.IsNullOrEmpty(backend.ApiKey))
            {
                backend.ApiKey = "***";
            }
            foreach (var name in backend.Environment.Keys.ToList())
            {
                backend.Environment[name] = "***";
            }
        }
        return JsonSerializer.Serialize(copy, JsonOptions);
    }
}
