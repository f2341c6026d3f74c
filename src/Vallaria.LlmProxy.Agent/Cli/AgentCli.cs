/*
 * Parses the agent's command line, sends each command to its handler, and turns the outcome into
 * one of the exit-code constants declared here. Parse errors and any ArgumentException raised
 * during dispatch are printed to the error writer and end with Error. "run" loads agent.json,
 * warns about duplicate properties, validates the fields and file permissions, loads the key, then
 * builds and runs the host until it stops. "pause" and "resume" only write or delete the pause
 * file in the data directory. "status" and "validate-config" read agent.json, the pause file and
 * status.json without any server connection, and only "validate-config" turns what it finds into a
 * failing exit code.
 */
using System.Globalization;
using System.Security.Cryptography;
using Vallaria.LlmProxy.Agent.Args;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Agent.Security;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Contracts.Messages;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Vallaria.LlmProxy.Agent.Logging;

namespace Vallaria.LlmProxy.Agent.Cli;

/// <summary>
/// Command line of the agent binary: enroll, run (service), pause/resume, status, validate-config.
/// </summary>
public static partial class AgentCli
{
    /// <summary>Success.</summary>
    public const int Ok = 0;

    /// <summary>Error (bad arguments, enrollment rejected, unreadable files, ...).</summary>
    public const int Error = 1;

    /// <summary>The agent has not been registered yet (no agent.json) – "run" and "status" say so.</summary>
    public const int NotEnrolled = 2;

    /// <summary>
    /// Enrollment failed transiently (network error, server unreachable, 5xx): the token was probably
    /// not consumed – a service manager may retry the unit later.
    /// </summary>
    public const int EnrollTransientFailure = 4;

    /// <summary>Upper bound for <c>--retry-seconds</c>.</summary>
    internal const int MaxEnrollRetrySeconds = 86400;

    /// <summary>
    /// Option names handed to CommandLine.Parse as flags; the handlers below read help,
    /// skip-enrollment and skip-files with Has, never Get.
    /// </summary>
    private static readonly HashSet<string> Flags = ["force", "help", "skip-enrollment", "skip-files"];

    /// <summary>
    /// Help text, written to output both for help and after an unknown command; the code does not
    /// parse it, so it has to be kept in step with the switch and the EnsureOnly lists by hand.
    /// </summary>
    const string Usage = """
        llmproxy-agent – Vallaria LLM Proxy Agent

        Befehle:
          enroll --server <url> (--token-file <pfad> | --token - | --token <token>) [--name <name>]
                 [--data-dir <pfad>] [--force] [--retry-seconds <n>] [--service-account <konto>]   (Windows; Standard: NT AUTHORITY\LocalService)
              Registriert den Agent mit einem Einmal-Token (Admin-API) und legt agent.key/agent.json an.
              '--token -' liest das Token von der Standardeingabe. Token auf der Kommandozeile ist in der
              Prozessliste sichtbar (Warnung). Unter Windows nur als Administrator.
              --retry-seconds: bei Netzfehlern/5xx/408/429 bis zu n Sekunden lang wiederholen (Standard 0).
              Exit 4 = vorübergehend gescheitert (Token vermutlich noch gültig), 1 = abgelehnt oder Fehler.
          run [--data-dir <pfad>]
              Startet den Agent (Vordergrund, Windows-Dienst oder systemd).
          pause [--reason <text>] [--until <HH:mm>] [--data-dir <pfad>]
              Pausiert lokal (Datei 'pause'); laufende Anfragen dürfen 30 s fertig werden.
              --until: bis zur nächsten Uhrzeit (Ortszeit), z. B. 07:00; danach geht es von selbst weiter.
          resume [--data-dir <pfad>]
              Hebt die lokale Pause auf.
          status [--data-dir <pfad>]
              Zeigt Konfiguration (ohne Geheimnisse), lokale Pause und den letzten Zustand des Dienstes.
          validate-config [--data-dir <pfad> | --config <datei>] [--skip-enrollment] [--skip-files]
              Prüft agent.json ohne Verbindung zum Server (Felder, llama-server-Programm und Modelldatei
              vorhanden, Dateirechte). Exit 0 = gültig, 1 = Fehler, 2 = Datei fehlt.
              --skip-enrollment: fehlende agentId nicht bemängeln (Prüfung vor dem enroll).
              --skip-files: nicht prüfen, ob Programm/Modell schon existieren (Probelauf des Installers).
          version

        Datenverzeichnis: Windows %ProgramData%\Vallaria\LlmProxyAgent, Linux /var/lib/llmproxy-agent
        Doku: docs/agent.md
        """;

