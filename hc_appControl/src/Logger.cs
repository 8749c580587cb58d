/*
 * Routes messages to two static events, Log and ErrorLog, so nothing appears anywhere until a
 * subscriber attaches to them. Write always raises Log, while Debug raises it only when
 * EnableDebug is set. WriteToFile works on its own: it appends a timestamped line to a file named
 * after the entry assembly, and once the file passes the size limit it moves the file to a single
 * backup.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace hc_appControl
{
    public class Logger
    {
        /// <summary>
        /// If there is no entry assembly, Location is null, the name becomes null and the log file
        /// is named just "-LogFile.txt".
        /// </summary>
        private static readonly string AppName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location);

        public static event EventHandler<string> Log;
        /// <summary>
        /// Handlers get a new object as sender on every call, so the sender cannot tell callers
        /// apart; only the string carries the content.
        /// </summary>
        protected static void OnLog(string info) => Log?.Invoke(new object(), info);
        public static event EventHandler<string> ErrorLog;
        protected static void OnErrorLog(string info) => ErrorLog?.Invoke(new object(), info);

        public static bool EnableDebug { get; set; } = true;
        public static string LogFileDirectory { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Limit in megabytes. The default 1 allows 1 * 1024 * 1024 = 1,048,576 bytes, and the byte
        /// type caps it at 255 MB.
        /// </summary>
        public static byte LogFileSize { get; set; } = 1;

        public static void Write(string message)
        {
            OnLog(message);
        }
        public static void Debug(string message)
        {
            if (EnableDebug)
                OnLog(message);
        }
        public static void WriteError(string sender, Exception ex)
        {
            OnErrorLog($"{sender} > {ex.Message}");
        }
        public static void WriteError(string message)
        {
            OnErrorLog(message);
        }

        public static void WriteToFile(string txt)
        {
            var logFile = Path.Combine(LogFileDirectory ?? "",AppName + "-LogFile.txt");

            try
            {
                // Opens in append mode. A write error is reported through ErrorLog, the file is
                // closed all the same and the size check still runs.
                using var sw = new StreamWriter(logFile, true);
                sw.WriteLine($"{DateTime.Now.ToString(CultureInfo.InvariantCulture)}: {txt.Trim()}");
                sw.Flush();
                sw.Close();
            }
            catch (Exception e)
            {
                WriteError("WriteToFile", e);
            }

            // After the write, a file larger than the limit is copied over the one backup file and
            // then deleted, so the next call starts a new log.
            var f = new FileInfo(logFile);
            if (!f.Exists)
                return;
            if (f.Length <= LogFileSize * 1024 * 1024)
                return;
            try
            {
                File.Copy(logFile,Path.Combine(LogFileDirectory ?? "", AppName + "-LogFile-Backup.txt"), true);
                File.Delete(logFile);
            }
            catch (Exception e)
            {
                WriteError("WriteToFile-Backup", e);
            }
        }

       
    }
}
