using System.Diagnostics;
using System.Text;

namespace EldeVik.Core;

public static class Shell
{
    /// <summary>Executa um processo e devolve (codigo, saida). Nunca usa shell: argumentos nativos.</summary>
    public static (int Code, string Output) Run(string exe, string args, int timeoutMs = 300_000)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        }) ?? throw new InvalidOperationException("Falha ao iniciar " + exe);

        // Both streams are read at the same time before waiting; reading them one after another
        // could deadlock if the child fills the other pipe.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // On timeout the whole process tree is killed and the code is -1; output captured so far
        // is dropped.
        if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return (-1, "tempo esgotado"); }
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    /// <summary>Roda um script PowerShell via EncodedCommand (UTF-16LE base64), imune a escaping.</summary>
    public static (int Code, string Output) PowerShell(string script, int timeoutMs = 300_000)
    {
        // Forces UTF-8 output to match StandardOutputEncoding in Run, and hides progress bars so
        // they do not end up in the captured text.
        var prelude = "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue'; ";
        // EncodedCommand expects UTF-16LE, which is Encoding.Unicode, encoded as base64.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(prelude + script));
        return Run("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded, timeoutMs);
    }

    /// <summary>Envolve um valor como literal de string PowerShell (aspas simples duplicadas).</summary>
    public static string Ps(string s) => "'" + s.Replace("'", "''") + "'";
}
