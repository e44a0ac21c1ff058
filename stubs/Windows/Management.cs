// Stand-in for WMI (System.Management), compiled into the app off Windows; answers from this machine's DMI files.
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException(string message) : SystemException(message);

public sealed class ManagementObjectSearcher(string queryString) : IDisposable
{
    private const string DmiDirectory = "/sys/class/dmi/id";
    private static readonly Regex Query = new(@"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<class>\w+)\s*$", RegexOptions.IgnoreCase);

    // Property → DMI file; null where DMI keeps no such value.
    private static readonly Dictionary<string, Dictionary<string, string?>> Classes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Win32_Processor"] = new(StringComparer.OrdinalIgnoreCase) { ["ProcessorId"] = null },
        ["Win32_BaseBoard"] = new(StringComparer.OrdinalIgnoreCase) { ["SerialNumber"] = "board_serial" },
        ["Win32_ComputerSystemProduct"] = new(StringComparer.OrdinalIgnoreCase) { ["UUID"] = "product_uuid" }
    };

    /// <summary>One object when any selected value could be read, otherwise none.</summary>
    public IEnumerable<ManagementBaseObject> Get()
    {
        var match = Query.Match(queryString);
        if (!match.Success || !Classes.TryGetValue(match.Groups["class"].Value, out var files))
            throw new ManagementException("Invalid query");

        var names = match.Groups["props"].Value.Trim() == "*"
            ? files.Keys.ToArray()
            : match.Groups["props"].Value.Split(',', StringSplitOptions.TrimEntries);
        var values = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            if (!files.TryGetValue(name, out var file)) throw new ManagementException("Invalid query");
            values[name] = file is null ? null : ReadDmi(file);
        }
        return values.Values.Any(v => v is not null) ? [new ManagementBaseObject(values)] : [];
    }

    public void Dispose() { }

    private static string? ReadDmi(string file)
    {
        try
        {
            var value = File.ReadAllText(Path.Combine(DmiDirectory, file)).Trim();
            return value.Length == 0 ? null : value;
        }
        // Missing on machines without DMI, and root-only for serial numbers.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}

public class ManagementBaseObject : IDisposable
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementBaseObject(Dictionary<string, object?> properties) => _properties = properties;

    /// <summary>A property the query did not select is "Not found", as in WMI.</summary>
    public object? this[string propertyName]
        => _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");

    public void Dispose() { }
}
