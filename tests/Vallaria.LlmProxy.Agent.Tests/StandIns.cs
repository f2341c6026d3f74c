using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Time.Testing;
using Vallaria.LlmProxy.Agent.Cli;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>A stand-in from stubs/ (built with the tests) running as a process; Dispose ends its process tree.</summary>
internal sealed class StandIn : IDisposable
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private StandIn(Process process, int port)
    {
        _process = process;
        Port = port;
    }

    public int Port { get; }

    /// <summary>Base address with a trailing slash.</summary>
    public string Url => $"http://127.0.0.1:{Port}/";

    public static string RepoRoot { get; } = FindRepoRoot();

    public static string LlamaServerExecutable => Built("llama-server", "llama-server");

    /// <summary>The relay stand-in with one-time enroll tokens and heartbeats every second.</summary>
    public static Task<StandIn> StartRelayAsync(params string[] tokens)
    {
        var port = FreePort();
        List<string> args = [Built("relay", "relay.dll"), "--urls", $"http://127.0.0.1:{port}", "--heartbeat-seconds", "1"];
        foreach (var token in tokens)
            args.AddRange(["--token", token]);
        return StartAsync(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", args, port);
    }

    /// <summary>The llama-server stand-in without an API key.</summary>
    public static Task<StandIn> StartLlamaServerAsync()
    {
        var port = FreePort();
        return StartAsync(LlamaServerExecutable, ["--port", port.ToString()], port);
    }

    /// <summary>A local port nothing listens on (right now).</summary>
    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Whether a process with this id still runs.</summary>
    public static bool Alive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static async Task<StandIn> StartAsync(string fileName, IEnumerable<string> args, int port)
    {
        var start = new ProcessStartInfo(fileName, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment.Remove("LLAMA_API_KEY");
        var standIn = new StandIn(Process.Start(start)!, port);
        standIn._process.OutputDataReceived += standIn.Collect;
        standIn._process.ErrorDataReceived += standIn.Collect;
        standIn._process.BeginOutputReadLine();
        standIn._process.BeginErrorReadLine();
        try
        {
            await Wait.UntilAsync(async () =>
            {
                Assert.False(standIn._process.HasExited, $"{fileName} ended: {standIn.Output()}");
                using var client = new TcpClient();
                try
                {
                    await client.ConnectAsync(IPAddress.Loopback, port);
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });
        }
        catch
        {
            standIn.Dispose();
            throw;
        }
        return standIn;
    }

    private void Collect(object sender, DataReceivedEventArgs e)
    {
        lock (_output)
            _output.AppendLine(e.Data);
    }

    private string Output()
    {
        lock (_output)
            return _output.ToString();
    }

    private static string Built(string project, string file)
    {
        var path = Path.Combine(RepoRoot, "stubs", project, "bin", Configuration, "net10.0", file);
        return File.Exists(path) ? path : throw new FileNotFoundException("stand-in not built", path);
    }

    private static string FindRepoRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            if (File.Exists(Path.Combine(dir.FullName, "LlmProxyAgent.slnx")))
                return dir.FullName;
        }
        throw new DirectoryNotFoundException("LlmProxyAgent.slnx not found above " + AppContext.BaseDirectory);
    }

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
                _process.Kill(entireProcessTree: true);
            _process.WaitForExit(5000);
        }
        catch (InvalidOperationException)
        {
        }
        _process.Dispose();
    }
}

/// <summary>A temporary directory, deleted with its content on Dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("llmproxy-agent-tests-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>Bounded waits: no test may hang.</summary>
internal static class Wait
{
    public static readonly TimeSpan Limit = TimeSpan.FromSeconds(30);

    public static Task UntilAsync(Func<bool> condition) => UntilAsync(() => Task.FromResult(condition()));

    public static async Task UntilAsync(Func<Task<bool>> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!await condition())
        {
            Assert.True(clock.Elapsed < Limit, $"condition not met within {Limit.TotalSeconds} s");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Advances fake time in steps, with short real pauses for the loops that wait on it,
    /// until the condition holds.
    /// </summary>
    public static async Task AdvanceUntilAsync(FakeTimeProvider time, TimeSpan step, Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < Limit, $"condition not met within {Limit.TotalSeconds} s (fake time {time.GetUtcNow():O})");
            time.Advance(step);
            await Task.Delay(20);
        }
    }
}

/// <summary>The agent's command line with captured output.</summary>
internal static class CliCall
{
    public static async Task<(int Code, string Output, string Error)> RunAsync(params string[] args)
    {
        using var output = new StringWriter();
        using var error = new StringWriter();
        var code = await AgentCli.RunAsync(args, output, error).WaitAsync(Wait.Limit);
        return (code, output.ToString(), error.ToString());
    }
}
