/*
 * Produces a machine fingerprint: the lowercase hex SHA-256 of a fixed prefix followed by
 * machine-specific strings joined with '|'. On Windows it uses the registry MachineGuid and the
 * system volume serial. Elsewhere it uses the first machine-id file that exists. A blank part is
 * tolerated as long as at least one part has content.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CalriRen.Core;

/// <summary>
/// A small, stable fingerprint of this PC, derived from the machine id and
/// the system volume's serial number.
/// </summary>
public static class HardwareId
{
    /// <summary>
    /// Only the serial number output is used; the name buffers are passed as null with zero size.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformationW(
        string? rootPathName, StringBuilder? volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);

    public static string Compute()
    {
        var parts = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            parts.Add(ReadMachineGuid());
            parts.Add(SystemVolumeSerial());
        }
        else
        {
            foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path)) { parts.Add(File.ReadAllText(path).Trim()); break; }
            }
        }

        // All() is true on an empty list, so a non-Windows machine with neither machine-id file
        // also throws here.
        if (parts.All(string.IsNullOrWhiteSpace))
            throw new CalriRenApiException("Couldn't identify this PC.");

        // With parts G and S the hashed text is the prefix followed by "G|S", so changing either
        // part changes the id.
        var material = "gearbox-hwid-v1|" + string.Join('|', parts);
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // A 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    private static string ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return "";
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(
            Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string ?? "";
    }

    private static string SystemVolumeSerial()
    {
        if (!OperatingSystem.IsWindows()) return "";
        // Queries the root of the system directory's drive; any API failure yields an empty part
        // instead of an exception.
        if (!GetVolumeInformationW(Path.GetPathRoot(Environment.SystemDirectory) ?? @"C:\", null, 0,
                out var serial, out _, out _, null, 0)) return "";
        // X8 gives eight zero-padded uppercase hex digits.
        return serial.ToString("X8");
    }
}
