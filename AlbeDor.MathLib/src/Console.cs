/*
 * Writes timing and log messages through one static sink: a message goes to logAction when it is
 * set, is otherwise appended to logFile, and is dropped when neither is set. time and timeEnd keep
 * per-key start times in the shared times dictionary and do nothing while timeEnabled is false.
 * error briefly points the file sink at an error log beside the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace AlbeDor.MathLib
{
	public class TimePoint
	{
		public string Key;
		public string Text;
		public DateTime Time;
	}

	public static class console {
		public static bool timeEnabled = false;
		public static Dictionary<string, DateTime> times = new Dictionary<string, DateTime>();
		public static string logFile;
		public static Action<string> logAction;
		
		/// <summary>
		/// The first call for a key logs a start line. Each later call logs the seconds since that
		/// key's previous call and restarts its clock, so 0.25 s prints "key - 0.25000 - text".
		/// </summary>
		public static void time(string key, string text = "") {
			if (!timeEnabled) return;

			if (times.ContainsKey(key)) {
				var diff = (DateTime.Now - times[key]).TotalSeconds;
				log(key + " - " + diff.ToString("0.00000") + " - " + text);
				times[key] = DateTime.Now;
			} else {
				log(key + " - start - " + text);
				times.Add(key, DateTime.Now);
			}
		}
		public static void timeEnd(string key) {
			if (!timeEnabled) return;

			if (times.ContainsKey(key)) {
				var diff = (DateTime.Now - times[key]).TotalSeconds;
				log(key + " - " + diff.ToString("0.00000"));
				times[key] = DateTime.Now;
				times.Remove(key);
			}
		}

		static void Log(string msg)
		{
			if (logAction != null)
			{
				logAction(msg);
				return;
			}
			if (!string.IsNullOrEmpty(logFile))
			{
				System.IO.File.AppendAllText(logFile, msg + "\n");
			}
		}
		public static void warn(params object[] msgs) {
			StringBuilder sb = new StringBuilder();
			sb.Append("WARN! ");
			foreach (var msg in msgs)
			{
				sb.Append((msg ?? "").ToString() + " ");
			}
			Log(sb.ToString());
		}
		public static void log(params object[] msgs) {
			StringBuilder sb = new StringBuilder();
			foreach (var msg in msgs)
			{
				sb.Append((msg ?? "").ToString() + " ");
			}
			Log(sb.ToString());
		}
		static string GetErrLogPath()
		{
			try
			{
                string dll_dir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				return Path.Combine(dll_dir, "ThreeLog.err");
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// When logAction is set the error goes there, and the error file is not written.
		/// </summary>
		public static void error(params object[] msgs) {
            var previousLogFile = logFile;
            logFile = GetErrLogPath();
            StringBuilder sb = new StringBuilder();
			sb.Append("ERROR! ");
			foreach (var msg in msgs)
			{
				sb.Append((msg ?? "").ToString() + " ");
			}
			Log(sb.ToString());
            logFile = previousLogFile;
        }
	}
}
