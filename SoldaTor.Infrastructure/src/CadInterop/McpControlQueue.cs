/*
 * Holds control requests until ProcessNext runs them, and completes each item's task with a
 * response. Enqueue validates a request, deduplicates it by RequestId and bounds the backlog.
 * ProcessNext takes the oldest item still waiting and runs the supplied delegate outside the lock.
 * CancelBeforeStart and Dispose end items that have not started. One lock guards all shared state,
 * and an item moves from waiting (0) to running (1) to completed (2), or from waiting straight to
 * completed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldaTor.Infrastructure.CadInterop
{
    public sealed class McpRequestQueue : IDisposable
    {
        /// <summary>
        /// At most 8 requests wait at once, so a ninth gets an immediate busy reply; ids stay known
        /// for the latest 64 completions.
        /// </summary>
        private const int MaxPending = 8;
        private const int MaxCompleted = 64;
        private readonly object _gate = new object();
        private readonly Queue<McpQueuedRequest> _pending = new Queue<McpQueuedRequest>();
        private readonly Dictionary<string, McpQueuedRequest> _known = new Dictionary<string, McpQueuedRequest>(StringComparer.Ordinal);
        private readonly Queue<string> _completed = new Queue<string>();
        private readonly Func<DateTimeOffset> _clock;
        private bool _disposed;

        public McpRequestQueue(Func<DateTimeOffset> clock = null) { _clock = clock ?? (() => DateTimeOffset.UtcNow); }

        public McpQueuedRequest Enqueue(McpControlRequest request, TimeSpan lifetime)
        {
            lock (_gate)
            {
                var invalid = McpControlProtocol.Validate(request);
                if (invalid != null) return Immediate(request, "rejected", invalid);
                // A known RequestId with the same method, session, document and command returns
                // the original item, so a retry awaits the same result instead of running twice.
                // This check comes before the disposed check, so retries still find their result
                // after shutdown.
                if (_known.TryGetValue(request.RequestId, out var existing))
                    return existing.Matches(request) ? existing : Immediate(request, "rejected", "requestId 已用于其他请求。");
                if (_disposed) return Immediate(request, "not_run", "CAD 控制入口已退出。");
                if (_pending.Count >= MaxPending) return Immediate(request, "busy", "CAD 控制请求队列已满。");
                var queued = new McpQueuedRequest(request, _clock() + lifetime);
                _known.Add(request.RequestId, queued);
                _pending.Enqueue(queued);
                return queued;
            }
        }

        public bool CancelBeforeStart(McpQueuedRequest item, string message)
        {
            lock (_gate)
            {
                // Only a waiting item can be cancelled. It stays in _pending, and ProcessNext
                // skips it because its state is no longer 0.
                if (item.State != 0) return false;
                Complete(item, McpControlResponse.Create(item.Request, "not_run", message));
                return true;
            }
        }

        public void ProcessNext(Func<McpControlRequest, McpControlResponse> execute)
        {
            McpQueuedRequest item = null;
            lock (_gate)
            {
                while (_pending.Count > 0)
                {
                    var candidate = _pending.Dequeue();
                    if (candidate.State != 0) continue;
                    if (_disposed || _clock() >= candidate.DeadlineUtc)
                        Complete(candidate, McpControlResponse.Create(candidate.Request, "not_run", "请求在主线程开始前已过期。"));
                    else
                    {
                        // Marking the item running under the lock stops CancelBeforeStart from
                        // completing it during execution.
                        candidate.State = 1;
                        item = candidate;
                        break;
                    }
                }
            }
            if (item == null) return;
            McpControlResponse response;
            // Running without the lock keeps Enqueue and cancellation unblocked; an exception
            // becomes status unknown because the outcome cannot be confirmed.
            try { response = execute(item.Request); }
            catch (Exception)
            {
                response = McpControlResponse.Create(item.Request, "unknown",
                    "宿主处理异常，无法确认结果；请检查 CAD，不要自动重发命令。");
            }
            lock (_gate) Complete(item, response);
        }

        /// <summary>
        /// Monitor locks are re-entrant, so CancelBeforeStart's nested lock does not deadlock;
        /// running items are left to complete through ProcessNext.
        /// </summary>
        public void Dispose() { lock (_gate) { _disposed = true; while (_pending.Count > 0) CancelBeforeStart(_pending.Dequeue(), "CAD 控制入口退出，请求未执行。"); } }

        private void Complete(McpQueuedRequest item, McpControlResponse response)
        {
            item.State = 2;
            item.Source.TrySetResult(response);
            // Once more than 64 ids are recorded, the oldest leave _known. The 65th completion
            // forgets the first, and a later request reusing that id is treated as new.
            _completed.Enqueue(item.Request.RequestId);
            while (_completed.Count > MaxCompleted) _known.Remove(_completed.Dequeue());
        }

        private static McpQueuedRequest Immediate(McpControlRequest request, string status, string message)
        {
            var queued = new McpQueuedRequest(request, DateTimeOffset.MinValue) { State = 2 };
            queued.Source.SetResult(McpControlResponse.Create(request, status, message));
            return queued;
        }
    }

    public sealed class McpQueuedRequest
    {
        /// <summary>
        /// Asynchronous continuations keep awaiting code from running inline while Complete holds
        /// the lock.
        /// </summary>
        internal TaskCompletionSource<McpControlResponse> Source { get; } = new TaskCompletionSource<McpControlResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        internal McpQueuedRequest(McpControlRequest request, DateTimeOffset deadlineUtc)
        { Request = new McpControlRequest { ProtocolVersion = request.ProtocolVersion, RequestId = request.RequestId, Method = request.Method, HostSessionId = request.HostSessionId, DocumentId = request.DocumentId, CommandId = request.CommandId }; DeadlineUtc = deadlineUtc; }
        internal McpControlRequest Request { get; }
        internal DateTimeOffset DeadlineUtc { get; }
        /// <summary>0 待执行，1 执行中，2 已完成。</summary>
        internal int State { get; set; }
        public Task<McpControlResponse> Completion => Source.Task;
        internal bool Matches(McpControlRequest request) => Request.Method == request.Method && Request.HostSessionId == request.HostSessionId && Request.DocumentId == request.DocumentId && Request.CommandId == request.CommandId;
    }
}
