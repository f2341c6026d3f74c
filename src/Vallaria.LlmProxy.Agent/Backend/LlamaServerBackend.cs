/*
 * Builds the llama-server launch for the child-process base class. The command line binds to
 * loopback only, and the environment carries a random API key that is created once per instance.
 * The /v1 base URL and /health URL use either the configured port or a free one picked when the
 * port is 0. Because the base class calls CreateStart on every restart, a port picked this way can
 * differ between cycles, while the key stays the same.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Agent.State;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Backend;

/// <summary>
/// Startet und überwacht <c>llama-server</c> mit zufälligem API-Schlüssel.
/// </summary>
public sealed class LlamaServerBackend : ChildProcessBackend
{
    /// <summary>Umgebungsvariable, über die <b>llama-server</b> den API-Schlüssel erhält.</summary>
    public const string ApiKeyEnvironmentVariable = "LLAMA_API_KEY";

    private readonly BackendConfig _backend;
    private readonly int _parallel;

    /// <summary>Erzeugt das Backend aus der Agent-Konfiguration; die Zahl
    /// der Slots bestimmt <c>--parallel</c>.</summary>
    public LlamaServerBackend(AgentConfig config, IProcessLauncher launcher, BackendHttp http,
        AgentRuntimeState runtime, AgentRuntimeOptions options, TimeProvider time, ILogger<LlamaServerBackend> logger)
        : this(config.Backend, config.TotalSlots, launcher, http, runtime, options, time, logger)
    {
    }

    /// <inheritdoc />
    public override string ApiKey { get; } = CreateRandomKey();

    /// <summary>
    /// Takes the backend section and slot count directly; the AgentConfig constructor forwards to
    /// this one.
    /// </summary>
    public LlamaServerBackend(BackendConfig backend, int parallel, IProcessLauncher launcher, BackendHttp http,
        AgentRuntimeState runtime, AgentRuntimeOptions options, TimeProvider time, ILogger logger)
        : base(launcher, http, runtime, options, time, logger)
    {
        _backend = backend;
        _parallel = parallel;
    }

    /// <inheritdoc />
    protected override string DisplayName => "llama-server";

    /// <inheritdoc />
    protected override int StartupTimeoutSeconds => _backend.StartupTimeoutSeconds;

    /// <summary>
    /// Baut die <b>llama-server</b>-Kommandozeilenargumente. Der feste Anfang
    /// kommt zuerst; <c>--host 127.0.0.1</c> bindet den Server nur an die
    /// lokale Adresse.
    /// </summary>
    public static IReadOnlyList<string> BuildArguments(BackendConfig backend, int port, int parallel)
    {
        var arguments = new List<string>();
        // The model flag is left out when no model path is configured.
        if (!string.IsNullOrWhiteSpace(backend.ModelPath)) arguments.AddRange(["-m", backend.ModelPath]);
        // The slot count is clamped to at least 1, so 0 or a negative count becomes "--parallel
        // 1"; invariant culture keeps the digits unlocalized.
        arguments.AddRange(["--host", "127.0.0.1", "--port", port.ToString(CultureInfo.InvariantCulture),
            "--parallel", Math.Max(1, parallel).ToString(CultureInfo.InvariantCulture), "--no-slots"]);
        // Configured extra arguments follow the fixed part.
        arguments.AddRange(backend.Args);
        return arguments;
    }

    /// <summary>
    /// Die Umgebung des <b>llama-server</b>-Prozesses: der zufällige
    /// Zugriffsschlüssel.
    /// </summary>
    public IReadOnlyDictionary<string, string> BuildEnvironment() =>
        new Dictionary<string, string>(_backend.Environment, StringComparer.Ordinal) { [ApiKeyEnvironmentVariable] = ApiKey };

    /// <inheritdoc />
    protected override StartSpec CreateStart()
    {
        // A configured port of 0 means a free port is picked for this cycle.
        var port = _backend.Port is 0 ? FindFreePort() : _backend.Port;
        var baseUrl = $"http://127.0.0.1:{port.ToString(CultureInfo.InvariantCulture)}";
        return new StartSpec(_backend.Executable, BuildArguments(_backend, port, _parallel),
            BuildEnvironment(), new Uri(baseUrl + "/v1"), new Uri(baseUrl + "/health"),
            $"Port {port}, parallel {_parallel}");
    }

    private static int FindFreePort()
    {
        // Binding to port 0 lets the operating system choose a free loopback port, which is read
        // and then released so the child can bind it.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
