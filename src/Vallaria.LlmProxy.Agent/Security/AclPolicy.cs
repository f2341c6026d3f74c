namespace Vallaria.LlmProxy.Agent.Security;

/// <summary>
/// Die geplante Rechtlage einer Datei oder eines Verzeichnisses – genug, um sie zu prüfen und zu
/// melden. Wird unter Windows aus einer <c>FileSystemSecurity</c> gebaut, auf Unix aus dem
/// Modusbit; die Prüfung selbst kennt nur dieses Muster.
/// </summary>
public sealed record AclSnapshot(
    string Path,
    string? OwnerSid,
    IReadOnlyList<AclEntry> Entries);

/// <summary>
/// Die Einrichtung des daten-/konfigurationsbezogenen ACLs und seine Prüfung beim Start.
/// Bewusst ohne <c>System.Security.AccessControl</c>: Die Entscheidung, ob
/// eine geplante Rechtlage eingehalten wird, ist reine Logik und muss dort testbar sein, wo kein
/// Windows läuft.
/// </summary>
public static class AclPolicy
{
    /// <summary><c>BUILTIN\Administratoren</c>.</summary>
    public const string AdministratorsSid = "S-1-5-32-544";
    /// <summary><c>NT AUTHORITY\SYSTEM</c>.</summary>
    public const string SystemSid = "S-1-5-18";
    /// <summary><c>NT AUTHORITY\LocalService</c>.</summary>
    public const string LocalServiceSid = "S-1-5-19";
    /// <summary>
    /// NT AUTHORITY\NetworkService.
    /// </summary>
    public const string NetworkServiceSid = "S-1-5-20";

    /// <summary>
    /// <c>NT SERVICE\…</c> – virtuelle Dienstkonten.
    /// </summary>
    public const string ServiceSidPrefix = "S-1-5-80-";

    /// <summary>Darf <c>sid</c> als Eigentümer der Dateien durchgehen?</summary>
    public static bool IsTrusted(string sid, string? currentUserSid) =>
        sid == AdministratorsSid
        || sid == SystemSid
        || sid == LocalServiceSid
        || sid == NetworkServiceSid
        || sid.StartsWith(ServiceSidPrefix, StringComparison.OrdinalIgnoreCase)
        || (currentUserSid != null && string.Equals(sid, currentUserSid, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Was an der geplanten Rechtlage nicht so ist, wie sie sein soll. <paramref name="describe"/>
    /// macht aus einer SID einen lesbaren Namen (NTAccount, <c>id -un</c>); die Prüfung selbst
    /// bleibt reine Logik.
    /// </summary>
    public static IReadOnlyList<string> FindProblems(
        AclSnapshot snapshot,
        string? currentUserSid,
        AclRights forbiddenForOthers,
        Func<string, string>? describe = null)
    {
        // Without a translator the raw SID appears in the messages.
        describe ??= static sid => sid;
        var problems = new List<string>();

        // A missing owner is reported, not treated as trusted.
        if (snapshot.OwnerSid is null)
            problems.Add($"{snapshot.Path}: Eigentümer unbekannt");
        else if (!IsTrusted(snapshot.OwnerSid, currentUserSid))
            problems.Add($"{snapshot.Path}: Eigentümer ist {describe(snapshot.OwnerSid)} "
                         + "(erwartet: Administratoren oder SYSTEM)");

        // Eine Meldung je Konto, mit allem, was es an Rechten hat: wer viel falsch
        // eingestellt hat, bekommt nicht für jedes Recht eine eigene Zeile.
        var offenders = new Dictionary<string, AclRights>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in snapshot.Entries)
        {
            // Deny entries never grant rights. Inherit-only entries do not act on this object.
            // Trusted accounts may hold any rights.
            if (!entry.Allow || entry.InheritOnly || IsTrusted(entry.Sid, currentUserSid))
                continue;

            // Only the rights the caller forbids count. Example: with a Write|Delete|ChangeAcl
            // mask, an entry granting only Read passes.
            var rights = entry.Rights & forbiddenForOthers;
            if (rights != AclRights.None)
                offenders[entry.Sid] = offenders.GetValueOrDefault(entry.Sid) | rights;
        }

        // Sorting by SID gives a stable message order regardless of the order of entries in the
        // ACL.
        foreach (var (sid, rights) in offenders.OrderBy(static o => o.Key, StringComparer.Ordinal))
            problems.Add($"{snapshot.Path}: {describe(sid)} hat Zugriff ({Describe(rights)})");

        return problems;
    }

    /// <summary>
    /// Fixed order: read, write, delete, change rights. None gives an empty string.
    /// </summary>
    private static string Describe(AclRights rights)
    {
        var words = new List<string>();
        if (rights.HasFlag(AclRights.Read)) words.Add("lesen");
        if (rights.HasFlag(AclRights.Write)) words.Add("schreiben");
        if (rights.HasFlag(AclRights.Delete)) words.Add("löschen");
        if (rights.HasFlag(AclRights.ChangeAcl)) words.Add("Rechte ändern");
        return string.Join(", ", words);
    }
}