    /// <summary>Runs the command and returns the exit code (see the constants above).</summary>
    public static Task<int> RunAsync(string[] args, TextWriter output, TextWriter error)
        => RunAsync(args, TextReader.Null, output, error);

    /// <summary>Same, with standard input (for <c>enroll --token -</c>).</summary>
    public static async Task<int> RunAsync(string[] args, TextReader input, TextWriter output, TextWriter error)
    {
        // Parsing failures end here with Error, plus a hint to call help, before any paths are
        // built or any command is looked at.
        CommandLine command;
        try
        {
            command = CommandLine.Parse(args, Flags);
        }
        catch (ArgumentException exception)
        {
            await error.WriteLineAsync(exception.Message);
            await error.WriteLineAsync("Hilfe: llmproxy-agent help");
            return Error;
        }

        try
        {
            // The help flag wins over every command, including an unknown one, and is checked
            // before EnsureOnly, so "enroll --help" prints usage rather than complaining about
            // arguments.
            if (command.Has("help"))
            {
                await output.WriteLineAsync(Usage);
                return Ok;
            }

            // Paths are built for every command, including version, from --data-dir or the
            // platform default; each handler only reads the paths it needs.
            var paths = new AgentPaths(command.Get("data-dir") ?? AgentPaths.DefaultDataDirectory);
            switch (command.Command)
            {
                case "help":
                    await output.WriteLineAsync(Usage);
                    return Ok;
                case "version":
                    await output.WriteLineAsync(AgentVersion.Current);
                    return Ok;
                case "enroll":
                    // Each case names the options its command accepts before calling the handler,
                    // so an option that belongs to another command is handled by EnsureOnly rather
                    // than silently ignored.
                    command.EnsureOnly("server", "token", "token-file", "name", "data-dir", "force",
                        "service-account", "retry-seconds");
                    return await EnrollAsync(command, paths, input, output, error);
                case "run":
                    command.EnsureOnly("data-dir");
                    return await RunAgentAsync(paths, error);
                case "pause":
                    command.EnsureOnly("reason", "until", "data-dir");
                    return await PauseAsync(paths, command.Get("reason"), command.Get("until"), output, error);
                case "resume":
                    command.EnsureOnly("data-dir");
                    return await ResumeAsync(paths, output, error);
                case "status":
                    command.EnsureOnly("data-dir");
                    return await StatusAsync(paths, output);
                case "validate-config":
                    command.EnsureOnly("data-dir", "config", "skip-enrollment", "skip-files");
                    return await ValidateConfigAsync(paths, command.Get("config"), command.Has("skip-enrollment"), command.Has("skip-files"),
                        output, error);
                // An unknown command prints the message to error and the usage to output, and
                // returns Error rather than Ok.
                default:
                    await error.WriteLineAsync($"Unbekannter Befehl '{command.Command}'.");
                    await output.WriteLineAsync(Usage);
                    return Error;
            }
        }
        catch (ArgumentException exception)
        {
            await error.WriteLineAsync(exception.Message);
            return Error;
        }
    }

    /// <summary>
    /// Gets the enrollment token from exactly one source and returns null after reporting any
    /// problem on error. A file's content and a stdin line are trimmed, so a trailing newline is
    /// dropped. With "--token -" through the overload without input, TextReader.Null gives a null
    /// line and the empty-token message follows.
    /// </summary>
    internal static async Task<string?> ReadTokenAsync(CommandLine command, TextReader input, TextWriter error)
    {
        var tokenArg = command.Get("token");
        var tokenFile = command.Get("token-file");
        // Both sources given is rejected outright rather than preferring one of them.
        if (tokenArg != null && tokenFile != null)
        {
            await error.WriteLineAsync("Entweder --token oder --token-file angeben, nicht beides.");
            return null;
        }
        string? token;
        if (tokenFile != null)
        {
            try
            {
                // Only IO and access errors are turned into a message; other exceptions from the
                // read propagate to the caller.
                token = await File.ReadAllTextAsync(tokenFile);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                await error.WriteLineAsync($"Token-Datei {tokenFile} nicht lesbar: {exception.Message}");
                return null;
            }
        }
        else if (tokenArg == "-")
        {
            // Only the first line of standard input is read; anything after it is ignored.
            token = await input.ReadLineAsync();
        }
        else
        {
            token = tokenArg;
            // The warning is skipped for a blank value, because such a value fails the empty check
            // below anyway.
            if (!string.IsNullOrWhiteSpace(token))
            {
                await error.WriteLineAsync("Warnung: Token auf der Kommandozeile ist in der Prozessliste und im Shell-Verlauf sichtbar – besser '--token-file <pfad>' oder '--token -' (Standardeingabe).");
            }
        }
        // Neither option given leaves token null, which also ends up in the message below.
        token = token?.Trim();
        if (string.IsNullOrEmpty(token))
        {
            await error.WriteLineAsync("enroll braucht ein Token: --token-file <pfad>, --token - (Standardeingabe) oder --token <token>");
            return null;
        }
        return token;
    }

