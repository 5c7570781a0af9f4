using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FeishuDocViewer
{
    /// <summary>
    /// One viewer per name: the first instance holds a named mutex and listens on a named pipe of
    /// the same name; a later instance sends its page request down the pipe and exits.
    /// </summary>
    internal sealed class SingleInstanceCoordinator : IDisposable
    {
        private const int ConnectTimeoutMilliseconds = 5000;

        private readonly string _pipeName;
        private readonly Mutex _instanceMutex;
        private readonly CancellationTokenSource _stopServer = new CancellationTokenSource();
        private Task _serverTask;

        public SingleInstanceCoordinator(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("单实例名称不能为空。", "name");
            }

            _pipeName = name;
            // The mutex is only held open, never acquired: whoever creates it is the primary
            // instance, and it disappears when that process closes its handle.
            bool createdNew;
            _instanceMutex = new Mutex(false, name, out createdNew);
            IsPrimaryInstance = createdNew;
        }

        public bool IsPrimaryInstance { get; }

        /// <summary>
        /// Hands the request to the primary instance. A failure to connect or write is raised as
        /// an IOException whose inner exception gives the cause.
        /// </summary>
        public async Task SendToPrimaryAsync(ViewerNavigationRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            byte[] message = Encode(request);
            try
            {
                using (var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out, PipeOptions.Asynchronous))
                {
                    await client.ConnectAsync(ConnectTimeoutMilliseconds).ConfigureAwait(false);
                    await client.WriteAsync(message, 0, message.Length).ConfigureAwait(false);
                    await client.FlushAsync().ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is TimeoutException || exception is IOException)
            {
                throw new IOException("无法把请求转交给已打开的帮助文档查看器。", exception);
            }
        }

        /// <summary>
        /// Listens in the background until Dispose; each request received is passed to
        /// onRequest on a pool thread.
        /// </summary>
        public void StartServer(Action<ViewerNavigationRequest> onRequest)
        {
            if (onRequest == null)
            {
                throw new ArgumentNullException("onRequest");
            }
            if (!IsPrimaryInstance)
            {
                throw new InvalidOperationException("只有首个实例可以接收转交的请求。");
            }
            if (_serverTask != null)
            {
                throw new InvalidOperationException("单实例服务已经启动。");
            }

            CancellationToken token = _stopServer.Token;
            _serverTask = Task.Run(() => RunServerAsync(onRequest, token));
        }

        private async Task RunServerAsync(Action<ViewerNavigationRequest> onRequest, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                ViewerNavigationRequest request;
                try
                {
                    using (var server = new NamedPipeServerStream(
                        _pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                        request = Decode(server);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception) when (
                    exception is IOException ||
                    exception is ViewerCommandLineException ||
                    exception is DecoderFallbackException)
                {
                    ViewerLog.Warning("已忽略无效的转交请求: " + exception.Message);
                    continue;
                }
                onRequest(request);
            }
        }

        private static byte[] Encode(ViewerNavigationRequest request)
        {
            using (var buffer = new MemoryStream())
            {
                using (var writer = new BinaryWriter(buffer, new UTF8Encoding(false, true)))
                {
                    writer.Write(request.Url ?? string.Empty);
                    writer.Write(request.Section ?? string.Empty);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// The sender is another process, so its URL and section pass the same checks as a command
        /// line before they are used.
        /// </summary>
        private static ViewerNavigationRequest Decode(Stream stream)
        {
            using (var reader = new BinaryReader(stream, new UTF8Encoding(false, true)))
            {
                string url = reader.ReadString();
                string section = reader.ReadString();
                return new ViewerNavigationRequest(
                    ViewerUrl.Normalize(url),
                    section.Length == 0 ? null : ViewerText.NormalizeSection(section));
            }
        }

        public void Dispose()
        {
            _stopServer.Cancel();
            _instanceMutex.Dispose();
        }
    }

    internal static class SingleInstanceNames
    {
        /// <summary>
        /// One name per profile instance, user and logon session, so two users on one machine
        /// (or one user in two sessions) each get their own viewer.
        /// </summary>
        public static string ForCurrentUserSession(string instanceId)
        {
            if (string.IsNullOrWhiteSpace(instanceId))
            {
                throw new ArgumentException("实例 ID 不能为空。", "instanceId");
            }

            int sessionId;
            using (Process current = Process.GetCurrentProcess())
            {
                sessionId = current.SessionId;
            }
            return "FeishuDocViewer." + instanceId.Trim() + "." + Environment.UserName + "." +
                sessionId.ToString(CultureInfo.InvariantCulture);
        }
    }
}
