using System.Text.Json.Serialization;

namespace Vallaria.LlmProxy.Agent.Configuration;

/// <summary>
///     Konfiguration des Agent-Prozesses (platform-standard-Pfad, JSON).
///     <list type="bullet">
///         <item>Ohne Modellwechsel: <see cref="Models" /> + <see cref="Backend" /> (wie bisher).</item>
///         <item>
///             Mit Modellwechsel (<see cref="Switching" />): <see cref="Profiles" />, je ein Modell
///             mit eigenem Backend – der Agent lädt im Einsatz genau eines.
///         </item>
///     </list>
///     Ein Alias gibt es mit beiden Formen genau einmal.
/// </summary>
public sealed class AgentConfig
{
    /// <summary>Server-Basis-URL, z.B. "https://llm-proxy.example".</summary>
    public string? Server { get; set; }

    /// <summary>Feste Agent-ID – wird einmalig von 'enroll' gesetzt.</summary>
    public Guid? AgentId { get; set; }

    public string? Name { get; set; }

    /// <summary>Slots ohne Wechsel (= Summe der Slots in <see cref="Models" />).</summary>
    public List<ModelConfig> Models { get; set; } = [];

    public BackendConfig Backend { get; set; } = new();

    /// <summary>Wechselprofile (alle modellgebunden); leer = klassischer Betrieb.</summary>
    public List<ProfileConfig> Profiles { get; set; } = [];

    public SwitchingConfig Switching { get; set; } = new();

    public GpuGuardConfig GpuGuard { get; set; } = new();

    /// <summary>Wartefrist für laufende Anfragen beim Pausieren (Drain), Sekunden.</summary>
    public int PauseGraceSeconds { get; set; } = 30;

    /// <summary>Wartefrist für laufende Anfragen beim Herunterfahren, Sekunden.</summary>
    public int ShutdownGraceSeconds { get; set; } = 10;

    public LoggingConfig Logging { get; set; } = new();

    /// <summary>
    /// Counts only Models, so profiles do not contribute in switching mode. Negative slot counts
    /// count as zero: slots 2, -1, 3 give 5.
    /// </summary>
    public int TotalSlots => Models.Sum(m => Math.Max(0, m.Slots));

    /// <summary>Ob mit Modellwechsel betrieben wird (Profile gefüllt).</summary>
    [JsonIgnore]
    public bool UsesProfiles => Profiles.Count > 0;

    /// <summary>
    ///     Die wirksamen Profile: bei Wechselbetrieb die eigenen, sonst das eine Modell aus
    ///     Models/Backend als Scheinprofil "default" (kein Server-Wechsel bei Befehlen).
    /// </summary>
    public IReadOnlyList<ProfileConfig> EffectiveProfiles() =>
        UsesProfiles ? Profiles : [new ProfileConfig { Name = ProfileConfig.DefaultName, Models = Models, Backend = Backend }];

    /// <summary>Alle Modelle über alle Profile – für die Slots und die Alias-Prüfung.</summary>
    public IEnumerable<ModelConfig> AllModels() => EffectiveProfiles().SelectMany(p => p.Models);

    /// <summary>Das beim Start geladene Profil: Switching.Initial, sonst das erste.</summary>
    public ProfileConfig InitialProfile()
    {
        var profiles = EffectiveProfiles();
        // EffectiveProfiles is never empty, so profiles[0] cannot throw. A null, empty or unknown
        // Initial falls back to the first profile.
        return profiles.FirstOrDefault(p => string.Equals(p.Name, Switching.Initial, StringComparison.Ordinal)) ?? profiles[0];
    }

