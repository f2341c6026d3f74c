/*
 * Runs the agent against a relay started with StandIn.StartRelayAsync, first through CLI
 * enrollment and then as a full AgentHost. The relay's admin endpoints serve both to observe the
 * agent (admin/agents) and to steer it (admin/desired). Requests go to its v1/chat/completions,
 * which the agent passes to a llama-server-kind child process. Wait.UntilAsync polls for a
 * condition, and Wait.Limit bounds both the host start and stop and the HTTP timeout.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Vallaria.LlmProxy.Agent.Backend;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Security;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Jobs 2, 3, 4, 5 (llama-server child), 7 and 14 against the relay stand-in.</summary>
public sealed class EnrollAndRunTests
{
    [Fact]
    public async Task Enroll_writes_key_and_config_and_refuses_used_tokens_repeats_and_gives_up_on_no_server()
    {
        // The relay is set up with "token-1", which the later enrollment in a fresh directory
        // finds already used.
        using var relay = await StandIn.StartRelayAsync("token-1");
        using var dir = new TempDir();
        // The data directory is a subdirectory that does not yet exist, so enroll has to create
        // it.
        var paths = new AgentPaths(Path.Combine(dir.Path, "data"));

        var enrolled = await CliCall.RunAsync("enroll", "--server", relay.Url, "--token", "token-1", "--name", "test", "--data-dir", paths.DataDirectory);
        Assert.Equal(0, enrolled.Code);
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(paths.KeyFile));
        var config = AgentConfigFile.Load(paths.ConfigFile);
        Assert.Equal(relay.Url, config.Server);
        Assert.Equal("test", config.Name);
        // Enroll prints the agent id it received, and that id is also saved in agent.json.
        Assert.Contains(config.AgentId!.Value.ToString(), enrolled.Output);

        // A second enroll into an enrolled directory without --force is refused with 1, whatever
        // the token.
        var again = await CliCall.RunAsync("enroll", "--server", relay.Url, "--token", "token-2", "--data-dir", paths.DataDirectory);
        Assert.Equal(1, again.Code);
        Assert.Contains("--force", again.Error);

        var other = Path.Combine(dir.Path, "other");
        var used = await CliCall.RunAsync("enroll", "--server", relay.Url, "--token", "token-1", "--data-dir", other);
        Assert.Equal(1, used.Code);
        Assert.Contains("already used", used.Error);

        // Nothing listens on FreePort's port. With --retry-seconds 1, enroll gives up with exit
        // code 4 and leaves no agent.json behind.
        var unreachable = await CliCall.RunAsync("enroll", "--server", $"http://127.0.0.1:{StandIn.FreePort()}", "--token", "token-1",
            "--retry-seconds", "1", "--data-dir", other);
        Assert.Equal(4, unreachable.Code);
        Assert.False(File.Exists(Path.Combine(other, "agent.json")));
    }

    [Fact]
    public async Task Run_relays_whole_and_streamed_requests_releases_them_when_draining_and_ends_the_backend_on_stop()
    {
        using var relay = await StandIn.StartRelayAsync("token");
        using var dir = new TempDir();
        var paths = new AgentPaths(Path.Combine(dir.Path, "data"));
        Assert.Equal(0, (await CliCall.RunAsync("enroll", "--server", relay.Url, "--token", "token", "--data-dir", paths.DataDirectory)).Code);

        var config = AgentConfigFile.Load(paths.ConfigFile);
        var model = Path.Combine(dir.Path, "model.gguf");
        // The model file only has to exist; it stays empty.
        File.WriteAllText(model, "");
        config.Models = [new ModelConfig { Alias = "echo", BackendModel = "echo-model", Slots = 2 }];
        config.Backend = new BackendConfig { Kind = "llama-server", Executable = StandIn.LlamaServerExecutable, ModelPath = model };
        AgentConfigFile.Save(paths.ConfigFile, config);
        // Saving and then reloading puts the config through the same file round trip that the CLI
        // uses before Validate.
        config = AgentConfigFile.Load(paths.ConfigFile);
        Assert.Empty(config.Validate());

        using var key = KeyStore.Load(paths.KeyFile);
        var builder = AgentHost.CreateBuilder(config, paths, new AgentIdentity(config.AgentId!.Value, config.Server!, key));
        // Replace swaps in faster health polling and a local control pipe name made unique per run
        // with a GUID part.
        builder.Services.Replace(ServiceDescriptor.Singleton(new AgentRuntimeOptions
        {
            LlamaHealthPollInterval = TimeSpan.FromMilliseconds(100),
            LocalControlPipeName = "llmproxy-agent-test-" + Guid.NewGuid().ToString("N")[..8],
        }));
        using var host = AgentHost.Build(builder);
        using var http = new HttpClient { BaseAddress = new Uri(relay.Url), Timeout = Wait.Limit };
        await host.StartAsync().WaitAsync(Wait.Limit);
        int backendPid;
        try
        {
            // Requests are sent only once the relay lists a running agent that offers alias
            // "echo".
            await Wait.UntilAsync(async () =>
                JsonNode.Parse(await http.GetStringAsync("admin/agents"))!.AsArray().Any(agent =>
                    (string?)agent!["state"] == "running" && agent["models"]!.AsArray().Any(m => (string?)m!["alias"] == "echo")));
            // Single asserts exactly one backend child process; its id is kept so the test can
            // check it after the host stops.
            backendPid = host.Services.GetRequiredService<IBackend>().OwnProcessIds.Single();

            using var whole = await http.PostAsJsonAsync("v1/chat/completions",
                new { model = "echo", messages = new[] { new { role = "user", content = "hallo schöne welt" } } });
            Assert.Equal(HttpStatusCode.OK, whole.StatusCode);
            var answer = JsonNode.Parse(await whole.Content.ReadAsStringAsync())!;
            Assert.Equal("hallo schöne welt", (string?)answer["choices"]![0]!["message"]!["content"]);
            // The reply carries the backend model name "echo-model", not the alias that was
            // requested.
            Assert.Equal("echo-model", (string?)answer["model"]);

            using var streamed = await http.PostAsJsonAsync("v1/chat/completions",
                new { model = "echo", stream = true, messages = new[] { new { role = "user", content = "eins zwei drei" } } });
            Assert.Equal("text/event-stream", streamed.Content.Headers.ContentType?.MediaType);
            // Each non-empty line is an SSE "data: " line. The last one must be [DONE], the
            // earlier deltas concatenate back to the prompt, and the count bound ensures more than
            // one chunk.
            var events = (await streamed.Content.ReadAsStringAsync())
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line["data: ".Length..]).ToList();
            Assert.Equal("[DONE]", events[^1]);
            var text = string.Concat(events.SkipLast(1).Select(e => (string?)JsonNode.Parse(e)!["choices"]!.AsArray().FirstOrDefault()?["delta"]?["content"]));
            Assert.Equal("eins zwei drei", text);
            Assert.True(events.Count > 4, "one chunk per word");

            using var desired = await http.PostAsJsonAsync("admin/desired", new { state = "draining" });
            // "sent" is 1 when the relay passed the draining state to the one connected agent.
            Assert.Equal(1, (int?)JsonNode.Parse(await desired.Content.ReadAsStringAsync())!["sent"]);
            using var released = await http.PostAsJsonAsync("v1/chat/completions",
                new { model = "echo", messages = new[] { new { role = "user", content = "noch eins" } } });
            // Once draining, the agent hands the request back, and the relay answers 503 with
            // "released: drain".
            Assert.Equal(HttpStatusCode.ServiceUnavailable, released.StatusCode);
            Assert.Contains("released: drain", await released.Content.ReadAsStringAsync());
        }
        finally
        {
            // Stopping in finally ends the backend child even when an assertion above fails.
            await host.StopAsync().WaitAsync(Wait.Limit);
        }
        Assert.False(StandIn.Alive(backendPid), "the llama-server child still runs after StopAsync");
    }
}
