/*
 * Walks DWG library directories depth-first from one or more roots and turns each matching file
 * into a BlockLibraryEntry, along with each child directory when browsing. Browse lists one level
 * and includes directories. Search scans either the current directory or every saved root,
 * descends into subdirectories for any non-default scope, and keeps only DWG files that pass the
 * name filter. Reparse points are never entered, and file-system errors on a directory or an item
 * become diagnostics instead of exceptions. Directories, entries and diagnostics are each capped,
 * and reaching the directory or entry cap marks the result truncated.
 */
using Alrato.CAD.Kit.Blocks.Library.Calculation;
using Alrato.CAD.Kit.Blocks.Library.Models;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;

namespace Alrato.CAD.Kit.Blocks.Library.Services
{
    /// <summary>
    /// Enumerates one hierarchical DWG library level, or explicit
    /// search while retaining the browser's file-level diagnostics.
    /// </summary>
    public sealed class BlockLibraryCatalog
    {
        /// <summary>
        /// Default record limit for one browsing window.
        /// </summary>
        public const int DefaultEntryLimit = 20000;
        /// <summary>
        /// Caps the distinct directories visited in one scan: the directory that would be number
        /// 50001 is not read, and the scan ends truncated.
        /// </summary>
        private const int DirectoryLimit = 50000;
        /// <summary>
        /// Stored diagnostics stop at this many, followed by one trailing omission notice.
        /// </summary>
        private const int DiagnosticLimit = 200;
        private readonly int _entryLimit;

        /// <param name="entryLimit">Maximum number of entries returned.</param>
        public BlockLibraryCatalog(int entryLimit = DefaultEntryLimit)
        {
            // With a limit of zero, the first matching entry would already mark the scan
            // truncated, so values below one are refused.
            if (entryLimit < 1)
                throw new System.ArgumentOutOfRangeException(nameof(entryLimit));
            _entryLimit = entryLimit;
        }

        /// <param name="directory">Directory to scan. Links and file errors
        /// are recorded instead of thrown.</param>
        public BlockLibraryScan Browse(string directory,
            CancellationToken cancellationToken = default) =>
            Scan(new[] { BlockLibraryPaths.Normalize(directory) }, false, true,
                new BlockLibraryFilter(""), cancellationToken);

        /// <param name="roots">Top-level saved directories.</param>
        /// <param name="currentDirectory">Current-tree root.</param>
        /// <param name="query">Name filter for the search scope.</param>
        /// <param name="scope">Current tree or every saved library.</param>
        public BlockLibraryScan Search(IReadOnlyList<string> roots,
            string currentDirectory, string query, BlockLibrarySearchScope scope,
            CancellationToken cancellationToken = default)
        {
            if (roots == null)
                throw new ArgumentNullException(nameof(roots));
            // Refuses integers cast to the enum that match no declared member, so the scope tests
            // below only ever see real members.
            if (!Enum.IsDefined(typeof(BlockLibrarySearchScope), scope))
                throw new ArgumentOutOfRangeException(nameof(scope));
            // AllLibraries searches every saved root; any other scope searches only the current
            // directory.
            var searchRoots = scope == BlockLibrarySearchScope.AllLibraries
                ? roots
                : new[] { currentDirectory };
            var normalized = searchRoots.Select(BlockLibraryPaths.Normalize)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Recursion is on for every scope except the enum's zero value, and search results
            // never include directories.
            return Scan(normalized, scope != default(BlockLibrarySearchScope),
                false, new BlockLibraryFilter(query), cancellationToken);
        }

