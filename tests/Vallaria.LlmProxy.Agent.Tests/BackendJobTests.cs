using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Agent.Switching;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Jobs 5 (external and child process backends) and 6 (model switching).</summary>
public sealed class BackendJobTests
{
    private static BackendHttp Http() => new(new BackendHandlerFactory(() => new SocketsHttpHandler()));

    [Fact]
    public async Task External_backend_is_up_while_it_answers_and_down_after_it_stops()
    {
        // The 100 ms health interval lets the Up and Down transitions show up well within the wait
        // limit.
        var server = await StandIn.StartLlamaServerAsync();
        var config = new AgentConfig { Backend = new BackendConfig { Kind = "external", BaseUrl = server.Url + "v1" } };
        var runtime = new AgentRuntimeState(config, TimeProvider.System, NullLogger<AgentRuntimeState>.Instance);
        var backend = new ExternalBackend(config, Http(), runtime, new AgentRuntimeOptions { ExternalHealthInterval = TimeSpan.FromMilliseconds(100) },
            TimeProvider.System, NullLogger<ExternalBackend>.Instance);

        using var cts = new CancellationTokenSource();
        var run = backend.RunAsync(cts.Token);
        try
        {
            await Wait.UntilAsync(() => runtime.Local.Backend == BackendHealth.Up);
            server.Dispose();
            await Wait.UntilAsync(() => runtime.Local.Backend == BackendHealth.Down);
        }
        finally
        {
            server.Dispose();
            await cts.CancelAsync();
            // This bounds the wait for the run loop, so a backend that ignores cancellation fails
            // the test instead of hanging it.
            await run.WaitAsync(Wait.Limit);
        }
    }

    [Fact]
    public async Task Child_process_backend_is_restarted_after_its_process_exits()
    {
        using var dir = new TempDir();
        var model = Path.Combine(dir.Path, "model.gguf");
        File.WriteAllText(model, "");
        var config = new AgentConfig
        {
            Models = [new ModelConfig { Alias = "m", BackendModel = "m", Slots = 2 }],
            Backend = new BackendConfig { Kind = "llama-server", Executable = StandIn.LlamaServerExecutable, ModelPath = model },
        };
        var runtime = new AgentRuntimeState(config, TimeProvider.System, NullLogger<AgentRuntimeState>.Instance);
        var options = new AgentRuntimeOptions { LlamaHealthPollInterval = TimeSpan.FromMilliseconds(100) };
        var backend = new LlamaServerBackend(config, new ProcessLauncher(), Http(), runtime, options, TimeProvider.System,
            NullLogger<LlamaServerBackend>.Instance);

        using var cts = new CancellationTokenSource();
        var run = backend.RunAsync(cts.Token);
        var pid = 0;
        try
        {
            await Wait.UntilAsync(() => runtime.Local.Backend == BackendHealth.Up);
            // The first process is killed from outside, as a crash would be, rather than through
            // the backend.
            var first = backend.OwnProcessIds.First();
            using (var process = Process.GetProcessById(first))
                process.Kill();
            // FirstOrDefault gives 0 while no child is owned. So this waits for a new, different
            // process id and for health to be Up again.
            await Wait.UntilAsync(() => backend.OwnProcessIds.FirstOrDefault() is var next && next != 0 && next != first
                && runtime.Local.Backend == BackendHealth.Up);
            pid = backend.OwnProcessIds.First();
            Assert.True(StandIn.Alive(pid));
        }
        finally
        {
            await cts.CancelAsync();
            await run.WaitAsync(Wait.Limit);
        }
        // Cancellation must also end the restarted child, not only the one started first.
        Assert.False(StandIn.Alive(pid), "the restarted child still runs after cancellation");
    }

    [Fact]
    public async Task Model_switcher_loads_the_demanded_profile_after_the_loaded_one_was_idle()
    {
        static ProfileConfig Profile(string name) => new()
        {
            Name = name,
            Models = [new ModelConfig { Alias = name + "-alias", BackendModel = name + "-model", Slots = 1 }],
            Backend = new BackendConfig { Kind = "process" },
        };
        var config = new AgentConfig
        {
            Profiles = [Profile("a"), Profile("b")],
            Switching = new SwitchingConfig { MinLoadedSeconds = 60, IdleSeconds = 5, RetryGraceSeconds = 0 },
        };
        var time = new FakeTimeProvider();
        var runtime = new AgentRuntimeState(config, time, NullLogger<AgentRuntimeState>.Instance);
        var slots = new SlotManager(config, time);
        var backends = new Dictionary<string, FakeBackend>();
        // The runner reports exit code 1 with no output, so no GPU is seen.
        var switcher = new ModelSwitcher(config, runtime, slots, new NvidiaSmi(new NoNvidiaSmi(), NullLogger<NvidiaSmi>.Instance),
            new ProfileBackendFactory(profile => backends[profile.Name] = new FakeBackend(runtime)), new AgentRuntimeOptions(), time,
            NullLogger<ModelSwitcher>.Instance);

        using var cts = new CancellationTokenSource();
        var run = switcher.RunAsync(cts.Token);
        try
        {
            await Wait.AdvanceUntilAsync(time, TimeSpan.FromSeconds(1), () => switcher.Switching().Phase == "ready");
            Assert.True(backends["a"].Running);
            Assert.True(slots.IsLoaded("a-alias"));

            switcher.OnDemand(new DemandMessage("b-alias", 30));
            var demanded = time.GetUtcNow();
            await Wait.AdvanceUntilAsync(time, TimeSpan.FromSeconds(1), () => slots.IsLoaded("b-alias") && backends["b"].Running);
            // The lower bound shows that the idle period was waited out. The upper bound leaves
            // slack for the 1 s step size.
            Assert.InRange(time.GetUtcNow() - demanded, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10));
            Assert.Equal("b", switcher.ActiveProfile);
            Assert.False(slots.IsLoaded("a-alias"));
            Assert.False(backends["a"].Running);
        }
        finally
        {
            await cts.CancelAsync();
            await run.WaitAsync(Wait.Limit);
        }
    }

    /// <summary>nvidia-smi without a GPU driver.</summary>
    private sealed class NoNvidiaSmi : IProcessRunner
    {
        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct) =>
            Task.FromResult(new ProcessResult(1, ""));
    }
}

/// <summary>A backend that is up while it runs.</summary>
internal sealed class FakeBackend(AgentRuntimeState runtime) : IBackend
{
    /// <summary>
    /// Volatile because the test thread reads it while RunAsync sets it on another thread.
    /// </summary>
    private volatile bool _running;

    public bool Running => _running;

    public Uri? BaseUrl => null;

    public string ApiKey => "";

    public IReadOnlyCollection<int> OwnProcessIds => [];

    public async Task RunAsync(CancellationToken ct)
    {
        _running = true;
        runtime.SetBackendHealth(BackendHealth.Up);
        try
        {
            await Task.Delay(Timeout.Infinite, ct);
        }
        finally
        {
            _running = false;
        }
    }
}
