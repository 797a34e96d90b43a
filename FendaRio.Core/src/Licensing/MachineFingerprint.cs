using System.Security.Cryptography;
using System.Text;

namespace FendaRio.Core.Licensing;

/// <summary>
/// Empreinte du poste, à communiquer à FendaRio pour lier la licence à la machine.
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// Hash of the machine name and operating system, e.g. "FR-1A2B-3C4D-5E6F-7A8B"; the same on
    /// every start of the same machine.
    /// </summary>
    public static string GetCurrent()
    {
        var identity = $"{Environment.MachineName}|{Environment.OSVersion.Platform}";
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
        return $"FR-{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
    }
}