    /// <summary>
    /// Local GPU description for the enrollment record. Bounded: nvidia-smi can hang
    /// (driver reload, hung card) – on timeout the description has no GPUs.
    /// </summary>
    private static async Task<HardwareInfo> ProbeHardwareAsync(TimeSpan timeout)
    {
        // nvidia-smi is driven through a ProcessRunner with a null logger, so probe failures are
        // not logged here.
        var nvidiaSmi = new NvidiaSmi(new ProcessRunner(), NullLogger<NvidiaSmi>.Instance, null);
        // The token source cancels after the timeout; disposing it at the end of the method
        // releases its timer.
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            return await HardwareProbe.DescribeAsync(nvidiaSmi, cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Only cancellation is caught, and on timeout the description is built from an empty
            // GPU list; any other exception from the probe propagates.
            return HardwareProbe.Describe([]); // Timeout
        }
    }

    /// <summary>
    /// Time limit for the hardware probe run for the enrollment record.
    /// </summary>
    internal static readonly TimeSpan EnrollHardwareProbeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Exit order: NotEnrolled when agent.json is missing, Error for an unreadable file, invalid
    /// fields, permissions that cannot be checked or are too open, or an unreadable key, and
    /// otherwise the process exit code once the host stops.
    /// </summary>
    private static async Task<int> RunAgentAsync(AgentPaths paths, TextWriter error)
    {
        AgentConfig config;
        try
        {
            var loaded = AgentConfigFile.TryLoad(paths.ConfigFile);
            if (loaded == null)
            {
                await error.WriteLineAsync($"Nicht registriert: {paths.ConfigFile} fehlt. Zuerst 'llmproxy-agent enroll' ausführen.");
                return NotEnrolled;
            }

            config = loaded;
        }
        catch (InvalidDataException exception)
        {
            await error.WriteLineAsync(exception.Message);
            return Error;
        }

        // The file is read a second time as raw text because duplicate JSON properties cannot be
        // seen in the loaded config; here they only warn, while validate-config treats
        // switching-related ones as errors.
        var rawConfig = await File.ReadAllTextAsync(paths.ConfigFile);
        foreach (var duplicateProperty in AgentConfigFile.DuplicateProperties(rawConfig))
        {
            await error.WriteLineAsync($"Warnung: {AgentConfigFile.DuplicatePropertyMessage(duplicateProperty)}");
        }

        // Validate is called without arguments here; any problem it returns blocks the start.
        var problems = config.Validate();
        if (problems.Count > 0)
        {
            await error.WriteLineAsync($"Konfiguration {paths.ConfigFile} unvollständig:");
            foreach (var problem in problems)
            {
                await error.WriteLineAsync($"  - {problem}");
            }
            return Error;
        }

        // Null means the check itself failed and has already been reported; an empty list means
        // the permissions are acceptable.
        var permissionProblems = await CheckPermissionsAsync(paths, error);
        if (permissionProblems == null)
        {
            return Error;
        }
        if (permissionProblems.Count > 0)
        {
            // Each problem becomes its own indented line, for example two problems give two lines
            // each starting with "  - ".
            var details = string.Concat(permissionProblems.Select(p => Environment.NewLine + "  - " + p));
            var message = "Dateirechte zu offen – Agent startet nicht (agent.key wäre lesbar bzw. agent.json änderbar):" +
                          details + Environment.NewLine +
                          (OperatingSystem.IsWindows()
                              ? "Beheben: 'llmproxy-agent enroll --force …' als Administrator erneut ausführen (setzt Eigentümer und Rechte) oder die Rechte von Hand auf Administratoren, SYSTEM und das Dienstkonto beschränken."
                              : "Beheben: chmod 600 agent.key, chmod 700 Datenverzeichnis (Eigentümer: Dienstbenutzer).");
            await error.WriteLineAsync(message);
            // An explicit Logging.File setting decides; when it is null, the message also goes to
            // a log file only when the process is not running as a systemd service. Example: File
            // unset under systemd gives false, so only stderr gets it.
            if (config.Logging.File ?? !SystemdHelpers.IsSystemdService())
            {
                // Journal already records the stderr above; double-log just for file-dir consumers.
                using var provider = new FileLoggerProvider(paths.LogDirectory, LogLevel.Error);
                // The provider is disposed when this block ends, right after the single error
                // entry is written.
                var logger = provider.CreateLogger("Vallaria.LlmProxy.Agent.Cli");
                logger.LogError("{Message}", message);
            }
            return Error;
        }

        ECDsa key;
        try
        {
            // Only IO, access and data-format errors become a message and Error; any other failure
            // from KeyStore.Load propagates.
            key = KeyStore.Load(paths.KeyFile);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            await error.WriteLineAsync($"Schlüssel {paths.KeyFile} nicht lesbar: {exception.Message}");
            return Error;
        }

        // The key stays alive for the whole host run because the identity holds it, and it is
        // disposed only after RunAsync returns.
        using (key)
        {
            // AgentId is dereferenced with ! only after Validate reported no problems.
            var identity = new AgentIdentity(config.AgentId!.Value, config.Server, key);
            var builder = AgentHost.CreateBuilder(config, paths, identity);
            using var host = AgentHost.Build(builder);
            await host.RunAsync();
        }

        // The exit code is whatever Environment.ExitCode holds after the host stops, 0 unless
        // something set it during the run.
        return Environment.ExitCode;
    }

