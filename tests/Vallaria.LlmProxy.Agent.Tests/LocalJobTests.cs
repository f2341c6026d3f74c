/*
 * Tests the local-control handler and the GPU guard in-process. AgentRuntimeState is built
 * directly, and LocalControlHandler handles pause and resume requests by their string names.
 * ConditionMonitor polls a NvidiaSmi whose process runner is FakeNvidiaSmi, under a
 * FakeTimeProvider whose time moves only when the test advances it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Local;
using Vallaria.LlmProxy.Agent.Platform;
using Vallaria.LlmProxy.Agent.Relay;
using Vallaria.LlmProxy.Agent.State;
using Vallaria.LlmProxy.Agent.Switching;
using Vallaria.LlmProxy.Contracts.Local;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Jobs 11 (the pipe's handler) and 12 (GPU guard).</summary>
public sealed class LocalJobTests
{
    /// <summary>
    /// The guard is enabled, polls every second, and clears after 10 seconds without a foreign
    /// process. No Backend or AgentId is set here.
    /// </summary>
    private static readonly AgentConfig Config = new()
    {
        Server = "http://127.0.0.1:1",
        Models = [new ModelConfig { Alias = "m", BackendModel = "m", Slots = 1 }],
        GpuGuard = new GpuGuardConfig { Enabled = true, IntervalSeconds = 1, ClearSeconds = 10 },
    };

    [Fact]
    public void Pause_through_the_pipe_handler_pauses_the_runtime_and_resume_lifts_it()
    {
        using var dir = new TempDir();
        var paths = new AgentPaths(dir.Path);
        var runtime = new AgentRuntimeState(Config, TimeProvider.System, NullLogger<AgentRuntimeState>.Instance);
        // Only with the backend Up and the desired state Running does the runtime accept requests.
        runtime.SetBackendHealth(BackendHealth.Up);
        runtime.SetDesired(new DesiredState(DesiredStateKind.Running, null, null));
        Assert.True(runtime.Effective.AcceptsRequests);
        var handler = new LocalControlHandler(paths, runtime, new FixedModelReport(new SlotManager(Config)), TimeProvider.System,
            NullLogger<LocalControlHandler>.Instance);

        // Pausing with reason "x" for caller "test" gives "user" as the status pause reason, and
        // the pause file records the caller in By.
        var paused = handler.Handle(new LocalRequest("pause", "x"), "test");
        Assert.True(paused.Ok);
        Assert.False(runtime.Effective.AcceptsRequests);
        Assert.Equal("user", paused.Status!.PauseReason);
        Assert.Equal("test", PauseFile.Read(paths.PauseFile)!.By);

        // Resume restores acceptance and deletes the pause file.
        var resumed = handler.Handle(new LocalRequest("resume"), "test");
        Assert.True(resumed.Ok);
        Assert.True(runtime.Effective.AcceptsRequests);
        Assert.False(File.Exists(paths.PauseFile));
    }

    [Fact]
    public async Task A_foreign_compute_process_blocks_until_it_has_been_gone_for_clearSeconds()
    {
        using var dir = new TempDir();
        var time = new FakeTimeProvider();
        var runtime = new AgentRuntimeState(Config, time, NullLogger<AgentRuntimeState>.Instance);
        // One type "C" process; ForeignProcess later reports only its file name, "python3".
        var smi = new FakeNvidiaSmi { Processes = "<process_info><pid>4242</pid><type>C</type><process_name>/usr/bin/python3</process_name></process_info>" };
        var monitor = new ConditionMonitor(Config, new AgentPaths(dir.Path), runtime, new NvidiaSmi(smi, NullLogger<NvidiaSmi>.Instance),
            new GpuGuard(time), new FakeBackend(runtime), new SlotManager(Config, time), new AgentRuntimeOptions(), time,
            NullLogger<ConditionMonitor>.Instance);

        await monitor.StartAsync(CancellationToken.None);
        try
        {
            await Wait.UntilAsync(() => runtime.Local.ForeignGpu);
            Assert.Equal("foreign-gpu-process", runtime.Effective.PauseReason);
            Assert.Equal("python3", runtime.ForeignProcess);
            Assert.Equal("NVIDIA Test", Assert.Single(runtime.Gpus).Name);

            // With Processes emptied, the next poll sees no foreign process. Fake time then moves
            // in 1-second steps until the flag clears.
            smi.Processes = "";
            var gone = time.GetUtcNow();
            await Wait.AdvanceUntilAsync(time, TimeSpan.FromSeconds(1), () => !runtime.Local.ForeignGpu);
            // The flag must hold for at least ClearSeconds (10) after the process is gone, and
            // clear within 15 seconds given the 1-second steps.
            Assert.InRange(time.GetUtcNow() - gone, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(15));
        }
        finally
        {
            await monitor.StopAsync(CancellationToken.None).WaitAsync(Wait.Limit);
        }
    }

    /// <summary>nvidia-smi's two calls: one GPU, and the compute processes in <see cref="Processes"/>.</summary>
    private sealed class FakeNvidiaSmi : IProcessRunner
    {
        /// <summary>
        /// volatile because the monitor's polling reads this field while the test thread writes it.
        /// </summary>
        public volatile string Processes = "";

        /// <summary>
        /// A call with "-x" gets XML wrapping the current Processes; any other call gets one CSV
        /// line describing a single GPU.
        /// </summary>
        public Task<ProcessResult> RunAsync(string fileName, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken ct) =>
            Task.FromResult(arguments.Contains("-x")
                ? new ProcessResult(0, $"<nvidia_smi_log><gpu><processes>{Processes}</processes></gpu></nvidia_smi_log>")
                : new ProcessResult(0, "NVIDIA Test, 24576, 1024, 3, 40, 55.5"));
    }
}
