namespace EldeVik.Core;

/// <summary>Log de texto na pasta de logs do produto em %ProgramData% — para relatórios e diagnóstico.</summary>
public static class Logger
{
    public static event Action<string>? Message;
    private static readonly object Gate = new();

    public static void Info(string msg) => Write("INFO", msg);
    public static void Warn(string msg) => Write("AVISO", msg);
    public static void Error(string msg) => Write("ERRO", msg);

    private static void Write(string level, string msg)
    {
        // The time of day goes in the line and the date goes in the file name, which makes one log
        // file per day.
        var line = $"{DateTime.Now:HH:mm:ss} [{level}] {msg}";
        lock (Gate)
        {
            // Logging failures are ignored so a log that cannot be written never stops a tweak.
            // Subscribers are still notified.
            try { File.AppendAllText(Path.Combine(Branding.LogDir, $"{DateTime.Now:yyyy-MM-dd}.log"), line + Environment.NewLine); }
            catch { }
        }
        // Invoked outside the lock, so a slow or re-entrant handler cannot block other writers.
        Message?.Invoke(line);
    }
}
