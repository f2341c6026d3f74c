using System.Security.AccessControl;
using System.Security.Principal;

namespace Vallaria.LlmProxy.Agent.Security;

/// <summary>
/// Einrichtung und Prüfung der ACLs unter Windows. Komplett hier –
/// weder die CLI noch der Installer duplizieren die Regeln oder die Deutung.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class WindowsAcl
{
    /// <summary>Der Standard-NTAccount des Windows-Dienstes.</summary>
    public const string DefaultServiceAccount = @"NT AUTHORITY\LocalService";

    /// <summary>Generische Rechte, die nicht in <see cref="FileSystemRights"/> benannt sind.</summary>
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    /// <summary>
    /// unchecked because 0x80000000 exceeds int.MaxValue, which an int-based enum cannot hold in a
    /// checked cast.
    /// </summary>
    private const FileSystemRights GenericRead = unchecked((FileSystemRights)0x80000000);

    /// <summary>
    /// Das Vererbungs-ACL, das auf den Daten-/Konfigurations-Ordner wirkt: Eigentümer die
    /// <c>Administratoren</c>, Vollzugriff für <c>Administratoren</c> und <c>SYSTEM</c> und – wo
    /// vorhanden – Ändern für das Dienstkonto. Alles andere fehlt, auch auf Dateien, die der Agent
    /// später selbst anlegt.
    /// </summary>
    public static DirectorySecurity DirectorySecurityFor(SecurityIdentifier? serviceAccount)
    {
        // Protected and built from scratch, so only the rules added here apply.
        var security = new DirectorySecurity();
        security.SetOwner(Administrators);
        // Nicht vom Elternverzeichnis erben.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Container and object inheritance make subdirectories and files created later carry the
        // same rules.
        AddBaseRules(security, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        if (serviceAccount is not null)
        {
            // Der Dienst soll im Ordner schreiben können: ändern, aber kein Eigentum.
            security.AddAccessRule(new FileSystemAccessRule(
                serviceAccount, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        }
        return security;
    }

    /// <summary>
    /// Das ACL für die Schlüsseldatei: Eigentümer die <c>Administratoren</c>, Vollzugriff für
    /// <c>Administratoren</c> und <c>SYSTEM</c> und – wo vorhanden – Lesen für das Dienstkonto, das
    /// den Schlüssel beim Start lädt, ihn aber nicht ersetzen darf.
    /// </summary>
    public static FileSecurity KeyFileSecurityFor(SecurityIdentifier? serviceAccount)
    {
        var security = new FileSecurity();
        security.SetOwner(Administrators);
        // Kein Erben vom Verzeichnis.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // A file has no children, so the rules carry no inheritance flags.
        AddBaseRules(security, InheritanceFlags.None);
        if (serviceAccount is not null)
        {
            // Read only: the service can load the key but cannot write, delete, or re-permission
            // it.
            security.AddAccessRule(new FileSystemAccessRule(serviceAccount, FileSystemRights.Read, AccessControlType.Allow));
        }
        return security;
    }

    /// <summary>
    /// Legt das Verzeichnis mit dem geforderten ACL an oder zieht das ACL eines bestehenden
    /// Verzeichnisses nach.
    /// </summary>
    public static void PrepareDirectory(string directory, SecurityIdentifier? serviceAccount)
    {
        var security = DirectorySecurityFor(serviceAccount);
        var info = new DirectoryInfo(directory);
        if (!info.Exists)
        {
            // Nur das Verzeichnis selbst bekommt das ACL; ein fehlendes Elternverzeichnis wird
            // gewöhnlich angelegt.
            if (info.Parent is { Exists: false } parent)
                parent.Create();

            // Created with the descriptor in place, so the directory never exists with inherited
            // rights.
            security.CreateDirectory(directory);
        }
        // Runs for new and existing directories alike, so an existing directory's rules are
        // replaced by this ACL.
        info.SetAccessControl(security);
    }

    /// <summary>Schreibt den Schlüssel mit dem ACL aus <see cref="KeyFileSecurityFor"/> an seinen Platz.</summary>
    public static void WriteKeyFile(string path, byte[] payload, SecurityIdentifier? serviceAccount)
    {
        var security = KeyFileSecurityFor(serviceAccount);
        var temporary = path + ".tmp";
        // Ein Rest aus einem abgebrochenen Lauf würde <see cref="FileMode.CreateNew"/> scheitern lassen.
        File.Delete(temporary);
        // CreateNew with the descriptor: the file carries the key ACL before the first byte is
        // written.
        using (var stream = new FileInfo(temporary).Create(
            FileMode.CreateNew, FileSystemRights.Write, FileShare.None,
            4096, FileOptions.None, security))
            stream.Write(payload);
        // An existing key at path is replaced.
        File.Move(temporary, path, overwrite: true);
        // Reapplied on the final path so the key ends up with exactly this ACL after the move.
        new FileInfo(path).SetAccessControl(security);
    }

    /// <summary>Was am tatsächlichen ACL normwidrige Rechte hinterlässt.</summary>
    public static IReadOnlyList<string> CheckDataDirectory(AgentPaths paths)
    {
        // May be null. In that case only the fixed well-known SIDs and service SIDs count as
        // trusted.
        var currentUser = CurrentUserSid();
        var findings = new List<string>();
        // Others may read the data directory and config; only changing them is reported. The key
        // file uses a stricter mask below.
        var forbidden = AclRights.Write | AclRights.Delete | AclRights.ChangeAcl;

        findings.AddRange(AclPolicy.FindProblems(
            Snapshot(paths.DataDirectory, new DirectoryInfo(paths.DataDirectory).GetAccessControl()),
            currentUser, forbidden, Describe));

        if (File.Exists(paths.ConfigFile))
        {
            findings.AddRange(AclPolicy.FindProblems(
                Snapshot(paths.ConfigFile, new FileInfo(paths.ConfigFile).GetAccessControl()),
                currentUser, forbidden, Describe));
        }

        if (File.Exists(paths.KeyFile))
        {
            // Die Schlüsseldatei darf kein anderes Konto auch nur lesen.
            findings.AddRange(AclPolicy.FindProblems(
                Snapshot(paths.KeyFile, new FileInfo(paths.KeyFile).GetAccessControl()),
                currentUser, AclRights.Read | AclRights.Write | AclRights.Delete | AclRights.ChangeAcl,
                Describe));
        }

        return findings;
    }

    public static AclSnapshot Snapshot(string path, FileSystemSecurity security)
    {
        var owner = security.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;

        var entries = new List<AclEntry>();
        // Covers explicit and inherited rules, with identities resolved to SIDs.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.IdentityReference is not SecurityIdentifier sid)
                continue;

            // Deny rules are kept with Allow false; FindProblems ignores them.
            entries.Add(new AclEntry(sid.Value, rule.AccessControlType == AccessControlType.Allow,
                Map(rule.FileSystemRights),
                rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)));
        }

        return new AclSnapshot(path, owner?.Value, entries);
    }

    public static AclRights Map(FileSystemRights rights)
    {
        // GenericAll alone means every right.
        if ((rights & GenericAll) != 0)
            return AclRights.Read | AclRights.Write | AclRights.Delete | AclRights.ChangeAcl;

        var mapped = AclRights.None;
        // Only data bits count as reading. Example: ReadAttributes or ReadPermissions alone map to
        // None.
        if ((rights & (GenericRead | FileSystemRights.ReadData)) != 0)
            mapped |= AclRights.Read;
        if ((rights & (GenericWrite | FileSystemRights.WriteData | FileSystemRights.AppendData)) != 0)
            mapped |= AclRights.Write;
        // DeleteSubdirectoriesAndFiles on a directory counts as Delete.
        if ((rights & (FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles)) != 0)
            mapped |= AclRights.Delete;
        // TakeOwnership counts as ChangeAcl, because the owner can rewrite the ACL.
        if ((rights & (FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) != 0)
            mapped |= AclRights.ChangeAcl;
        return mapped;
    }

    private static string Describe(string sid)
    {
        try
        {
            return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;
        }
        // Konto, das die Maschine gar nicht kennt ("Unbekannte SID"): die SID selbst.
        catch (Exception ex) when (ex is IdentityNotMappedException or SystemException)
        {
            // The message then shows the SID itself instead of an account name.
            return sid;
        }
    }

    /// <summary><c>BUILTIN\Administratoren</c> und <c>SYSTEM</c>.</summary>
    private static void AddBaseRules(FileSystemSecurity security, InheritanceFlags inherit)
    {
        // Both get FullControl. IsTrusted lists the same two SIDs, so these rules never appear as
        // problems.
        foreach (var identity in new IdentityReference[] { Administrators, LocalSystem })
        {
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                inherit, PropagationFlags.None, AccessControlType.Allow));
        }
    }

    /// <summary>
    /// Returns a new instance on every access.
    /// </summary>
    private static SecurityIdentifier Administrators =>
        new(WellKnownSidType.BuiltinAdministratorsSid, null);

    private static SecurityIdentifier LocalSystem =>
        new(WellKnownSidType.LocalSystemSid, null);

    /// <summary>Läuft der Prozess mit Administratorrechten?</summary>
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity)
            .IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>Die SID des Kontos, unter dem der Prozess läuft – null, wo keine bekannt ist.</summary>
    public static string? CurrentUserSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // User is null when the token carries no user SID.
        return identity.User?.Value;
    }

    /// <summary>Übersetzt einen <c>NTAccount</c> in eine SID, sonst <c>null</c> – ein unbekanntes oder
    /// fehlgetipptes Konto führt nicht zu einer Ausnahme.
    /// </summary>
    public static SecurityIdentifier? TryResolve(string account)
    {
        try
        {
            // Both unknown accounts and other system errors give null instead of an exception.
            return (SecurityIdentifier)new NTAccount(account)
                .Translate(typeof(SecurityIdentifier));
        }
        catch (IdentityNotMappedException)
        {
            return null;
        }
        catch (SystemException)
        {
            return null;
        }
    }
}
