using System;
using System.Runtime.InteropServices;

namespace AlbeDor.WebCore
{
    public class FileUtil
    {
        /// <summary>
        /// _lopen returns -1 when the file cannot be opened.
        /// </summary>
        public static readonly System.IntPtr HFILE_ERROR = new IntPtr(-1);
        public const int OF_READWRITE = 2;
        public const int OF_SHARE_DENY_NONE = 0x40;

        /// <summary>
        /// windows系统 文件是否被打开的api
        /// </summary>
        /// <param name="lpPathName"></param>
        /// <param name="iReadWrite"></param>
        /// <returns></returns>
        [DllImport("kernel32.dll")]
        public static extern IntPtr _lopen(string lpPathName, int iReadWrite);
        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// 文件是否被打开
        /// </summary>
        /// <param name="vFileName"></param>
        /// <returns></returns>
        public static bool InUse(string vFileName)
        {
            // kernel32 is only on Windows; elsewhere an exclusive open tells the same.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return !System.IO.File.Exists(vFileName) || RalnonoFileUtil.IsFileLocked(vFileName);
            bool InUse = false;
            // Opening for read and write while allowing sharing fails only when another process
            // holds the file exclusively.
            IntPtr lpFileInformation = _lopen(vFileName, OF_READWRITE | OF_SHARE_DENY_NONE);
            if (lpFileInformation == HFILE_ERROR)
            {
                // Any open failure counts as in use, including a path that does not exist.
                InUse = true;
            }
            // Called even when the handle is the error value; the result of the close is ignored.
            CloseHandle(lpFileInformation);
            return InUse;
        }
    }
}
