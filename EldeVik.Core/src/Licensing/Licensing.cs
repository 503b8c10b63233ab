/*
 * Validates and stores offline license keys made of a fixed prefix and two base64url parts, a JSON
 * payload and its ECDSA signature, checked against the embedded public key. Validate does every
 * check; Current reruns it on the saved key file at each call, and Activate writes the file only
 * after Validate passes. A payload can be tied to one computer through MachineId.Get, which hashes
 * the registry MachineGuid and the first CPU ProcessorId into a cached id.
 */
using System.Buffers.Text;
using System.IO;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace EldeVik.Core.Licensing;

/// <summary>
/// Ativação offline assinada (ECDSA P-256). A chave é LANRERO-&lt;payload&gt;.&lt;assinatura&gt;; o app
/// carrega SÓ a chave PÚBLICA. Pode ser hardware-locked (MachineId) e ter expiração.
/// </summary>
public sealed class LicensePayload
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("n")] public string Name { get; set; } = "";
    [JsonPropertyName("e")] public string Email { get; set; } = "";
    [JsonPropertyName("i")] public DateTime Issued { get; set; }
    [JsonPropertyName("x")] public DateTime? Expires { get; set; }   // null = vitalícia
    [JsonPropertyName("m")] public string? MachineId { get; set; }   // null = valida em qualquer máquina
}

public static class LicenseManager
{
    private static string FilePath => Path.Combine(Branding.DataDir, "license.key");

    /// <summary>Valida a chave; retorna o payload se for autêntica, dentro da validade e desta máquina.</summary>
    public static (LicensePayload? Lic, string? Erro) Validate(string key)
    {
        // Any exception, such as bad base64url, malformed JSON or a failed key import, ends in the
        // generic invalid-key message.
        try
        {
            // Removing all whitespace lets keys pasted with line breaks or inner spaces still
            // parse.
            key = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!key.StartsWith("LANRERO-")) return (null, "Chave inválida.");
            // Exactly one dot must remain, so "LANRERO-abc.def" gives ["abc", "def"], while a
            // third part makes the key fail.
            var parts = key["LANRERO-".Length..].Split('.');
            if (parts.Length != 2) return (null, "Chave inválida.");

            var data = LicenseCodec.FromB64Url(parts[0]);
            var sig = LicenseCodec.FromB64Url(parts[1]);

            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey.Base64), out _);
            // The signature covers the raw decoded payload bytes and is checked before any JSON is
            // parsed, so an altered payload never reaches the expiry or machine checks.
            if (!ec.VerifyData(data, sig, HashAlgorithmName.SHA256))
                return (null, "Chave inválida ou adulterada.");

            var lic = JsonSerializer.Deserialize<LicensePayload>(data)!;
            // A null Expires skips this test, and the stored date is compared with UtcNow.
            if (lic.Expires is DateTime exp && exp < DateTime.UtcNow)
                return (null, $"Licença expirada em {exp:dd/MM/yyyy}.");
            // A null or empty MachineId accepts any computer; otherwise the ids must match,
            // ignoring case.
            if (!string.IsNullOrEmpty(lic.MachineId)
                && !string.Equals(lic.MachineId, MachineId.Get(), StringComparison.OrdinalIgnoreCase))
                return (null, "Esta licença pertence a outro computador.");
            return (lic, null);
        }
        catch { return (null, "Chave inválida."); }
    }

    /// <summary>Licença atualmente ativa (assinatura válida, não expirada, máquina correta) ou null.</summary>
    public static LicensePayload? Current()
    {
        try
        {
            // Failure messages are dropped, so callers only see a payload or null.
            return File.Exists(FilePath) ? Validate(File.ReadAllText(FilePath)).Lic : null;
        }
        catch { return null; }
    }

    public static string? Activate(string key)
    {
        var (lic, erro) = Validate(key);
        if (lic is null) return erro;
        // The file is written only after validation succeeds, so a rejected key never replaces a
        // saved one.
        File.WriteAllText(FilePath, key.Trim());
        Logger.Info($"Licença ativada: {lic.Name} ({lic.Id})");
        return null;
    }

    public static void Deactivate()
    {
        if (File.Exists(FilePath))
            File.Delete(FilePath);
    }
}

/// <summary>ID estável do computador (amarra a licença ao dispositivo).</summary>
public static class MachineId
{
    private static string? _cached;

    public static string Get()
    {
        // The id is computed once and then reused for the rest of the process.
        if (_cached is not null) return _cached;
        var mg = "";
        try
        {
            using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // If the registry read fails, an empty string is hashed in its place, so an id is
            // still produced.
            mg = k?.GetValue("MachineGuid")?.ToString() ?? "";
        }
        catch { }
        var cpu = "";
        try
        {
            using var s = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            // Only the first processor returned is used.
            foreach (ManagementBaseObject o in s.Get()) { cpu = o["ProcessorId"]?.ToString() ?? ""; break; }
        }
        catch { }
        // Takes the first 20 hex characters, which is 10 bytes of the hash. The next line splits
        // them into four groups of five, for example "1A2B3-C4D5E-6F708-192A3".
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(mg + "|" + cpu + "|lanrero")))[..20];
        return _cached = string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 5, 5)));
    }
}

/// <summary>Base64url (RFC 4648 seção 5) sem padding, o formato das duas partes da chave.</summary>
internal static class LicenseCodec
{
    /// <summary>
    /// Invalid input throws, and Validate catches it.
    /// </summary>
    public static byte[] FromB64Url(string part) => Base64Url.DecodeFromChars(part);
}

internal static class PublicKey
{
    public const string Base64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEAhrhPSzRLMNhWN3YpDGgsefnHE6E7EFdDD1uZI9LMH1BPPzAhwFuSaK691WRgsbYRHaMP4vCTOjSO1ygAmXuxg==";
}
