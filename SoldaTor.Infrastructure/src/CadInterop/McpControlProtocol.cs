/*
 * Names the per-process control pipe, checks control requests and sends them. McpControlClient
 * validates locally and connects to the target process's pipe. It writes the request and reads one
 * response through CadHostPipeTransport under a single deadline, then checks that the reply
 * matches the request and the host. Validate returns null for an acceptable request, or otherwise
 * a message for a rejected response.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTor.Infrastructure.CadInterop
{
    /// <summary>
    /// 版本 + 进程号隔离管道中的强类型 DTO。新增方法时只追加字段；破坏性变更递增协议版本并切换管道名。
    /// </summary>
    public static class McpControlProtocol
    {
        public const int Version = 1;
        public const string Describe = "describe";
        public const string GetContext = "getDrawingContext";
        public const string ListCommands = "listCommands";
        public const string ActivateCommand = "activateCommand";

        public static string GetPipeName(int processId)
        {
            if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
            // The process id is part of the name so each CAD process gets its own pipe, e.g.
            // process 4312 listens on "SoldaTor.McpControl.v1.4312".
            return $"SoldaTor.McpControl.v{Version}.{processId}";
        }

        /// <summary>
        /// Checks run in order and the first failure wins: version, RequestId, method, session,
        /// then activateCommand's extra fields. Describe is the only method accepted without an
        /// "N"-format HostSessionId.
        /// </summary>
        public static string Validate(McpControlRequest request)
        {
            if (request.ProtocolVersion != Version) return "控制协议版本不兼容。";
            if (!Guid.TryParseExact(request.RequestId, "N", out _)) return "requestId 必须是 N 格式的 GUID。";
            if (request.Method != Describe && request.Method != GetContext
                && request.Method != ListCommands && request.Method != ActivateCommand)
                return "不支持此控制请求。";
            if (request.Method != Describe && !Guid.TryParseExact(request.HostSessionId, "N", out _))
                return "请先发现并选择一个 CAD 宿主会话。";
            if (request.Method == ActivateCommand)
            {
                if (!Guid.TryParseExact(request.DocumentId, "N", out _)
                    || string.IsNullOrWhiteSpace(request.CommandId) || request.CommandId.Length > 128)
                    return "唤起命令需要有效图纸标识及白名单命令 ID。";
            }
            return null;
        }
    }

    public sealed class McpControlClient
    {
        public async Task<McpControlResponse> SendAsync(
            int processId, McpControlRequest request, TimeSpan timeout, CancellationToken cancellationToken)
        {
            var invalid = McpControlProtocol.Validate(request);
            // An invalid request gets a rejected response without opening the pipe.
            if (invalid != null) return McpControlResponse.Create(request, "rejected", invalid);
            // One linked token carries both the caller's cancellation and the timeout, so one
            // budget covers connecting, writing and reading instead of each step getting its own.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(timeout);
            using var pipe = new NamedPipeClientStream(
                ".", McpControlProtocol.GetPipeName(processId), PipeDirection.InOut,
                PipeOptions.Asynchronous | PipeOptions.WriteThrough);
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, deadline.Token).ConfigureAwait(false);
            await CadHostPipeTransport.WriteAsync(pipe, request, deadline.Token).ConfigureAwait(false);
            var response = await CadHostPipeTransport.ReadAsync<McpControlResponse>(pipe, deadline.Token).ConfigureAwait(false);
            // Host is read with ?. so that a reply without a Host fails the process-id check
            // before Host.SessionId is touched. For any method except describe, the session must
            // match unless the status is stale_host.
            if (response.ProtocolVersion != McpControlProtocol.Version
                || response.RequestId != request.RequestId
                || response.Host?.ProcessId != processId
                || (request.Method != McpControlProtocol.Describe
                    && response.Status != "stale_host"
                    && response.Host.SessionId != request.HostSessionId))
                throw new InvalidDataException("CAD 控制回执的版本、请求或宿主会话不匹配。");
            return response;
        }
    }
}
