/*
 * Chooses which running CAD host process to talk to, then exchanges one request and one response
 * with it over a local named pipe. CadHostCandidateSelector ranks the responses gathered from
 * hosts, and its PathsEqual handles both the executable filter and the drawing preference.
 * CadHostPipeClient connects to the pipe named after a process ID, writes the request and reads
 * the reply. It returns the reply only if the reply matches the protocol version, the request and
 * the process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;

namespace SoldaTor.Infrastructure.CadInterop
{
    /// <summary>
    /// 从精确的 CAD 程序路径中选择一个运行时实例，优先选择当前活动图纸即目标图纸的实例。
    /// </summary>
    public static class CadHostCandidateSelector
    {
        /// <summary>
        /// Only successful responses whose status is ordinally "ready" and whose executable matches
        /// are kept. Ties are broken in this order: active drawing matches first, then latest
        /// document activation, then latest process start, then highest process ID. Missing times
        /// rank lowest. Returns null when the executable path is blank or no response is left.
        /// </summary>
        public static CadHostPipeResponse Select(IEnumerable<CadHostPipeResponse> responses, string expectedExecutablePath, string drawingPath)
        {
            if (responses == null) throw new ArgumentNullException(nameof(responses));
            if (string.IsNullOrWhiteSpace(expectedExecutablePath)) return null;
            return responses
                .Where(response => response.Success && string.Equals(response.Status, CadHostPipeProtocol.ReadyStatus, StringComparison.Ordinal)
                    && PathsEqual(response.ExecutablePath, expectedExecutablePath))
                .OrderByDescending(response => PathsEqual(response.ActiveDocumentPath, drawingPath))
                .ThenByDescending(response => response.LastDocumentActivatedAtUtc ?? DateTimeOffset.MinValue)
                .ThenByDescending(response => response.ProcessStartedAtUtc ?? DateTimeOffset.MinValue)
                .ThenByDescending(response => response.ProcessId)
                .FirstOrDefault();
        }

        public static bool PathsEqual(string left, string right)
        {
            // Blank paths never compare equal, even to each other, so a null drawingPath never
            // wins the first ranking key.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
            try
            {
                // Both sides are made absolute and lose trailing separators before a
                // case-insensitive compare, so "C:\Dwg\" matches "c:\dwg". Relative paths resolve
                // against the current directory.
                return string.Equals(System.IO.Path.GetFullPath(left)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), System.IO.Path.GetFullPath(right)
                        .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // If either path cannot be resolved, a plain case-insensitive text comparison is
                // used instead.
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    public sealed class CadHostPipeClient
    {
        public async Task<CadHostPipeResponse> SendAsync(int processId, CadHostPipeRequest request, TimeSpan timeout, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            if (timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // One deadline covers connect, write and read together. A 2-second timeout
                // therefore bounds the whole exchange, not each step, and caller cancellation
                // still applies through the linked source.
                deadline.CancelAfter(timeout);
                using (var pipe = new NamedPipeClientStream(".", CadHostPipeProtocol.GetPipeName(processId), PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.WriteThrough))
                {
                    // The connect wait is the timeout in milliseconds rounded up, so 0.3 ms
                    // becomes 1 rather than 0.
                    await pipe.ConnectAsync((int)Math.Ceiling(timeout.TotalMilliseconds), deadline.Token).ConfigureAwait(false);
                    await CadHostPipeTransport.WriteAsync(pipe, request, deadline.Token).ConfigureAwait(false);
                    var response = await CadHostPipeTransport.ReadAsync<CadHostPipeResponse>(pipe, deadline.Token).ConfigureAwait(false);
                    // Version, echoed request ID and process ID are checked in that order. Any
                    // mismatch throws instead of returning a reply from another exchange or host.
                    if (response.ProtocolVersion != CadHostPipeProtocol.CurrentVersion) throw new InvalidOperationException("CAD 通信协议版本不匹配。");
                    if (!string.Equals(response.RequestId, request.RequestId, StringComparison.Ordinal)) throw new InvalidOperationException("CAD 通信响应与请求不匹配。");
                    if (response.ProcessId != processId) throw new InvalidOperationException("CAD 通信响应来自非预期进程。");
                    return response;
                }
            }
        }
    }
}
