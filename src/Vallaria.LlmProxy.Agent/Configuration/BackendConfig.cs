using System.Globalization;
using System.Net;
using System.Text.Json.Serialization;

namespace Vallaria.LlmProxy.Agent.Configuration;

/// <summary>
/// Kind is compared case-insensitively; a value matching none of the three kinds is reported only
/// by Validate.
/// </summary>
public sealed class BackendConfig
{
    /// <summary>'external' = extern laufendes Backend beobachten; 'process' = Befehl starten/stoppen; 'llama-server' = llama.cpp starten/stoppen.</summary>
    public string Kind { get; set; } = BackendKinds.External;

    // external

    /// <summary>Basis-URL des lokalen OpenAI-kompatiblen Backends, z. B. http://127.0.0.1:8000/v1.</summary>
    public string? BaseUrl { get; set; }

    /// <summary>Optionaler Bearer-Token für das lokale Backend.</summary>
    public string? ApiKey { get; set; }

    // process

    /// <summary>Programm, das das Backend startet (z. B. vLLM). Nur absolute Pfade – kein PATH-Suchen.</summary>
    public string? Executable { get; set; }

    // process + llama-server

    /// <summary>Zusätzliche Argumente. Bei llama-server keine Optionen angeben, die der Agent selbst setzt. Als Argument übergebene Geheimnisse sind für alle Prozesse sichtbar – stattdessen die Umgebungsvariable.</summary>
    public List<string> Args { get; set; } = [];

    /// <summary>Umgebungsvariablen für den Kindprozess. Hier gehören Geheimnisse wie Hugging-Face- oder Model-Download-Token hin.</summary>
    public Dictionary<string, string> Environment { get; set; } = [];

    /// <summary>Wie lange das Backend bis zur Bereitschaft haben darf (Modell laden kann lange dauern).</summary>
    public int StartupTimeoutSeconds { get; set; } = 600;

    /// <summary>Zusätzliche Gesundheitscheck-URL (nur process); muss auf 127.0.0.1 bzw. localhost zeigen.</summary>
    public string? HealthUrl { get; set; }

    /// <summary>Name der Umgebungsvariable, über die der Agent dem Backend einen bei jedem Start neu erzeugten Schlüssel übergibt (z. B. VLLM_API_KEY).</summary>
    public string? ApiKeyEnvironmentVariable { get; set; }

    // llama-server

    /// <summary>Modell-Datei (-m) oder Hugging-Face-Referenz (-hf).</summary>
    public string? ModelPath { get; set; }

    /// <summary>Portnummer, auf der llama-server lokal erreicht wird (0..65535).</summary>
    public int Port { get; set; }

