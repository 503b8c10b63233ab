// Stand-in for WMI (System.Management) on machines without Windows. The PC is described in
// wmi.json in the stand-in folder (WINDOWS_STANDIN): a class name to a list of instances, each an
// object of property values. It answers "SELECT ... FROM Class [WHERE Prop = value]".
using System.Collections;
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
    public ManagementObjectCollection Get()
    {
        var q = Wql.Match(queryString);
        if (!q.Success) throw new NotSupportedException("Consulta WQL não suportada pelo substituto: " + queryString);
        var file = StandInFolder.File("wmi.json");
        if (!File.Exists(file)) return new([]);
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var instances = doc.RootElement.EnumerateObject()
            .Where(c => c.Name.Equals(q.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
            .SelectMany(c => c.Value.EnumerateArray())
            .Select(i => new ManagementBaseObject(i.Clone()));
        var wanted = q.Groups[3].Value.Trim('\'', '"');
        return new(instances.Where(o => !q.Groups[2].Success ||
                string.Equals(Convert.ToString(o[q.Groups[2].Value], CultureInfo.InvariantCulture), wanted, StringComparison.OrdinalIgnoreCase))
            .ToList());
    }

    public void Dispose() { }
}

/// <summary>The results of a query, already read: disposing them has nothing to release here.</summary>
public sealed class ManagementObjectCollection(IReadOnlyList<ManagementBaseObject> objects) : IEnumerable<ManagementBaseObject>, IDisposable
{
    public IEnumerator<ManagementBaseObject> GetEnumerator() => objects.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose() { }
}
