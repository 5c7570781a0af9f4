// Stand-in for LockCheck's ExceptionUtils (the LockCheck package is not served): a sharing or lock
// violation is recognised from the error code; the processes holding a file are read from /proc on
// Linux, and none are found elsewhere.
using System.Runtime.InteropServices;

namespace LockCheck
{
    public static class ExceptionUtils
    {
        private const int ErrorSharingViolation = 32;
        private const int ErrorLockViolation = 33;

        public static bool IsFileLocked(Exception exception)
        {
            if (exception is not IOException)
                return false;
            var code = exception.HResult & 0xFFFF;
            return code == ErrorSharingViolation || code == ErrorLockViolation;
        }

        /// <summary>
        /// For a lock whose holders can be seen, throws an IOException naming them, with the
        /// original as inner exception; otherwise returns false.
        /// </summary>
        public static bool RethrowWithLockingInformation(Exception exception, string fileName)
        {
            if (!IsFileLocked(exception))
                return false;
            var holders = FindHolders(fileName);
            if (holders.Count == 0)
                return false;
            throw new IOException($"{exception.Message} The file is held by: {string.Join(", ", holders)}.", exception);
        }

        private static List<string> FindHolders(string fileName)
        {
            var holders = new List<string>();
            if (Environment.OSVersion.Platform != PlatformID.Unix || !Directory.Exists("/proc"))
                return holders;

            var fullPath = Path.GetFullPath(fileName);
            foreach (var processDir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(processDir), out var pid))
                    continue;
                string[] descriptors;
                try
                {
                    descriptors = Directory.GetFiles(Path.Combine(processDir, "fd"));
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    continue; // another user's process, or it has ended
                }
                if (descriptors.Any(d => ReadLink(d) == fullPath))
                    holders.Add($"{ReadProcessName(processDir)} ({pid})");
            }
            return holders;
        }

        private static string ReadProcessName(string processDir)
        {
            try
            {
                return File.ReadAllText(Path.Combine(processDir, "comm")).Trim();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return "?";
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr readlink(string path, byte[] buffer, IntPtr size);

        private static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, (IntPtr)buffer.Length).ToInt64();
            return length <= 0 ? null : System.Text.Encoding.UTF8.GetString(buffer, 0, (int)length);
        }
    }
}
