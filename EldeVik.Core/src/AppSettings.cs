/*
 * Keeps the benchmark consent fields as indented JSON in settings.json in the data folder. Load
 * returns defaults when the file is missing, unreadable or deserializes to null, and Save
 * overwrites the whole file.
 */
using System.Text.Json;
namespace EldeVik.Core;

/// <summary>Configurações do app que persistem entre execuções (consentimento de benchmark, etc.).</summary>
public sealed class AppSettings
{
    public bool ConsentAccepted { get; set; }
    public DateTime? ConsentDate { get; set; }
    public string? ConsentUser { get; set; }

    private static string FilePath => Path.Combine(Branding.DataDir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch { return new(); }
    }

    public void Save() =>
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
