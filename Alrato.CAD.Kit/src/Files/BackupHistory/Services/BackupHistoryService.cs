/*
 * Captures a locked copy of a source drawing into a staging directory, checks it, and publishes it
 * by moving the stage into that source's history directory. It also reads and filters history
 * across backup roots, and re-registers discovered history directories in an index. CreateSnapshot
 * runs a fixed sequence: validate, lock and copy the source while hashing, write entry.json, take
 * the per-source gate, recheck the manifest and existing entries, re-read the staged entry with
 * hash verification, move, update the index, then prune. Index update and cleanup run only after
 * the move, and cleanup runs only when the index step succeeded, so their failures leave the new
 * entry in place. Reading history, registering roots and cleanup all go through CollectEntries,
 * which records unreadable entries as invalid items instead of throwing.
 */
using Alrato.CAD.Kit.Files.BackupHistory.Calculation;
using Alrato.CAD.Kit.Files.BackupHistory.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Alrato.CAD.Kit.Files.BackupHistory.Services;

/// <summary>
/// Keeps no state between calls beyond the two readonly fields set at construction.
/// </summary>
public sealed class BackupHistoryService
{
    /// <summary>
    /// Bytes per read in CopyLockedSource, and each read fires one CopyBlockWritten checkpoint. A
    /// 200,000-byte source reads as 81920 + 81920 + 36160, giving three checkpoints.
    /// </summary>
    private const int CopyBufferSize = 81920;
    /// <summary>
    /// Upper bound for the gate timeout, checked in CreateSnapshot and RegisterHistoryRoots. Zero
    /// is accepted; a negative value or anything above one minute is rejected.
    /// </summary>
    private static readonly TimeSpan MaximumGateTimeout = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Optional hook run at each named checkpoint. When it is null, Checkpoint does nothing and
    /// metadata is written without the wrapping stream.
    /// </summary>
    private readonly Action<BackupCheckpoint>? _checkpoint;
    /// <summary>
    /// Supplies the id that names the stage and the entry. The first 16 characters of its "N" form
    /// name the published entry directory.
    /// </summary>
    private readonly Func<Guid> _nextId;

    /// <summary>
    /// Uses no checkpoint hook and random Guid ids.
    /// </summary>
    public BackupHistoryService()
        : this(null, null)
    {
    }

    /// <summary>
    /// Lets a caller inject checkpoint hooks and a deterministic id source; a null nextId falls
    /// back to Guid.NewGuid.
    /// </summary>
    internal BackupHistoryService(Action<BackupCheckpoint>? checkpoint, Func<Guid>? nextId = null)
    {
        _checkpoint = checkpoint;
        _nextId = nextId ?? Guid.NewGuid;
    }

