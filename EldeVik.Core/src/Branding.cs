/*
 * Holds the product naming constants and the data and log folders under the machine-wide
 * application data folder. Each folder getter creates its directory on every access, so callers
 * can write files there without checking first.
 */
namespace EldeVik.Core;

/// <summary>Nomes do produto e pastas de dados/log em %ProgramData%.</summary>
public static class Branding
{
    public const string ProductName = "LANRERO Boost";
    public const string CompanyName = "LANRERO Company";
    public const string Version = "1.0.0";
    public const string PowerPlanName = "LANRERO Boost - Desempenho Maximo";

    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyName, ProductName);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string LogDir
    {
        get
        {
            var dir = Path.Combine(DataDir, "logs");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