    /// <summary>Alle Prüfungsfehler dieser Konfiguration (leer = gültig).</summary>
    /// <param name="forRun">Die für den Dauerbetrieb nötigen Einstellungen mitprüfen (nicht für enroll).</param>
    /// <param name="requireEnrollment">
    ///     Die agentId-Pflicht für den Dauerbetrieb – false für
    ///     <c>validate-config --skip-enrollment</c>, die Prüfung vor dem enroll.
    /// </param>
    public IReadOnlyList<string> Validate(bool forRun = true, bool requireEnrollment = true)
    {
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(Server) || !Uri.TryCreate(Server, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("https" or "http" or "wss" or "ws"))
            errors.Add("'server' muss eine absolute http(s)-URL sein");

        // Without forRun only the server URL is checked, which is all enroll needs.
        if (!forRun) return errors;

        // agentId gehört in agent.json (gibt enroll aus)
        if (requireEnrollment && (AgentId is null || AgentId == Guid.Empty))
            errors.Add("'agentId' fehlt – zuerst 'llmproxy-agent enroll' ausführen");

        // The mode depends only on whether Profiles has entries, and only that mode's section is
        // validated.
        if (UsesProfiles) ValidateProfiles(errors);
        else
        {
            ValidateModels(Models, "models", errors);
            errors.AddRange(Backend.Validate());
        }

        // Ordinal comparison, so "Llama" and "llama" do not collide. In switching mode an alias
        // may not repeat across profiles, even though only one profile is loaded at a time.
        var collisions = AllModels().GroupBy(m => m.Alias, StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (collisions.Count > 0)
            errors.Add("Alias mehrfach konfiguriert: " + string.Join(", ", collisions));

        if (PauseGraceSeconds < 0)
            errors.Add("'pauseGraceSeconds' darf nicht negativ sein");

        if (ShutdownGraceSeconds < 0)
            errors.Add("'shutdownGraceSeconds' darf nicht negativ sein");

        if (GpuGuard.IntervalSeconds < 1)
            errors.Add("'gpuGuard.intervalSeconds' muss >= 1 sein");

        // 0 switches the guard off, so 0 is a valid value.
        if (GpuGuard.ForeignUtilizationPercent is < 0 or > 100)
            errors.Add("'gpuGuard.foreignUtilizationPercent' muss 0..100 sein (0 = aus)");

        return errors;
    }

    private static void ValidateModels(List<ModelConfig> models, string path, List<string> errors)
    {
        if (models.Count == 0)
            errors.Add($"'{path}' ist leer – mindestens ein Eintrag {{ alias, backendModel, slots }} nötig");

        // The index goes into each message so errors point at the entry, e.g. "models[2].slots".
        foreach (var (model, i) in models.Select((m, i) => (m, i)))
        {
            if (string.IsNullOrWhiteSpace(model.Alias)) errors.Add($"{path}[{i}].alias fehlt");
            if (string.IsNullOrWhiteSpace(model.BackendModel)) errors.Add($"{path}[{i}].backendModel fehlt");
            if (model.Slots < 1) errors.Add($"{path}[{i}].slots muss >= 1 sein");
        }
    }

    private void ValidateProfiles(List<string> errors)
    {
        if (Models.Count > 0 || Backend.IsConfigured)
            errors.Add("'models'/'backend' und 'profiles' schließen sich aus – mit Modellwechsel alles unter 'profiles'");
        // With fewer than two profiles there is nothing to switch to.
        if (Profiles.Count < 2)
            errors.Add("'profiles' braucht mindestens zwei Einträge – für ein Modell 'models' + 'backend' verwenden");

        foreach (var (p, i) in Profiles.Select((p, i) => (p, i)))
        {
            var path = $"profiles[{i}]";
            if (string.IsNullOrWhiteSpace(p.Name)) errors.Add(path + ".name fehlt");
            ValidateModels(p.Models, path + ".models", errors);
            // Backend messages get the profile prefix, e.g. "profiles[1]." followed by the
            // message.
            errors.AddRange(p.Backend.Validate().Select(e => path + "." + e));
            if (p.Backend.IsExternal)
                errors.Add($"{path}.backend.kind 'external' geht nicht mit Modellwechsel – der Agent muss das Backend starten und beenden können (llama-server oder process)");
        }

        // Blank names are left out because they are already reported as missing. Ordinal
        // comparison means case variants count as distinct names.
        var duplicates = Profiles.Where(p => !string.IsNullOrWhiteSpace(p.Name)).GroupBy(p => p.Name, StringComparer.Ordinal)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (duplicates.Count > 0)
            errors.Add("Profilname mehrfach: " + string.Join(", ", duplicates));

        // An empty Initial is allowed and means the first profile, as in InitialProfile.
        if (!string.IsNullOrWhiteSpace(Switching.Initial) &&
            Profiles.All(p => !string.Equals(p.Name, Switching.Initial, StringComparison.Ordinal)))
            errors.Add("'switching.initial' '" + Switching.Initial + "' ist kein Profilname");

        errors.AddRange(Switching.Validate());
    }
}

/// <summary>Eine einzelne Wechselkonfiguration: Name + Modelle + zugehöriges (alleiniges) Backend.</summary>
public sealed class ProfileConfig
{
    /// <summary>Profilname des Scheinprofils für den klassischen (nicht-wechselnden) Betrieb.</summary>
    public const string DefaultName = "default";

