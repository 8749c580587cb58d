/*
 * Appends timestamped lines to a log file in LogFileDirectory. Once the file passes LogFileSize
 * megabytes, it copies the file over the backup and deletes it, so the next write starts a new
 * file. Errors go to the console rather than being thrown.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace hc_systemSvc.Helper
{
    /// <summary>Appends to hc_systemSvc-LogFile.txt beside the service; past 1 MB it goes to a backup.</summary>
    public static class Logger
    {
        public static string LogFileDirectory { get; set; } =
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static byte LogFileSize { get; set; } = 1;

        public static void WriteToFile(string txt)
        {
            var logFile = Path.Combine(LogFileDirectory, "hc_systemSvc-LogFile.txt");
            try
            {
                System.IO.File.AppendAllText(logFile,
                    $"{DateTime.Now.ToString(CultureInfo.InvariantCulture)}: {txt.Trim()}{Environment.NewLine}");
                // LogFileSize is in megabytes, so the default 1 gives 1048576 bytes. The size is
                // checked after the append, so the line that crosses the limit ends up in the
                // backup.
                if (new FileInfo(logFile).Length <= LogFileSize * 1024 * 1024)
                    return;
                System.IO.File.Copy(logFile, Path.Combine(LogFileDirectory, "hc_systemSvc-LogFile-Backup.txt"), true);
                System.IO.File.Delete(logFile);
            }
            catch (Exception e)
            {
                Console.WriteLine("WriteToFile: " + e.Message);
            }
        }
    }
}
