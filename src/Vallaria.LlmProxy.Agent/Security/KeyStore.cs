using System.Security.Cryptography;
using Vallaria.LlmProxy.Contracts;

namespace Vallaria.LlmProxy.Agent.Security;

/// <summary>
/// Hält den Agent-Schlüssel außerhalb der Anwendungsordner und verschlüsselt ihn auf Windows.
/// </summary>
public static class KeyStore
{
    /// <summary>
    /// Fester Zusatzwert für DPAPI: bindet den verschlüsselten Schlüssel an die Anwendung – liest
    /// ihn ein anderes Programm auf demselben Rechner, muss es diesen Wert kennen. Kein Geheimnis.
    /// </summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes(
        "Vallaria.LlmProxy.Agent/agent.key/v1");

    /// <summary>
    /// Schreibt den Schlüssel als Datei, verschlüsselt mit <c>DPAPI(LocalMachine)</c> unter
    /// Windows, mit dem Grundschutz <see cref="KeyFileProtection.Default"/>.
    /// </summary>
    public static void Save(string path, ECDsa key) => Save(path, key, KeyFileProtection.Default);

    /// <summary>
    /// Wie <see cref="Save(string,ECDsa)"/>, aber mit einem frei gewählten Schutz – der Installer
    /// braucht den, der zu seinem Zielverzeichnis passt (<see cref="WindowsKeyFileProtection"/>).
    /// </summary>
    public static void Save(string path, ECDsa key, KeyFileProtection protection)
    {
        // The plaintext key bytes are zeroed in finally, even when encryption or writing throws.
        var plaintext = AgentSignature.ExportPrivateKey(key);
        try
        {
            // LocalMachine scope: any process on this machine that passes Entropy can decrypt the
            // key. On another machine, decryption fails.
            var payload = OperatingSystem.IsWindows()
                ? ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.LocalMachine)
                : plaintext;

            protection.WriteKeyFile(path, payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>Lädt einen zuvor mit <see cref="Save(string,ECDsa)"/> geschriebenen Schlüssel.</summary>
    public static ECDsa Load(string path)
    {
        // On non-Windows the file content is the plaintext key itself.
        var file = File.ReadAllBytes(path);

        byte[] plaintext;
        try
        {
            plaintext = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(file, Entropy, DataProtectionScope.LocalMachine)
                : file;
        }
        catch (CryptographicException ex)
        {
            // Both failures become InvalidDataException carrying the path, so callers handle a
            // single exception type for unusable key files.
            throw new InvalidDataException(
                $"{path} lässt sich nicht entschlüsseln (anderer Rechner?): {ex.Message}", ex);
        }

        try
        {
            return AgentSignature.ImportPrivateKey(plaintext);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidDataException($"{path} enthält keinen gültigen Schlüssel: {ex.Message}", ex);
        }
        finally
        {
            // On Unix this is the buffer read from the file, so the file content is zeroed as
            // well.
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    /// <summary>
    /// Warnt unter Unix, wenn die Schlüsseldatei mehr als den Besitzer lässt (ein für alle lesbarer
    /// Schlüssel ist unabhängig von ACLs effektiv exponiert).
    /// </summary>
    public static IReadOnlyList<string> CheckUnixPermissions(string path)
    {
        // Windows or a missing file gives no findings.
        if (OperatingSystem.IsWindows() || !File.Exists(path))
            return Array.Empty<string>();

        var mode = File.GetUnixFileMode(path);
        if ((mode & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                   | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
        {
            // Mode printed in octal. Example: 0644 is the int 420 and prints as "644".
            return [$"{path}: Modus {Convert.ToString((int)mode, 8)} – Gruppe/andere haben Zugriff (erwartet 0600: chmod 600 {path})"];
        }

        return Array.Empty<string>();
    }
}
