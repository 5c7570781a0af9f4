namespace AlbeDor.Diagnostics.Runtime;

/// <summary>
/// Appends text to the session's runtime.log as it arrives.
/// </summary>
public sealed class DiagnosticLogSink
{
    private readonly string _path;
    private readonly object _syncRoot = new();

    internal DiagnosticLogSink(string path)
    {
        _path = path;
    }

    public void Write(string text)
    {
        lock (_syncRoot)
        {
            File.AppendAllText(_path, text);
        }
    }

    public void WriteLine(string text)
    {
        Write(text + Environment.NewLine);
    }
}