    /// <summary>
    /// Null when the check itself failed (already reported on <paramref name="error" />);
    /// otherwise the offending permissions (empty list = fine).
    /// </summary>
    private static async Task<IReadOnlyList<string>?> CheckPermissionsAsync(AgentPaths paths, TextWriter error)
    {
        // Windows checks the ACLs of the whole data directory, other systems the Unix permissions
        // of the key file; the two checks can produce different lists for the same files.
        try
        {
            return OperatingSystem.IsWindows()
                ? WindowsAcl.CheckDataDirectory(paths)
                : KeyStore.CheckUnixPermissions(paths.KeyFile);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            await error.WriteLineAsync($"Dateirechte von {paths.DataDirectory} nicht prüfbar: {exception.Message}");
            return null;
        }
    }

    private static async Task<int> PauseAsync(AgentPaths paths, string? reason, string? untilText,
        TextWriter output, TextWriter error)
    {
        // The --until value is parsed before the data directory is checked, so a malformed time
        // fails with Error even when the agent is not enrolled.
        DateTimeOffset? until = null;
        if (untilText != null)
        {
            until = ParseUntil(untilText, DateTimeOffset.Now, TimeZoneInfo.Local);
            if (until == null)
            {
                await error.WriteLineAsync($"--until '{untilText}' ist keine Uhrzeit (HH:mm, z. B. 07:00).");
                return Error;
            }
        }
        // A missing data directory is reported as NotEnrolled and no directory is created.
        if (!Directory.Exists(paths.DataDirectory))
        {
            await error.WriteLineAsync($"Datenverzeichnis {paths.DataDirectory} fehlt (nicht registriert?).");
            return NotEnrolled;
        }
        try
        {
            // The pause file is written with the reason and end time, and the last two arguments
            // are passed as null.
            PauseFile.Write(paths.PauseFile, reason, until, null, null);
        }
        catch (UnauthorizedAccessException)
        {
            await error.WriteLineAsync($"Keine Schreibrechte auf {paths.DataDirectory} – als Administrator (Windows) bzw. root/Dienstkonto (Linux) ausführen.");
            return Error;
        }
        // The message names the end time in local time when --until was given.
        await output.WriteLineAsync(until == null
            ? "Pausiert. Der laufende Agent nimmt keine neuen Anfragen mehr an; laufende dürfen kurz fertig werden."
            : $"Pausiert bis {Local(until)}. Der laufende Agent nimmt keine neuen Anfragen mehr an; laufende dürfen kurz fertig werden.");
        return Ok;
    }