        private BlockLibraryScan Scan(IEnumerable<string> roots, bool recursive,
            bool includeDirectories, BlockLibraryFilter filter,
            CancellationToken cancellation)
        {
            var entries = new List<BlockLibraryEntry>();
            var diagnostics = new List<string>();
            // Keys compare case-insensitively, so a directory reached twice, for example as a root
            // and again inside another root, is scanned once.
            var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Stack's constructor pushes in order, so reversing makes the first root pop first:
            // for roots A and B, all of A's tree is read before B.
            var pending = new Stack<string>(roots.Reverse());
            var truncated = false;
            while (pending.Count > 0 && !truncated)
            {
                // Cancellation throws OperationCanceledException, which IsFileError does not
                // match, so it leaves Scan instead of becoming a diagnostic.
                cancellation.ThrowIfCancellationRequested();
                var directory = pending.Pop();
                if (!visited.Add(directory))
                    continue;
                // Counted after Add, so at most DirectoryLimit directories are ever read.
                if (visited.Count > DirectoryLimit)
                {
                    truncated = true;
                    break;
                }

                try
                {
                    // Only a root can be a link here, because child reparse points are filtered
                    // out before being pushed.
                    if (IsLink(directory))
                    {
                        Record(directory, "重解析点未遍历", diagnostics);
                        continue;
                    }

                    // An error raised while enumerating, even partway through, reaches the outer
                    // catch and is recorded against the whole directory; entries already added
                    // stay.
                    foreach (var item in Directory.EnumerateFileSystemEntries(directory))
                    {
                        cancellation.ThrowIfCancellationRequested();
                        // Per-item failures are recorded against the item, so the rest of the
                        // directory is still read.
                        try
                        {
                            var attributes = File.GetAttributes(item);
                            if ((attributes & FileAttributes.ReparsePoint) != 0)
                            {
                                Record(item, "重解析点未遍历", diagnostics);
                                continue;
                            }

                            var isDirectory = (attributes & FileAttributes.Directory) != 0;
                            // Subdirectories are queued before the filter test, so a search
                            // descends through folders whose own names do not match.
                            if (isDirectory && recursive)
                                pending.Push(item);
                            // Browsing lists child directories for drilling
                            // into; search lists DWG files only.
                            if (isDirectory
                                ? !includeDirectories
                                : !string.Equals(Path.GetExtension(item),
                                    ".dwg", StringComparison.OrdinalIgnoreCase))
                                continue;

                            var file = isDirectory ? null : new FileInfo(item);
                            var displayName = Path.GetFileName(item);
                            // The parsed Name fills DisplayName and the parsed Size fills
                            // Category; directories get zero length and timestamp.
                            var names = BlockLibraryNames.Parse(displayName, isDirectory);
                            var entry = new BlockLibraryEntry(
                                item, displayName, names.Name, names.Size,
                                isDirectory, file?.Length ?? 0,
                                file?.LastWriteTimeUtc.Ticks ?? 0);
                            if (!filter.Matches(entry))
                                continue;
                            // Checked only once a further match exists: with a limit of 3 and
                            // exactly 3 matches nothing is truncated, but a fourth match sets the
                            // flag.
                            if (entries.Count == _entryLimit)
                            {
                                truncated = true;
                                // This leaves the item loop only; the while condition then ends
                                // the directory loop.
                                break;
                            }
                            entries.Add(entry);
                        }
                        catch (Exception ex) when (IsFileError(ex))
                        {
                            Record(item, ex.Message, diagnostics);
                        }
                    }
                }
                catch (Exception ex) when (IsFileError(ex))
                {
                    Record(directory, ex.Message, diagnostics);
                }
            }

            // Sorting follows collection, so a truncated result is the sorted set of entries found
            // in traversal order, not the first entries in sorted order.
            entries.Sort(BlockLibraryNames.Comparer);
            if (truncated)
                Record("扫描", "已达到条目或目录上限，请缩小范围；当前结果不完整", diagnostics);
            System.Diagnostics.Debug.WriteLine(
                $"[Alrato.CAD.Kit.Library] scanned={visited.Count} entries={entries.Count} diagnostics={diagnostics.Count} truncated={truncated}");
            return new BlockLibraryScan(entries.AsReadOnly(), diagnostics.AsReadOnly(), truncated);
        }

        private static bool IsLink(string path) =>
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

        /// <summary>
        /// Shared filter for both catch blocks; any other exception propagates to the caller.
        /// </summary>
        internal static bool IsFileError(Exception exception) =>
            exception is IOException or UnauthorizedAccessException or SecurityException;

        private static void Record(string path, string reason,
            List<string> diagnostics)
        {
            System.Diagnostics.Debug.WriteLine(
                $"[Alrato.CAD.Kit.Library] {path}: {reason}");
            // The first 200 messages are kept, the 201st call adds an omission notice, and later
            // calls add nothing, though every call still goes to debug output.
            if (diagnostics.Count < DiagnosticLimit)
                diagnostics.Add($"{path}：{reason}");
            else if (diagnostics.Count == DiagnosticLimit)
                diagnostics.Add("其余诊断已省略，请缩小范围后重试。");
        }
    }
}
