// Stand-in for WMI (System.Management) on machines without Windows. The PC is described in
// wmi.json in the stand-in folder (WINDOWS_STANDIN): a class name to a list of instances, each an
// object of property values. It answers "SELECT ... FROM Class [WHERE Prop = value]".
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace System.Management;

public class ManagementBaseObject(JsonElement instance)
{
    /// <summary>
    /// Numbers come back as integers, arrays of numbers as ushort[] (WMI's uint16[]), a missing
    /// property as null.
    /// </summary>
    public object? this[string propertyName] =>
        ValueOf(instance.EnumerateObject().FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase)).Value);

    private static object? ValueOf(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.GetInt64(),
        JsonValueKind.True or JsonValueKind.False => v.GetBoolean(),
        JsonValueKind.Array => v.EnumerateArray().Select(x => x.GetUInt16()).ToArray(),
        _ => null,
    };
}

public sealed class ManagementObjectSearcher(string queryString) : IDisposable
{
    private static readonly Regex Wql = new(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+?))?\s*$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The WHERE value (TRUE/FALSE, a number or a quoted string) is compared as text, ignoring case,
    /// as WMI compares strings.
    /// </summary>
    public IReadOnlyList<ManagementBaseObject> Get()
    {
        var q = Wql.Match(queryString);
        if (!q.Success) throw new NotSupportedException("Consulta WQL não suportada pelo substituto: " + queryString);
        var file = StandInFolder.File("wmi.json");
        if (!File.Exists(file)) return [];
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var instances = doc.RootElement.EnumerateObject()
            .Where(c => c.Name.Equals(q.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
            .SelectMany(c => c.Value.EnumerateArray())
            .Select(i => new ManagementBaseObject(i.Clone()));
        var wanted = q.Groups[3].Value.Trim('\'', '"');
        return instances.Where(o => !q.Groups[2].Success ||
                string.Equals(Convert.ToString(o[q.Groups[2].Value], CultureInfo.InvariantCulture), wanted, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public void Dispose() { }
}
