using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace SoldaTor.Shared.LauncherLogging
{
    /// <summary>
    /// Appends log text to one file per day and per process in a folder:
    /// "&lt;prefix&gt;_&lt;yyyyMMdd&gt;_&lt;process id&gt;.log". The folder is created on the first write.
    /// </summary>
    internal sealed class ProcessDailyFileLogWriter
    {
        readonly string _folder;
        readonly string _prefix;
        readonly int _processId;

        public ProcessDailyFileLogWriter(string folder, string prefix)
        {
            _folder = folder;
            _prefix = prefix;
            using (Process process = Process.GetCurrentProcess())
            {
                _processId = process.Id;
            }
        }

        /// <summary>Appends <paramref name="line"/> as given to the file of the day of <paramref name="now"/>.</summary>
        public void Write(DateTime now, string line)
        {
            Directory.CreateDirectory(_folder);
            string path = Path.Combine(_folder, $"{_prefix}_{now:yyyyMMdd}_{_processId}.log");
            File.AppendAllText(path, line, new UTF8Encoding(false));
        }
    }
}
