/*
 * Passes one CAD job at a time from a caller to whoever holds its ticket. Enqueue stores the job
 * and returns its ticket and task. A later Execute with that ticket runs the job on the calling
 * thread and completes the task. CancelPending, FailPending and Dispose instead end the waiting
 * job's task as canceled or failed. One lock guards the single pending slot and the running flag.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Alrato.CAD.Kit.Runtime.Interaction;

/// <summary>
/// 一次只保留一个等待执行的 CAD 任务；任务按票据执行或取消，
/// 队列释放时取消尚未执行的任务。
/// </summary>
sealed class CadWorkQueue : IDisposable {
    readonly object _sync = new();
    /// <summary>
    /// Every job's token is linked to this source, so Dispose also signals a job that is already
    /// running.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    CadWorkQueue.IWork? _pending;
    bool _running, _disposed;

    internal QueuedCadWork<T> Enqueue<T>(Func<CancellationToken, T> action, CancellationToken token) {
        lock (_sync) {
            if (_disposed) throw new ObjectDisposedException(nameof(CadWorkQueue));
            // A running job counts as busy too, so the next job can be queued only after
            // releaseRunning has cleared the flag.
            if (_pending is not null || _running) throw new InvalidOperationException("CAD 仍有任务等待执行。");
            token.ThrowIfCancellationRequested();
            var work = new Work<T>(action,
                CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token));
            _pending = work;
            return new QueuedCadWork<T>(work.Ticket, work.Task);
        }
    }

    internal bool Execute(string ticket) {
        IWork? work;
        lock (_sync) {
            // A stale or unknown ticket, or a job already taken, returns false without running
            // anything.
            if (_disposed || _pending is null || _pending.Ticket != ticket) return false;
            work = _pending;
            _pending = null;
            _running = true;
        }
        // The action runs outside the lock, so cancel and dispose calls are not blocked while it
        // works.
        work.Execute(() => { lock (_sync) { _running = false; } });
        return true;
    }
    /// <summary>
    /// Ends whatever job is waiting with the given exception, whatever its ticket.
    /// </summary>
    internal void FailPending(Exception exception) {
        IWork? work;
        lock (_sync) { work = _pending; _pending = null; }
        work?.Fail(exception);
    }
    internal bool CancelPending(string ticket) {
        IWork? work;
        lock (_sync) {
            if (_pending is null || _pending.Ticket != ticket) return false;
            work = _pending;
            _pending = null;
        }
        work.Fail(new OperationCanceledException("排队任务已取消。"));
        return true;
    }

    public void Dispose() {
        IWork? pending;
        lock (_sync) {
            if (_disposed) return;
            _disposed = true;
            pending = _pending;
            _pending = null;
        }
        try {
            _lifetime.Cancel();
        } catch (AggregateException ex) {
            // Cancellation listeners belong to user code. A misbehaving callback must
            // not prevent the close operation from releasing CAD-window resources.
            Debug.WriteLine("[Alrato.CAD.Kit.CadWorkQueue] cancellation callback failed: " + ex);
        } finally {
            try {
                pending?.Fail(new OperationCanceledException("图纸窗口会话已结束。"));
            } finally {
                _lifetime.Dispose();
            }
        }
    }

    sealed class Work<T>(Func<CancellationToken, T> action,
    CancellationTokenSource token) : IWork {
        /// <summary>
        /// Continuations run asynchronously, so completing the task does not run caller code inline
        /// on the thread that calls Execute.
        /// </summary>
        readonly TaskCompletionSource<T> _completion = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
        internal Task<T> Task => _completion.Task;
        public string Ticket { get; } = Guid.NewGuid().ToString("N");
        public void Execute(Action releaseRunning) {
            var result = default(T)!;
            Exception? failure = null;
            try {
                var cancel = token.Token;
                cancel.ThrowIfCancellationRequested();
                result = action(cancel);
            } catch (Exception ex) {
                failure = ex;
            } finally {
                // The running flag is cleared before the task completes, so a continuation may
                // enqueue the next job at once.
                releaseRunning();
            }
            if (failure is not null) Fail(failure);
            else {
                try {
                    _completion.TrySetResult(result);
                } finally {
                    token.Dispose();
                }
            }
        }
        public void Fail(Exception exception) {
            try {
                // Any OperationCanceledException, including one thrown by the action, leaves the
                // task canceled rather than faulted.
                if (exception is OperationCanceledException)
                    _completion.TrySetCanceled();
                else _completion.TrySetException(exception);
            } finally { token.Dispose(); }
        }
    }

    interface IWork {
        string Ticket { get; }
        void Execute(Action releaseRunning);
        void Fail(Exception exception);
    }
}

sealed record QueuedCadWork<T>(string Ticket, Task<T> Task);
