/*
 * Holds immutable data for a verified download: a progress snapshot tagged with stage and source,
 * a failure record keyed by source and attempt number, and an exception that carries a source id
 * alongside a read-only list of such failure records.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.Update.Core;

public sealed class VerifiedDownloadProgress {
    public VerifiedDownloadProgress(VerifiedDownloadStage stage, string sourceId, long bytesRead,
        long? totalBytes) {
        Stage = stage;
        SourceId = sourceId;
        BytesRead = bytesRead;
        TotalBytes = totalBytes;
    }

    public VerifiedDownloadStage Stage { get; }

    public string SourceId { get; }

    public long BytesRead { get; }

    /// <summary>
    /// Nullable, so progress can be reported while the total size is absent.
    /// </summary>
    public long? TotalBytes { get; }
}

public sealed class VerifiedDownloadFailure {
    public VerifiedDownloadFailure(string sourceId, int attempt, string message) {
        SourceId = sourceId;
        Attempt = attempt;
        Message = message;
    }

    public string SourceId { get; }

    public int Attempt { get; }

    public string Message { get; }
}

public sealed class VerifiedDownloadException : Exception {
    public VerifiedDownloadException(
        string message,
        string sourceId,
        IReadOnlyList<VerifiedDownloadFailure> failures,
        Exception? innerException = null) : base(message, innerException) {
        SourceId = sourceId;
        // The list reference is stored as given, not copied.
        Failures = failures;
    }

    public string SourceId { get; }

    public IReadOnlyList<VerifiedDownloadFailure> Failures { get; }
}
