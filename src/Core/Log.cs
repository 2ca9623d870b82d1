using System.IO;

namespace DistantDesktop.Core;

/// <summary>Appends timestamped lines to a log file beside settings.json.</summary>
public static class Log
{
    private static readonly object Sync = new();

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DistantDesktop", "DistantDesktop.log");

    public static void Info(string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} INFO {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging must never take the program down.
        }
    }
}
