/*
 * Enrolls the agent with a server using a one-time token. It first checks the command line, any
 * existing agent.json and, on Windows, elevation and the service account, and prepares the data
 * directory. Then it creates a P-256 key and posts its public part with name, version and hardware
 * data. Connection errors, timeouts, 408, 429 and 5xx are retried with doubling waits within the
 * --retry-seconds budget; other refusals end at once. agent.key and agent.json are written only
 * after the server returns a non-empty agentId.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Vallaria.LlmProxy.Agent.Args;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.Security;
using Vallaria.LlmProxy.Contracts;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Cli;

public static partial class AgentCli
{
    /// <summary>Wartezeit auf eine Antwort des Servers je Versuch.</summary>
    private static readonly TimeSpan EnrollRequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Registriert den Agent mit einem Einmal-Token: neuer Schlüssel, POST an den Server, dann
    /// agent.key und agent.json (eine bestehende agent.json behält ihre übrigen Einstellungen).
    /// </summary>
    private static async Task<int> EnrollAsync(CommandLine command, AgentPaths paths, TextReader input, TextWriter output, TextWriter error)
    {
        var server = command.Get("server");
        if (string.IsNullOrWhiteSpace(server))
        {
            await error.WriteLineAsync("enroll braucht --server <url> (z. B. https://llm-proxy.example).");
            return Error;
        }

        AgentConfig config;
        try
        {
            // A null result from TryLoad starts from default settings, while an
            // InvalidDataException is printed and ends with Error.
            config = AgentConfigFile.TryLoad(paths.ConfigFile) ?? new AgentConfig();
        }
        catch (InvalidDataException exception)
        {
            await error.WriteLineAsync(exception.Message);
            return Error;
        }
        // With --force, the old agentId and key are replaced, but only once the new enrollment
        // succeeds.
        if (config.AgentId != null && !command.Has("force"))
        {
            await error.WriteLineAsync($"Bereits registriert (agentId {config.AgentId} in {paths.ConfigFile}). Mit --force neu registrieren (neuer Schlüssel, neue agentId).");
            return Error;
        }

        server = server.Trim();
        // The server is set before Validate so that its URL is checked together with the other
        // settings.
        config.Server = server;
        var problems = config.Validate(forRun: false);
        if (problems.Count > 0)
        {
            foreach (var problem in problems)
            {
                await error.WriteLineAsync(problem);
            }
            return Error;
        }

        // Without the option, the budget stays 0, which means exactly one attempt.
        // NumberStyles.None rejects signs and spaces, so negative values fail to parse.
        var retrySeconds = 0;
        if (command.Get("retry-seconds") is { } retryText
            && (!int.TryParse(retryText, NumberStyles.None, CultureInfo.InvariantCulture, out retrySeconds) || retrySeconds > MaxEnrollRetrySeconds))
        {
            await error.WriteLineAsync($"--retry-seconds '{retryText}' ist keine Zahl von 0 bis {MaxEnrollRetrySeconds}.");
            return Error;
        }

        // The name defaults to the machine name.
        var name = command.Get("name") ?? Environment.MachineName;

        // Other platforms keep the default protection. On Windows, the key file protection is
        // bound to the resolved service account.
        var protection = KeyFileProtection.Default;
        if (OperatingSystem.IsWindows())
        {
            if (!WindowsAcl.IsElevated())
            {
                await error.WriteLineAsync("enroll braucht unter Windows Administratorrechte (Eingabeaufforderung als Administrator starten).");
                return Error;
            }
            var account = command.Get("service-account") ?? WindowsAcl.DefaultServiceAccount;
            var serviceAccount = WindowsAcl.TryResolve(account);
            if (serviceAccount == null)
            {
                await error.WriteLineAsync($"Dienstkonto '{account}' ist unbekannt (--service-account).");
                return Error;
            }
            protection = new WindowsKeyFileProtection(serviceAccount, account);
        }

        // A null token ends with Error and no further message from this method.
        var token = await ReadTokenAsync(command, input, error);
        if (token == null)
        {
            return Error;
        }

        // Vor dem Server-Aufruf: ohne Schreibrechte wäre das Token sonst verbraucht.
        try
        {
            protection.PrepareDirectory(paths.DataDirectory);
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException)
        {
            await error.WriteLineAsync($"Datenverzeichnis {paths.DataDirectory} nicht anlegbar: {exception.Message} – als Administrator (Windows) bzw. root/Dienstkonto (Linux) ausführen.");
            return Error;
        }

        // The key is created once, so every retry sends the same public key.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var hardware = await ProbeHardwareAsync(EnrollHardwareProbeTimeout);
        var request = new EnrollRequest(token, name, AgentSignature.ExportPublicKey(key), AgentVersion.Current, hardware);
        var uri = ServerUris.EnrollUri(server);

        // Each attempt is capped at 30 s. A timeout arrives as TaskCanceledException and is
        // handled as a transient failure.
        using var http = new HttpClient { Timeout = EnrollRequestTimeout };
        var clock = Stopwatch.StartNew();
        // Waits start at 1 s and double, but are cut to the budget that is left. Example with
        // --retry-seconds 10 and quickly failing attempts: wait 1 s, 2 s, 4 s, then min(8, 3) = 3
        // s, then the budget is spent and the method returns EnrollTransientFailure.
        var backoff = TimeSpan.FromSeconds(1);
        Guid agentId;
        while (true)
        {
            string problem;
            try
            {
                using var response = await http.PostAsJsonAsync(uri, request, LlmProxyJson.Options);
                var status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    EnrollResponse? enrolled;
                    try
                    {
                        enrolled = await response.Content.ReadFromJsonAsync<EnrollResponse>(LlmProxyJson.Options);
                    }
                    catch (JsonException)
                    {
                        enrolled = null;
                    }
                    // A success status whose body is not JSON, lacks agentId or carries an empty
                    // Guid is final and is not retried.
                    if (enrolled == null || enrolled.AgentId == Guid.Empty)
                    {
                        await error.WriteLineAsync($"Antwort des Servers ({status}) enthält keine agentId.");
                        return Error;
                    }
                    agentId = enrolled.AgentId;
                    break;
                }

                problem = $"Server antwortet {status} {response.ReasonPhrase}: {ServerMessage(await response.Content.ReadAsStringAsync())}";
                // Only 408, 429 and 5xx go on to the retry logic. Any other non-success status,
                // such as 400, 401 or a 3xx, is reported as a rejection at once.
                if (response.StatusCode is not (HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests) && status < 500)
                {
                    await error.WriteLineAsync($"Registrierung abgelehnt – {problem}");
                    return Error;
                }
            }
            catch (HttpRequestException exception)
            {
                problem = $"Server {uri} nicht erreichbar: {exception.Message}";
            }
            catch (TaskCanceledException)
            {
                problem = $"Server {uri} antwortet nicht innerhalb von {EnrollRequestTimeout.TotalSeconds:F0} s";
            }

            // The elapsed time includes time spent inside requests, so a budget of 0 allows no
            // retry.
            var remaining = TimeSpan.FromSeconds(retrySeconds) - clock.Elapsed;
            if (remaining <= TimeSpan.Zero)
            {
                await error.WriteLineAsync($"Registrierung vorübergehend gescheitert – {problem}. Das Token ist vermutlich noch gültig; später erneut versuchen.");
                // This exit code is separate from Error, so a caller can tell a temporary failure
                // from a rejection.
                return EnrollTransientFailure;
            }
            var delay = backoff < remaining ? backoff : remaining;
            await error.WriteLineAsync($"{problem} – neuer Versuch in {delay.TotalSeconds:F0} s.");
            await Task.Delay(delay);
            backoff *= 2;
        }

        config.AgentId = agentId;
        config.Name = name;
        // The key and config files are written only here, after success, and the key file comes
        // first.
        KeyStore.Save(paths.KeyFile, key, protection);
        AgentConfigFile.Save(paths.ConfigFile, config);

        await output.WriteLineAsync($"Registriert: agentId {agentId}, Name {name}");
        await output.WriteLineAsync($"Schlüssel: {paths.KeyFile}");
        await output.WriteLineAsync($"Konfiguration: {paths.ConfigFile}");
        // Describe may return null, in which case no extra line is printed.
        if (protection.Describe() is { } described)
        {
            await output.WriteLineAsync(described);
        }
        return Ok;
    }

    /// <summary>Die Fehlermeldung aus der Antwort des Servers: {"error": ...} wie beim Backend, sonst der Text selbst.</summary>
    private static string ServerMessage(string body)
    {
        // An {"error": ...} body yields its message. A body that is not JSON, or JSON without an
        // error message, falls through to the raw text, cut to 300 characters; a 1000-character
        // body, for example, shows its first 300.
        try
        {
            using var document = JsonDocument.Parse(body);
            if (StreamChunk.ErrorMessage(document.RootElement) is { } message)
            {
                return message;
            }
        }
        catch (JsonException)
        {
            // Kein JSON: der Text selbst.
        }
        return body.Length > 300 ? body[..300] : body;
    }
}
