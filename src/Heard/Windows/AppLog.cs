using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Heard.Windows;

/// <summary>
/// A process-wide log with one file per local day. Every write goes through Gate.
/// </summary>
internal static class AppLog
{
    private const int RetentionDays = 14;
    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static string? _writerPath;
    private static bool _initialized;
    private static AppLogTraceListener? _traceListener;

    public static string LogDirectory => Path.Combine(AppSettings.AppDataDirectory, "logs");
    /// <summary>
    /// The file name uses the local date, so the path changes at midnight and a new daily file
    /// starts.
    /// </summary>
    public static string CurrentLogPath =>
        Path.Combine(LogDirectory, $"heard-{DateTime.Now:yyyyMMdd}.log");

    public static void Initialize()
    {
        lock (Gate)
        {
            if (_initialized)
            {
                return;
            }
            // Old files are deleted before the writer opens, so today's file is never among those
            // checked for age.
            Directory.CreateDirectory(LogDirectory);
            DeleteExpiredLogsLocked();
            EnsureWriterLocked();
            _traceListener = new AppLogTraceListener();
            // Trace output goes to the same file, tagged TRACE.
            Trace.Listeners.Add(_traceListener);
            Trace.AutoFlush = true;
            _initialized = true;
        }

        // This is logged after the lock is released, because Write takes Gate itself.
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        Info($"Logging initialized. Version={version}; ProcessId={Environment.ProcessId}; " +
             $"OS={Environment.OSVersion}; Runtime={Environment.Version}; Log={CurrentLogPath}");
    }

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warning(string message) => Write("WARN", message, null);
    public static void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);
    internal static void Diagnostic(string message) => Write("TRACE", message, null);

    public static void Shutdown()
    {
        Info("Logging shutdown requested.");
        lock (Gate)
        {
            if (_traceListener is not null)
            {
                Trace.Listeners.Remove(_traceListener);
                _traceListener.Dispose();
                _traceListener = null;
            }
            _writer?.Flush();
            _writer?.Dispose();
            _writer = null;
            _writerPath = null;
            _initialized = false;
        }
    }

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            lock (Gate)
            {
                // The directory is created again on every write, in case it was removed while the
                // app ran.
                Directory.CreateDirectory(LogDirectory);
                // Checked on every write, so the writer moves to the new day's file when the date
                // changes.
                EnsureWriterLocked();
                var timestamp = DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz");
                var thread = Environment.CurrentManagedThreadId;
                _writer!.WriteLine($"{timestamp} [{level}] [T{thread}] {message}");
                if (exception is not null)
                {
                    // Each line of the stack trace is indented so that multi-line exceptions stay
                    // grouped under their entry.
                    foreach (var line in exception.ToString().Replace("\r\n", "\n").Split('\n'))
                    {
                        _writer.WriteLine("    " + line);
                    }
                }
                _writer.Flush();
            }
        }
        catch
        {
            // Logging must never make the capture application fail.
        }
    }

    private static void EnsureWriterLocked()
    {
        var path = CurrentLogPath;
        // Reuses the open writer while the path is unchanged. Otherwise it closes the old day's
        // file and opens the new one.
        if (_writer is not null && string.Equals(_writerPath, path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        _writer?.Flush();
        _writer?.Dispose();
        var stream = new FileStream(
            path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = false };
        _writerPath = path;
    }

    private static void DeleteExpiredLogsLocked()
    {
        // Age is judged by last write time, not by the date in the name. With 14 days, a file last
        // written on the 1st is deleted from the 15th onward.
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in Directory.EnumerateFiles(LogDirectory, "heard-*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // A locked file does not block application startup.
            }
        }
    }

    private sealed class AppLogTraceListener : TraceListener
    {
        public override void Write(string? message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                Diagnostic(message);
            }
        }

        public override void WriteLine(string? message)
        {
            if (!string.IsNullOrWhiteSpace(message))
            {
                Diagnostic(message);
            }
        }
    }
}
