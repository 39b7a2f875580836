using System.Security.Cryptography;
using System.Text;

namespace ObtaRen.Licensing;

/// <summary>
/// Identifies this machine for binding a named licence to it. The result has the
/// <see cref="LicenseKeyFingerprint"/> form (64 uppercase hex characters of a SHA-256), so the
/// machine's own id never leaves it and the fingerprint may be logged or sent to the vendor.
/// </summary>
public static class MachineFingerprint
{
    public static string Compute()
    {
        string id = ReadMachineId() ?? Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("ObtaRen:" + id)));
    }

    /// <summary>The operating system's install id, or null where none can be read.</summary>
    private static string? ReadMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                return Microsoft.Win32.Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }

            foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id)
                {
                    return id;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }

        return null;
    }
}
