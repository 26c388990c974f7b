using System.Security.Cryptography;
using System.Text;

namespace Graft.Gui.Services;

/// <summary>A stable, anonymous id of this machine for the licence: a hash of the system's machine id.</summary>
public static class DeviceFingerprint
{
    /// <summary>The hex SHA-256 of the machine id, or null where the system offers none.</summary>
    public static string? Current()
    {
        var id = MachineId();
        return string.IsNullOrWhiteSpace(id)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("graft:" + id.Trim()))).ToLowerInvariant();
    }

    private static string? MachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            }
            foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                if (File.Exists(file))
                    return File.ReadAllText(file);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // unreadable: no fingerprint
        }
        return null;
    }
}
