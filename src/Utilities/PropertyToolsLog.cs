/*
 * Writes timestamped lines to a log file under the temp folder and to debug output. Write depends
 * on s_enabled, which ApplyConfiguration sets and which stays false until that call. WriteAlways
 * ignores the flag. WriteRateLimited drops repeats of a key within a minute, then passes on to
 * Write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using PropertyTools.Configuration;

namespace PropertyTools.Utilities
{
    /// <summary>
    /// Diagnostic log. Write goes to the log file only while logging is enabled in the configuration;
    /// WriteAlways always does; WriteRateLimited writes one line per key and minute.
    /// </summary>
    internal static class PropertyToolsLog
    {
        /// <summary>
        /// One lock guards both the rate-limit table and the file append, so lines from different
        /// threads are not interleaved.
        /// </summary>
        private static readonly object s_sync = new object();
        private static readonly Dictionary<string, DateTime> s_lastRateLimitedWriteUtc = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private static readonly TimeSpan s_rateLimitInterval = TimeSpan.FromMinutes(1);
        private static bool s_enabled;

        internal static string LogFilePath { get; } = Path.Combine(Path.GetTempPath(), "Prop-tools", "Logs", "Prop-tools.log");

        internal static void ApplyConfiguration(PropertyToolsConfigurationData configuration)
        {
            s_enabled = configuration?.LoggingEnabled ?? false;
        }

        internal static void Write(string source, string message, Exception exception = null)
        {
            if (s_enabled)
            {
                WriteAlways(source, message, exception);
            }
        }

        internal static void WriteRateLimited(string source, string message, Exception exception, string key)
        {
            lock (s_sync)
            {
                DateTime now = DateTime.UtcNow;
                // The time is recorded before Write checks s_enabled, so a key is muted for a
                // minute even while logging is off. A null key shares the empty-string slot.
                if (s_lastRateLimitedWriteUtc.TryGetValue(key ?? string.Empty, out DateTime last) && now - last < s_rateLimitInterval)
                {
                    return;
                }

                s_lastRateLimitedWriteUtc[key ?? string.Empty] = now;
            }

            Write(source, message, exception);
        }

        internal static void WriteAlways(string source, string message, Exception exception = null)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{source}] {message}";
            if (exception != null)
            {
                line += Environment.NewLine + "    " + exception;
            }

            // Debug output comes first and does not depend on the file write succeeding.
            Debug.WriteLine(line);
            // IO and access errors from the file are swallowed, and the line is then lost from the
            // file.
            try
            {
                lock (s_sync)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