    /// <summary>Next occurrence of a "HH:mm" time (24-hour clock) in <paramref name="zone" />; null when unparsable.</summary>
    internal static DateTimeOffset? ParseUntil(string text, DateTimeOffset now, TimeZoneInfo zone)
    {
        if (!TimeOnly.TryParseExact(text.Trim(), ["H:mm", "HH:mm"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
        {
            return null;
        }
        return PauseUntil.Next(time, now, zone);
    }

    /// <summary>
    /// Deleting a pause that does not exist is still Ok; the bool from Delete only picks the
    /// message.
    /// </summary>
    private static async Task<int> ResumeAsync(AgentPaths paths, TextWriter output, TextWriter error)
    {
        try
        {
            await output.WriteLineAsync(PauseFile.Delete(paths.PauseFile) ? "Pause aufgehoben." : "War nicht pausiert.");
            return Ok;
        }
        catch (UnauthorizedAccessException)
        {
            await error.WriteLineAsync($"Keine Schreibrechte auf {paths.DataDirectory} – als Administrator (Windows) bzw. root/Dienstkonto (Linux) ausführen.");
            return Error;
        }
    }

    /// <summary>
    /// Writes everything, including read errors, to output, and returns NotEnrolled, Error or Ok;
    /// validation problems and a missing key are shown but do not change the exit code.
    /// </summary>
    private static async Task<int> StatusAsync(AgentPaths paths, TextWriter output)
    {
        await output.WriteLineAsync($"Datenverzeichnis: {paths.DataDirectory}");
        AgentConfig config;
        try
        {
            var loaded = AgentConfigFile.TryLoad(paths.ConfigFile);
            if (loaded == null)
            {
                await output.WriteLineAsync("Nicht registriert (agent.json fehlt).");
                return NotEnrolled;
            }
            config = loaded;
        }
        catch (Exception exception) when (exception is InvalidDataException or UnauthorizedAccessException or IOException)
        {
            await output.WriteLineAsync($"Konfiguration nicht lesbar: {exception.Message}");
            return Error;
        }

        await output.WriteLineAsync("Konfiguration (ohne Geheimnisse):");
        // The config is printed through ToDisplayJson rather than read back from the raw file.
        await output.WriteLineAsync(AgentConfigFile.ToDisplayJson(config));
        foreach (var problem in config.Validate())
        {
            await output.WriteLineAsync($"  ! {problem}");
        }

        // Only the key file's existence is checked here; its contents and permissions are not.
        await output.WriteLineAsync("Schlüssel: " + (File.Exists(paths.KeyFile) ? "vorhanden" : "FEHLT"));

        var pause = PauseFile.Read(paths.PauseFile);
        if (pause == null)
        {
            await output.WriteLineAsync("Lokale Pause: nein");
        }
        else if (pause.Until is { } localEnd && localEnd <= DateTimeOffset.UtcNow)
        {
            await output.WriteLineAsync($"Lokale Pause: nein (abgelaufen {Local(localEnd)})");
        }
        else
        {
            // Reason, start, end and author are each appended only when present, so a bare pause
            // file prints just "ja".
            await output.WriteLineAsync($"Lokale Pause: ja{(pause.Reason == null ? "" : $" ({pause.Reason})")}{(pause.Since == null ? "" : $" seit {Local(pause.Since)}")}{(pause.Until == null ? "" : $" bis {Local(pause.Until)}")}{(pause.By == null ? "" : $", von {pause.By}")}");
        }

        var status = StatusFile.TryRead(paths.StatusFile);
        if (status == null)
        {
            await output.WriteLineAsync("Dienst: kein Zustand bekannt (status.json fehlt – lief noch nie?)");
            return Ok;
        }

        // The service counts as running only when status.json says Running and was updated less
        // than 30 s ago. Example: Running true but last written 45 s ago prints "läuft nicht" with
        // the time of that last update.
        var age = DateTimeOffset.UtcNow - status.UpdatedAt;
        var alive = status.Running && age < TimeSpan.FromSeconds(30);
        await output.WriteLineAsync(alive
            ? $"Dienst: läuft (PID {status.Pid}, Version {status.AgentVersion})"
            : $"Dienst: läuft nicht (letzter Stand {Local(status.UpdatedAt)})");
        if (status.FatalError != null)
        {
            await output.WriteLineAsync($"FEHLER: {status.FatalError}");
        }
        // When disconnected, the reason and time are shown only when a reason was recorded.
        await output.WriteLineAsync(status.Connected
            ? $"Verbindung: verbunden seit {Local(status.ConnectedSince)}"
            : $"Verbindung: getrennt{(status.LastDisconnectReason == null ? "" : $" ({status.LastDisconnectReason}, {Local(status.LastDisconnectAt)})")}");
        if (status.Desired != null)
        {
            // Enum states are printed lowercased, and the end time and drain deadline only when
            // set.
            await output.WriteLineAsync($"Soll (Server): {status.Desired.State.ToString().ToLowerInvariant()}{(status.Desired.ActiveUntil == null ? "" : $" bis {Local(status.Desired.ActiveUntil)}")}{(status.Desired.DrainDeadline == null ? "" : $", Drain-Frist {Local(status.Desired.DrainDeadline)}")}");
        }
        await output.WriteLineAsync($"Zustand: {status.State.ToString().ToLowerInvariant()}{(status.PauseReason == null ? "" : $" ({status.PauseReason})")}, nimmt Anfragen an: {(status.AcceptsRequests ? "ja" : "nein")}");
        if (status.ForeignGpuProcess != null)
        {
            await output.WriteLineAsync($"Fremde GPU-Nutzung: {status.ForeignGpuProcess}");
        }
        await output.WriteLineAsync($"Backend: {status.Backend}{(status.BackendUrl == null ? "" : " (" + status.BackendUrl + ")")}");
        // The model-switching block shows the phase, then one line per profile, with load time,
        // demand and cooldown parts each left out when null.
        if (status.Switching is { } switching)
        {
            await output.WriteLineAsync($"Modellwechsel: Phase {switching.Phase} seit {Local(switching.PhaseSince)}{(switching.Waiting == null ? "" : $", wartet: {switching.Waiting}")}");
            foreach (var profile in switching.Profiles)
            {
                // LoadSeconds is rounded to whole seconds with invariant formatting, for example
                // 12.6 prints as 13.
                await output.WriteLineAsync($"Profil {profile.Name}: {(profile.Active ? "aktiv" : "standby")}{(profile.LoadSeconds == null ? "" : $", Ladezeit ca. {profile.LoadSeconds.Value.ToString("F0", CultureInfo.InvariantCulture)} s")}{(profile.DemandSince == null ? "" : $", Nachfrage seit {Local(profile.DemandSince)}")}{(profile.CoolDownUntil == null ? "" : $", gesperrt bis {Local(profile.CoolDownUntil)} ({profile.FailedLoads} Ladeversuche ohne Erfolg)")}");
            }
        }
        foreach (var model in status.Models)
        {
            await output.WriteLineAsync($"Modell: {model.Alias} → {model.BackendModel}, belegt {model.Busy}/{model.Slots}{(model.ReadyInSeconds == null ? "" : $", bereit in ca. {model.ReadyInSeconds} s")}");
        }

        // A missing standby list is treated as empty.
        foreach (var model in status.Standby ?? Array.Empty<ModelInfo>())
        {
            await output.WriteLineAsync($"Standby: {model.Alias} → {model.BackendModel}, ladbar in ca. {model.ReadyInSeconds} s");
        }
        foreach (var gpu in status.Gpus)
        {
            // A null PowerW prints nothing before " W", while the other GPU values are printed as
            // they are.
            await output.WriteLineAsync($"GPU: {gpu.Name}, {gpu.MemUsedMb}/{gpu.MemTotalMb} MB, {gpu.UtilPct} %, {gpu.TempC} °C, {gpu.PowerW?.ToString("F0", CultureInfo.InvariantCulture)} W");
        }
        return Ok;
    }

    /// <summary>
    /// Collects every problem before reporting, then returns Error if there is any. The path comes
    /// from --config made absolute or from the data directory, and a missing file gives
    /// NotEnrolled, matching exit 2 in the usage text.
    /// </summary>
    private static async Task<int> ValidateConfigAsync(AgentPaths paths, string? configFile, bool skipEnrollment, bool skipFiles,
        TextWriter output, TextWriter error)
    {
        var file = configFile == null ? paths.ConfigFile : Path.GetFullPath(configFile);
        AgentConfig config;
        try
        {
            var loaded = AgentConfigFile.TryLoad(file);
            if (loaded == null)
            {
                await error.WriteLineAsync($"{file} fehlt.");
                return NotEnrolled;
            }
            config = loaded;
        }
        catch (Exception exception) when (exception is InvalidDataException or UnauthorizedAccessException or IOException)
        {
            await error.WriteLineAsync($"Konfiguration nicht lesbar: {exception.Message}");
            return Error;
        }

        var problems = new List<string>();
        // Duplicates that affect model switching count as errors here, while the others stay
        // warnings as in "run".
        var rawConfig = await File.ReadAllTextAsync(file);
        foreach (var duplicateProperty in AgentConfigFile.DuplicateProperties(rawConfig))
        {
            if (AgentConfigFile.AffectsSwitching(duplicateProperty))
            {
                problems.Add(AgentConfigFile.DuplicatePropertyMessage(duplicateProperty));
            }
            else
            {
                await error.WriteLineAsync($"Warnung: {AgentConfigFile.DuplicatePropertyMessage(duplicateProperty)}");
            }
        }
        // With --skip-enrollment a missing agentId is not demanded, so the check can run before
        // enroll.
        problems.AddRange(config.Validate(requireEnrollment: !skipEnrollment));
        if (!skipFiles)
        {
            // File checks run per effective profile, and the profile name is prefixed only when
            // profiles are configured, for example "Profil 'night': backend.modelPath '...'
            // existiert nicht".
            foreach (var profile in config.EffectiveProfiles())
            {
                problems.AddRange(CheckBackendFiles(profile.Backend)
                    .Select(p => config.UsesProfiles ? $"Profil '{profile.Name}': {p}" : p));
            }
        }
        // Too-open file permissions are fatal at "run";
        // "validate-config" must not say OK then.
        if (configFile == null && File.Exists(paths.KeyFile))
        {
            var permissionProblems = await CheckPermissionsAsync(paths, error);
            if (permissionProblems == null)
            {
                // A permission check that cannot run makes validation fail at once, before the
                // other problems are listed.
                return Error;
            }
            problems.AddRange(permissionProblems);
        }
        if (problems.Count > 0)
        {
            await error.WriteLineAsync($"Konfiguration {file} ungültig:");
            foreach (var problem in problems)
            {
                await error.WriteLineAsync($"  - {problem}");
            }
            return Error;
        }

        // The success line sums up each profile's models, slots and backend kind, or the single
        // backend when no profiles are used.
        if (config.UsesProfiles)
        {
            await output.WriteLineAsync($"Konfiguration {file} ist gültig (Modellwechsel: {string.Join(", ",
                config.Profiles!.Select(p => $"{p.Name} = {p.Models.Count} Modell(e), {p.TotalSlots} Slot(s), Backend {p.Backend.Kind}"))}).");
        }
        else
        {
            await output.WriteLineAsync($"Konfiguration {file} ist gültig ({config.Models.Count} Modell(e), {config.TotalSlots} Slot(s), Backend {config.Backend.Kind}).");
        }
        return Ok;
    }

    /// <summary>
    /// Paths referenced by the backend block that do not exist.
    /// </summary>
    internal static IEnumerable<string> CheckBackendFiles(BackendConfig backend)
    {
        if (backend.IsProcess && !string.IsNullOrWhiteSpace(backend.Executable) && !File.Exists(backend.Executable))
        {
            yield return $"backend.executable '{backend.Executable}' existiert nicht";
        }
        // Only llama-server backends go on to the executable and model-path checks below.
        if (!backend.IsLlamaServer)
        {
            yield break;
        }
        if (!string.IsNullOrWhiteSpace(backend.Executable) && !File.Exists(backend.Executable))
        {
            yield return $"backend.executable '{backend.Executable}' existiert nicht";
        }
        if (!string.IsNullOrWhiteSpace(backend.ModelPath) && !File.Exists(backend.ModelPath))
        {
            yield return $"backend.modelPath '{backend.ModelPath}' existiert nicht";
        }
    }

    /// <summary>
    /// Converts to local time and formats it with a fixed pattern and invariant culture, so the
    /// output does not depend on the system locale; a null value prints "?".
    /// </summary>
    private static string Local(DateTimeOffset? value) => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? "?";
}
