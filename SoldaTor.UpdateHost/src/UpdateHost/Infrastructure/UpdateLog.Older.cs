/*
 * Appends timestamped, levelled lines to a UTF-8 text file, and defines the exception the update
 * validator throws for rejected input.
 */
using System;
using System.IO;
using System.Text;

namespace SoldaTor.UpdateHost.Infrastructure;

internal sealed class UpdateLog
{
    /// <summary>
    /// Serializes appends by threads sharing this instance; separate instances on one path each
    /// lock their own object.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Creates the parent directory if the path names one; the file itself appears on first write.
    /// </summary>
    public UpdateLog(string path)
    {
        Path = path;
        var directory = System.IO.Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    public string Path { get; }

    public void Info(string message)
    {
        Write("INFO", message);
    }

    public void Error(string message)
    {
        Write("ERROR", message);
    }

    public void Error(Exception exception)
    {
        Write("ERROR", exception.ToString());
    }

    private void Write(string level, string message)
    {
        var line = $"{DateTimeOffset.UtcNow:O} [{level}] {message}{Environment.NewLine}";
        lock (_gate)
        {
            // Opens, appends without a byte order mark and closes the file on every call.
            File.AppendAllText(Path, line, new UTF8Encoding(false));
        }
    }
}

internal sealed class UpdateValidationException : Exception
{
    public UpdateValidationException(string message)
        : base(message)
    {
    }

    public UpdateValidationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
