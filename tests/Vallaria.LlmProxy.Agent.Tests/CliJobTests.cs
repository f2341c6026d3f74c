/*
 * Drives the agent's command line end to end through CliCall.RunAsync and checks its exit codes
 * and the text it writes to standard output and standard error. The tests cover help, version,
 * unknown commands, local pause and resume, config validation and the refusals of run. Tests that
 * need a data directory create a TempDir, write agent.json with AgentConfigFile.Save, and pass
 * that directory with --data-dir, so the CLI reads the same files the test later inspects. Exit
 * code 0 means success, 1 a refusal or an invalid file, and 2 a missing config or enrollment.
 */
using System.Security.Cryptography;
using Vallaria.LlmProxy.Agent.Configuration;
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Security;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Jobs 1, 3 (refusals), 8, 9 and 10 through the command line (AgentCli.RunAsync).</summary>
public sealed class CliJobTests
{
    /// <summary>An enrolled, valid agent.json for an external backend nobody runs.</summary>
    private static AgentConfig Enrolled() => new()
    {
        Server = "http://127.0.0.1:1",
        AgentId = Guid.NewGuid(),
        Models = [new ModelConfig { Alias = "m", BackendModel = "m", Slots = 1 }],
        Backend = new BackendConfig { BaseUrl = "http://127.0.0.1:2/v1" },
    };

    [Fact]
    public async Task Help_version_and_an_unknown_command()
    {
        // Both the word and the flag spelling must print usage and exit with 0. The text "enroll
        // --server" serves only as a sign that usage was printed.
        foreach (var help in new[] { "help", "--help" })
        {
            var (code, output, _) = await CliCall.RunAsync(help);
            Assert.Equal(0, code);
            Assert.Contains("enroll --server", output);
        }

        var version = await CliCall.RunAsync("version");
        Assert.Equal(0, version.Code);
        Assert.Equal(AgentVersion.Current, version.Output.Trim());

        // An unknown command exits with 1, names itself on standard error and still prints the
        // usage on standard output.
        var unknown = await CliCall.RunAsync("frobnicate");
        Assert.Equal(1, unknown.Code);
        Assert.Contains("frobnicate", unknown.Error);
        Assert.Contains("enroll --server", unknown.Output);
    }

    [Fact]
    public async Task Pause_until_shows_in_status_and_resume_lifts_it()
    {
        using var dir = new TempDir();
        var paths = new AgentPaths(dir.Path);
        AgentConfigFile.Save(paths.ConfigFile, Enrolled());

        // The assertions below do not depend on the clock: the --until value only has to produce a
        // " bis " part in the status line.
        var pause = await CliCall.RunAsync("pause", "--reason", "Wartung", "--until", "07:00", "--data-dir", dir.Path);
        Assert.Equal(0, pause.Code);
        // Pause writes PauseFile into the data directory, status reads it back, and resume deletes
        // it.
        Assert.True(File.Exists(paths.PauseFile));
        var status = await CliCall.RunAsync("status", "--data-dir", dir.Path);
        Assert.Equal(0, status.Code);
        Assert.Contains("Lokale Pause: ja (Wartung)", status.Output);
        Assert.Contains(" bis ", status.Output);

        var resume = await CliCall.RunAsync("resume", "--data-dir", dir.Path);
        Assert.Equal(0, resume.Code);
        Assert.False(File.Exists(paths.PauseFile));
        status = await CliCall.RunAsync("status", "--data-dir", dir.Path);
        Assert.Contains("Lokale Pause: nein", status.Output);
    }

    [Fact]
    public async Task Validate_config_exit_codes()
    {
        using var dir = new TempDir();
        var paths = new AgentPaths(dir.Path);
        // With no agent.json at all, validate-config exits with 2. This keeps it apart from 1,
        // which a present but invalid file gives below.
        Assert.Equal(2, (await CliCall.RunAsync("validate-config", "--data-dir", dir.Path)).Code);

        AgentConfigFile.Save(paths.ConfigFile, Enrolled());
        var valid = await CliCall.RunAsync("validate-config", "--data-dir", dir.Path);
        Assert.Equal(0, valid.Code);
        Assert.Contains("gültig", valid.Output);

        var invalid = Enrolled();
        // Slots = 0 breaks the per-model minimum, so the refusal names "slots" on standard error.
        invalid.Models[0].Slots = 0;
        AgentConfigFile.Save(paths.ConfigFile, invalid);
        var refused = await CliCall.RunAsync("validate-config", "--data-dir", dir.Path);
        Assert.Equal(1, refused.Code);
        Assert.Contains("slots", refused.Error);
    }

    [Fact]
    public async Task Run_refuses_without_enrollment_and_with_a_key_others_can_read()
    {
        using var dir = new TempDir();
        var paths = new AgentPaths(dir.Path);
        // Without enrollment, run exits with 2 before the key is looked at, so this part also runs
        // on Windows.
        var notEnrolled = await CliCall.RunAsync("run", "--data-dir", dir.Path);
        Assert.Equal(2, notEnrolled.Code);
        if (OperatingSystem.IsWindows())
            return; // Windows checks ACLs, not modes.

        var config = Enrolled();
        config.Logging.File = false;
        AgentConfigFile.Save(paths.ConfigFile, config);
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            KeyStore.Save(paths.KeyFile, key);
        // The key becomes readable by group and others, and run refuses it with 1 and names chmod
        // 600 in its message.
        File.SetUnixFileMode(paths.KeyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        var open = await CliCall.RunAsync("run", "--data-dir", dir.Path);
        Assert.Equal(1, open.Code);
        Assert.Contains("chmod 600", open.Error);
    }
}
