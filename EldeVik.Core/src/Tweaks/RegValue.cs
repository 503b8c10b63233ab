/*
 * Describes one registry value a tweak wants: hive, path, name, kind and target. The factories fix
 * the hive and kind. Key builds a text path, HKCU for CurrentUser and HKLM for any other hive,
 * which RegistryTweak uses to pair backup entries with values.
 */
using Microsoft.Win32;

namespace EldeVik.Core.Tweaks;

public sealed record RegValue(RegistryHive Hive, string Path, string Name, RegistryValueKind Kind, object Value)
{
    /// <summary>
    /// The two-letter factories create DWORD values, the "s" forms strings and the "b" form binary.
    /// </summary>
    public static RegValue CU(string path, string name, uint value) => new(RegistryHive.CurrentUser, path, name, RegistryValueKind.DWord, value);
    public static RegValue LM(string path, string name, uint value) => new(RegistryHive.LocalMachine, path, name, RegistryValueKind.DWord, value);
    public static RegValue CUs(string path, string name, string value) => new(RegistryHive.CurrentUser, path, name, RegistryValueKind.String, value);
    public static RegValue LMs(string path, string name, string value) => new(RegistryHive.LocalMachine, path, name, RegistryValueKind.String, value);
    public static RegValue CUb(string path, string name, byte[] value) => new(RegistryHive.CurrentUser, path, name, RegistryValueKind.Binary, value);

    /// <summary>Chave textual identificavel no backup.</summary>
    public string Key => $"{(Hive == RegistryHive.CurrentUser ? "HKCU" : "HKLM")}\\{Path}\\{Name}";
}
