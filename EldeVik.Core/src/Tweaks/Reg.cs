/*
 * Reads, writes, deletes and snapshots single registry values in the 64-bit view, so a value can
 * be saved as text before a change and put back later. Serialize turns the current value, or its
 * absence, into a "Kind|payload" string. Restore parses that string back, or deletes the value
 * when the absence marker was saved. Matches compares a RegValue with what is stored, according to
 * its kind.
 */
using Microsoft.Win32;

namespace EldeVik.Core.Tweaks;

/// <summary>Acesso ao registro, com backup "como estava" (inclusive quando o valor nao existia).</summary>
public static class Reg
{
    /// <summary>
    /// Saved instead of Kind|payload when the value does not exist; Restore turns it into a delete.
    /// </summary>
    private const string Absent = "<ausente>";

    public static (bool exists, RegistryValueKind kind, object? value) Read(RegistryHive hive, string path, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var k = root.OpenSubKey(path);
        if (k is null) return (false, RegistryValueKind.Unknown, null);
        // DoNotExpandEnvironmentNames returns ExpandString data with its variables unexpanded, so
        // Restore writes back the original text rather than the expanded form.
        var v = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // A missing key and a missing value both give the same (false, Unknown, null) result.
        return v is null ? (false, RegistryValueKind.Unknown, null) : (true, k.GetValueKind(name), v);
    }

    /// <summary>True se o valor atual ja e o desejado (tipo + valor).</summary>
    public static bool Matches(RegValue want)
    {
        var (exists, _, current) = Read(want.Hive, want.Path, want.Name);
        if (!exists || current is null) return false;
        // DWORDs come back as int, so the cast to uint lets a stored -1 match a wanted 4294967295.
        // Binary values compare byte by byte, and every other kind compares ToString text
        // ordinally.
        return want.Kind switch
        {
            RegistryValueKind.DWord => current is int c && (uint)c == Convert.ToUInt32(want.Value),
            RegistryValueKind.Binary => current is byte[] b && b.SequenceEqual((byte[])want.Value),
            _ => string.Equals(current.ToString(), want.Value.ToString(), StringComparison.Ordinal)
        };
    }

    public static void Write(RegistryHive hive, string path, string name, RegistryValueKind kind, object value)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.CreateSubKey(path, true) ?? throw new InvalidOperationException("Sem acesso a " + path);
        // A DWORD is passed as the int with the same 32 bits, e.g. 4294967295 becomes -1.
        var v = kind == RegistryValueKind.DWord ? (int)Convert.ToUInt32(value) : value;
        key.SetValue(name, v, kind);
    }

    public static void Delete(RegistryHive hive, string path, string name)
    {
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        using var key = root.OpenSubKey(path, true);
        // A missing key or value makes this a no-op, since DeleteValue with false does not throw.
        key?.DeleteValue(name, false);
    }

    /// <summary>Formato canonico do valor atual (ou "ausente"), para gravar no backup.</summary>
    public static string Serialize(RegistryHive hive, string path, string name)
    {
        var (exists, kind, value) = Read(hive, path, name);
        if (!exists || value is null) return Absent;
        // A DWORD read as -1 is saved as "DWord|4294967295". Multi-strings are joined with U+0001,
        // and binary data is saved as hex.
        return kind switch
        {
            RegistryValueKind.DWord => "DWord|" + (uint)(int)value,
            RegistryValueKind.QWord => "QWord|" + (ulong)(long)value,
            RegistryValueKind.Binary => "Binary|" + Convert.ToHexString((byte[])value),
            RegistryValueKind.MultiString => "MultiString|" + string.Join("\u0001", (string[])value),
            RegistryValueKind.ExpandString => "ExpandString|" + value,
            _ => "String|" + value
        };
    }

    public static void Restore(RegistryHive hive, string path, string name, string saved)
    {
        if (saved == Absent) { Delete(hive, path, name); return; }
        // Only the first '|' splits the kind from the payload, so a string payload may itself
        // contain '|'.
        var idx = saved.IndexOf('|');
        var kind = Enum.Parse<RegistryValueKind>(saved[..idx]);
        var val = saved[(idx + 1)..];
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        // CreateSubKey recreates the key if it was removed after the backup.
        using var key = root.CreateSubKey(path, true)!;
        switch (kind)
        {
            case RegistryValueKind.DWord: key.SetValue(name, (int)uint.Parse(val), kind); break;
            case RegistryValueKind.QWord: key.SetValue(name, (long)ulong.Parse(val), kind); break;
            case RegistryValueKind.Binary: key.SetValue(name, Convert.FromHexString(val), kind); break;
            case RegistryValueKind.MultiString: key.SetValue(name, val.Split('\u0001'), kind); break;
            default: key.SetValue(name, val, kind); break;
        }
    }
}
