using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AlbeDor.Diagnostics.Contracts;

namespace AlbeDor.Diagnostics.Transport;

/// <summary>
/// Named-pipe client to the launcher on this machine. Each message goes out as one line of UTF-8
/// JSON. A failed connect or send leaves the client disconnected instead of throwing; a client
/// without a pipe name never connects.
/// </summary>
public sealed class LauncherClient : IDisposable
{
    private static readonly byte[] LineEnd = { (byte)'\n' };

    private readonly string? _pipeName;
    private readonly object _syncRoot = new();
    private NamedPipeClientStream? _pipe;

    public LauncherClient(string? pipeName)
    {
        _pipeName = pipeName;
    }

    public bool IsConnected
    {
        get
        {
            lock (_syncRoot)
            {
                return _pipe?.IsConnected == true;
            }
        }
    }

    public void Connect(int timeoutMilliseconds)
    {
        if (string.IsNullOrWhiteSpace(_pipeName))
        {
            return;
        }

        lock (_syncRoot)
        {
            if (_pipe?.IsConnected == true)
            {
                return;
            }

            CloseNoLock();
            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(timeoutMilliseconds);
                _pipe = pipe;
            }
            catch (Exception ex) when (ex is TimeoutException || ex is IOException || ex is UnauthorizedAccessException)
            {
                pipe.Dispose();
            }
        }
    }

    /// <summary>
    /// A write that does not finish within the timeout, or fails, drops the connection; the next
    /// Connect opens a new one.
    /// </summary>
    public void Send(LauncherMessage message, int timeoutMilliseconds)
    {
        byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        lock (_syncRoot)
        {
            if (_pipe?.IsConnected != true)
            {
                return;
            }

            try
            {
                bool written = Task.Run(async () =>
                {
                    await _pipe.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
                    await _pipe.WriteAsync(LineEnd, 0, LineEnd.Length).ConfigureAwait(false);
                    await _pipe.FlushAsync().ConfigureAwait(false);
                }).Wait(timeoutMilliseconds);
                if (!written)
                {
                    CloseNoLock();
                }
            }
            catch (AggregateException)
            {
                CloseNoLock();
            }
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            CloseNoLock();
        }
    }

    private void CloseNoLock()
    {
        _pipe?.Dispose();
        _pipe = null;
    }
}