    /// <summary>
    /// Returns capture, index and cleanup step results rather than throwing for failures that
    /// BackupFailures.IsExpected accepts. Null arguments still throw, before the try. Cancellation
    /// or failure before the move reports the capture as not done. After the move the capture is
    /// reported as succeeded and only the later step carries the problem, because the entry is
    /// already in history.
    /// </summary>
    public BackupCaptureResult CreateSnapshot(
        BackupSnapshotRequest request,
        BackupStorageOptions options,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // Declared outside the try so the catch blocks can tell whether the move already happened
        // (publishedEntry), and so finally can clean up the stage.
        BackupOwnedStage? stage = null;
        BackupEntry? publishedEntry = null;
        BackupCaptureResult? result = null;
        string? cleanupMessage = null;
        // Set by Allocate; a nonzero count only changes the success message.
        int unreadableSlots = 0;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The identity must agree with its own path before any file is opened.
            if (!BackupSourceIdentityRules.Matches(request.Source))
            {
                throw new ArgumentException("来源身份与路径不匹配。", nameof(request));
            }

            // From here on, the normalized path, not request.SourceFile, is the one opened and
            // compared.
            var normalizedSourcePath =
                BackupSourceIdentityRules.NormalizeAbsolutePath(request.SourceFile, true);
            if (!Enum.IsDefined(typeof(BackupKind), request.Kind))
            {
                throw new ArgumentException("备份类型无效。", nameof(request));
            }

            // A pre-save capture must read the drawing at the identity's canonical path, compared
            // case-insensitively.
            if (request.Kind == BackupKind.PreSaveOriginal &&
                !string.Equals(normalizedSourcePath, request.Source.CanonicalPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("保存前版本必须读取对应原 DWG。", nameof(request));
            }

            // An autosave capture is accepted only from a file whose extension is .sv$, in any
            // case.
            if (request.Kind == BackupKind.CompletedAutoSave &&
                !string.Equals(Path.GetExtension(normalizedSourcePath), ".sv$", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("自动保存版本必须来自已完成的 .sv$ 文件。", nameof(request));
            }

            var root = BackupSourceIdentityRules.NormalizeDirectory(options.BackupRoot);
            var index = BackupSourceIdentityRules.NormalizeDirectory(options.IndexDirectory);
            if (options.GateTimeout < TimeSpan.Zero || options.GateTimeout > MaximumGateTimeout)
            {
                throw new ArgumentException("协调等待时间必须位于零到一分钟之间。", nameof(options));
            }

            string sourceDirectory;
            long byteLength;
            string sha256;
            // The share mode does not exclude other writers or deleters. Protection during the
            // copy comes from AcquireSourceLock, which the finally releases with Unlock over
            // 0..long.MaxValue.
            using (var source = new FileStream(
                normalizedSourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                BackupFileSystem.AcquireSourceLock(source, options.GateTimeout, cancellationToken);
                try
                {
                    Checkpoint(BackupCheckpoint.SourceLocked);
                    // The history directory is allocated while the source lock is held. The stage
                    // is created inside it, so the later Directory.Move stays within one
                    // directory.
                    sourceDirectory = BackupSourceDirectoryStore.Allocate(root, request.Source, options.GateTimeout, cancellationToken, out unreadableSlots);
                    // The index directory may not sit inside this source's history directory.
                    if (BackupFileSystem.IsWithin(sourceDirectory, index))
                    {
                        throw new ArgumentException("索引目录不能位于单个来源的历史目录内。", nameof(options));
                    }

                    // CopyLockedSource writes drawing.dwg into the stage and returns the copied
                    // length and the hash of the staged file.
                    stage = BackupOwnedStage.Create(sourceDirectory, sourceDirectory, _nextId);
                    (byteLength, sha256) = CopyLockedSource(source, stage, cancellationToken);
                }
                finally
                {
                    // Runs even when the copy throws. The using block then closes the stream.
                    source.Unlock(0, long.MaxValue);
                }
            }

            // The directory name is the first 16 hex digits of the 32-digit "N" form of the id.
            // For example, id 0123456789abcdef0011223344556677 gives folder 0123456789abcdef.
            var entryDirectory = Path.Combine(sourceDirectory, stage.Id.ToString("N")[..16]);
            var entry = new BackupEntry(
                stage.Id,
                request.Source,
                request.Kind,
                request.CapturedAtUtc.ToUniversalTime(),
                byteLength,
                sha256,
                sourceDirectory,
                entryDirectory,
                Path.Combine(entryDirectory, "drawing.dwg"));
            Checkpoint(BackupCheckpoint.BeforeMetadata);
            cancellationToken.ThrowIfCancellationRequested();
            // The metadata is flushed to disk with Flush(true) before the file closes, so it is
            // durable before publishing.
            using (var metadataFile = stage.CreateFile("entry.json"))
            {
                // The wrapper exists only when a hook is present, and fires MetadataBlockWritten
                // as the codec writes.
                var metadata = _checkpoint is null
                    ? (Stream)metadataFile
                    : new BackupCheckpointStream(
                        metadataFile,
                        () => Checkpoint(BackupCheckpoint.MetadataBlockWritten));
                BackupMetadataCodec.WriteEntry(metadata, entry);
                metadataFile.Flush(true);
            }
            Checkpoint(BackupCheckpoint.AfterMetadata);

            cancellationToken.ThrowIfCancellationRequested();
            stage.PreparePublish();
            // The using var holds the per-source gate until the method returns. It covers the
            // rechecks, the move, the index update and cleanup.
            using var gate = BackupFileSystem.AcquireGate(
                sourceDirectory,
                "source-gate.lock",
                options.GateTimeout,
                cancellationToken);
            Checkpoint(BackupCheckpoint.BeforePublish);
            cancellationToken.ThrowIfCancellationRequested();
            // The manifest is re-read under the gate. If the identity no longer matches, the
            // method throws instead of publishing.
            if (!BackupSourceDirectoryStore.SameIdentity(BackupSourceDirectoryStore.Read(sourceDirectory), request.Source))
            {
                throw new InvalidDataException("来源清单已变化，不发布也不清理。 ");
            }

            var beforePublish = new List<BackupEntry>();
            var beforePublishInvalid = new List<BackupInvalidEntry>();
            var beforePublishProblems = new List<string>();
            // Hashes are skipped here because only the Source of each existing entry matters.
            // Invalid entries are gathered but ignored; only directory-level problems block
            // publishing.
            CollectEntries(
                sourceDirectory,
                beforePublish,
                beforePublishInvalid,
                beforePublishProblems,
                cancellationToken,
                verifyHash: false);
            if (beforePublishProblems.Count != 0)
            {
                throw new InvalidDataException("无法确认历史来源：" + string.Join("；", beforePublishProblems));
            }

            // Every readable existing entry must name the same canonical path. Otherwise this
            // directory's key is shared with another drawing.
            if (beforePublish.Any(item => !string.Equals(
                item.Source.CanonicalPath,
                request.Source.CanonicalPath,
                StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("来源键碰撞：该目录属于另一个 DWG，不发布也不清理。 ");
            }

            stage.ValidateOwnedContents();
            // Both staged files are held open with Read|Delete sharing, which keeps other writers
            // out while the entry is re-read with hash verification. Every stored field must then
            // equal the in-memory entry.
            using (var promotedDrawing = new FileStream(
                stage.PathOf("drawing.dwg"),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            using (var promotedMetadata = new FileStream(
                stage.PathOf("entry.json"),
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            {
                var claimed = BackupMetadataCodec.ReadEntry(
                    sourceDirectory,
                    stage.DirectoryPath,
                    cancellationToken,
                    verifyHash: true,
                    isStaging: true);
                if (claimed.EntryId != entry.EntryId ||
                    !BackupSourceDirectoryStore.SameIdentity(claimed.Source, entry.Source) ||
                    claimed.Kind != entry.Kind ||
                    claimed.CapturedAtUtc != entry.CapturedAtUtc ||
                    claimed.ByteLength != entry.ByteLength ||
                    !string.Equals(claimed.Sha256, entry.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("暂存内容或元数据已变化，不发布也不清理。 ");
                }
            }

            // The move publishes the entry. Setting publishedEntry right after means any later
            // cancellation or failure is still reported as a successful capture.
            Directory.Move(stage.DirectoryPath, entryDirectory);
            stage.MarkPublished();
            publishedEntry = entry;
            Checkpoint(BackupCheckpoint.AfterPublish);
            // The index update runs under the gate. Cleanup runs only if that update succeeded;
            // otherwise cleanup is reported as skipped.
            var indexResult = UpdateIndex(index, sourceDirectory, options.GateTimeout, cancellationToken);
            var cleanupResult = indexResult.Status == BackupStepStatus.Succeeded
                ? Cleanup(sourceDirectory, entry, options.KeepLatestCount, cancellationToken)
                : Skipped("索引未完成，保留既有历史。 ");
            // Unreadable slots do not fail the capture; they only add a count to the message.
            var captureMessage = unreadableSlots == 0
                ? "备份已发布。"
                : $"备份已发布；保留 {unreadableSlots} 个不可信来源槽位，请在历史查询中检查。";
            result = new BackupCaptureResult(entry, Succeeded(captureMessage), indexResult, cleanupResult);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // The filter handles only cancellation of this call's token. The result depends on
            // whether the move already happened.
            result = publishedEntry is null
                ? new BackupCaptureResult(null, Cancelled("采集在发布前取消。"), Skipped("未发布。"), Skipped("未发布。"))
                : new BackupCaptureResult(publishedEntry, Succeeded("备份已发布。"), Cancelled("发布后续步骤取消。"), Skipped("保留既有历史。"));
        }
        catch (Exception error) when (BackupFailures.IsExpected(error))
        {
            // Before the move, Explain may prefix a path-length hint. After the move, the raw
            // message goes to the index step and cleanup is marked skipped.
            result = publishedEntry is null
                ? new BackupCaptureResult(null, Failed("采集或发布失败：" + Explain(error)), Skipped("未发布。"), Skipped("未发布。"))
                : new BackupCaptureResult(publishedEntry, Succeeded("备份已发布。"), Failed("发布后处理失败：" + error.Message), Skipped("保留既有历史。"));
        }
        finally
        {
            // Stage cleanup runs on every path, including the exception paths. Any message it
            // returns is appended to the capture message below.
            cleanupMessage = stage?.Cleanup();
        }

        if (result is null)
        {
            throw new InvalidOperationException("备份操作没有结果。 ");
        }

        if (cleanupMessage is not null)
        {
            // The with expressions rebuild the result and its capture step, changing only the
            // message.
            result = result with
            {
                Capture = result.Capture with { Message = result.Capture.Message + " " + cleanupMessage }
            };
        }

        return result;
    }

    /// <summary>
    /// Gathers source directories from the index and from each root, reads their entries, filters
    /// them by source and time window, and returns them newest first. A failing root or directory
    /// becomes a diagnostic and a bad entry becomes an invalid item. Only the argument checks and
    /// cancellation throw.
    /// </summary>
    public BackupHistoryResult ReadHistory(
        BackupHistoryQuery query,
        CancellationToken cancellationToken = default)
    {
        if (query is null)
        {
            throw new ArgumentNullException(nameof(query));
        }

        if (query.BackupRoots is null)
        {
            throw new ArgumentException("备份根集合不能为空。", nameof(query));
        }

        if (query.Source is not null && !BackupSourceIdentityRules.Matches(query.Source))
        {
            throw new ArgumentException("来源身份与路径不匹配。", nameof(query));
        }

        // Equal bounds are allowed; the filters below treat both bounds as inclusive.
        if (query.FromUtc.HasValue && query.ToUtc.HasValue && query.FromUtc.Value > query.ToUtc.Value)
        {
            throw new ArgumentException("开始时间不能晚于结束时间。", nameof(query));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The case-insensitive set removes duplicates when the index and the root scan find the
        // same directory.
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var invalid = new List<BackupInvalidEntry>();
        var diagnostics = new List<string>();
        if (!string.IsNullOrWhiteSpace(query.IndexDirectory))
        {
            try
            {
                foreach (var known in BackupIndexStore.Read(query.IndexDirectory!))
                {
                    sources.Add(known);
                }

                // A missing index file is only reported as a diagnostic. Whatever Read returned is
                // still used.
                var indexFile = Path.Combine(
                    BackupSourceIdentityRules.NormalizeDirectory(query.IndexDirectory!),
                    "known-roots.v1.json");
                if (!File.Exists(indexFile))
                {
                    diagnostics.Add("备份目录索引不存在；可显式选择备份根重新登记。 ");
                }
            }
            catch (Exception error) when (BackupFailures.IsExpected(error) && !(error is OperationCanceledException))
            {
                diagnostics.Add("索引读取失败：" + error.Message);
            }
        }

        // A failing root is recorded and the loop goes on to the next one.
        foreach (var root in query.BackupRoots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                CollectSourceDirectories(root, query.Source, sources, invalid, cancellationToken);
            }
            catch (Exception error) when (BackupFailures.IsExpected(error) && !(error is OperationCanceledException))
            {
                diagnostics.Add("备份根读取失败：" + root + "；" + error.Message);
            }
        }

        var entries = new List<BackupEntry>();
        // Directories are visited in sorted order so that invalid items and diagnostics come out
        // in a stable order.
        foreach (var directory in sources.OrderBy(path => path, StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourceEntries = new List<BackupEntry>();
            CollectEntries(directory, sourceEntries, invalid, diagnostics, cancellationToken);
            foreach (var candidate in sourceEntries)
            {
                // Directories taken from the index were added without the source filter, so each
                // entry is checked against the requested canonical path here.
                if (query.Source is not null &&
                    !string.Equals(candidate.Source.CanonicalPath, query.Source.CanonicalPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // The query bounds are converted to UTC first. An entry exactly at FromUtc or
                // ToUtc is kept.
                if (query.FromUtc.HasValue && candidate.CapturedAtUtc < query.FromUtc.Value.ToUniversalTime())
                {
                    continue;
                }

                if (query.ToUtc.HasValue && candidate.CapturedAtUtc > query.ToUtc.Value.ToUniversalTime())
                {
                    continue;
                }

                entries.Add(candidate);
            }
        }

        return new BackupHistoryResult(NewestFirst(entries).ToArray(), invalid.ToArray(), diagnostics.ToArray());
    }

    /// <summary>
    /// Scans the given roots without an index and adds to the index each source directory that
    /// holds at least one readable entry. Failures and cancellation are reported in the result,
    /// together with the count already added.
    /// </summary>
    public BackupStepResult RegisterHistoryRoots(
        IReadOnlyList<string> backupRoots,
        string indexDirectory,
        TimeSpan gateTimeout,
        CancellationToken cancellationToken = default)
    {
        if (backupRoots is null)
        {
            throw new ArgumentNullException(nameof(backupRoots));
        }

        var added = 0;
        try
        {
            if (gateTimeout < TimeSpan.Zero || gateTimeout > MaximumGateTimeout)
            {
                throw new ArgumentException("协调等待时间必须位于零到一分钟之间。", nameof(gateTimeout));
            }

            var index = BackupSourceIdentityRules.NormalizeDirectory(indexDirectory);
            var history = ReadHistory(new BackupHistoryQuery(backupRoots), cancellationToken);
            // Only directories with a readable entry appear here, so a directory whose entries are
            // all invalid is not registered.
            var discoveredSources = history.Entries
                .Select(entry => entry.SourceDirectory)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (discoveredSources.Any(source => BackupFileSystem.IsWithin(source, index)))
            {
                throw new ArgumentException("索引目录不能位于来源历史目录内。", nameof(indexDirectory));
            }

            foreach (var source in discoveredSources)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Only calls where Add returns true are counted.
                if (BackupIndexStore.Add(index, source, gateTimeout, cancellationToken))
                {
                    added++;
                }
            }

            // A partial scan reports Failed even after some additions. At most three problems are
            // quoted, diagnostics first.
            if (history.IsPartial)
            {
                var problems = history.Diagnostics
                    .Concat(history.InvalidEntries.Select(entry => entry.Path + "：" + entry.Reason))
                    .Take(3);
                return new BackupStepResult(
                    BackupStepStatus.Failed,
                    $"已登记 {added} 个来源；部分目录或历史不可信：" + string.Join("；", problems),
                    added);
            }

            // When no sources were found, the index is not touched and the result is Skipped.
            return discoveredSources.Length == 0
                ? Skipped("未发现可信的新格式历史，未更改索引。 ")
                : new BackupStepResult(BackupStepStatus.Succeeded, $"已登记 {added} 个来源。", added);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new BackupStepResult(BackupStepStatus.Cancelled, $"重新登记取消；已登记 {added} 个来源。", added);
        }
        catch (Exception error) when (BackupFailures.IsExpected(error))
        {
            return new BackupStepResult(BackupStepStatus.Failed, $"重新登记失败；已登记 {added} 个来源：" + error.Message, added);
        }
    }

    /// <summary>
    /// Copies the locked source into the stage, then hashes the staged file and the source again
    /// and compares them. An empty source is rejected before anything is written.
    /// </summary>
    private (long ByteLength, string Sha256) CopyLockedSource(
        FileStream input,
        BackupOwnedStage stage,
        CancellationToken token)
    {
        // Later length checks compare against this snapshot.
        var initialLength = input.Length;
        if (initialLength <= 0)
        {
            throw new InvalidDataException("源文件为空，不能作为有效备份。 ");
        }

        long copied = 0;
        string stagedHash;
        string sourceHash;
        using (var output = stage.CreateFile("drawing.dwg"))
        {
            var buffer = new byte[CopyBufferSize];
            int read;
            // Cancellation is checked after each block is written, so at most one block is written
            // after cancellation is requested.
            while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
            {
                token.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                copied += read;
                Checkpoint(BackupCheckpoint.CopyBlockWritten);
            }

            token.ThrowIfCancellationRequested();
            output.Flush(true);
        }

        // Both the copied count and the current length must equal the snapshot. For example, a
        // snapshot of 1000 bytes that grows to 1200 during the copy gives copied 1200, which does
        // not equal 1000, so the method throws.
        if (copied != initialLength || input.Length != initialLength)
        {
            throw new IOException("采集期间源文件长度发生变化。 ");
        }

        // The staged file is hashed after the flush, by reading it back from disk, so the hash
        // covers what actually landed in the file.
        using (var staged = new FileStream(
            stage.PathOf("drawing.dwg"),
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read))
        {
            stagedHash = BackupMetadataCodec.Hash(staged, token);
        }

        // Rewinds because the copy loop left the position at the end of the source.
        input.Position = 0;
        sourceHash = BackupMetadataCodec.Hash(input, token);
        // Both the length and the content are checked again, so a same-length edit during the copy
        // is caught by the hash.
        if (input.Length != initialLength || !string.Equals(sourceHash, stagedHash, StringComparison.Ordinal))
        {
            throw new IOException("采集期间源文件内容发生变化。 ");
        }

        return (copied, stagedHash);
    }

    /// <summary>
    /// Reports its own cancellation and expected failures as step results, so the caller always
    /// gets a status.
    /// </summary>
    private BackupStepResult UpdateIndex(
        string indexDirectory,
        string sourceDirectory,
        TimeSpan timeout,
        CancellationToken token)
    {
        try
        {
            Checkpoint(BackupCheckpoint.BeforeIndexUpdate);
            token.ThrowIfCancellationRequested();
            BackupIndexStore.Add(indexDirectory, sourceDirectory, timeout, token);
            return Succeeded("目录索引已更新。 ");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return Cancelled("目录索引更新取消。 ");
        }
        catch (Exception error) when (BackupFailures.IsExpected(error))
        {
            return Failed("目录索引更新失败：" + error.Message);
        }
    }

    /// <summary>
    /// Keeps the published entry plus the maximum - 1 newest other entries. With maximum 3 and
    /// seven older entries, Skip(2) leaves five to delete, so three entries remain. With maximum 1,
    /// every other entry is deleted.
    /// </summary>
    private BackupStepResult Cleanup(
        string sourceDirectory,
        BackupEntry published,
        int maximum,
        CancellationToken token)
    {
        // Zero means unlimited; a negative value is left alone and reported.
        if (maximum == 0)
        {
            return Skipped("配置为不限数量。 ");
        }

        if (maximum < 0)
        {
            return Skipped("保留数量无效，未清理；请修正设置。 ");
        }

        var deleted = 0;
        try
        {
            Checkpoint(BackupCheckpoint.BeforeCleanup);
            token.ThrowIfCancellationRequested();
            var entries = new List<BackupEntry>();
            var invalid = new List<BackupInvalidEntry>();
            var problems = new List<string>();
            // Hashes are verified here, since the default verifyHash is true, so an entry whose
            // content changed becomes invalid and is never deleted.
            CollectEntries(sourceDirectory, entries, invalid, problems, token);
            // Directory-level problems abort cleanup. Invalid entries are kept and only counted in
            // the message.
            if (problems.Count != 0)
            {
                return Failed("读取历史失败，未清理：" + string.Join("；", problems));
            }

            // The published entry must still be discoverable before deleting
            // older versions; this is a final guard before removing history.
            if (!entries.Any(item => item.EntryId == published.EntryId
                && string.Equals(item.EntryDirectory, published.EntryDirectory, StringComparison.OrdinalIgnoreCase)
                && string.Equals(item.Sha256, published.Sha256, StringComparison.Ordinal)))
            {
                return Failed("新发布历史校验失败，未清理既有版本。 ");
            }

            // The published entry is excluded by id whatever its time, and the rest are ordered by
            // NewestFirst.
            var candidates = NewestFirst(entries.Where(item => item.EntryId != published.EntryId))
                .Skip(maximum - 1);
            foreach (var candidate in candidates)
            {
                token.ThrowIfCancellationRequested();
                Checkpoint(BackupCheckpoint.BeforeDeleteEntry);
                token.ThrowIfCancellationRequested();
                // Each candidate is re-read just before deletion and must still match its id and
                // hash, plus the published source key and path. A mismatch throws, which stops the
                // loop.
                var fresh = BackupMetadataCodec.ReadEntry(sourceDirectory, candidate.EntryDirectory, token);
                if (fresh.EntryId != candidate.EntryId ||
                    !string.Equals(fresh.Source.SourceKey, published.Source.SourceKey, StringComparison.Ordinal) ||
                    !string.Equals(fresh.Source.CanonicalPath, published.Source.CanonicalPath, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(fresh.Sha256, candidate.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("待清理历史在复核时发生变化。 ");
                }

                var metadata = Path.Combine(fresh.EntryDirectory, "entry.json");
                // A read-only drawing or metadata file throws, which keeps this entry and ends
                // cleanup with the count so far.
                var attributes = File.GetAttributes(fresh.DrawingPath) | File.GetAttributes(metadata);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                {
                    throw new IOException("待清理版本含只读文件，保留该版本：" + fresh.EntryDirectory);
                }

                // Both files are held open through OpenForDelete while they are deleted.
                using (var drawing = BackupFileSystem.OpenForDelete(fresh.DrawingPath))
                using (var json = BackupFileSystem.OpenForDelete(metadata))
                {
                    token.ThrowIfCancellationRequested();
                    File.Delete(fresh.DrawingPath);
                    File.Delete(metadata);
                }

                // The directory is deleted non-recursively, so an entry directory with any extra
                // content throws IOException and stays in place.
                Directory.Delete(fresh.EntryDirectory, false);
                // The catch blocks report this count of entries already removed.
                deleted++;
            }

            return new BackupStepResult(
                BackupStepStatus.Succeeded,
                $"已清理 {deleted} 个版本；保留不可信项目 {invalid.Count} 个。",
                deleted);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return new BackupStepResult(BackupStepStatus.Cancelled, $"清理取消；已清理 {deleted} 个版本。", deleted);
        }
        catch (Exception error) when (BackupFailures.IsExpected(error))
        {
            return new BackupStepResult(BackupStepStatus.Failed, $"清理失败；已清理 {deleted} 个版本：" + error.Message, deleted);
        }
    }

    /// <summary>
    /// Equal times are ordered by the id's "N" string, compared ordinally and descending, so the
    /// order is deterministic.
    /// </summary>
    private static IOrderedEnumerable<BackupEntry> NewestFirst(IEnumerable<BackupEntry> entries)
    {
        return entries
            .OrderByDescending(entry => entry.CapturedAtUtc)
            .ThenByDescending(entry => entry.EntryId.ToString("N"), StringComparer.Ordinal);
    }

    private static void CollectSourceDirectories(
        string rootPath,
        BackupSourceIdentity? filter,
        HashSet<string> sources,
        List<BackupInvalidEntry> invalid,
        CancellationToken token)
    {
        var root = BackupSourceIdentityRules.NormalizeDirectory(rootPath);
        // A missing root throws, and ReadHistory turns that into a diagnostic.
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException(root);
        }

        var candidates = filter is null
            ? Directory.EnumerateDirectories(root).Where(path => path.EndsWith(".dwg_Backup", StringComparison.OrdinalIgnoreCase))
            : new[] { Path.Combine(root, Path.GetFileName(filter.CanonicalPath) + "_Backup") }.Where(Directory.Exists);
        foreach (var candidate in candidates)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                // A failure at the candidate level records the candidate path, and a failure for
                // one source records that source path. A candidate without k1 is skipped silently.
                BackupFileSystem.RequirePlainDirectory(candidate);
                var k1 = Path.Combine(candidate, "k1");
                if (!Directory.Exists(k1))
                {
                    continue;
                }

                BackupFileSystem.RequirePlainDirectory(k1);
                foreach (var source in Directory.EnumerateFileSystemEntries(k1))
                {
                    token.ThrowIfCancellationRequested();
                    if (string.Equals(Path.GetFileName(source), "a.lock", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    try
                    {
                        // With a filter, a directory is kept only when its stored identity matches
                        // the filter.
                        var identity = BackupSourceDirectoryStore.Read(source);
                        if (filter is null || BackupSourceDirectoryStore.SameIdentity(identity, filter))
                        {
                            sources.Add(source);
                        }
                    }
                    catch (Exception error) when (BackupFailures.IsExpected(error) && !(error is OperationCanceledException))
                    {
                        invalid.Add(new BackupInvalidEntry(source, error.Message));
                    }
                }
            }
            catch (Exception error) when (BackupFailures.IsExpected(error) && !(error is OperationCanceledException))
            {
                invalid.Add(new BackupInvalidEntry(candidate, error.Message));
            }
        }
    }

    /// <summary>
    /// Checks the source manifest, and that the source directory, its parent and its grandparent
    /// are plain directories. It then reads every other child as an entry. Entry failures go to
    /// invalid and directory failures go to diagnostics; cancellation is rethrown.
    /// </summary>
    private static void CollectEntries(
        string sourceDirectory,
        List<BackupEntry> entries,
        List<BackupInvalidEntry> invalid,
        List<string> diagnostics,
        CancellationToken token,
        bool verifyHash = true)
    {
        try
        {
            // The result is discarded; the call is made only so that a bad manifest throws.
            BackupSourceDirectoryStore.Read(sourceDirectory);
            var versionDirectory = Directory.GetParent(sourceDirectory) ?? throw new InvalidDataException("来源目录缺少版本目录。 ");
            var outer = versionDirectory.Parent ?? throw new InvalidDataException("来源目录缺少外层目录。 ");
            BackupFileSystem.RequirePlainDirectory(outer.FullName);
            BackupFileSystem.RequirePlainDirectory(versionDirectory.FullName);
            BackupFileSystem.RequirePlainDirectory(sourceDirectory);
            foreach (var path in Directory.EnumerateFileSystemEntries(sourceDirectory))
            {
                token.ThrowIfCancellationRequested();
                var name = Path.GetFileName(path);
                // The manifest, the gate lock file and any name starting with "~" are not entries.
                if (string.Equals(name, "s.json", StringComparison.Ordinal) ||
                    string.Equals(name, "source-gate.lock", StringComparison.Ordinal) ||
                    name.StartsWith("~", StringComparison.Ordinal))
                {
                    continue;
                }

                try
                {
                    entries.Add(BackupMetadataCodec.ReadEntry(sourceDirectory, path, token, verifyHash));
                }
                catch (Exception error) when (BackupFailures.IsExpected(error) && !(error is OperationCanceledException))
                {
                    invalid.Add(new BackupInvalidEntry(path, error.Message));
                }
            }
        }
        catch (Exception error) when (BackupFailures.IsExpected(error) && !(error is OperationCanceledException))
        {
            diagnostics.Add("来源目录读取失败：" + sourceDirectory + "；" + error.Message);
        }
    }

    private void Checkpoint(BackupCheckpoint checkpoint)
    {
        _checkpoint?.Invoke(checkpoint);
    }

    /// <summary>
    /// A PathTooLongException, or an HResult whose low 16 bits equal 206, gets a hint to choose a
    /// shorter backup root.
    /// </summary>
    private static string Explain(Exception error)
    {
        return error is PathTooLongException || (error.HResult & 0xFFFF) == 206
            ? "备份路径超过当前 CAD 宿主限制，请选择较短的自定义备份根目录。 " + error.Message
            : error.Message;
    }

    /// <summary>
    /// These factories all report a count of 0.
    /// </summary>
    private static BackupStepResult Succeeded(string message) => new(BackupStepStatus.Succeeded, message, 0);

    private static BackupStepResult Skipped(string message) => new(BackupStepStatus.Skipped, message, 0);

    private static BackupStepResult Failed(string message) => new(BackupStepStatus.Failed, message, 0);

    private static BackupStepResult Cancelled(string message) => new(BackupStepStatus.Cancelled, message, 0);
}
