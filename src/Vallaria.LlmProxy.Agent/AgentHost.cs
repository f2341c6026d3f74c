/*
 * Assembles the agent's generic host in one pass. It sets up service-manager integration, a
 * shutdown timeout, logging providers chosen only from agent.json, and singleton registrations for
 * the agent's services. Which IBackend gets registered depends on whether profiles are used:
 * either one fixed backend, or a single ModelSwitcher that also answers for IBackend and
 * IModelReport. Hosted services are registered last, and their registration order fixes the order
 * in which they start and, reversed, the order in which they stop.
 */
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Local;
using Vallaria.LlmProxy.Agent.Logging;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Agent.Switching;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.EventLog;

namespace Vallaria.LlmProxy.Agent;

/// <summary>
/// Builds the agent's service host for <c>run</c>. Two steps, so that a test can replace a
/// service (e.g. <see cref="BackendHandlerFactory"/>, <see cref="IWebSocketConnector"/>) in between.
/// </summary>
public static class AgentHost
{
    /// <summary>Time the host gives its services beyond <see cref="AgentConfig.ShutdownGraceSeconds"/> to stop (backend child, status file).</summary>
    private static readonly TimeSpan ShutdownSlack = TimeSpan.FromSeconds(15);

    /// <summary>Creates the builder with logging, service lifetime and all agent services.</summary>
    public static HostApplicationBuilder CreateBuilder(AgentConfig config, AgentPaths paths, AgentIdentity identity)
    {
        // No appsettings, environment variables or command line: agent.json alone configures the agent.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            DisableDefaults = true,
            Args = [],
            ContentRootPath = AppContext.BaseDirectory,
        });

        // AddWindowsService and AddSystemd are both registered on every platform, but each only
        // takes effect when the process really runs under that service manager.
        builder.Services.AddWindowsService();
        builder.Services.AddSystemd();
        // The host waits the configured grace plus the fixed slack. For example,
        // ShutdownGraceSeconds 30 gives 45 s, and a negative value is clamped to 0, giving 15 s.
        builder.Services.Configure<HostOptions>(options =>
            options.ShutdownTimeout = TimeSpan.FromSeconds(Math.Max(0, config.ShutdownGraceSeconds)) + ShutdownSlack);

        // After AddWindowsService, which would add the event log on its own.
        var level = Enum.TryParse<LogLevel>(config.Logging.Level, ignoreCase: true, out var parsed) ? parsed : LogLevel.Information;
        // A missing or unparsable logging level falls back to Information. Clearing the providers
        // removes every provider added so far, so only the providers added below remain.
        builder.Logging.ClearProviders();
        // The file logger gets the same level and also filters by it itself.
        builder.Logging.SetMinimumLevel(level);
        builder.Logging.AddConsole();
        // An explicit logging.file value wins. If it is left null, file logging is on unless the
        // process runs as a systemd service.
        if (config.Logging.File ?? !SystemdHelpers.IsSystemdService())
        {
            // Registered as an ILoggerProvider service rather than through builder.Logging. The
            // logging infrastructure still collects it together with the other providers.
            builder.Services.AddSingleton<ILoggerProvider>(_ => new FileLoggerProvider(paths.LogDirectory, level));
        }
        if (config.Logging.EventLog && OperatingSystem.IsWindows())
        {
            // Needs both the config switch and Windows, and writes under a fixed source name.
            builder.Logging.AddEventLog(new EventLogSettings { SourceName = "llmproxy-agent" });
        }

        var services = builder.Services;
        services.AddSingleton(config);
        services.AddSingleton(paths);
        services.AddSingleton(identity);
        services.AddSingleton(new AgentRuntimeOptions());
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<AgentRuntimeState>();
        // A factory is used because the constructor takes the config and the shared TimeProvider
        // explicitly.
        services.AddSingleton(sp => new SlotManager(config, sp.GetRequiredService<TimeProvider>()));
        services.AddSingleton<IProcessRunner, ProcessRunner>();
        services.AddSingleton(sp => new NvidiaSmi(sp.GetRequiredService<IProcessRunner>(), sp.GetRequiredService<ILogger<NvidiaSmi>>(), null));
        services.AddSingleton<GpuGuard>();
        services.AddSingleton<IProcessLauncher, ProcessLauncher>();
        // The factory's delegate creates a new SocketsHttpHandler each time it is asked for one.
        services.AddSingleton(new BackendHandlerFactory(() => new SocketsHttpHandler()));
        services.AddSingleton<BackendHttp>();
        services.AddSingleton<BackendForwarder>();
        services.AddSingleton<IWebSocketConnector, ClientWebSocketConnector>();
        services.AddSingleton<LocalControlHandler>();

        // Without profiles, the backend is fixed for the agent's lifetime. llama-server and
        // process kinds are started as children using config.TotalSlots, and any other kind is
        // only watched as an external backend.
        if (!config.UsesProfiles)
        {
            services.AddSingleton<IBackend>(sp =>
                config.Backend.IsLlamaServer ? ActivatorUtilities.CreateInstance<LlamaServerBackend>(sp, config)
                : config.Backend.IsProcess ? CreateChildBackend(sp, config.Backend, config.TotalSlots)
                : ActivatorUtilities.CreateInstance<ExternalBackend>(sp));
            services.AddSingleton<IModelReport, FixedModelReport>();
        }
        else
        {
            // With profiles, the factory builds a child backend for each profile from that
            // profile's own backend settings and slot count.
            services.AddSingleton(sp => new ProfileBackendFactory(
                profile => CreateChildBackend(sp, profile.Backend, profile.TotalSlots)));
            services.AddSingleton<ModelSwitcher>();
            // Both registrations resolve to the one ModelSwitcher singleton, so switching and
            // model reporting share one state.
            services.AddSingleton<IBackend>(sp => sp.GetRequiredService<ModelSwitcher>());
            services.AddSingleton<IModelReport>(sp => sp.GetRequiredService<ModelSwitcher>());
        }

        // Started in this order, stopped in reverse: the backend outlives the connection's drain.
        services.AddHostedService<BackendService>();
        services.AddHostedService<ConditionMonitor>();
        services.AddHostedService<StatusWriter>();
        services.AddHostedService<AgentWorker>();
        services.AddHostedService<LocalControlServer>();
        return builder;
    }

    /// <summary>Builds the host from <see cref="CreateBuilder"/>'s builder.</summary>
    public static IHost Build(HostApplicationBuilder builder) => builder.Build();

    /// <summary>A backend the agent starts as a child: llama-server or any process.</summary>
    private static IBackend CreateChildBackend(IServiceProvider services, BackendConfig backend, int slots)
    {
        // Services are resolved by hand because the backend config and slot count differ per call,
        // coming either from the top-level config or from a profile. Only LlamaServerBackend takes
        // the slot count.
        var launcher = services.GetRequiredService<IProcessLauncher>();
        var http = services.GetRequiredService<BackendHttp>();
        var runtime = services.GetRequiredService<AgentRuntimeState>();
        var options = services.GetRequiredService<AgentRuntimeOptions>();
        var time = services.GetRequiredService<TimeProvider>();
        var loggers = services.GetRequiredService<ILoggerFactory>();
        return backend.IsLlamaServer
            ? new LlamaServerBackend(backend, slots, launcher, http, runtime, options, time, loggers.CreateLogger<LlamaServerBackend>())
            : new ProcessBackend(backend, launcher, http, runtime, options, time, loggers.CreateLogger<ProcessBackend>());
    }
}

/// <summary>Runs the backend (<see cref="IBackend.RunAsync"/>) for the host's lifetime.</summary>
internal sealed class BackendService(IBackend backend) : BackgroundService
{
    /// <summary>
    /// Runs RunAsync until the host's stopping token fires. A cancellation caused by that token
    /// ends the service quietly. Any other exception, including a cancellation while the token is
    /// not set, propagates out of ExecuteAsync.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await backend.RunAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Host stops.
        }
    }
}
