/*
 * Immutable result types for a verified download: a progress snapshot per stage and source, a
 * record of one failed attempt, and an exception that carries the source id together with the
 * failures collected before giving up.
 */
using System;
using System.Collections.Generic;

namespace SoldaTor.Update.Core;

public sealed class VerifiedDownloadProgress
{
    public VerifiedDownloadProgress(VerifiedDownloadStage stage, string sourceId, long bytesRead, long? totalBytes)
    {
        Stage = stage;
        SourceId = sourceId;
        BytesRead = bytesRead;
        TotalBytes = totalBytes;
    }

    public VerifiedDownloadStage Stage { get; }
    public string SourceId { get; }
    public long BytesRead { get; }
    public long? TotalBytes { get; }
}

/// <summary>
/// One entry per failed attempt, pairing the source id and attempt number with its message.
/// </summary>
public sealed class VerifiedDownloadFailure
{
    public VerifiedDownloadFailure(string sourceId, int attempt, string message)
    {
        SourceId = sourceId;
        Attempt = attempt;
        Message = message;
    }

    public string SourceId { get; }
    public int Attempt { get; }
    public string Message { get; }
}

/// <summary>
/// The failures list is kept as passed, so a catcher can inspect every failed attempt alongside the
/// message and optional inner exception.
/// </summary>
public sealed class VerifiedDownloadException : Exception
{
    public VerifiedDownloadException(string message, string sourceId,
        IReadOnlyList<VerifiedDownloadFailure> failures, Exception? innerException = null)
        : base(message, innerException)
    {
        SourceId = sourceId;
        Failures = failures;
    }

    public string SourceId { get; }
    public IReadOnlyList<VerifiedDownloadFailure> Failures { get; }
}
