/*
 * Checks the validation rules of AgentConfig, BackendConfig and profiles, the duplicate-property
 * scan of raw agent.json text, and the command-line parser. Validate returns a list of message
 * strings. Has pins only the start of each message, and an exact count or a full-list comparison
 * then makes sure no extra message appears. Each test starts from a valid builder and breaks
 * chosen rules, so every expected message can be traced to one mutation.
 */
using Vallaria.LlmProxy.Agent.Args;
using Vallaria.LlmProxy.Agent.Cli;
using Vallaria.LlmProxy.Agent.Configuration;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Prüfung von agent.json und der Kommandozeile.</summary>
public sealed class ConfigRulesTests
{
    /// <summary>
    /// Base config that gives no errors; tests change a fresh copy to trigger rules.
    /// </summary>
    private static AgentConfig Valid() => new()
    {
        Server = "https://llm.example",
        AgentId = Guid.NewGuid(),
        Models = [new ModelConfig { Alias = "a", BackendModel = "m", Slots = 1 }],
        Backend = new BackendConfig { BaseUrl = "http://127.0.0.1:8000/v1" },
    };

    /// <summary>
    /// Builds a profile with one model whose Slots keeps its default, under the given name and
    /// alias.
    /// </summary>
    private static ProfileConfig Profile(string name, string alias, BackendConfig backend) =>
        new() { Name = name, Models = [new ModelConfig { Alias = alias, BackendModel = "m" }], Backend = backend };

    /// <summary>
    /// A llama-server backend with an absolute executable and a model path; on its own it passes
    /// Validate.
    /// </summary>
    private static BackendConfig Llama() => new() { Kind = "llama-server", Executable = "/opt/llama-server", ModelPath = "m.gguf" };

    /// <summary>Jede der Meldungen beginnt genau eine Fehlermeldung.</summary>
    private static void Has(IEnumerable<string> errors, params string[] starts)
    {
        // Assert.Single requires exactly one message per prefix, so two messages that start the
        // same way also fail the check.
        var list = errors.ToList();
        foreach (var start in starts)
            Assert.Single(list, e => e.StartsWith(start, StringComparison.Ordinal));
    }

    [Fact]
    public void AgentConfig_Validate_classic()
    {
        Assert.Empty(Valid().Validate());
        // With forRun: false only the server scheme is reported here, even though agentId and
        // models are unset as well.
        Assert.Equal(["'server' muss eine absolute http(s)-URL sein"],
            new AgentConfig { Server = "ftp://llm.example" }.Validate(forRun: false));

        var config = Valid();
        config.AgentId = null;
        // The first model breaks slots, and the second lacks backendModel and reuses alias "a".
        // One list therefore yields three separate messages.
        config.Models = [new() { Alias = "a", BackendModel = "m", Slots = 0 }, new() { Alias = "a" }];
        config.Backend.BaseUrl = null;
        config.PauseGraceSeconds = -1;
        config.GpuGuard.ForeignUtilizationPercent = 101;
        var errors = config.Validate();
        Has(errors, "'agentId' fehlt", "models[0].slots muss >= 1", "models[1].backendModel fehlt", "backend.baseUrl muss",
            "Alias mehrfach konfiguriert: a", "'pauseGraceSeconds'", "'gpuGuard.foreignUtilizationPercent'");
        // Seven prefixes and a count of seven mean each broken rule gives exactly one message.
        Assert.Equal(7, errors.Count);
        // requireEnrollment: false removes only the agentId rule.
        Assert.DoesNotContain(config.Validate(requireEnrollment: false), e => e.Contains("agentId"));

        Has(new AgentConfig { Server = "https://x", AgentId = Guid.NewGuid() }.Validate(), "'models' ist leer");
    }

    [Fact]
    public void AgentConfig_Validate_profiles()
    {
        var config = Valid();
        config.Switching = new SwitchingConfig { Initial = "x", IdleSeconds = 0 };
        // Valid() still sets Models and Backend, so the exclusivity rule fires. Both profiles use
        // the name "p" and alias "a". Profile 0 uses the default external kind, which profiles
        // refuse, and profile 1 is llama-server without executable or modelPath.
        config.Profiles =
        [
            Profile("p", "a", new BackendConfig { BaseUrl = "http://127.0.0.1:1/v1" }),
            Profile("p", "a", new BackendConfig { Kind = "llama-server" }),
        ];
        Has(config.Validate(), "'models'/'backend' und 'profiles' schließen sich aus",
            "profiles[0].backend.kind 'external' geht nicht", "profiles[1].backend.executable fehlt",
            "profiles[1].backend.modelPath fehlt", "Profilname mehrfach: p", "'switching.initial' 'x'",
            "'switching.idleSeconds'", "Alias mehrfach konfiguriert: a");

        var single = new AgentConfig { Server = "https://x", AgentId = Guid.NewGuid(), Profiles = [Profile("p", "a", Llama())] };
        // A single profile gives only this message; a second one with a distinct name and alias
        // makes the config valid, and no Switching section is required.
        Assert.Equal(["'profiles' braucht mindestens zwei Einträge – für ein Modell 'models' + 'backend' verwenden"], single.Validate());
        single.Profiles.Add(Profile("q", "b", Llama()));
        Assert.Empty(single.Validate());
    }

