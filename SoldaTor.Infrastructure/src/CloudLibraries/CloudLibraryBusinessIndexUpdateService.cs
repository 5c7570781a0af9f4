/*
 * Plans and applies updates to two Excel master indexes from newly added resource pairs, each pair
 * being a DWG file and a one-row Excel file named by its id in a library folder. TryCreatePlan
 * reads a local change set, picks per library the new ids whose two files both exist, and notes
 * which item Excel files hold an id different from their file name. UpdateIndexes takes that plan,
 * merges each item's row into an in-memory copy of its index, writes the index and any id-aligned
 * item files into a per-call transaction folder and validates them. Only then does it swap them
 * over the originals with File.Replace, keeping timestamped backups. If anything fails inside that
 * work, already-replaced files are restored from their backups and a single
 * CloudLibraryContractException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using MiniExcelLibs;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>
    /// Result of TryCreatePlan and input to UpdateIndexes; it holds one entry per master index that
    /// has at least one new resource.
    /// </summary>
    public sealed class CloudLibraryBusinessIndexUpdatePlan
    {
        public List<CloudLibraryBusinessIndexUpdate> Indexes { get; set; }
            = new List<CloudLibraryBusinessIndexUpdate>();

        /// <summary>
        /// Total ids over all indexes, reported back as UpdatedResourceCount.
        /// </summary>
        public int ResourceCount
        {
            get { return Indexes.Sum(index => index.ResourceIds.Count); }
        }

        /// <summary>
        /// Total item files whose id cell will be rewritten to match their file name, reported as
        /// AlignedItemIdCount.
        /// </summary>
        public int ItemIdAlignmentCount
        {
            get { return Indexes.Sum(index => index.ItemIdsToAlign.Count); }
        }

        /// <summary>
        /// Joins one display name and count per index with the Chinese enumeration comma, for
        /// example two entries give "节点 2 项、收边 1 项".
        /// </summary>
        public string ResourceSummary
        {
            get
            {
                return string.Join("、", Indexes.Select(index => string.Format(
                    "{0} {1} 项",
                    index.DisplayName,
                    index.ResourceIds.Count)));
            }
        }
    }

    /// <summary>
    /// Per-index slice of a plan: the library folder, the index file path relative to the working
    /// copy, the id column aliases, the ids to merge and the subset whose item Excel id must be
    /// aligned.
    /// </summary>
    public sealed class CloudLibraryBusinessIndexUpdate
    {
        public string Root { get; set; } = string.Empty;

        public string IndexPath { get; set; } = string.Empty;

        public string DisplayName { get; set; } = string.Empty;

        /// <summary>
        /// Copied from the definition; order matters because FindHeader and GetValue take the first
        /// alias that matches.
        /// </summary>
        public List<string> IdAliases { get; set; } = new List<string>();

        /// <summary>
        /// Sorted ordinally and distinct ignoring case, as built by TryCreatePlan.
        /// </summary>
        public List<string> ResourceIds { get; set; } = new List<string>();

        public List<string> ItemIdsToAlign { get; set; } = new List<string>();
    }

    /// <summary>
    /// Counts are taken from the plan, not recounted from the written files; BackupPaths lists one
    /// entry per replaced file, aligned item files included.
    /// </summary>
    public sealed class CloudLibraryBusinessIndexUpdateResult
    {
        public int UpdatedIndexCount { get; set; }

        public int UpdatedResourceCount { get; set; }

        public int AlignedItemIdCount { get; set; }

        public List<string> UpdatedIndexPaths { get; set; } = new List<string>();

        public List<string> BackupPaths { get; set; } = new List<string>();
    }

    /// <summary>
    /// Stateless apart from the fixed Definitions table, so one instance can serve any number of
    /// working copies.
    /// </summary>
    public sealed class CloudLibraryBusinessIndexUpdateService
    {
        /// <summary>
        /// One entry per library: folder root, index path relative to the working copy, display
        /// name and id column aliases in priority order.
        /// </summary>
        private static readonly IndexDefinition[] Definitions = new IndexDefinition[]
        {
            new IndexDefinition(
                "JieDianLibrary",
                "JieDianLibrary/JieDianLibrary.xlsx",
                "节点",
                new[] { "节点编号", "Id", "ID", "NodeId" }),
            new IndexDefinition(
                "ShouBianLibrary",
                "ShouBianLibrary/ShouBianLibrary.xlsx",
                "收边",
                new[] { "收边编号", "Id", "ID", "ShouBianId" })
        };

        /// <summary>
        /// Returns false with a null plan when nothing qualifies; throws only on a null change set
        /// or a blank working copy path.
        /// </summary>
        public bool TryCreatePlan(
            CloudLibraryLocalChangeSet changes,
            string workingCopyPath,
            out CloudLibraryBusinessIndexUpdatePlan plan)
        {
            if (changes == null) throw new ArgumentNullException("changes");
            if (string.IsNullOrWhiteSpace(workingCopyPath)) throw new ArgumentNullException("workingCopyPath");

            plan = null;
            // Any missing file in the change set blocks planning altogether rather than producing
            // a partial plan.
            if (changes.MissingCount > 0) return false;

            // Both sets ignore case, so a change to "JieDianLibrary/n1.DWG" is matched against a
            // baseline entry "JieDianLibrary/N1.dwg".
            var baselinePaths = new HashSet<string>(
                changes.BaselineFiles.Select(file => file.Path),
                StringComparer.OrdinalIgnoreCase);
            var changedPaths = new HashSet<string>(
                changes.Changes.Select(change => change.Path),
                StringComparer.OrdinalIgnoreCase);
            var indexes = new List<CloudLibraryBusinessIndexUpdate>();

            foreach (var definition in Definitions)
            {
                // An index file that is itself locally edited is skipped, so the service never
                // merges into an index the user is also changing by hand.
                if (changedPaths.Contains(definition.IndexPath)) continue;

                // Keeps an id only if at least one of its two files is absent from the baseline;
                // an id whose DWG and XLSX are both in the baseline is an edit of an existing
                // resource and is left out.
                var ids = changes.Changes
                    .Where(change => change.Kind != CloudLibraryLocalChangeKind.Missing)
                    .Select(change => TryGetResourceId(change.Path, definition.Root))
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Select(id => id)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Where(id => !baselinePaths.Contains(definition.Root + "/" + id + ".dwg")
                        || !baselinePaths.Contains(definition.Root + "/" + id + ".xlsx"))
                    .OrderBy(id => id, StringComparer.Ordinal)
                    .ToList();
                // No new resources for this library, so no index entry is created for it.
                if (ids.Count == 0) continue;

                var indexPath = CloudLibraryPath.GetAbsolutePath(workingCopyPath, definition.IndexPath);
                if (!File.Exists(indexPath)) continue;

                // Every new id needs both its DWG and its XLSX on disk; one incomplete pair drops
                // the whole library from the plan, not just that id.
                var allPairsExist = ids.All(id =>
                    File.Exists(CloudLibraryPath.GetAbsolutePath(
                        workingCopyPath,
                        definition.Root + "/" + id + ".dwg"))
                    && File.Exists(CloudLibraryPath.GetAbsolutePath(
                        workingCopyPath,
                        definition.Root + "/" + id + ".xlsx")));
                if (!allPairsExist) continue;

                // Ids whose item Excel holds a different id value; UpdateIndexes rewrites those
                // files so their id cell equals the file name.
                var itemIdsToAlign = new List<string>();
                foreach (var id in ids)
                {
                    // An item file that cannot be read here is left out of the alignment list;
                    // UpdateIndexes reads it again and reports the problem there.
                    try
                    {
                        var relativePath = definition.Root + "/" + id + ".xlsx";
                        var itemPath = CloudLibraryPath.GetAbsolutePath(workingCopyPath, relativePath);
                        var item = ReadSingleResourceRow(
                            itemPath,
                            relativePath,
                            id,
                            definition.IdAliases);
                        if (!string.Equals(item.ActualId, id, StringComparison.OrdinalIgnoreCase))
                            itemIdsToAlign.Add(id);
                    }
                    catch
                    {
                    }
                }

                indexes.Add(new CloudLibraryBusinessIndexUpdate
                {
                    Root = definition.Root,
                    IndexPath = definition.IndexPath,
                    DisplayName = definition.DisplayName,
                    IdAliases = definition.IdAliases.ToList(),
                    ResourceIds = ids,
                    ItemIdsToAlign = itemIdsToAlign
                });
            }

            // Succeeds only if at least one library produced an entry.
            if (indexes.Count == 0) return false;
            plan = new CloudLibraryBusinessIndexUpdatePlan { Indexes = indexes };
            return true;
        }

        /// <summary>
        /// Expects a plan from TryCreatePlan on the same working copy; item files are read again
        /// and checked against that plan before anything is written.
        /// </summary>
        public CloudLibraryBusinessIndexUpdateResult UpdateIndexes(
            string workingCopyPath,
            CloudLibraryBusinessIndexUpdatePlan plan)
        {
            if (string.IsNullOrWhiteSpace(workingCopyPath)) throw new ArgumentNullException("workingCopyPath");
            if (plan == null || plan.Indexes.Count == 0)
                throw new ArgumentException("没有需要更新的主索引。", "plan");

            // The transaction folder sits inside the working copy so prepared files share a volume
            // with the originals, which File.Replace needs.
            var repositoryRoot = Path.GetFullPath(workingCopyPath);
            var transactionRoot = Path.Combine(
                repositoryRoot,
                ".soldator",
                "index-update",
                Guid.NewGuid().ToString("N"));
            // Backups go to a shared folder outside the transaction folder, so they survive the
            // cleanup in finally.
            var backupRoot = Path.Combine(repositoryRoot, ".soldator", "index-backups");
            Directory.CreateDirectory(transactionRoot);
            Directory.CreateDirectory(backupRoot);

            var prepared = new List<PreparedFile>();
            var replaced = new List<PreparedFile>();
            try
            {
                // All indexes are fully prepared and validated before any original is touched, so
                // a preparation error leaves every business file unchanged.
                foreach (var index in plan.Indexes)
                    prepared.AddRange(PrepareIndex(repositoryRoot, transactionRoot, backupRoot, index));

                // Each File.Replace moves the original to its backup path and puts the prepared
                // file in its place; replaced records which originals now need restoring if a
                // later swap fails.
                foreach (var pair in prepared)
                {
                    File.Replace(pair.PreparedPath, pair.OriginalPath, pair.BackupPath);
                    replaced.Add(pair);
                }

                return new CloudLibraryBusinessIndexUpdateResult
                {
                    UpdatedIndexCount = plan.Indexes.Count,
                    UpdatedResourceCount = plan.ResourceCount,
                    AlignedItemIdCount = plan.ItemIdAlignmentCount,
                    UpdatedIndexPaths = plan.Indexes.Select(index => index.IndexPath).ToList(),
                    BackupPaths = prepared.Select(item => item.BackupPath).ToList()
                };
            }
            catch (Exception error)
            {
                var recoveryErrors = new List<string>();
                // Restores in reverse replacement order by copying each backup over its original;
                // a restore failure is recorded and the loop goes on with the rest.
                foreach (var pair in Enumerable.Reverse(replaced.ToArray()))
                {
                    try { File.Copy(pair.BackupPath, pair.OriginalPath, true); }
                    catch (Exception recoveryError)
                    {
                        recoveryErrors.Add(pair.RelativePath + ": " + recoveryError.Message);
                    }
                }
                // The message says either that the business files are unchanged or restored, or
                // lists each file whose restore failed.
                var restoredSuffix = recoveryErrors.Count == 0
                    ? "正式业务 Excel 未改变，或已从备份恢复。"
                    : "以下业务 Excel 自动恢复失败："
                        + string.Join("；", recoveryErrors);
                throw new CloudLibraryContractException(
                    "更新主索引失败：" + error.Message + " " + restoredSuffix);
            }
            finally
            {
                // Runs on success and failure alike; only the per-call transaction folder is
                // removed, backups stay.
                TryDeleteGeneratedTransactionDirectory(transactionRoot);
            }
        }

        /// <summary>
        /// Returns the files to swap for one index: aligned item Excel files first, then the
        /// rewritten index itself, each with its own backup path.
        /// </summary>
        private static IReadOnlyList<PreparedFile> PrepareIndex(
            string workingCopyPath,
            string transactionRoot,
            string backupRoot,
            CloudLibraryBusinessIndexUpdate index)
        {
            var absoluteIndexPath = CloudLibraryPath.GetAbsolutePath(workingCopyPath, index.IndexPath);
            if (!File.Exists(absoluteIndexPath))
                throw new CloudLibraryContractException("主索引不存在：" + index.IndexPath);

            var workbook = ReadWorkbook(absoluteIndexPath, index.IndexPath);
            if (workbook.Rows.Count == 0)
                throw new CloudLibraryContractException("主索引没有可读取的数据行：" + index.IndexPath);
            // The first alias found among the index headers becomes the single id column written
            // for every merged resource.
            string mainIdHeader = FindHeader(workbook.Headers, index.IdAliases);
            if (mainIdHeader == null)
            {
                throw new CloudLibraryContractException(
                    "主索引缺少编号列（" + string.Join("/", index.IdAliases) + "）：" + index.IndexPath);
            }

            var result = new List<PreparedFile>();
            var transactionIndexDirectory = Path.Combine(transactionRoot, index.Root);
            Directory.CreateDirectory(transactionIndexDirectory);

            // Each resource needs its DWG on disk and exactly one non-empty id row in its item
            // Excel, otherwise the whole update stops.
            foreach (var resourceId in index.ResourceIds)
            {
                var itemRelativePath = index.Root + "/" + resourceId + ".dwg";
                var itemAbsolutePath = CloudLibraryPath.GetAbsolutePath(workingCopyPath, itemRelativePath);
                if (!File.Exists(itemAbsolutePath))
                    throw new CloudLibraryContractException("配套 DWG 不存在：" + itemRelativePath);

                var metadataRelativePath = index.Root + "/" + resourceId + ".xlsx";
                var metadataAbsolutePath = CloudLibraryPath.GetAbsolutePath(
                    workingCopyPath,
                    metadataRelativePath);
                var item = ReadSingleResourceRow(
                    metadataAbsolutePath,
                    metadataRelativePath,
                    resourceId,
                    index.IdAliases);
                // An id mismatch is accepted only if the plan already recorded it; a mismatch that
                // appeared after planning means the file changed and the user must check again.
                if (!string.Equals(item.ActualId, resourceId, StringComparison.OrdinalIgnoreCase))
                {
                    if (!index.ItemIdsToAlign.Contains(
                        resourceId,
                        StringComparer.OrdinalIgnoreCase))
                    {
                        throw new CloudLibraryContractException(
                            "单项 Excel 编号在检查后发生变化，请重新检测并确认："
                            + metadataRelativePath);
                    }
                    result.Add(PrepareAlignedItemExcel(
                        metadataAbsolutePath,
                        metadataRelativePath,
                        item,
                        transactionIndexDirectory,
                        backupRoot,
                        index.Root));
                }

                // Adds the item's columns to the index, but drops its other id alias columns, so
                // an item using "Id" does not add a second id column next to "节点编号".
                MergeHeaders(
                    workbook.Headers,
                    item.Headers.Where(header =>
                        !IsAlias(header, index.IdAliases)
                        || string.Equals(header, mainIdHeader, StringComparison.OrdinalIgnoreCase)));

                // Matches on the first id alias present in each row, ignoring case and surrounding
                // spaces.
                var existingRows = workbook.Rows
                    .Where(row => string.Equals(
                        GetValue(row, index.IdAliases),
                        resourceId,
                        StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (existingRows.Count > 1)
                {
                    throw new CloudLibraryContractException(
                        "主索引中编号“" + resourceId + "”重复：" + index.IndexPath);
                }

                // A new row starts with every known header set to an empty string; an existing row
                // is updated in place inside the workbook.
                var targetRow = existingRows.Count == 0
                    ? CreateEmptyRow(workbook.Headers)
                    : existingRows[0];
                // Item values overwrite the index row column by column; id alias columns are
                // skipped and the id is then written once under the main id header.
                foreach (var value in item.Values)
                {
                    if (!IsAlias(value.Key, index.IdAliases))
                        targetRow[value.Key] = value.Value;
                }
                targetRow[mainIdHeader] = resourceId;

                if (existingRows.Count == 0) workbook.Rows.Add(targetRow);
            }

            // Columns added by merged items are missing from older rows; this fills them with
            // empty strings so every row carries every header before saving.
            NormalizeRows(workbook);
            string preparedPath = Path.Combine(
                transactionIndexDirectory,
                Path.GetFileName(absoluteIndexPath));
            MiniExcel.SaveAs(
                preparedPath,
                workbook.Rows,
                printHeader: true,
                sheetName: "Sheet1",
                excelType: ExcelType.UNKNOWN);
            // Reads the saved file back so a write problem is caught before any original is
            // replaced.
            ValidatePreparedIndex(preparedPath, index);

            result.Add(new PreparedFile(
                index.IndexPath,
                absoluteIndexPath,
                preparedPath,
                CreateBackupPath(backupRoot, index.Root, absoluteIndexPath)));
            return result;
        }

        /// <summary>
        /// Returns the item's headers, its values with the id column forced to expectedId, and the
        /// id actually found in the file for comparison.
        /// </summary>
        private static ResourceRow ReadSingleResourceRow(
            string itemPath,
            string itemRelativePath,
            string expectedId,
            IReadOnlyCollection<string> idAliases)
        {
            if (!File.Exists(itemPath))
                throw new CloudLibraryContractException("单项 Excel 不存在：" + itemRelativePath);

            var workbook = ReadWorkbook(itemPath, itemRelativePath);
            var idHeader = FindHeader(workbook.Headers, idAliases);
            if (idHeader == null)
            {
                throw new CloudLibraryContractException(
                    "单项 Excel 缺少编号列（"
                    + string.Join("/", idAliases)
                    + "）：" + itemRelativePath);
            }
            // Rows with a blank id are ignored, so trailing empty rows do not count; exactly one
            // row must remain.
            var rows = workbook.Rows
                .Select(row => new
                {
                    Row = row,
                    Id = GetValue(row, idAliases)
                })
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .ToList();
            if (rows.Count != 1)
            {
                throw new CloudLibraryContractException(
                    rows.Count == 0
                        ? "单项 Excel 没有有效资源行：" + itemRelativePath
                        : "单项 Excel 必须只包含一条资源记录：" + itemRelativePath);
            }

            var values = new Dictionary<string, object>(
                rows[0].Row,
                StringComparer.OrdinalIgnoreCase);
            // The id column found by FindHeader is overwritten, so later merging and alignment
            // always use the file-name id.
            values[idHeader] = expectedId;
            return new ResourceRow(workbook.Headers, values, rows[0].Id);
        }

        /// <summary>
        /// Writes a one-row copy of the item Excel whose id cell already holds the expected id,
        /// into the transaction folder under the same file name.
        /// </summary>
        private static PreparedFile PrepareAlignedItemExcel(
            string itemPath,
            string itemRelativePath,
            ResourceRow item,
            string preparedDirectory,
            string backupRoot,
            string root)
        {
            var preparedPath = Path.Combine(
                preparedDirectory,
                Path.GetFileName(itemPath));
            // Starting from the header list keeps every item column, including ones whose value in
            // the read row was absent.
            var alignedRow = CreateEmptyRow(item.Headers);
            foreach (var pair in item.Values)
                alignedRow[pair.Key] = pair.Value;
            MiniExcel.SaveAs(
                preparedPath,
                new List<Dictionary<string, object>> { alignedRow },
                printHeader: true,
                sheetName: "Sheet1",
                excelType: ExcelType.UNKNOWN);
            return new PreparedFile(
                itemRelativePath,
                itemPath,
                preparedPath,
                CreateBackupPath(backupRoot, root, itemPath));
        }

        /// <summary>
        /// Checks that the id column survived the save and that each planned id appears in exactly
        /// one row; any other count aborts the update.
        /// </summary>
        private static void ValidatePreparedIndex(
            string preparedPath,
            CloudLibraryBusinessIndexUpdate index)
        {
            var workbook = ReadWorkbook(preparedPath, index.IndexPath);
            string idHeader = FindHeader(workbook.Headers, index.IdAliases);
            if (idHeader == null)
            {
                throw new CloudLibraryContractException(
                    "更新后的主索引缺少编号列：" + index.IndexPath);
            }
            foreach (var resourceId in index.ResourceIds)
            {
                var count = workbook.Rows.Count(row =>
                    string.Equals(
                        GetValue(row, new[] { idHeader }),
                        resourceId,
                        StringComparison.OrdinalIgnoreCase));
                if (count != 1)
                {
                    throw new CloudLibraryContractException(
                        "更新后的主索引未唯一包含编号“"
                        + resourceId
                        + "”："
                        + index.IndexPath);
                }
            }
        }

        /// <summary>
        /// Reads the first sheet with its first row as headers; every other failure is wrapped into
        /// a CloudLibraryContractException naming displayPath.
        /// </summary>
        private static WorkbookRows ReadWorkbook(string path, string displayPath)
        {
            try
            {
                var rows = MiniExcel.Query(path, true)
                    .Cast<IDictionary<string, object>>()
                    .Select(source => new Dictionary<string, object>(
                        source,
                        StringComparer.OrdinalIgnoreCase))
                    .ToList();
                var headers = new List<string>();
                // Headers are the union of all row keys in first-seen order, compared ignoring
                // case.
                foreach (var row in rows) MergeHeaders(headers, row.Keys);
                if (headers.Count == 0)
                    throw new CloudLibraryContractException("Excel 没有可读取的表头或数据：" + displayPath);
                return new WorkbookRows(headers, rows);
            }
            catch (CloudLibraryContractException)
            {
                throw;
            }
            catch (Exception error)
            {
                throw new CloudLibraryContractException(
                    "Excel 无法读取：" + displayPath + "；" + error.Message);
            }
        }

        /// <summary>
        /// Alias order wins over header order: with both "节点编号" and "Id" present, "节点编号" is
        /// returned for the JieDian aliases.
        /// </summary>
        private static string FindHeader(IEnumerable<string> headers, IEnumerable<string> aliases)
        {
            foreach (var alias in aliases)
            {
                var match = headers.FirstOrDefault(candidate =>
                    string.Equals(candidate, alias, StringComparison.OrdinalIgnoreCase));
                if (match != null) return match;
            }
            return null;
        }

        private static bool IsAlias(string header, IEnumerable<string> aliases)
        {
            return aliases.Any(alias => string.Equals(header, alias, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns the trimmed text of the first alias key present, even if that value is blank; a
        /// row with none of the aliases yields an empty string.
        /// </summary>
        private static string GetValue(
            IReadOnlyDictionary<string, object> row,
            IEnumerable<string> aliases)
        {
            foreach (var alias in aliases)
            {
                object value;
                if (row.TryGetValue(alias, out value))
                    return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            }
            return string.Empty;
        }

        private static void MergeHeaders(ICollection<string> headers, IEnumerable<string> additions)
        {
            foreach (var header in additions) AddHeader(headers, header);
        }

        /// <summary>
        /// Blank names and names already present ignoring case are skipped, so "ID" is not added
        /// next to "Id".
        /// </summary>
        private static void AddHeader(ICollection<string> headers, string header)
        {
            if (string.IsNullOrWhiteSpace(header) || headers.Any(existing =>
                string.Equals(existing, header, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            headers.Add(header);
        }

        private static Dictionary<string, object> CreateEmptyRow(IEnumerable<string> headers)
        {
            return headers.ToDictionary(
                header => header,
                _ => (object)string.Empty,
                StringComparer.OrdinalIgnoreCase);
        }

        private static void NormalizeRows(WorkbookRows workbook)
        {
            foreach (var row in workbook.Rows)
            {
                foreach (var header in workbook.Headers)
                {
                    if (!row.ContainsKey(header)) row[header] = string.Empty;
                }
            }
        }

        /// <summary>
        /// Maps a change path to an id only for a file directly under root with a .dwg or .xlsx
        /// extension: "JieDianLibrary/N01.dwg" gives "N01", while "JieDianLibrary/a/N01.dwg" or
        /// "JieDianLibrary/N01.pdf" give null.
        /// </summary>
        private static string TryGetResourceId(string path, string root)
        {
            var prefix = root + "/";
            // The root prefix is compared case-sensitively, unlike the extension check.
            if (!path.StartsWith(prefix, StringComparison.Ordinal)) return null;
            var remaining = path.Substring(prefix.Length);
            if (remaining.Contains("/")) return null;
            var extension = Path.GetExtension(remaining);
            if (!string.Equals(extension, ".dwg", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            var id = Path.GetFileNameWithoutExtension(remaining);
            return string.IsNullOrWhiteSpace(id) ? null : id;
        }

        /// <summary>
        /// Builds backupRoot/root/name-time-suffix.xlsx, with local time to the millisecond plus
        /// the first eight hex digits of a new GUID, so two backups of the same file made in the
        /// same millisecond still differ.
        /// </summary>
        private static string CreateBackupPath(string backupRoot, string root, string sourcePath)
        {
            var rootDirectory = Path.Combine(backupRoot, root);
            Directory.CreateDirectory(rootDirectory);
            var timestamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
            var suffix = Guid.NewGuid().ToString("N").Substring(0, 8);
            return Path.Combine(
                rootDirectory,
                Path.GetFileNameWithoutExtension(sourcePath) + "-" + timestamp + "-" + suffix + ".xlsx");
        }

        private static void TryDeleteGeneratedTransactionDirectory(string transactionRoot)
        {
            try
            {
                if (Directory.Exists(transactionRoot))
                    Directory.Delete(transactionRoot, true);
            }
            catch
            {
                // A failed cleanup leaves an internal generated directory only; business files are not affected.
            }
        }

        /// <summary>
        /// Fixed description of one library, used only to fill the Definitions table.
        /// </summary>
        private sealed class IndexDefinition
        {
            public IndexDefinition(
                string root,
                string indexPath,
                string displayName,
                IReadOnlyCollection<string> idAliases)
            {
                Root = root;
                IndexPath = indexPath;
                DisplayName = displayName;
                IdAliases = idAliases;
            }

            public string Root { get; }
            public string IndexPath { get; }
            public string DisplayName { get; }
            public IReadOnlyCollection<string> IdAliases { get; }
        }

        /// <summary>
        /// Headers and Rows are mutable lists that PrepareIndex changes in place before saving.
        /// </summary>
        private sealed class WorkbookRows
        {
            public WorkbookRows(
                List<string> headers,
                List<Dictionary<string, object>> rows)
            {
                Headers = headers;
                Rows = rows;
            }

            public List<string> Headers { get; }
            public List<Dictionary<string, object>> Rows { get; }
        }

        /// <summary>
        /// Values hold the item row with its id column already set to the expected id, while
        /// ActualId keeps the trimmed id read from the file.
        /// </summary>
        private sealed class ResourceRow
        {
            public ResourceRow(
                IReadOnlyList<string> headers,
                IReadOnlyDictionary<string, object> values,
                string actualId)
            {
                Headers = headers;
                Values = values;
                ActualId = actualId;
            }

            public IReadOnlyList<string> Headers { get; }
            public IReadOnlyDictionary<string, object> Values { get; }
            public string ActualId { get; }
        }

        /// <summary>
        /// One pending swap: the working-copy-relative path for messages, the original, the
        /// prepared replacement and where File.Replace puts the original.
        /// </summary>
        private sealed class PreparedFile
        {
            public PreparedFile(
                string relativePath,
                string originalPath,
                string preparedPath,
                string backupPath)
            {
                RelativePath = relativePath;
                OriginalPath = originalPath;
                PreparedPath = preparedPath;
                BackupPath = backupPath;
            }

            public string RelativePath { get; }
            public string OriginalPath { get; }
            public string PreparedPath { get; }
            public string BackupPath { get; }
        }
    }
}