    /// <summary>
    /// A profile without "name" deserializes to "", which Validate reports as missing.
    /// </summary>
    public string Name { get; set; } = "";

    public List<ModelConfig> Models { get; set; } = [];

    public BackendConfig Backend { get; set; } = new();

    [JsonIgnore]
    public int TotalSlots => Models.Sum(m => Math.Max(0, m.Slots));
}

/// <summary>Tempo des Modellwechsels (agent.json "switching").</summary>
public sealed class SwitchingConfig
{
    /// <summary>Profil, das der Agent beim Start lädt; leer = erstes Profil.</summary>
    public string? Initial { get; set; }

    /// <summary>Mindestzeit zwischen zwei Wechseln – schützt vor laufend neu geladenen Modellen.</summary>
    public int MinLoadedSeconds { get; set; } = 600;

    /// <summary>So lange ohne Inflight, bevor automatisch zurückgewechselt wird, Sekunden.</summary>
    public int IdleSeconds { get; set; } = 30;

    /// <summary>Wartefrist für laufende Anfragen beim Abräumen, Sekunden.</summary>
    public int DrainSeconds { get; set; } = 120;

    /// <summary>Wartefrist fürs Entladen des Modells, Sekunden.</summary>
    public int UnloadTimeoutSeconds { get; set; } = 120;

    /// <summary>So lange bleiben Jobs mit dem alten Modell in die Slots lassen, falls ein Wechsel mit echtem Inflight scheitert.</summary>
    public int RetryGraceSeconds { get; set; } = 60;

    public IEnumerable<string> Validate()
    {
        // Lazy iterator; the checks run only when enumerated. IdleSeconds and UnloadTimeoutSeconds
        // need at least 1, while the others may be 0.
        if (MinLoadedSeconds < 0) yield return "'switching.minLoadedSeconds' darf nicht negativ sein";
        if (IdleSeconds < 1) yield return "'switching.idleSeconds' muss >= 1 sein";
        if (DrainSeconds < 0) yield return "'switching.drainSeconds' darf nicht negativ sein";
        if (UnloadTimeoutSeconds < 1) yield return "'switching.unloadTimeoutSeconds' muss >= 1 sein";
        if (RetryGraceSeconds < 0) yield return "'switching.retryGraceSeconds' darf nicht negativ sein";
    }
}

/// <summary>Ein Modell des Agents: Alias (für Clients) → Backend-Name + Slots.</summary>
public sealed class ModelConfig
{
    public string Alias { get; set; } = "";

    public string BackendModel { get; set; } = "";

    /// <summary>
    /// Defaults to 1, so an entry without "slots" passes the &gt;= 1 check.
    /// </summary>
    public int Slots { get; set; } = 1;
}
