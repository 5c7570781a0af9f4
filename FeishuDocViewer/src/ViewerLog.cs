using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace FeishuDocViewer
{
    /// <summary>
    /// Appends lines to FeishuDocViewer.log in the configured folder. Lines written before
    /// Configure (the profile is loaded first) are held and written once the folder is known.
    /// Logging never throws.
    /// </summary>
    internal static class ViewerLog
    {
        private const string FileName = "FeishuDocViewer.log";
        private static readonly object Sync = new object();
        private static readonly List<string> PendingLines = new List<string>();
        private static string _logFilePath;

        public static void Configure(string directory)
        {
            lock (Sync)
            {
                try
                {
                    Directory.CreateDirectory(directory);
                    _logFilePath = Path.Combine(directory, FileName);
                }
                catch (Exception exception) when (IsFileError(exception))
                {
                    _logFilePath = null;
                    return;
                }
                foreach (string line in PendingLines)
                {
                    Append(line);
                }
                PendingLines.Clear();
            }
        }

        public static void Warning(string message)
        {
            Write("WARN", message, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, exception);
        }

        private static void Write(string level, string message, Exception exception)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                " [" + level + "] " + message +
                (exception != null ? Environment.NewLine + exception : string.Empty);
            lock (Sync)
            {
                if (_logFilePath == null)
                {
                    PendingLines.Add(line);
                    return;
                }
                Append(line);
            }
        }

        private static void Append(string line)
        {
            try
            {
                File.AppendAllText(_logFilePath, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception exception) when (IsFileError(exception))
            {
            }
        }

        private static bool IsFileError(Exception exception)
        {
            return exception is IOException ||
                   exception is UnauthorizedAccessException ||
                   exception is ArgumentException ||
                   exception is NotSupportedException ||
                   exception is SecurityException;
        }
    }
}
