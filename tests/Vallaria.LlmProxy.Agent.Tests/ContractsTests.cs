/*
 * Tests the shared contract types. LlmProxyJson maps agent messages to and from UTF-8 JSON.
 * AgentSignature signs a challenge bound to a nonce, an agent id and a host.
 * AvailabilityCalculator decides whether a time falls in a policy window and when that
 * availability ends.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Vallaria.LlmProxy.Contracts;
using Vallaria.LlmProxy.Contracts.Availability;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>Nachrichten-JSON, Challenge-Signatur und Verfügbarkeitsfenster.</summary>
public sealed class ContractsTests
{
    /// <summary>
    /// Deserialize yields null for input it cannot turn into a known message.
    /// </summary>
    private static AgentMessage? Read(string json) => LlmProxyJson.Deserialize(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void LlmProxyJson_skips_unknown_and_invalid_and_round_trips()
    {
        // An unknown type and truncated JSON both give null instead of throwing, and "type" may
        // come after the other properties.
        Assert.Null(Read("""{"type":"bogus","requestId":"r"}"""));
        Assert.Null(Read("""{"type":"cancel","""));
        Assert.Equal(new CancelMessage("r"), Read("""{"requestId":"r","type":"cancel"}"""));
        // The enum value is written as a lowercase string under "state".
        Assert.Contains("\"state\":\"draining\"", Encoding.UTF8.GetString(
            LlmProxyJson.SerializeToUtf8(new DesiredMessage(DesiredStateKind.Draining, null, null))));

        using var body = JsonDocument.Parse("""{"model":"m","messages":[{"role":"user","content":"hi"}],"stream":true}""");
        var request = new RequestMessage("r1", "alias", body.RootElement, true, 5000, new DateTimeOffset(2025, 1, 6, 12, 0, 0, TimeSpan.Zero));
        var read = Assert.IsType<RequestMessage>(LlmProxyJson.Deserialize(LlmProxyJson.SerializeToUtf8(request)));
        // Record equality on a JsonElement does not compare JSON content, so Body is blanked for
        // the record comparison and checked with DeepEquals instead.
        Assert.Equal(request with { Body = default }, read with { Body = default });
        Assert.True(JsonElement.DeepEquals(body.RootElement, read.Body));
    }

    [Fact]
    public void AgentSignature_verifies_only_the_signed_challenge()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = AgentSignature.ExportPublicKey(key);
        var id = Guid.NewGuid();
        var nonce = AgentSignature.CreateNonce();
        // HostOf lowercases the host and drops https's default port 443, but keeps a non-default
        // port such as 8443.
        var host = AgentSignature.HostOf(new Uri("https://LLM.Example:443/agent"));
        Assert.Equal("llm.example", host);
        Assert.Equal("llm.example:8443", AgentSignature.HostOf(new Uri("wss://llm.example:8443")));

        var signature = AgentSignature.SignChallenge(key, nonce, id, host);
        Assert.True(AgentSignature.VerifyChallenge(publicKey, signature, nonce, id, host));
        // Changing the host, the nonce, the agent id or the key each makes verification fail. Text
        // that is not base64 gives false rather than an exception.
        Assert.False(AgentSignature.VerifyChallenge(publicKey, signature, nonce, id, "llm.example:8443"));
        Assert.False(AgentSignature.VerifyChallenge(publicKey, signature, AgentSignature.CreateNonce(), id, host));
        Assert.False(AgentSignature.VerifyChallenge(publicKey, signature, nonce, Guid.NewGuid(), host));
        Assert.False(AgentSignature.VerifyChallenge(AgentSignature.ExportPublicKey(other), signature, nonce, id, host));
        Assert.False(AgentSignature.VerifyChallenge(publicKey, "kein base64", nonce, id, host));

        // A private key that goes through export and import still signs challenges that the
        // original public key verifies.
        using var stored = AgentSignature.ImportPrivateKey(AgentSignature.ExportPrivateKey(key));
        Assert.True(AgentSignature.VerifyChallenge(publicKey, AgentSignature.SignChallenge(stored, nonce, id, host), nonce, id, host));
    }

    [Fact]
    public void AvailabilityCalculator_window_end()
    {
        var calculator = new AvailabilityCalculator();
        // The two Monday windows touch at 12:00, and the Friday and Saturday windows each run
        // overnight from 22:00 to 06:00.
        var policy = new AvailabilityPolicy(PolicyMode.Window,
        [
            new([DayOfWeek.Monday], new TimeOnly(8, 0), new TimeOnly(12, 0)),
            new([DayOfWeek.Monday], new TimeOnly(12, 0), new TimeOnly(18, 0)),
            new([DayOfWeek.Friday, DayOfWeek.Saturday], new TimeOnly(22, 0), new TimeOnly(6, 0)),
        ]);
        // Januar: Berlin = UTC+1.
        DateTimeOffset Berlin(int day, int hour) => new(2025, 1, day, hour, 0, 0, TimeSpan.FromHours(1));

        // At Monday 09:00 the end reported is 18:00, not 12:00, so touching windows count as one
        // span.
        Assert.Equal(new AvailabilityStatus(true, Berlin(6, 18)), calculator.Evaluate(policy, Berlin(6, 9)));
        // The end is exclusive: 18:00 itself is outside. 07:00, before the first window, is
        // unavailable with no end.
        Assert.Equal(new AvailabilityStatus(false, null), calculator.Evaluate(policy, Berlin(6, 18)));
        Assert.Equal(new AvailabilityStatus(false, null), calculator.Evaluate(policy, Berlin(6, 7)));
        // Fr 22:00 bis Sa 06:00, Sa 22:00 bis So 06:00: die Nacht auf Samstag endet um 06:00.
        Assert.Equal(new AvailabilityStatus(true, Berlin(11, 6)), calculator.Evaluate(policy, Berlin(11, 1)));
        // Sommerzeit: Sa 29.03. 22:00 MEZ bis So 30.03. 06:00 MESZ = 04:00 UTC.
        Assert.Equal(new AvailabilityStatus(true, new DateTimeOffset(2025, 3, 30, 4, 0, 0, TimeSpan.Zero)),
            calculator.Evaluate(policy, new DateTimeOffset(2025, 3, 29, 23, 0, 0, TimeSpan.Zero)));
        // Always mode is available with no end at all.
        Assert.Equal(new AvailabilityStatus(true, null), calculator.Evaluate(new AvailabilityPolicy(PolicyMode.Always), Berlin(6, 7)));
    }
}
