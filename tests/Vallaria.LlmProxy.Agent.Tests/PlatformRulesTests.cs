/*
 * Tests pure functions. NvidiaSmi's parsers read CSV GPU rows and XML process lists.
 * AclPolicy.FindProblems turns an AclSnapshot into readable problems. AgentWorker computes the
 * next reconnection attempt number and the next delay from a ConnectionResult.
 */
using Vallaria.LlmProxy.Agent.Connection;
using Vallaria.LlmProxy.Agent.Hardware;
using Vallaria.LlmProxy.Agent.Security;
using Vallaria.LlmProxy.Contracts.Messages;

namespace Vallaria.LlmProxy.Agent.Tests;

/// <summary>nvidia-smi-Ausgaben, Rechteprüfung und der Wiederverbindungstakt.</summary>
public sealed class PlatformRulesTests
{
    [Fact]
    public void NvidiaSmi_ParseGpus()
    {
        // Memory used 1024.6 rounds to 1025. In the second row the extra field joins the name as
        // "NVIDIA A100, PCIe", and each [N/A] becomes null. The blank line, the empty name and the
        // row with too few fields are dropped.
        const string csv = "NVIDIA GeForce RTX 4090, 24564, 1024.6, 5, 40, 35.5\n"
                           + "NVIDIA A100, PCIe, [N/A], [N/A], [N/A], [N/A], [N/A]\n\n"
                           + ", 1, 2, 3, 4, 5\nzu kurz, 1, 2\n";
        Assert.Equal([new GpuInfo("NVIDIA GeForce RTX 4090", 24564, 1025, 5, 40, 35.5), new GpuInfo("NVIDIA A100, PCIe", null, null, null, null, null)],
            NvidiaSmi.ParseGpus(csv));
    }

    [Fact]
    public void NvidiaSmi_ParseComputeApps_counts_pure_compute_only()
    {
        const string xml = """
            <?xml version="1.0" ?>
            <!DOCTYPE nvidia_smi_log SYSTEM "nvsmi_device_v12.dtd">
            <nvidia_smi_log><gpu><processes>
              <process_info><pid>10</pid><type>C</type><process_name> /usr/bin/python3 </process_name></process_info>
              <process_info><pid>11</pid><type>G</type><process_name>Xorg</process_name></process_info>
              <process_info><pid>12</pid><type>C+G</type><process_name>game</process_name></process_info>
            </processes></gpu></nvidia_smi_log>
            """;
        // Only type "C" counts: G and C+G are excluded, and the name is trimmed. The XML
        // declaration and DOCTYPE are accepted, and truncated XML gives an empty list rather than
        // an exception.
        Assert.Equal([new GpuProcess(10, "/usr/bin/python3")], NvidiaSmi.ParseComputeApps(xml));
        Assert.Empty(NvidiaSmi.ParseComputeApps("<nvidia_smi_log><gpu>"));
    }

    [Fact]
    public void AclPolicy_FindProblems()
    {
        const string me = "S-1-5-21-1-2-3-500", bob = "S-1-5-21-1-2-3-1001", eve = "S-1-5-21-9-1000";
        // The entry with false and the InheritOnly entry are not reported, nor are the
        // Administrators and "me" entries. Eve's two entries merge into one message with the
        // rights combined. S-1-5-11 is flagged for reading only, because ChangeAcl is not in the
        // forbidden set.
        var snapshot = new AclSnapshot("/d", bob,
        [
            new(eve, true, AclRights.Read),
            new(eve, true, AclRights.Write | AclRights.Delete),
            new("S-1-5-11", true, AclRights.Read | AclRights.ChangeAcl),
            new("S-1-1-0", true, AclRights.Read, InheritOnly: true),
            new("S-1-5-32-545", false, AclRights.Write),
            new(AclPolicy.AdministratorsSid, true, AclRights.Read | AclRights.Write),
            new(me, true, AclRights.Read | AclRights.Write),
        ]);
        var forbidden = AclRights.Read | AclRights.Write | AclRights.Delete;
        Assert.Equal(
        [
            "/d: Eigentümer ist bob (erwartet: Administratoren oder SYSTEM)",
            "/d: S-1-5-11 hat Zugriff (lesen)",
            "/d: S-1-5-21-9-1000 hat Zugriff (lesen, schreiben, löschen)",
        ], AclPolicy.FindProblems(snapshot, me, forbidden, sid => sid == bob ? "bob" : sid));

        // With no entries this owner passes, even with no current user given.
        Assert.Empty(AclPolicy.FindProblems(new AclSnapshot("/k", "S-1-5-80-42", []), null, forbidden));
        // A null owner is reported as unknown.
        Assert.Equal(["/k: Eigentümer unbekannt"], AclPolicy.FindProblems(new AclSnapshot("/k", null, []), me, forbidden));
    }

    [Fact]
    public void AgentWorker_backoff_resets_after_a_stable_connection_and_waits_when_replaced()
    {
        var stable = TimeSpan.FromSeconds(60);
        // A connected session that lasted at least the stable span (60 s) resets the count to 1.
        // At 59 s, or when never connected, the count goes up by one whatever the duration.
        Assert.Equal(1, AgentWorker.NextAttempt(5, new ConnectionResult(true, "closed", TimeSpan.FromSeconds(60)), stable));
        Assert.Equal(6, AgentWorker.NextAttempt(5, new ConnectionResult(true, "closed", TimeSpan.FromSeconds(59)), stable));
        Assert.Equal(6, AgentWorker.NextAttempt(5, new ConnectionResult(false, "refused", TimeSpan.FromHours(1)), stable));
        // A negative count comes back as 1.
        Assert.Equal(1, AgentWorker.NextAttempt(-3, new ConnectionResult(false, "refused"), stable));

        var replaced = new ConnectionResult(true, "replaced_by_new_connection");
        var wait = TimeSpan.FromSeconds(60);
        // "replaced_by_new_connection" raises the delay to at least the given wait but keeps a
        // longer current delay. Other reasons keep the current delay unchanged.
        Assert.Equal(wait, AgentWorker.NextDelay(TimeSpan.FromSeconds(2), replaced, wait));
        Assert.Equal(TimeSpan.FromSeconds(90), AgentWorker.NextDelay(TimeSpan.FromSeconds(90), replaced, wait));
        Assert.Equal(TimeSpan.FromSeconds(2), AgentWorker.NextDelay(TimeSpan.FromSeconds(2), new ConnectionResult(true, "closed"), wait));
    }
}