    [Fact]
    public void BackendConfig_Validate_per_kind()
    {
        Has(new BackendConfig { Kind = "vllm" }.Validate(), "backend.kind 'vllm' unbekannt");
        Has(new BackendConfig { BaseUrl = "ftp://127.0.0.1/v1" }.Validate(), "backend.baseUrl muss eine absolute http(s)-URL");

        var process = new BackendConfig
        {
            Kind = "process", Executable = "/opt/vllm", BaseUrl = "http://127.0.0.1:8000/v1",
            ApiKeyEnvironmentVariable = "VLLM_API_KEY", Args = ["--host", "127.0.0.1", "--port", "8000"],
        };
        Assert.Empty(process.Validate());
        process.Executable = "vllm";
        process.ApiKeyEnvironmentVariable = null;
        process.HealthUrl = "http://10.0.0.1/health";
        process.Args = ["--host=0.0.0.0", "--port", "9000", "--api-key", "k"];
        Has(process.Validate(), "backend.executable muss ein absoluter Pfad", "backend.apiKeyEnvironmentVariable fehlt",
            "backend.healthUrl muss auf 127.0.0.1", "backend.baseUrl (Port 8000) passt nicht zu --port 9000",
            "backend.args: --host 0.0.0.0 macht", "backend.args darf --api-key nicht");

        var llama = Llama();
        Assert.Empty(llama.Validate());
        llama.ModelPath = null;
        // The exact list holds only the forbidden --port=8080 and the out-of-range port, in that
        // order. "-m" in args is not reported, and neither is the null ModelPath.
        llama.Port = 70000;
        llama.Args = ["--port=8080", "-m", "m.gguf"];
        Assert.Equal(["backend.args darf '--port=8080' nicht enthalten (setzt der Agent selbst bzw. würde Prompts loggen)",
            "backend.port muss 0..65535 sein"], llama.Validate());
    }

    [Fact]
    public void DuplicateProperties_names_the_path()
    {
        // The text contains a comment and a trailing comma, which the scanner must accept.
        // Duplicates are matched without regard to case (kind/Kind, server/Server) and reported
        // under the later spelling. Paths use "profiles[]" without an index, and the result
        // follows document order.
        const string json = """
            {
              "server": "a", // Kommentar
              "backend": { "kind": "x", "args": [], "Kind": "y" },
              "profiles": [ { "name": "p" }, { "name": "q", "backend": { "port": 1, "port": 2 }, "name": "r" } ],
              "Server": "b",
            }
            """;
        Assert.Equal(["backend.Kind", "profiles[].backend.port", "profiles[].name", "Server"],
            AgentConfigFile.DuplicateProperties(json));
    }

    [Fact]
    public async Task CommandLine_errors_and_token_from_stdin()
    {
        // Only "force" is a flag without a value; every other option takes the next argument as
        // its value.
        var flags = new HashSet<string> { "force" };
        void Fails(string message, params string[] args) =>
            Assert.Equal(message, Assert.Throws<ArgumentException>(() => CommandLine.Parse(args, flags)).Message);

        Fails("Option --server braucht einen Wert.", "enroll", "--server");
        // An option followed by another option counts as missing its value; it does not take
        // "--force" as that value.
        Fails("Option --server braucht einen Wert.", "enroll", "--server", "--force");
        Fails("Unerwartetes Argument 'stray'.", "enroll", "--force", "stray");
        // "--" is not an end-of-options marker here; it is refused like any stray argument.
        Fails("Unerwartetes Argument '--'.", "enroll", "--");
        Fails("Option --name ist mehrfach angegeben.", "enroll", "--name", "a", "--name", "b");
        var run = CommandLine.Parse(["run", "--data-dir", "d", "--force"], flags);
        // Parsing accepts --force, but EnsureOnly then refuses any option outside the list that
        // the command allows.
        Assert.Equal("Option --force gilt nicht für 'run'.",
            Assert.Throws<ArgumentException>(() => run.EnsureOnly("data-dir")).Message);

        var enroll = CommandLine.Parse(["enroll", "--token", "-"], flags);
        var error = new StringWriter();
        // With "--token -", the token comes from the given reader. Surrounding spaces and the
        // newline are trimmed, and nothing is written to the error writer.
        Assert.Equal("t0k", await AgentCli.ReadTokenAsync(enroll, new StringReader(" t0k \n"), error));
        Assert.Empty(error.ToString());
    }
}
