namespace Vallaria.LlmProxy.Agent.Security;

/// <summary>
/// Schreibt die Schlüsseldatei – nach den Regeln der Plattform, auf der der Agent läuft. Den Inhalt
/// liefert <see cref="KeyStore.Save(string,System.Security.Cryptography.ECDsa,KeyFileProtection)"/>;
/// unter Windows ist er mit DPAPI verschlüsselt, unter Unixoiden genügt der owner-only-Modus.
/// </summary>
public abstract class KeyFileProtection
{
    /// <summary>
    /// Verzeichnisse, in denen Schlüssel liegen, sind owner-only. Auf Unixoiden wird ein
    /// bestehendes Verzeichnis mit owner-only nachgezogen, weil eine gelockerte <c>umask</c> sonst
    /// ein früher angelegtes 0755 stehen ließe – ein systemd-<c>StateDirectory</c> handhabt seine
    /// Rechte selbst, dort darf der Nachzug scheitern.
    /// </summary>
    public abstract void PrepareDirectory(string directory);

    /// <summary>
    /// Schreibt den (bereits verschlüsselten) Inhalt <paramref name="payload"/> so an die Stelle
    /// <paramref name="path"/>, dass auf jeder Plattform nur die Besitzer lesen können.
    /// </summary>
    public abstract void WriteKeyFile(string path, byte[] payload);

    /// <summary>Was die Datei schützt – für das Protokoll.</summary>
    public virtual string? Describe() => null;

    /// <summary>
    /// Der Grundschutz: owner-only auf Unixoiden; unter Windows wird nur das Verzeichnis angelegt.
    /// </summary>
    public static KeyFileProtection Default { get; } = new DefaultKeyFileProtection();

    /// <summary>
    /// Unix uses owner-only mode bits. Windows only creates the directory; there the key content
    /// itself is protected by DPAPI in KeyStore.Save.
    /// </summary>
    private sealed class DefaultKeyFileProtection : KeyFileProtection
    {
        /// <summary>Verzeichnisse, in denen Schlüssel liegen: nur die Besitzer.</summary>
        private const UnixFileMode OwnerOnlyDirectory =
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

        /// <summary>Schlüsseldateien: nur die Besitzer.</summary>
        private const UnixFileMode OwnerOnlyFile = UnixFileMode.UserRead | UnixFileMode.UserWrite;

        public override void PrepareDirectory(string directory)
        {
            if (OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(directory);
                return;
            }

            // The mode only takes effect when the directory is created, and umask can narrow it
            // further. An existing directory keeps its mode, hence the explicit SetUnixFileMode.
            Directory.CreateDirectory(directory, OwnerOnlyDirectory);
            try
            {
                File.SetUnixFileMode(directory, OwnerOnlyDirectory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // Einem Dienstkonto (systemd-StateDirectory) kann das Recht fehlen, die eigenen
                // Verzeichnisrechte zu ändern – die stehen dort in der Unit.
            }
        }

        public override void WriteKeyFile(string path, byte[] payload)
        {
            // Erst die temporäre Datei mit Rechten, dann der Rename – ein nachträgliches
            // <c>chmod</c> allein wäre ein Fenster, in dem die Datei lesbar ist.
            var temporary = path + ".tmp";
            // FileMode.Create truncates a .tmp left over from an aborted run.
            var options = new FileStreamOptions
            {
                Mode = FileMode.Create,
                Access = FileAccess.Write,
                Share = FileShare.None,
            };
            // UnixCreateMode only applies when the file is newly created. A reused .tmp keeps its
            // earlier mode.
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = OwnerOnlyFile;

            using (var stream = new FileStream(temporary, options))
                stream.Write(payload);

            // Narrows a leftover .tmp that existed with wider rights before the payload becomes
            // its content under the final name.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(temporary, OwnerOnlyFile);

            // The .tmp sits next to the key, and a failure while writing it leaves an existing key
            // file untouched.
            File.Move(temporary, path, overwrite: true);
        }
    }
}

/// <summary>
/// Windows: Schutzrechte auf die Schlüsseldatei und das Datenverzeichnis nach
/// <see cref="WindowsAcl"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsKeyFileProtection(System.Security.Principal.SecurityIdentifier? serviceAccount, string serviceAccountName)
    : KeyFileProtection
{
    public override void PrepareDirectory(string directory) => WindowsAcl.PrepareDirectory(directory, serviceAccount);

    public override void WriteKeyFile(string path, byte[] payload) => WindowsAcl.WriteKeyFile(path, payload, serviceAccount);

    /// <summary>
    /// serviceAccountName is listed only when a service account SID was given.
    /// </summary>
    public override string? Describe() =>
        "Dateirechte: Eigentümer Administratoren; Zugriff Administratoren, SYSTEM"
        + (serviceAccount is null ? "" : ", " + serviceAccountName) + ".";
}
