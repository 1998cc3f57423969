/*
 * Appends timestamped, levelled lines to a log file and echoes each line to stderr. The file path
 * is resolved once, when the class is first used. Each write opens the file in append mode, writes
 * one line under a process-wide lock and closes it again. All I/O failures are swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace Dopy.Core
{
    /// <summary>
    /// File logger, also echoed to stderr. Path resolution:
    /// DOPY_LOG_FILE env var if set, otherwise the OS temp dir.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// Serializes file appends from different threads in this process so lines do not
        /// interleave.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Resolved once at type initialization, so changing DOPY_LOG_FILE after the first log call
        /// has no effect.
        /// </summary>
        private static readonly string FilePath = ResolvePath();

        private static string ResolvePath()
        {
            var env = Environment.GetEnvironmentVariable("DOPY_LOG_FILE");
            if (!string.IsNullOrEmpty(env)) return env;
            return Path.Combine(Path.GetTempPath(), "dopy.log");
        }

        private static void WriteFile(string level, string msg)
        {
            // Seconds since the Unix epoch with a millisecond fraction, e.g. 1234567 ms becomes
            // 1234.567.
            double ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            var line = $"{ts} [{level}] {msg}\n";
            var bytes = Encoding.UTF8.GetBytes(line);
            lock (Gate)
            {
                try
                {
                    // The file is opened per line and shared for read and write, so other readers,
                    // or writers outside this process, can hold it open at the same time.
                    using var fs = new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    fs.Write(bytes, 0, bytes.Length);
                }
                catch { /* avoid log-induced cascade failure */ }
            }
            // The stderr echo happens outside the lock, so console lines from different threads
            // may appear in a different order than in the file.
            try { Console.Error.Write(line); } catch { }
        }

        public static void Info(string msg) => WriteFile("INFO", msg);
        public static void Error(string msg) => WriteFile("ERROR", msg);
        public static void Debug(string msg) => WriteFile("DEBUG", msg);
    }
}