    [JsonIgnore]
    public bool IsLlamaServer => string.Equals(Kind, BackendKinds.LlamaServer, StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsExternal => string.Equals(Kind, BackendKinds.External, StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsProcess => string.Equals(Kind, BackendKinds.Process, StringComparison.OrdinalIgnoreCase);

    /// <summary>Andere Arten als external gelten immer als konfiguriert; external erst, wenn ein Wert vom Standard abweicht.</summary>
    [JsonIgnore]
    public bool IsConfigured => !IsExternal
        || !string.IsNullOrWhiteSpace(BaseUrl) || !string.IsNullOrWhiteSpace(ApiKey)
        || !string.IsNullOrWhiteSpace(Executable) || !string.IsNullOrWhiteSpace(ModelPath) || Args.Count > 0
        || Port != 0 || StartupTimeoutSeconds != new BackendConfig().StartupTimeoutSeconds || !string.IsNullOrWhiteSpace(HealthUrl)
        || ApiKeyEnvironmentVariable != null || Environment.Count > 0;

    /// <summary>Liest den Wert einer Option (z. B. --host) aus beiden Schreibweisen: "--host 127.0.0.1" und "--host=127.0.0.1".</summary>
    private List<string> ArgumentValues(string name)
    {
        var values = new List<string>();
        for (var i = 0; i < Args.Count; i++)
        {
            if (Args[i] == name)
            {
                // The value is consumed with ++i, so it is never taken as an option name itself.
                // Example: ["--host", "--port"] gives the host value "--port" and no ports; an
                // option as the last argument gives "".
                values.Add(i + 1 < Args.Count ? Args[++i] : "");
            }
            else if (Args[i].StartsWith(name + "=", StringComparison.Ordinal))
            {
                values.Add(Args[i][(name.Length + 1)..]);
            }
        }
        return values;
    }

    private static bool IsLoopback(string host)
    {
        // Uri.Host returns IPv6 literals in brackets, e.g. "[::1]", which IPAddress.TryParse would
        // reject. Any 127.x.x.x address counts; hostnames other than localhost never do.
        var trimmed = host.Trim('[', ']');
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(trimmed, out var address) && IPAddress.IsLoopback(address));
    }

    /// <summary>
    /// Yields lazily: every enumeration runs all checks again.
    /// </summary>
    public IEnumerable<string> Validate()
    {
        if (IsExternal || IsProcess)
        {
            if (string.IsNullOrWhiteSpace(BaseUrl) || !Uri.TryCreate(BaseUrl, UriKind.Absolute, out var backend)
                || backend.Scheme is not ("http" or "https"))
            {
                yield return "backend.baseUrl muss eine absolute http(s)-URL sein (z. B. http://127.0.0.1:8000/v1)";
            }
        }
        if (IsProcess)
        {
            if (string.IsNullOrWhiteSpace(Executable))
            {
                yield return "backend.executable fehlt (Programm, das das Backend startet, z. B. /opt/vllm/bin/vllm)";
            }
            else if (!Path.IsPathFullyQualified(Executable))
            {
                yield return "backend.executable muss ein absoluter Pfad sein (z. B. /opt/vllm/bin/vllm), kein Programmname";
            }
            if (!string.IsNullOrWhiteSpace(HealthUrl))
            {
                if (!Uri.TryCreate(HealthUrl, UriKind.Absolute, out var health)
                    || health.Scheme is not ("http" or "https"))
                {
                    yield return "backend.healthUrl muss eine absolute http(s)-URL sein";
                }
                else if (!IsLoopback(health.Host))
                {
                    yield return "backend.healthUrl muss auf 127.0.0.1 bzw. localhost zeigen (die Prüfung sendet den Schlüssel mit), nicht auf " + health.Host;
                }
            }
            // An empty variable name fails the character rule; a null one is reported separately
            // below.
            if (ApiKeyEnvironmentVariable is { } variable
                && (variable.Length == 0 || variable.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')))
            {
                yield return "backend.apiKeyEnvironmentVariable darf nur Buchstaben, Ziffern und _ enthalten";
            }
            if (ApiKeyEnvironmentVariable == null)
            {
                yield return "backend.apiKeyEnvironmentVariable fehlt (vLLM: VLLM_API_KEY); ohne Schlüssel könnte jeder lokale Prozess das Backend nutzen";
            }
            if (!string.IsNullOrWhiteSpace(ApiKey))
            {
                yield return "backend.apiKey gilt bei process nicht: Der Agent erzeugt bei jedem Start einen Schlüssel und übergibt ihn über apiKeyEnvironmentVariable";
            }
            if (StartupTimeoutSeconds < 1)
            {
                yield return "backend.startupTimeoutSeconds muss >= 1 sein";
            }
            var hosts = ArgumentValues("--host");
            var ports = ArgumentValues("--port");
            foreach (var (option, values) in new[] { ("--host", hosts), ("--port", ports) })
            {
                if (values.Count > 1)
                {
                    yield return "backend.args: " + option + " mehrfach angegeben; nur einmal verwenden";
                }
            }
            foreach (var value in ports)
            {
                // NumberStyles.None rejects signs and surrounding blanks; every --port is checked,
                // even when it is repeated.
                if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var portArg) || portArg is < 1 or > 65535)
                {
                    yield return "backend.args: --port '" + value + "' ist keine Portnummer (1..65535)";
                }
                else if (Uri.TryCreate(BaseUrl, UriKind.Absolute, out var backend) && backend.Port != portArg)
                {
                    yield return $"backend.baseUrl (Port {backend.Port}) passt nicht zu --port {portArg} in backend.args";
                }
            }
            if (Uri.TryCreate(BaseUrl, UriKind.Absolute, out var backendUri) && !IsLoopback(backendUri.Host))
            {
                yield return "backend.baseUrl muss auf 127.0.0.1 bzw. localhost zeigen (Backend nur lokal erreichbar), nicht auf " + backendUri.Host;
            }
            if (hosts.Count == 0)
            {
                yield return "backend.args: --host fehlt (z. B. --host 127.0.0.1); ohne bindet etwa vLLM an alle Adressen";
            }
            foreach (var host in hosts.Where(h => !IsLoopback(h)).Distinct(StringComparer.Ordinal))
            {
                yield return host.Length == 0
                    ? "backend.args: --host ohne Wert (z. B. --host 127.0.0.1)"
                    : "backend.args: --host " + host + " macht das Backend von außen erreichbar; --host 127.0.0.1 verwenden";
            }
            if (Args.Any(a => a == "--api-key" || a.StartsWith("--api-key=", StringComparison.Ordinal)))
            {
                yield return "backend.args darf --api-key nicht enthalten (für alle Prozesse sichtbar); apiKeyEnvironmentVariable oder environment verwenden";
            }
        }
        else if (IsLlamaServer)
        {
            if (string.IsNullOrWhiteSpace(Executable))
            {
                yield return "backend.executable fehlt (Pfad zu llama-server)";
            }
            if (string.IsNullOrWhiteSpace(ModelPath) && !Args.Any(a => ModelArgs.Contains(a, StringComparer.Ordinal)))
            {
                yield return "backend.modelPath fehlt";
            }
            // Matched on the part before '=', so "--port=9000" is caught as well as "--port 9000".
            foreach (var arg in Args.Where(a => ReservedArgs.Contains(a.Split('=')[0], StringComparer.Ordinal)).Distinct())
            {
                yield return "backend.args darf '" + arg + "' nicht enthalten (setzt der Agent selbst bzw. würde Prompts loggen)";
            }
            if (Port is < 0 or > 65535)
            {
                yield return "backend.port muss 0..65535 sein";
            }
            if (StartupTimeoutSeconds < 1)
            {
                yield return "backend.startupTimeoutSeconds muss >= 1 sein";
            }
        }
        else if (!IsExternal)
        {
            yield return $"backend.kind '{Kind}' unbekannt (erlaubt: external, llama-server, process)";
        }
    }

    /// <summary>Reservierte Optionen, die der Agent selbst setzt (kollidieren oder würden Prompts loggen).</summary>
    private static readonly string[] ReservedArgs =
        ["--host", "--port", "--parallel", "-np", "-v", "--verbose", "--log-verbose", "-lv", "--verbosity",
         "--log-verbosity", "--api-key", "--api-key-file", "--slots"];

    /// <summary>Optionen, in denen llama-server einen Modellpfad (oder eine Modell-URL) akzeptiert.</summary>
    private static readonly string[] ModelArgs = ["-m", "--model", "-hf", "--hf-repo", "-mu", "--model-url"];
}

public sealed class GpuGuardConfig
{
    public bool Enabled { get; set; }

    public List<string> AllowProcesses { get; set; } = [];

    public int IntervalSeconds { get; set; } = 5;
    public int ClearSeconds { get; set; } = 30;
    public int ForeignUtilizationPercent { get; set; } = 20;
}

/// <summary>Protokolleinstellungen des Agenten.</summary>
public sealed class LoggingConfig
{
    public string Level { get; set; } = "Information";

    /// <summary>Protokoll in eine Datei schreiben; ohne Angabe gilt der Standard des Agenten.</summary>
    public bool? File { get; set; }

    /// <summary>Ins Windows-Ereignisprotokoll schreiben.</summary>
    public bool EventLog { get; set; }
}
