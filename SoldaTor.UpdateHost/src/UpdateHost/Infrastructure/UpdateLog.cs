/*
 * Appends one UTF-8 line without a BOM to a single file for each Info or Error call. Each line
 * holds the UTC time in round-trip "O" format, the level in brackets and the message. A lock
 * serializes writes made through one instance, and the directory is created on each write if it is
 * missing. IO and access-denied failures are not rethrown; they produce only a trace warning with
 * the exception type name.
 */
using System;
using System.IO;
using System.Text;

namespace SoldaTor.UpdateHost.Infrastructure;

internal sealed class UpdateLog
{
    private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
    private readonly object _gate = new();
    private readonly string? _directory;

    public UpdateLog(string path)
    {
        Path = path;
        _directory = System.IO.Path.GetDirectoryName(path);
    }

    public string Path { get; }

    public void Info(string message) => Write("INFO", message);
    public void Error(string message) => Write("ERROR", message);
    public void Error(Exception exception) => Write("ERROR", exception.ToString());

    private void Write(string level, string message)
    {
        var line = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:O} [{1}] {2}{3}", DateTimeOffset.UtcNow, level, message, Environment.NewLine);
        lock (_gate)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_directory))
                    Directory.CreateDirectory(_directory);
                File.AppendAllText(Path, line, Utf8NoBom);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceWarning("UpdateHost log write failed: {0}", exception.GetType().Name);
            }
        }
    }
}
