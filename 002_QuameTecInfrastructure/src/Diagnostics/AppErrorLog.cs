using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace QuameTec.Infrastructure.Diagnostics
{
    /// <summary>
    /// Persistent error/diagnostic log for QuameTec v2.
    /// Writes append-only lines to a well-known file path so that failures
    /// that would otherwise be silently swallowed by catch-all handlers can
    /// be captured and attached to a bug report.
    ///
    /// Location: %LOCALAPPDATA%\QuameTec\app-diagnostics.log
    /// Size limit: 2 MB soft cap (log is rotated when exceeded)
    /// Thread-safe via lock.
    ///
    /// To add diagnostic logging at any catch site, use:
    ///   catch (Exception ex) { AppErrorLog.LogException("Tag", "context", ex); }
    /// </summary>
    public static class AppErrorLog
    {
        private static readonly object SyncRoot = new object();
        private static readonly string LogFilePath;
        private static readonly string SessionId;
        private static bool _sessionHeaderWritten;

        // Soft maximum: when the log reaches this size, the oldest half is
        // discarded. Keeps the most recent session detail intact.
        private const long MaxSizeBytes = 2 * 1024 * 1024; // 2 MB

        static AppErrorLog()
        {
            // Eight hex digits from a dash-free GUID. Every line carries them, so runs of
            // different processes in the same per-user file can be told apart.
            SessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                string folder = Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);
                string appFolder = Path.Combine(folder, "QuameTec");
                if (!Directory.Exists(appFolder))
                    Directory.CreateDirectory(appFolder);
                LogFilePath = Path.Combine(appFolder, "app-diagnostics.log");
            }
            catch (Exception)
            {
                // If we cannot compute the path, logging will silently no-op
                // so we never break the main application flow.
                LogFilePath = null;
            }
        }

        /// <summary>
        /// Writes a log line: category + message.
        /// </summary>
        public static void Log(string category, string message)
        {
            // Null only when the static constructor could not resolve or create the folder. Every
            // call then returns without touching the disk.
            if (LogFilePath == null) return;
            try
            {
                lock (SyncRoot)
                {
                    // Rotation runs before the header and the line are appended, inside the same
                    // lock, so this process appends nothing between the size check and the
                    // rewrite.
                    RotateIfNeeded();
                    WriteSessionHeaderIfNeeded();
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + SessionId + "] [" +
                        Thread.CurrentThread.ManagedThreadId + "] [" + category + "] " +
                        message + Environment.NewLine;
                    File.AppendAllText(LogFilePath, line);
                }
            }
            catch (Exception)
            {
                // Logging must NEVER be the cause of user-visible failure.
            }
        }

        /// <summary>
        /// Convenience overload that records an exception with category,
        /// message, and stack trace.
        /// </summary>
        public static void LogException(string category, string message, Exception ex)
        {
            // A null exception still logs the message, with "(null exception)" in its place.
            // ToString includes type, message, inner exceptions and stack trace.
            Log(category, message + " - " + (ex != null ? ex.ToString() : "(null exception)"));
        }

        /// <summary>
        /// Writes a compact session header once per process (OS version, bitness,
        /// app version) so that future triage always has environment context.
        /// </summary>
        private static void WriteSessionHeaderIfNeeded()
        {
            if (_sessionHeaderWritten) return;
            // The flag is set before the write, so a header write that throws is not attempted
            // again in this process.
            _sessionHeaderWritten = true;
            try
            {
                // GetEntryAssembly returns null when there is no managed entry assembly, for
                // example under an unmanaged host.
                string version = Assembly.GetEntryAssembly() != null
                    ? Assembly.GetEntryAssembly().GetName().Version.ToString()
                    : "unknown";
                string header =
                    "===== Session " + SessionId + " started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                    " | OS: " + Environment.OSVersion.VersionString +
                    " | OS arch: " + (Environment.Is64BitOperatingSystem ? "x64" : "x86") +
                    " | Process arch: " + (Environment.Is64BitProcess ? "x64" : "x86") +
                    " | AppVersion: " + version +
                    " | Machine: " + Environment.MachineName +
                    " =====" + Environment.NewLine;
                File.AppendAllText(LogFilePath, header);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Keeps the most recent half of the log when the size limit is hit.
        /// </summary>
        private static void RotateIfNeeded()
        {
            try
            {
                var info = new FileInfo(LogFilePath);
                // At or below 2 MB, or when no file exists yet, nothing is rewritten.
                if (!info.Exists || info.Length <= MaxSizeBytes) return;
                string[] lines = File.ReadAllLines(LogFilePath);
                int keepFrom = lines.Length / 2;
                File.WriteAllLines(LogFilePath, lines.Skip(keepFrom).ToArray());
            }
            catch (Exception) { }
        }
    }
}
