/*
 * Gives the launcher a leveled log. Each public method formats one line with a millisecond
 * timestamp and a level tag and passes it to one shared writer. Warn and Error can first show a
 * message box through MsgBoxUtil. A single lock serializes writes, and Write never lets an
 * exception escape, including one raised while creating the writer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using SoldaTor.Shared.LauncherLogging;

namespace SoldaTor.CAD.Launcher.Internal
{
    /// <summary>
    /// Appends timestamped lines under %AppData%\SoldaTor\Logs through a ProcessDailyFileLogWriter that
    /// is created on the first write.
    /// </summary>
    internal static class LaunchLogger
    {
        private static readonly string CadLogFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoldaTor", "Logs");
        private static readonly object _lockObj = new object();
        private static ProcessDailyFileLogWriter _fileWriter;

        /// <summary>
        /// Runs before the first log call, so the plugin's own path is the first line this class
        /// writes.
        /// </summary>
        static LaunchLogger()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            Info("LaunchCAD插件路径:" + assembly.Location);
        }

        public static void Debug(string strMsg)
        {
            Write("Debug", strMsg);
        }

        public static void Info(string strMsg)
        {
            Write("Info", strMsg);
        }

        /// <summary>
        /// Writes at the Info level, the same as Info.
        /// </summary>
        public static void Console(string strMsg)
        {
            Write("Info", strMsg);
        }

        public static void Warn(string strMsg, bool bAlert = false)
        {
            if (bAlert)
            {
                // The box is modal, so the line is written only after the user closes it.
                MsgBoxUtil.WarningMsg(strMsg);
            }
            Write("Warning", strMsg);
        }

        public static void Error(string strMsg, bool bAlert = false)
        {
            if (bAlert)
            {
                MsgBoxUtil.ErrorMsg(strMsg);
            }
            Write("Error", strMsg);
        }

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lockObj)
                {
                    // One timestamp is used both in the text and by the writer, and the writer is
                    // created inside the lock, so concurrent first calls build only one.
                    var now = DateTime.Now;
                    // For example, a Warn call gives the timestamp, then "[Warning]", then the
                    // message and a newline.
                    string text = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
                    (_fileWriter ?? (_fileWriter = new ProcessDailyFileLogWriter(CadLogFolder, "LaunchCAD"))).Write(now, text);
                }
            }
            catch (Exception exception)
            {
                // The inner catch stops a failing trace listener from escaping, so logging never
                // breaks its caller.
                try
                {
                    Trace.TraceError($"LaunchLogger 写入失败: {exception}");
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
