/*
 * Sends runtime log text to the UI system's log when one is set, or else appends it to the
 * in-memory Cache; every non-empty text also goes to AppDiagnostics. The static constructor
 * installs Write as LcLog's write action, so that hookup takes effect once RuntimeLog is first
 * used. Exception, error and warning helpers write a local timestamp line followed by their
 * details.
 */
using AlbeDor.Core;
using AlbeDor.Diagnostics.Facade;
using System;
using System.Text;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 运行时日志，同时写入 <see cref="AppDiagnostics"/>。
    /// </summary>
    public static class RuntimeLog
    {
        public static StringBuilder Cache = new();

        static RuntimeLog()
        {
            LcLog.WriteAction = Write;
        }
        public static void Write(string text)
        {
            // Null or empty text is dropped before reaching either sink.
            if (string.IsNullOrEmpty(text))
                return;
            if (AppRuntime.UISystem == null)
                Cache.Append(text);
            else
                AppRuntime.UISystem.WriteRuntimeLog(text);
            AppDiagnostics.WriteRuntimeLog(text);
        }
        public static void WriteLine(string text)
        {
            Write(text);
            // The newline goes through a separate Write call, so both sinks receive it.
            Write(Environment.NewLine);
        }
        public static void Write(Exception ex, string tipInfo = null)
        {
            if (!string.IsNullOrEmpty(tipInfo))
            {
                WriteLine(tipInfo);
            }
            WriteLine("Exception: " + DateTime.Now.ToString());
            WriteLine(ex.Message);
            WriteLine(ex.StackTrace);
        }
        public static void Error(string message)
        {
            WriteLine("Error: " + DateTime.Now.ToString());
            WriteLine(message);
        }
        public static void Warn(string message)
        {
            WriteLine("Warn: " + DateTime.Now.ToString());
            WriteLine(message);
        }
    }
}
