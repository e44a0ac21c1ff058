/*
 * Builds a lowercase hex SHA-256 of the processor ID, baseboard serial and system UUID read
 * through WMI, joined by "|". A non-null result is cached in a static field for the rest of the
 * process. A query that fails or returns nothing adds an empty part. If all three parts are blank,
 * the result is null and is not cached, so later calls query WMI again.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace CalveTia.App.Identity;

/// <summary>
/// Cihaz kimliğine EK bir güvenlik katmanı için (login sırasında) donanım parmak izi üretir.
/// Sadece anlamlı bir özet üretilebiliyorsa (en az bir WMI alanı dolu) döner; aksi halde null.
/// </summary>
[SupportedOSPlatform("windows")]
public static class HardwareFingerprint
{
    private static string? _cached;

    public static string? Compute()
    {
        if (_cached is not null) return _cached;

        string[] parts =
        [
            QueryFirst("SELECT ProcessorId FROM Win32_Processor", "ProcessorId") ?? "",
            QueryFirst("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber") ?? "",
            QueryFirst("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID") ?? ""
        ];

        if (parts.All(string.IsNullOrWhiteSpace)) return null;

        // Blank parts keep their place, so a missing serial gives "id||uuid" and the parts cannot
        // shift into each other's positions.
        var combined = string.Join("|", parts);
        _cached = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(combined)));
        return _cached;
    }

    private static string? QueryFirst(string query, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (ManagementBaseObject mo in searcher.Get())
            {
                using (mo)
                {
                    var value = mo[property]?.ToString();
                    // Takes the first non-blank value among the returned objects, trimmed; each
                    // object is disposed even when the method returns early.
                    if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
        }

        return null;
    }
}
