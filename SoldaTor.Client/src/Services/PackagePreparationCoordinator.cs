/*
 * Keeps at most one preparation slot, keyed by an exact case-sensitive string. GetOrStart either
 * returns the running preparation's task when the key matches, or cancels the current one and
 * starts the new operation in the background. RunAsync then clears the slot if it still owns it
 * and settles the shared task. TryGetActive and CancelActive read or clear that same slot, and
 * every access to it goes through one lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;

namespace SoldaTor.Client.Services;

/// <summary>
/// Serializes one asset preparation per exact identity. New interactions
/// observe the existing operation instead of starting a concurrent publish,
/// open, or launch. A different interaction cancels any in-flight snapshot and
/// takes over the current slot.
/// </summary>
sealed class PackagePreparationCoordinator
{
    /// <summary>
    /// Guards _active. Monitor locks are reentrant, so GetOrStart can call CancelActive while it
    /// holds this lock.
    /// </summary>
    private readonly object _syncRoot = new();
    private Preparation _active;

    public Task GetOrStart(string key, Func<CancellationToken, Task> operation)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("The package preparation key is required.", nameof(key));
        }

        if (operation == null)
        {
            throw new ArgumentNullException(nameof(operation));
        }

        Preparation preparation;

        lock (_syncRoot)
        {
            var active = _active;
            if (active != null && active.Key == key)
            {
                // The caller joins the existing preparation and gets the same task; its own
                // operation argument is never invoked.
                return active.Completion.Task;
            }
            CancelActive();
            preparation = new Preparation(key);
            _active = preparation;
        }

        // Started outside the lock, so the operation's synchronous part runs on the caller's
        // thread without blocking other callers. The returned task is discarded because callers
        // observe Completion instead.
        _ = RunAsync(preparation, operation);

        return preparation.Completion.Task;
    }

    public bool TryGetActive(string key, out Task task)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("The package preparation key is required.", nameof(key));
        }

        lock (_syncRoot)
        {
            var active = _active;
            // The == comparison is ordinal, so keys that differ only in case do not match.
            task = active != null && active.Key == key ? active.Completion.Task : null;
            return task != null;
        }
    }

    public void CancelActive()
    {
        lock (_syncRoot)
        {
            var preparation = _active;
            // The slot is cleared before cancelling, so the cancelled run's cleanup sees it no
            // longer owns the slot and leaves any successor in place.
            _active = null;

            preparation?.Cancellation.Cancel();
        }
    }

    private async Task RunAsync(
        Preparation preparation,
        Func<CancellationToken, Task> operation)
    {
        Exception exception = null;
        CancellationToken cancellationToken = preparation.Cancellation.Token;
        object restorationFailure = null;

        try
        {
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                await operation(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception failure)
            {
                exception = failure;
            }
        }
        catch (Exception failure)
        {
            restorationFailure = failure;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            await Task.Yield();
        }

        lock (_syncRoot)
        {
            // A newer preparation may already hold the slot, so it is cleared only when it is
            // still this one.
            if (ReferenceEquals(_active, preparation))
            {
                _active = null;
            }

            // Disposal happens under the same lock that CancelActive cancels under, and only after
            // this preparation is out of the slot, so Cancel never reaches a disposed source.
            preparation.Cancellation.Dispose();
        }

        if (restorationFailure != null)
        {
            if (restorationFailure is Exception restorationException)
            {
                ExceptionDispatchInfo.Capture(restorationException).Throw();
            }

            throw (Exception)restorationFailure;
        }

        // A cancelled token wins even if the operation finished normally, so a replaced
        // preparation reports canceled. An OperationCanceledException from the operation also
        // counts as cancellation.
        if (cancellationToken.IsCancellationRequested ||
            exception is OperationCanceledException)
        {
            preparation.Completion.TrySetCanceled();
        }
        else if (exception != null)
        {
            preparation.Completion.TrySetException(exception);
        }
        else
        {
            preparation.Completion.TrySetResult(true);
        }
    }

    private sealed class Preparation
    {
        public Preparation(string key)
        {
            Key = key;
            Cancellation = new CancellationTokenSource();
            // Asynchronous continuations keep awaiters from running inline while RunAsync settles
            // the task.
            Completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public string Key { get; }
        public CancellationTokenSource Cancellation { get; }
        public TaskCompletionSource<bool> Completion { get; }
    }
}
