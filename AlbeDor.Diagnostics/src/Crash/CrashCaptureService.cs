/*
 * Turns exceptions, or any object raised as one, into ExceptionSnapshot records stamped with the
 * current thread and time.
 */
using AlbeDor.Diagnostics.Contracts;

namespace AlbeDor.Diagnostics.Crash;

public static class CrashCaptureService
{
    public static ExceptionSnapshot CreateSnapshot(Exception exception, string eventName, string? briefInfo = null, bool isTerminating = false)
    {
        return new ExceptionSnapshot
        {
            EventName = eventName,
            ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
            Message = exception.Message,
            StackTrace = exception.StackTrace,
            BriefInfo = briefInfo,
            IsTerminating = isTerminating,
            ThreadName = Thread.CurrentThread.Name ?? string.Empty,
            ThreadId = Environment.CurrentManagedThreadId,
            TimestampUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Handles an UnhandledException payload, which is typed as object. An Exception goes to the
    /// first overload. Anything else gives its type name as ExceptionType and its ToString() as
    /// Message, with no stack trace. A null object gives "Unknown" and an empty message.
    /// </summary>
    public static ExceptionSnapshot CreateSnapshot(object? exceptionObject, string eventName, string? briefInfo = null, bool isTerminating = false)
    {
        if (exceptionObject is Exception exception)
        {
            return CreateSnapshot(exception, eventName, briefInfo, isTerminating);
        }

        return new ExceptionSnapshot
        {
            EventName = eventName,
            ExceptionType = exceptionObject?.GetType().FullName ?? "Unknown",
            Message = exceptionObject?.ToString() ?? string.Empty,
            BriefInfo = briefInfo,
            IsTerminating = isTerminating,
            ThreadName = Thread.CurrentThread.Name ?? string.Empty,
            ThreadId = Environment.CurrentManagedThreadId,
            TimestampUtc = DateTime.UtcNow
        };
    }
}
