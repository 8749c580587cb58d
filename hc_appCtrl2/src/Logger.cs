using System;
using System.IO;
using System.Reflection;

namespace hc_appCtrl2;

/// <summary>
/// Logging support.
/// </summary>
public partial class Logger
{
    /// <summary>
    /// Application.
    /// </summary>
    private static readonly string AppName = Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly()?.Location);

    /// <summary>
    /// debug log
    /// </summary>
    private static bool _enableDebug = true;

    /// <summary>
    /// log file path
    /// </summary>
    private static string _logFileDirectory = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Log file size
    /// </summary>
    private static byte _logFileSize = 1;

    /// <summary>
    /// Debug output and error output information.
    /// </summary>
    public static bool EnableDebug
    {
        get => _enableDebug;
        set => _enableDebug = value;
    }


    /// <summary>
    /// log file path
    /// </summary>
    public static string LogFileDirectory
    {
        get => _logFileDirectory;
        set => _logFileDirectory = value;
    }


    /// <summary>
    /// Log file size Unit: MB.
    /// </summary>
    public static byte LogFileSize
    {
        get => _logFileSize;
        set
        {
            // Values below 1 are ignored, so the size stays at least 1 MB.
            if (value < 1) return;
            _logFileSize = value;
        }
    }

    /// <summary>
    /// log event
    /// </summary>
    public static event EventHandler<string>? Log;

    /// <summary>
    /// log event
    /// </summary>
    /// <param name="info">info</param>
    protected static void OnLog(string info)
    {
        // Copying the event to a local first keeps a handler removed on another thread from
        // causing a null call.
        var log = Log;
        log?.Invoke(null, info);
    }

    /// <summary>
    /// error log event
    /// </summary>
    public static event EventHandler<string>? ErrorLog;

    /// <summary>
    /// error log event
    /// </summary>
    /// <param name="info">info</param>
    protected static void OnErrorLog(string info)
    {
        var elog = ErrorLog;
        elog?.Invoke(null, info);
    }

    /// <summary>
    /// Writes the specified message.
    /// </summary>
    /// <param name="message">The message.</param>
    public static void Write(string message)
    {
        WriteWith(message, false, null);
    }

    /// <summary>
    /// debug. log
    /// </summary>
    /// <param name="message"></param>
    public static void Debug(string message)
    {
        // Level 1 is the debug level, with no console color.
        WriteWith(message, false, default, 1);
    }


    public static void WriteError(string sender, Exception ex)
    {
        WriteError(string.Format("[{0}] {1}", sender, ex.Message));
    }

    public static void WriteError(string message)
    {
        WriteWith(message, false, ConsoleColor.Red);
    }

    public static void WriteToFile(string txt)
    {
        // Adds a timestamp with millisecond precision and writes at level 2, the file level.
        WriteTo($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {txt}", default, 2);
    }
}
