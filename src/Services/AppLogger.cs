/*
 * Appends lines stamped with time and level to one log file under the common application data
 * folder. Callers use Info or Error, and the Gate lock keeps lines from concurrent callers from
 * mixing.
 */
using System.IO;

namespace FerramentaSuporte.Services;

/// <summary>Log em arquivo em %ProgramData%\Procad\FerramentaManutencao\logs.</summary>
public static class AppLogger
{
    private static readonly object Gate = new();

    public static string LogDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Symeza", "FerramentaManutencao", "logs");

    /// <summary>Um arquivo com a data em que a ferramenta foi aberta.</summary>
    public static string LogFile { get; } =
        Path.Combine(LogDirectory, $"manutencao_{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message) => Write("ERRO", message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                // The folder is created before every append, so logging still works if the folder
                // is deleted while the tool runs. CreateDirectory does nothing when the folder
                // already exists.
                Directory.CreateDirectory(LogDirectory);
                File.AppendAllText(LogFile,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Log nunca derruba a aplicação.
        }
    }
}
