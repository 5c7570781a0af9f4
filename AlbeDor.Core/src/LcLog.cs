/*
 * Sends log text to whatever WriteAction is installed; with none set, every call is dropped.
 */
using AlbeDor.Core.Elements;
using System;

namespace AlbeDor.Core
{
    public static class LcLog
    {

        #region IO 操作

        public static Action<string> WriteAction { get; set; }
        public static void Write(string text)
        {
            WriteAction?.Invoke(text);
        }
        /// <summary>
        /// Makes two Write calls, so the sink receives the text and the newline separately.
        /// </summary>
        public static void WriteLine(string text)
        {
            LcLog.Write(text);
            LcLog.Write("\n");
        }
        /// <summary>
        /// Exception, Error and Warn each write a header stamped with the local time from
        /// DateTime.Now, then put the details on their own lines.
        /// </summary>
        public static void Write(Exception ex)
        {
            WriteLine("Exception: " + DateTime.Now.ToString());
            WriteLine(ex.Message);
            WriteLine(ex.StackTrace);
        }
        #endregion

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
