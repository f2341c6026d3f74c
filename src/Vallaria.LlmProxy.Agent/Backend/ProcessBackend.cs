/*
 * Runs an arbitrary configured program through the child-process base class. Its environment
 * copies the configured variables and, when a key variable name is configured, adds a random key
 * created once per instance. The health URL falls back to "models" combined with the base URL when
 * none is configured.
 */
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Agent.State;
using Microsoft.Extensions.Logging;

namespace Vallaria.LlmProxy.Agent.Backend;

/// <summary>
/// Backend, das sich mit einem beliebigen Programm als Kindprozess betreiben
/// lässt. Start, Betrieb und erneuter Start laufen über dieselbe
/// Kindprozess-Mechanik wie beim lokalen <c>llama-server</c>.
/// </summary>
public sealed class ProcessBackend : ChildProcessBackend
{
    private BackendConfig _backend;
    private readonly string? _generatedKey;

    public ProcessBackend(BackendConfig backend, IProcessLauncher launcher, BackendHttp http,
        AgentRuntimeState runtime, AgentRuntimeOptions options, TimeProvider time, ILogger logger)
        : base(launcher, http, runtime, options, time, logger)
    {
        _backend = backend;
        // With no key variable name configured, no key is generated and the field stays null.
        _generatedKey = string.IsNullOrWhiteSpace(_backend.ApiKeyEnvironmentVariable) ? null : CreateRandomKey();
    }

    /// <inheritdoc />
    public override string ApiKey => _generatedKey!;

    /// <inheritdoc />
    protected override string DisplayName =>
        Path.GetFileNameWithoutExtension(_backend.Executable) is { Length: > 0 } name ? name : "backend";

    /// <inheritdoc />
    protected override int StartupTimeoutSeconds => _backend.StartupTimeoutSeconds;

    /// <inheritdoc />
    protected override StartSpec CreateStart()
    {
        // Works on a copy, so the configured dictionary is not changed; the generated key replaces
        // any configured entry of the same name.
        var environment = new Dictionary<string, string>(_backend.Environment, StringComparer.Ordinal);
        if (_generatedKey != null) environment[_backend.ApiKeyEnvironmentVariable] = _generatedKey;
        var baseUrl = new Uri(_backend.BaseUrl);
        // Without a configured health URL, the "models" path under the base URL is probed.
        var healthUrl = string.IsNullOrWhiteSpace(_backend.HealthUrl)
            ? BackendHttp.Combine(baseUrl, "models")
            : new Uri(_backend.HealthUrl);
        // Arguments are passed exactly as configured; the log detail shows the base URL.
        return new StartSpec(_backend.Executable, _backend.Args, environment, baseUrl, healthUrl, baseUrl.ToString());
    }
}
