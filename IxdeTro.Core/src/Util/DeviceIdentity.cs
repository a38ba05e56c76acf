using System.Security.Cryptography;
using System.Text;

namespace IxdeTro.Core.Util;

/// <summary>
/// This PC as the licence server sees it: a stable id and a name the user recognises.
/// </summary>
/// <remarks>
/// The id is a hash of the machine name and the operating system's install id, so it is the
/// same for every user of the PC and across launches, and names nothing personal.
/// </remarks>
public static class DeviceIdentity
{
    public static string Id { get; } = Compute();

    public static string Name => Environment.MachineName;

    private static string Compute()
    {
        var raw = Environment.MachineName.ToUpperInvariant() + "|" + InstallId();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..32].ToLowerInvariant();
    }

    /// <summary>Windows' MachineGuid, or Linux's machine-id; empty when neither can be read.</summary>
    private static string InstallId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                    "MachineGuid", null) as string ?? "";
            return File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";
        }
        catch { return ""; }
    }
}
