/*
 * Builds a per-machine identifier by hashing the machine name and, on Windows, the C: volume
 * serial with SHA-256 into 64 lowercase hex characters. The first result is cached in a static
 * field, so later calls skip the native query.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Aperture.NodeGraph.Core.License;

/// <summary>
/// Computes a hardware fingerprint: SHA256 of
///   MachineName | VolumeSerialNumber (C:\ on Windows, "unknown" elsewhere).
/// </summary>
public static class MachineFingerprint
{
    static string? _cached;

    public static string ComputeHash()
    {
        if (_cached is not null) return _cached;

        var raw = $"{Environment.MachineName}|{GetVolumeSerial()}";

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        _cached = Convert.ToHexString(hash).ToLowerInvariant();
        return _cached;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern bool GetVolumeInformation(
        string? rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    static string GetVolumeSerial()
    {
        try
        {
            // C:\ volume serial is stable across reboots on the same machine.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Buffer for the volume name; only the serial number is used.
                const int bufSize = 261;
                var sb = new StringBuilder(bufSize);
                // Formats the serial as 8 uppercase hex digits; on a failed call, a throw or a
                // non-Windows OS the value is "unknown", so those machines hash only their name.
                if (GetVolumeInformation("C:\\", sb, bufSize, out var serial, out _, out _, null, 0))
                    return serial.ToString("X8");
            }
        }
        catch { }

        return "unknown";
    }
}
