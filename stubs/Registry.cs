// Stand-in for the Windows registry (Microsoft.Win32) on machines without Windows. Keys and values
// live in registry.json in the stand-in folder (WINDOWS_STANDIN), read at every call and written
// back on every change; key paths and value names are case-insensitive, as on Windows.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Win32;

public enum RegistryHive { CurrentUser, LocalMachine }

public enum RegistryView { Registry64 }

public enum RegistryValueKind { Unknown, String, ExpandString, Binary, DWord, MultiString, QWord }

public enum RegistryValueOptions { None, DoNotExpandEnvironmentNames }

/// <summary>The folder where every Windows stand-in keeps its state.</summary>
internal static class StandInFolder
{
    public static string File(string name)
    {
        var dir = Environment.GetEnvironmentVariable("WINDOWS_STANDIN") is { Length: > 0 } d
            ? d : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".windows-standin");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, name);
    }
}

/// <summary>
/// registry.json maps a key path ("HKLM\SYSTEM\...") to its values, each {"Kind": ..., "Value": ...}:
/// DWord and QWord a number, Binary a hex string, MultiString an array, the others a string.
/// </summary>
public sealed class RegistryKey : IDisposable
{
    private sealed record Stored(RegistryValueKind Kind, JsonElement Value);

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    private readonly string _path;

    private RegistryKey(string path) => _path = path;

    public static RegistryKey OpenBaseKey(RegistryHive hive, RegistryView view) => new(hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM");

    /// <summary>A key exists when it is stored, or when a stored key lies below it.</summary>
    public RegistryKey? OpenSubKey(string name, bool writable = false)
    {
        var path = Child(name);
        return Load().Keys.Any(k => k.Equals(path, StringComparison.OrdinalIgnoreCase) || k.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase))
            ? new(path) : null;
    }

    public RegistryKey CreateSubKey(string name, bool writable)
    {
        var path = Child(name);
        var keys = Load();
        if (!keys.ContainsKey(path)) { keys[path] = Values(); Save(keys); }
        return new(path);
    }

    public object? GetValue(string name) => GetValue(name, null, RegistryValueOptions.None);

    public object? GetValue(string name, object? defaultValue, RegistryValueOptions options) =>
        Find(name) is { } s ? s.Kind switch
        {
            RegistryValueKind.DWord => unchecked((int)s.Value.GetInt64()),
            RegistryValueKind.QWord => s.Value.GetInt64(),
            RegistryValueKind.Binary => Convert.FromHexString(s.Value.GetString()!),
            RegistryValueKind.MultiString => s.Value.Deserialize<string[]>(),
            _ => s.Value.GetString(),
        } : defaultValue;

    public RegistryValueKind GetValueKind(string name) => Find(name)?.Kind ?? throw new IOException("O valor não existe: " + name);

    public void SetValue(string name, object value, RegistryValueKind kind)
    {
        var keys = Load();
        if (!keys.TryGetValue(_path, out var values)) keys[_path] = values = Values();
        values[name] = new(kind, JsonSerializer.SerializeToElement(value is byte[] bytes ? Convert.ToHexString(bytes) : value));
        Save(keys);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        var keys = Load();
        if (keys.TryGetValue(_path, out var values) && values.Remove(name)) Save(keys);
        else if (throwOnMissingValue) throw new ArgumentException("O valor não existe: " + name);
    }

    public void Dispose() { }

    private string Child(string name) => _path + @"\" + name.Trim('\\');

    private Stored? Find(string name) => Load().TryGetValue(_path, out var values) && values.TryGetValue(name, out var s) ? s : null;

    private static Dictionary<string, Stored> Values(IDictionary<string, Stored>? from = null) =>
        new(from ?? new Dictionary<string, Stored>(), StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, Dictionary<string, Stored>> Load()
    {
        var file = StandInFolder.File("registry.json");
        var stored = System.IO.File.Exists(file)
            ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, Stored>>>(System.IO.File.ReadAllText(file), Json)!
            : new();
        return new(stored.ToDictionary(k => k.Key, k => Values(k.Value)), StringComparer.OrdinalIgnoreCase);
    }

    private static void Save(Dictionary<string, Dictionary<string, Stored>> keys) =>
        System.IO.File.WriteAllText(StandInFolder.File("registry.json"), JsonSerializer.Serialize(keys, Json));
}
