using System;
using System.Globalization;
using System.IO;

namespace hc_appCtrl2;

public partial class Logger
{
    private static readonly object FileLock = new();

    /// <summary>
    /// Level 0 is plain output, 1 debug (only with EnableDebug), 2 the log file; with toFile the
    /// message also goes to the file. Red marks an error.
    /// </summary>
    public static void WriteWith(string message, bool toFile, ConsoleColor? color, int level = 0)
    {
        if (level == 1 && !EnableDebug) return;
        if (color == ConsoleColor.Red) OnErrorLog(message);
        else OnLog(message);
        WriteTo(message, color, level);
        if (toFile && level != 2) WriteTo(message, color, 2);
    }

    /// <summary>Writes to the console in the colour given, or at level 2 to AppName-LogFile.txt, rotated past LogFileSize MB.</summary>
    public static void WriteTo(string text, ConsoleColor? color, int level)
    {
        if (level != 2)
        {
            lock (FileLock)
            {
                if (color is { } c) Console.ForegroundColor = c;
                Console.WriteLine(text);
                if (color is not null) Console.ResetColor();
            }
            return;
        }

        var logFile = Path.Combine(LogFileDirectory ?? "", AppName + "-LogFile.txt");
        lock (FileLock)
        {
            try
            {
                File.AppendAllText(logFile, text.Trim() + Environment.NewLine);
                if (new FileInfo(logFile).Length <= LogFileSize * 1024 * 1024) return;
                File.Copy(logFile, Path.Combine(LogFileDirectory ?? "", AppName + "-LogFile-Backup.txt"), true);
                File.Delete(logFile);
            }
            catch (Exception e)
            {
                OnErrorLog($"WriteToFile > {e.Message} ({DateTime.Now.ToString(CultureInfo.InvariantCulture)})");
            }
        }
    }
}
