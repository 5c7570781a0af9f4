using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace AlbeDor.Core
{
    /// <summary>
    /// One object that could not be saved or loaded and was skipped.
    /// </summary>
    public class SerializationIssue
    {
        public SerializationIssuePhase Phase { get; set; }
        /// <summary>Document section (JSON property) the object belongs to.</summary>
        public string Section { get; set; }
        /// <summary>Position of the object in its section, when known.</summary>
        public int? Index { get; set; }
        public string ObjectType { get; set; }
        public long? ObjectId { get; set; }
        public string ObjectUuid { get; set; }
        public string ObjectName { get; set; }
        public string Message { get; set; }
        public string ExceptionType { get; set; }
    }

    /// <summary>
    /// Collects the issues of one save or load. While a context is entered (per thread of
    /// execution, flowing into tasks), per-object failures are reported to it and skipped instead
    /// of aborting the whole file.
    /// </summary>
    public sealed class SerializationSafetyContext
    {
        private static readonly AsyncLocal<SerializationSafetyContext> _current = new AsyncLocal<SerializationSafetyContext>();
        private readonly object _lock = new object();
        private readonly List<SerializationIssue> _issues = new List<SerializationIssue>();

        public static SerializationSafetyContext Current => _current.Value;

        /// <summary>Issues reported so far (a snapshot).</summary>
        public IReadOnlyList<SerializationIssue> Issues
        {
            get { lock (_lock) return _issues.ToArray(); }
        }

        /// <summary>Makes the context current until the returned scope is disposed.</summary>
        public static IDisposable Enter(SerializationSafetyContext context)
        {
            var previous = _current.Value;
            _current.Value = context;
            return new Scope(previous);
        }

        /// <summary>Records the issue; returns true, meaning the caller may skip the object.</summary>
        public bool Report(SerializationIssue issue, Exception exception)
        {
            if (issue == null)
                return false;
            if (exception != null)
            {
                issue.Message = issue.Message ?? exception.Message;
                issue.ExceptionType = issue.ExceptionType ?? exception.GetType().FullName;
            }
            lock (_lock)
                _issues.Add(issue);
            Trace.TraceWarning($"{issue.Phase} {issue.Section}[{issue.Index}] {issue.ObjectType}: {issue.Message}");
            return true;
        }

        private sealed class Scope : IDisposable
        {
            private readonly SerializationSafetyContext _previous;
            private bool _disposed;
            public Scope(SerializationSafetyContext previous) { _previous = previous; }
            public void Dispose()
            {
                if (_disposed)
                    return;
                _disposed = true;
                _current.Value = _previous;
            }
        }
    }

    /// <summary>
    /// An error caught at a named place ("punch"), recorded to the trace log with a remark.
    /// </summary>
    public class PunchRecordException : Exception
    {
        public string Where { get; }
        public string OtherRemark { get; set; }

        public PunchRecordException(Exception inner, string message, string where)
            : base(message, inner)
        {
            Where = where;
        }

        public void RecordPunch()
        {
            Trace.TraceError($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Where}: {Message} ({OtherRemark}) {InnerException}");
        }
    }

    /// <summary>
    /// A plain event ("punch") recorded to the trace log: a title and a description, no error.
    /// </summary>
    public class PunchRecordGeneral
    {
        public string Title { get; }
        public string Description { get; }

        public PunchRecordGeneral(string title, string description)
        {
            Title = title;
            Description = description;
        }

        public void RecordPunch()
        {
            Trace.TraceInformation($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Title}: {Description}");
        }
    }
}
