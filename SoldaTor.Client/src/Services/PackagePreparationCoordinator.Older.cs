/*
 * Deduplicates concurrent package preparations: callers with the same key share one task until it
 * finishes, and after that the key can start fresh work. The entry is registered under the lock
 * before the operation runs, and RunAsync removes it once the operation ends.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SoldaTor.Client.Services;

internal sealed class PackagePreparationCoordinator
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// Keys compare case-sensitively, and the map holds only unfinished work.
    /// </summary>
    private readonly Dictionary<string, Task> _activeTasks = new(StringComparer.Ordinal);

    public Task GetOrStart(string key, Func<Task> operation)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("The package preparation key is required.", nameof(key));
        if (operation == null)
            throw new ArgumentNullException(nameof(operation));

        TaskCompletionSource<bool> completion;
        lock (_syncRoot)
        {
            if (_activeTasks.TryGetValue(key, out var existing))
                return existing;

            // RunContinuationsAsynchronously stops awaiting callers' continuations from running
            // inline on the thread that completes the task.
            completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _activeTasks.Add(key, completion.Task);
        }

        // RunAsync runs synchronously until its first await. If the operation finishes
        // synchronously, its entry is already removed when this returns the completed task.
        _ = RunAsync(key, completion, operation);
        return completion.Task;
    }

    public bool TryGetActive(string key, out Task task)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("The package preparation key is required.", nameof(key));

        lock (_syncRoot)
            return _activeTasks.TryGetValue(key, out task);
    }

    private async Task RunAsync(
        string key,
        TaskCompletionSource<bool> completion,
        Func<Task> operation)
    {
        try
        {
            // Because operation is called inside the try, a synchronous throw also faults the
            // shared task.
            await operation().ConfigureAwait(false);
            completion.TrySetResult(true);
        }
        catch (OperationCanceledException)
        {
            completion.TrySetCanceled();
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
        finally
        {
            lock (_syncRoot)
            {
                // The reference check removes only this run's entry and never a newer one
                // registered under the same key.
                if (_activeTasks.TryGetValue(key, out var stored) && ReferenceEquals(stored, completion.Task))
                    _activeTasks.Remove(key);
            }
        }
    }
}
