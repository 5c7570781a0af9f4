/*
 * Round-trips one source's resources through an Excel workbook: Export writes one visible sheet
 * per resource kind, a list-details sheet, and hidden sheets holding a template marker, per-list
 * declarations and a Base64 JSON snapshot of every exported resource. Preview reads a workbook
 * back in stages: it checks the template, decodes the baseline, reads the live catalog, creates
 * resources for new rows, gathers list details, then compares each row with its baseline and live
 * copy. The result is a WorkbookImportPreview that collects items, warnings and errors instead of
 * stopping at the first bad row. Apply saves a preview only when it reports CanApply, passing each
 * item's expected fingerprint to the store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using Syncfusion.XlsIO;

namespace SoldaTor.PublicLibrary.Excel;

/// <summary>
/// Reads and writes resource workbooks for a single source; the only instance state is the store
/// used to read the live catalog and save results.
/// </summary>
public sealed class ResourceWorkbook
{
    private const string SourceColumn = "来源ID";
    private const string KindColumn = "资源类型";
    private const string IdColumn = "资源ID";
    private const string ListsSheet = "数组明细";
    private const string ListDeclarationsSheet = "_ListFields";
    private const string BaselineSheet = "_Baseline";
    private const string TemplateSheet = "_Template";
    /// <summary>
    /// Limit on data rows per sheet; the header row is not counted.
    /// </summary>
    private const int MaxRows = 100_000;
    /// <summary>
    /// 64 MiB (64 × 1024 × 1024 bytes); larger import files are rejected before the workbook is
    /// opened.
    /// </summary>
    private const long MaxImportFileBytes = 67_108_864L;
    private readonly ResourceStore _store;

    public ResourceWorkbook(ResourceStore? store = null) =>
        _store = store ?? new ResourceStore();

    public void Export(string sourceId, IEnumerable<ResourceRecord> records, string path)
    {
        // Materialized once because the records are scanned for the source check and again for
        // each kind.
        var values = records.ToList();
        // A workbook carries a single source id in its template sheet, so records from any other
        // source are refused.
        if (values.Any(r => r.Key.SourceId != sourceId))
            throw new ResourceContractException("一个 Excel 只导出一个来源。");
        using var engine = ExcelRuntime.CreateEngine();
        var workbook = engine.Excel.Workbooks.Create(new[] { TemplateSheet, BaselineSheet,
            ListDeclarationsSheet, ListsSheet, "板材", "节点", "收边", "填写说明" });
        var template = workbook.Worksheets[TemplateSheet];
        WriteRow(template, 0, "version", "sourceId");
        // Template version "2" and the source id are what Preview checks before reading anything
        // else.
        WriteRow(template, 1, "2", sourceId);
        var baseline = workbook.Worksheets[BaselineSheet];
        WriteRow(baseline, 0, SourceColumn, KindColumn, IdColumn, "分块序号", "快照");
        var listDeclarations = workbook.Worksheets[ListDeclarationsSheet];
        WriteRow(listDeclarations, 0, SourceColumn, KindColumn, IdColumn, "字段路径");
        var lists = workbook.Worksheets[ListsSheet];
        WriteRow(lists, 0, SourceColumn, KindColumn, IdColumn, "资源编号", "字段路径",
            "序号", "值");
        // Running write positions in the shared hidden and list sheets; they continue across all
        // kinds, while each kind sheet restarts at row 1.
        int baselineRow = 1, declarationRow = 1, listRow = 1;
        foreach (var kind in ResourceLayout.Kinds)
        {
            var sheet = workbook.Worksheets[SheetName(kind)];
            // List fields do not fit in one cell, so they are written to the list-details sheet
            // instead of a column here.
            var fields = ResourceFields.ForKind(kind).Where(f => !f.IsList).ToList();
            WriteRow(sheet, 0, new[] { SourceColumn, KindColumn, IdColumn }
                .Concat(fields.Select(f => f.Label)).ToArray());
            int row = 1;
            // Rows are sorted by code, then by id with ordinal comparison, so records with equal
            // codes still have a fixed order.
            foreach (var record in values.Where(r => r.Key.Kind == kind).OrderBy(r => r.Resource.Code)
                     .ThenBy(r => r.Key.Id, StringComparer.Ordinal))
            {
                // Field values keyed by field path, shared by the scalar columns below and the
                // list items further down.
                var fieldValues = ResourceFieldDiff.Values(record.Resource);
                int current = row++;
                WriteText(sheet, current, 0, sourceId);
                WriteText(sheet, current, 1, kind);
                WriteText(sheet, current, 2, record.Key.Id);
                for (int i = 0; i < fields.Count; i++)
                {
                    var field = fields[i];
                    var value = fieldValues[field.Path];
                    var cell = Cell(sheet, current, i + 3);
                    // Numbers are stored as numeric cells so Excel can sort and calculate with
                    // them; every other kind of value goes through the field's own display text.
                    if (value.ValueKind == JsonValueKind.Number)
                        cell.Number = value.GetDouble();
                    else cell.Text = field.Display(value);
                }
                // The whole resource is kept as indented JSON, encoded as UTF-8 and then Base64,
                // so import can rebuild the exact exported state for the three-way merge.
                string snapshot = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                    ResourceJson.Serialize(record.Resource, indented: true)));
                // The snapshot is split into 30,000-character chunks, under Excel's per-cell text
                // limit, and each chunk is numbered; a 70,000-character snapshot becomes chunks 0,
                // 1 and 2 of 30,000, 30,000 and 10,000 characters.
                for (int offset = 0; offset < snapshot.Length; offset += 30_000)
                    WriteRow(baseline, baselineRow++, sourceId, kind, record.Key.Id,
                        (offset / 30_000).ToString(CultureInfo.InvariantCulture),
                        snapshot.Substring(offset, Math.Min(30_000, snapshot.Length - offset)));
                // A declaration row is written for every list field, even an empty one, so that on
                // import a declared list with no detail rows is read as an empty list.
                foreach (var field in ResourceFields.ForKind(kind).Where(f => f.IsList))
                {
                    WriteRow(listDeclarations, declarationRow++, sourceId, kind, record.Key.Id,
                        field.Path);
                    int item = 1;
                    // Items are numbered from 1; the code (or the name when there is no code) is
                    // written only as a human reference and is not read on import.
                    foreach (var value in fieldValues[field.Path].EnumerateArray())
                        WriteRow(lists, listRow++, sourceId, kind, record.Key.Id,
                            record.Resource.Code ?? record.Resource.Name, field.Path,
                            (item++).ToString(CultureInfo.InvariantCulture), value.GetString()!);
                }
            }
            // Freezes the header row and the three identity columns, then hides the source and
            // kind columns; the id column stays visible.
            sheet.Range[2, 4].FreezePanes();
            for (int column = 0; column < 2; column++) sheet.ShowColumn(column + 1, false);
            for (int column = 3; column < fields.Count + 3; column++)
                sheet.SetColumnWidth(column + 1, 20);
        }
        // On the list sheet the header row and first four columns are frozen, and only the source
        // column is hidden.
        lists.Range[2, 5].FreezePanes();
        lists.ShowColumn(1, false);
        for (int column = 3; column < 7; column++) lists.SetColumnWidth(column + 1, 24);
        // Strong hiding keeps these sheets out of Excel's normal unhide menu, which makes it
        // harder to edit the template, baseline and declarations by accident.
        foreach (var hidden in new[] { TemplateSheet, BaselineSheet, ListDeclarationsSheet })
            ((ITabSheet)workbook.Worksheets[hidden]).Visibility = WorksheetVisibility.StrongHidden;
        var instructions = workbook.Worksheets["填写说明"];
        WriteRow(instructions, 0, "新增资料与关联");
        WriteRow(instructions, 1, "三类表均可新增。空资源ID自动生成身份；需要互相关联时，填写工作簿内唯一的 new:自定键。");
        WriteRow(instructions, 2, "在数组明细填写类型、资源ID或new:键、字段路径、连续序号和值。节点 /data/edgeIds 的值可引用收边的 new:键。");
        WriteRow(instructions, 3, "例如收边ID new:edge1；节点ID new:node1；数组明细 node / new:node1 / /data/edgeIds / 1 / new:edge1。");
        WriteRow(instructions, 4, "已有资源ID和隐藏基线不要修改。删除行不删除资料。导入只修改业务字段，保留宿主资产和专有参数。");
        instructions.SetColumnWidth(1, 120);
        ((ITabSheet)workbook.Worksheets[SheetName("panel")]).Activate();
        // FileMode.Create overwrites an existing file, and FileShare.None keeps other processes
        // out while it is being written.
        using var output = new FileStream(path, FileMode.Create, FileAccess.Write,
            FileShare.None);
        workbook.SaveAs(output);
        // Flushes to disk before returning, so the file is durable once Export completes.
        output.Flush(flushToDisk: true);
    }

    public WorkbookImportPreview Preview(string sourceId, string sourceRoot, string path)
    {
        // Source root is stored as a full path, so Apply later saves to the same location even if
        // the working directory changes.
        var preview = new WorkbookImportPreview(sourceId, Path.GetFullPath(sourceRoot));
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Size is checked on the open stream before parsing, so oversized files never reach the
        // workbook reader.
        if (stream.Length > MaxImportFileBytes)
            throw new ResourceContractException("导入 Excel 超过 64 MiB。");
        using var reader = WorkbookReader.Open(stream);
        var workbook = reader.Workbook;
        var template = RequireSheet(workbook, TemplateSheet);
        // Template row 1 must hold version "2" and this source id; a workbook exported for another
        // source or in another format stops here.
        if (reader.ReadText(Cell(template, 1, 0)) != "2" || reader.ReadText(Cell(template, 1, 1)) != sourceId)
            throw new ResourceContractException("Excel 模板版本或来源不匹配，请从当前来源重新导出。");
        // Baseline and catalog problems throw and end the whole preview; only per-row problems are
        // collected into preview.Errors.
        var baseline = ReadBaseline(reader, sourceId);
        var catalog = _store.Read(sourceId, sourceRoot);
        if (catalog.StructuralErrors.Count != 0)
            throw new ResourceContractException("本机存在无法读取的资料，不能导入。" + string.Join("；", catalog.StructuralErrors));
        // Live resources keyed by "kind/id", for example "node/abc", the same key format as the
        // baseline.
        var liveRows = catalog.Resources.ToDictionary(r => Identity(r.Key.Kind, r.Key.Id), StringComparer.Ordinal);
        // New rows are created before lists are read, because list details may refer to them by
        // their new: keys.
        var newRows = PrepareNewRows(reader, sourceId, baseline, preview);
        // A copy, so list declarations can name new resources while the baseline itself still only
        // holds exported ones; an existing-looking id that is not in the baseline is rejected
        // below.
        var candidateBase = baseline.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        foreach (var resource in newRows.Rows.Values)
            candidateBase.Add(Identity(resource.Kind, resource.Id), resource);
        var lists = ReadLists(reader, sourceId, candidateBase, newRows);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var kind in ResourceLayout.Kinds)
        {
            var sheet = FindSheet(workbook, SheetName(kind));
            if (sheet is null) continue;
            var fields = ResourceFields.ForKind(kind).Where(f => !f.IsList).ToList();
            var headers = ReadHeaders(reader, sheet);
            foreach (var required in new[] { SourceColumn, KindColumn, IdColumn })
                RequireColumn(headers, required, sheet.Name);
            // Headers are compared after normalization, so a label is known if it normalizes to
            // the same text as a field label.
            var known = new HashSet<string>(fields.Select(f => ResourceFields.NormalizeHeader(f.Label)),
                StringComparer.Ordinal);
            known.UnionWith(new[] { SourceColumn, KindColumn, IdColumn });
            foreach (var ignored in headers.Keys.Where(h => !known.Contains(h)))
                preview.Warnings.Add($"{sheet.Name}：忽略未支持的列“{ignored}”。");
            // Row 0 is the header; indices 1 through LastRow-1 map to sheet rows 2 through LastRow
            // because Cell adds one.
            for (int row = 1; row < sheet.UsedRange.LastRow; row++)
            {
                int current = row;
                // Rows that are blank in every mapped column are skipped, so gaps between rows do
                // not count as errors.
                if (headers.Values.All(column => string.IsNullOrEmpty(reader.ReadText(Cell(sheet, current, column))))) continue;
                try
                {
                    string id = reader.ReadText(Cell(sheet, row, headers[IdColumn]));
                    // A blank id or one starting with "new:" marks a row as a new resource; any
                    // other id must be an exported one.
                    bool isNew = string.IsNullOrWhiteSpace(id) || id.StartsWith("new:", StringComparison.Ordinal);
                    string source = reader.ReadText(Cell(sheet, row, headers[SourceColumn]));
                    string rowKind = reader.ReadText(Cell(sheet, row, headers[KindColumn]));
                    // An existing row must carry exactly this source and kind, while a new row may
                    // leave them blank; a value that is present must still match.
                    if ((!isNew && source != sourceId) ||
                        (source.Length != 0 && source != sourceId) ||
                        (!isNew && rowKind != kind) || (rowKind.Length != 0 && rowKind != kind))
                        throw new ResourceContractException("来源或类型与当前表不匹配。");
                    LibraryResource original;
                    ResourceRecord? live = null;
                    if (isNew)
                    {
                        // New rows are found by the "kind/rowIndex" key PrepareNewRows used, so a
                        // row that failed there has no entry and is reported again here.
                        if (!newRows.Rows.TryGetValue($"{kind}/{row}", out original!))
                            throw new ResourceContractException("新增资料的身份或必填字段无效。");
                        // Takes the id of the resource created for this row, so list lookups below
                        // use that id rather than the blank or new: text.
                        id = original.Id;
                    }
                    else
                    {
                        var identity = Identity(kind, id);
                        // seen only tracks existing ids, so the same exported id appearing on two
                        // rows is an error.
                        if (!seen.Add(identity))
                            throw new ResourceContractException("同一资源出现多次；新增资料请使用空白身份或 new:键。");
                        if (!baseline.TryGetValue(identity, out original!))
                            throw new ResourceContractException("找不到导出基线，请从当前来源重新导出。");
                        // A resource that was deleted locally after export cannot be updated
                        // through this path.
                        if (!liveRows.TryGetValue(identity, out live))
                            throw new ResourceContractException("原资源已不存在，不能作为普通属性修改导入。");
                    }
                    var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
                    foreach (var field in fields)
                    {
                        // A missing column leaves that field out of the value set, so the edit
                        // does not touch it.
                        if (!headers.TryGetValue(ResourceFields.NormalizeHeader(field.Label), out var column)) continue;
                        try { values[field.Path] = field.ParseText(reader.ReadText(Cell(sheet, row, column))); }
                        catch (Exception ex) when (ex is ResourceContractException or InvalidOperationException)
                            { throw new ResourceContractException($"{field.Label}：{ex.Message}"); }
                    }
                    // A declared list replaces the field whole; with no detail rows it becomes an
                    // empty array.
                    foreach (var field in ResourceFields.ForKind(kind).Where(f => f.IsList))
                        if (lists.TryGetValue(Identity(kind, id) + field.Path, out var listValues))
                            values[field.Path] = ToJson(listValues);
                    var edited = ResourceFieldDiff.Apply(original, values);
                    // New resources have no live copy, so they go in without a fingerprint,
                    // changes or conflicts.
                    if (live is null)
                    {
                        preview.Items.Add(new WorkbookImportItem(edited, null,
                            Array.Empty<ResourceFieldChange>(), Array.Empty<ResourceFieldConflict>()));
                        continue;
                    }
                    // Three-way merge: baseline snapshot as the common ancestor, the live resource
                    // as local, and the workbook row as the edit.
                    var merged = ResourceFieldDiff.Merge(original, live.Resource, edited);
                    var changes = ResourceFieldDiff.Compare(live.Resource, merged.Resource);
                    // Unchanged rows with no conflicts add no item, so a workbook re-imported
                    // without edits gives an empty preview.
                    if (changes.Count != 0 || merged.Conflicts.Count != 0)
                        preview.Items.Add(new WorkbookImportItem(merged.Resource, live.Fingerprint, changes, merged.Conflicts));
                }
                catch (Exception ex) when (ex is ResourceContractException or JsonException or InvalidOperationException)
                {
                    // Shows the 1-based sheet row number; row index 1 is reported as row 2.
                    preview.Errors.Add(($"{sheet.Name} 第 {row + 1} 行：{ex.Message}"));
                }
            }
        }
        // The whole catalog is only checked once every row parsed, using the live resources with
        // each preview item laid over its identity.
        if (preview.Errors.Count == 0)
        {
            var finalRows = liveRows.ToDictionary(pair => pair.Key, pair => pair.Value.Resource, StringComparer.Ordinal);
            foreach (var item in preview.Items) finalRows[Identity(item.Resource.Kind, item.Resource.Id)] = item.Resource;
            // New items have no file yet, so their metadata paths are added to the existing ones
            // for the check.
            var paths = catalog.FilePaths.Concat(preview.Items.Where(item => item.IsNew)
                .Select(item => ResourceLayout.MetadataPath(item.Resource.Kind, item.Resource.Id)));
            try { ResourceCatalogValidator.Validate(finalRows.Values, paths); }
            catch (ResourceContractException ex) { preview.Errors.Add($"候选资料无效：{ex.Message}"); }
        }
        return preview;
    }

    public IReadOnlyList<ResourceRecord> Apply(WorkbookImportPreview preview)
    {
        // Refuses previews that still have errors or unresolved conflicts, as reported by
        // CanApply.
        if (!preview.CanApply) throw new ResourceContractException("请先修正导入错误并处理全部冲突。");
        // Each save request carries the fingerprint seen at preview time; new items carry null.
        return _store.Save(preview.SourceId, preview.SourceRoot,
            preview.Items.Select(item => new ResourceSaveRequest(item.Resolve(), item.ExpectedFingerprint)));
    }
    /// <summary>
    /// Holds what PrepareNewRows produces: Rows maps "kind/rowIndex" (for example "node/5") to the
    /// created resource, and Aliases maps "kind/new:key" (for example "edge/new:edge1") to that
    /// resource's id.
    /// </summary>
    private sealed class NewWorkbookRows
    {
        public Dictionary<string, LibraryResource> Rows { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> Aliases { get; } = new(StringComparer.Ordinal);
    }
    /// <summary>
    /// Rebuilds the exported resources from the hidden baseline sheet and keys them by "kind/id";
    /// any corrupt, missing or mismatched chunk throws.
    /// </summary>
    private static Dictionary<string, LibraryResource> ReadBaseline(WorkbookReader reader, string sourceId)
    {
        var sheet = RequireSheet(reader.Workbook, BaselineSheet);
        var rows = new Dictionary<string, SortedDictionary<int, string>>(StringComparer.Ordinal);
        for (int row = 1; row < sheet.UsedRange.LastRow; row++)
        {
            int current = row;
            // A row blank in all five columns is skipped instead of being treated as a bad chunk.
            if (Enumerable.Range(0, 5).All(c => reader.ReadText(Cell(sheet, current, c)).Length == 0)) continue;
            if (reader.ReadText(Cell(sheet, row, 0)) != sourceId)
                throw new ResourceContractException("Excel 基线来源不匹配。");
            string kind = reader.ReadText(Cell(sheet, row, 1));
            string id = reader.ReadText(Cell(sheet, row, 2));
            ResourceLayout.DirectoryPath(kind, id);
            string identity = Identity(kind, id);
            // NumberStyles.None accepts digits only, so signs, spaces and separators make the
            // chunk number invalid.
            if (!int.TryParse(reader.ReadText(Cell(sheet, row, 3)), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int sequence))
                throw new ResourceContractException("Excel 基线分块序号无效。");
            if (!rows.TryGetValue(identity, out var chunks))
                rows[identity] = chunks = new SortedDictionary<int, string>();
            if (chunks.ContainsKey(sequence)) throw new ResourceContractException("Excel 基线分块重复。");
            chunks.Add(sequence, reader.ReadText(Cell(sheet, row, 4)));
            // Text is capped at 2,097,152 characters per resource, checked after each chunk so an
            // oversized snapshot stops early.
            if (chunks.Values.Sum(p => p.Length) > 2_097_152)
                throw new ResourceContractException("Excel 基线超过大小限制。");
        }
        var result = new Dictionary<string, LibraryResource>(StringComparer.Ordinal);
        foreach (var pair in rows)
        {
            // Chunk numbers must be exactly 0 to n-1; keys 0, 1 and 3 fail because 2 is missing.
            if (!pair.Value.Keys.SequenceEqual(Enumerable.Range(0, pair.Value.Count)))
                throw new ResourceContractException("Excel 基线分块不完整。");
            byte[] bytes;
            // Chunks are joined in numeric order, since the sorted dictionary orders them by key.
            try { bytes = Convert.FromBase64String(string.Concat(pair.Value.Values)); }
            catch (FormatException ex) { throw new ResourceContractException("Excel 基线快照损坏。", ex); }
            var resource = ResourceJson.Parse(
                new UTF8Encoding(false, true).GetString(bytes));
            // The snapshot's own kind and id must match the row that carried it, so chunks cannot
            // be moved onto another resource.
            if (pair.Key != Identity(resource.Kind, resource.Id))
                throw new ResourceContractException("Excel 基线身份不一致。");
            result.Add(pair.Key, resource);
        }
        return result;
    }

    /// <summary>
    /// Returns list values keyed by identity plus field path, for example "node/abc/data/edgeIds";
    /// a declared list with no detail rows maps to an empty list.
    /// </summary>
    private static Dictionary<string, List<string>> ReadLists(WorkbookReader reader, string sourceId,
        IReadOnlyDictionary<string, LibraryResource> baseline, NewWorkbookRows newRows)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var sheet = FindSheet(reader.Workbook, ListsSheet);
        // Without a list sheet no list field is replaced during import.
        if (sheet is null) return result;
        var declaration = RequireSheet(reader.Workbook, ListDeclarationsSheet);
        for (int row = 1; row < declaration.UsedRange.LastRow; row++)
        {
            int current = row;
            if (Enumerable.Range(0, 4).All(c => reader.ReadText(Cell(declaration, current, c)).Length == 0)) continue;
            if (reader.ReadText(Cell(declaration, row, 0)) != sourceId)
                throw new ResourceContractException("列表字段来源不匹配。");
            string kind = reader.ReadText(Cell(declaration, row, 1));
            string id = reader.ReadText(Cell(declaration, row, 2));
            string path = reader.ReadText(Cell(declaration, row, 3));
            // Declarations must name a known resource and one of its kind's list fields, and each
            // pair may be declared once.
            if (!baseline.ContainsKey(Identity(kind, id)) ||
                !ResourceFields.ForKind(kind).Any(f => f.IsList && f.Path == path))
                throw new ResourceContractException("Excel 列表字段声明无效。");
            string key = Identity(kind, id) + path;
            if (result.ContainsKey(key))
                throw new ResourceContractException("Excel 列表字段声明重复。");
            result[key] = new List<string>();
        }
        // Every list field of each new resource gets an entry, so details can target it through
        // its new: key.
        foreach (var resource in newRows.Rows.Values)
            foreach (var field in ResourceFields.ForKind(resource.Kind)
                         .Where(field => field.IsList))
            {
                string key = Identity(resource.Kind, resource.Id) + field.Path;
                if (!result.ContainsKey(key)) result.Add(key, new List<string>());
            }
        var headers = ReadHeaders(reader, sheet);
        foreach (var required in new[] { SourceColumn, KindColumn, IdColumn, "字段路径", "序号", "值" })
            RequireColumn(headers, required, ListsSheet);
        // Ordinal-sorted holders for each allowed key; detail rows for any other key are rejected.
        var parsed = result.Keys.ToDictionary(key => key,
            _ => new SortedDictionary<int, string>(), StringComparer.Ordinal);
        for (int row = 1; row < sheet.UsedRange.LastRow; row++)
        {
            int current = row;
            if (headers.Values.All(column => string.IsNullOrEmpty(reader.ReadText(Cell(sheet, current, column))))) continue;
            string source = reader.ReadText(Cell(sheet, row, headers[SourceColumn]));
            if (source.Length != 0 && source != sourceId)
                throw new ResourceContractException("数组明细来源不匹配。");
            string kind = reader.ReadText(Cell(sheet, row, headers[KindColumn]));
            string id = reader.ReadText(Cell(sheet, row, headers[IdColumn]));
            // Turns a new: key in the id column into the created resource's id, so
            // "node/new:node1" matches that node's list key.
            if (newRows.Aliases.TryGetValue(Identity(kind, id), out string? alias)) id = alias!;
            string path = reader.ReadText(Cell(sheet, row, headers["字段路径"]));
            string key = Identity(kind, id) + path;
            if (!parsed.TryGetValue(key, out var values))
                throw new ResourceContractException("数组明细找不到对应资源字段。");
            // Ordinals start at 1 and may not repeat within one list.
            if (!int.TryParse(reader.ReadText(Cell(sheet, row, headers["序号"])), NumberStyles.None,
                    CultureInfo.InvariantCulture, out int ordinal) || ordinal < 1 || values.ContainsKey(ordinal))
                throw new ResourceContractException("数组明细序号无效或重复。");
            string value = reader.ReadText(Cell(sheet, row, headers["值"]));
            // Only node edge lists may refer to edges by their new: key; the value is replaced by
            // that edge's id.
            if (kind == "node" && path == "/data/edgeIds" &&
                newRows.Aliases.TryGetValue(Identity("edge", value), out string? edgeAlias))
                value = edgeAlias!;
            if (string.IsNullOrWhiteSpace(value))
                throw new ResourceContractException("数组明细值不能为空；清空列表请删除其明细行。");
            values.Add(ordinal, value);
        }
        foreach (var pair in parsed)
        {
            // Ordinals must be 1 to n with no gaps; 1, 2 and 4 fail while 1, 2 and 3 pass.
            if (!pair.Value.Keys.SequenceEqual(Enumerable.Range(1, pair.Value.Count)))
                throw new ResourceContractException("数组明细序号必须连续。");
            result[pair.Key] = pair.Value.Values.ToList();
        }
        return result;
    }

    /// <summary>
    /// Makes a resource for each blank or new: row from only its name and code, records new: keys
    /// as aliases, and reports row errors into the preview instead of throwing.
    /// </summary>
    private static NewWorkbookRows PrepareNewRows(WorkbookReader reader, string sourceId,
        IReadOnlyDictionary<string, LibraryResource> baseline, WorkbookImportPreview preview)
    {
        var result = new NewWorkbookRows();
        foreach (var kind in ResourceLayout.Kinds)
        {
            var sheet = FindSheet(reader.Workbook, SheetName(kind));
            if (sheet is null) continue;
            var fields = ResourceFields.ForKind(kind).Where(field => !field.IsList).ToList();
            var headers = ReadHeaders(reader, sheet);
            // Only the id column is needed here; source and kind are checked later in Preview.
            RequireColumn(headers, IdColumn, sheet.Name);
            for (int row = 1; row < sheet.UsedRange.LastRow; row++)
            {
                int current = row;
                if (!headers.Values.All(column => string.IsNullOrEmpty(reader.ReadText(Cell(sheet, current, column)))))
                {
                    string id = reader.ReadText(Cell(sheet, row, headers[IdColumn]));
                    if (string.IsNullOrWhiteSpace(id) || id.StartsWith("new:", StringComparison.Ordinal))
                    {
                        try
                        {
                            // Reads a field's cell by path through its normalized label, giving
                            // empty text when the column is absent.
                            string Value(string path) =>
                                headers.TryGetValue(ResourceFields.NormalizeHeader(fields.Single(field => field.Path == path).Label),
                                    out int column) ? reader.ReadText(Cell(sheet, current, column)) : string.Empty;
                            // Any kind other than panel or node is built as an edge, the same
                            // fallback SheetName uses.
                            LibraryResource resource = kind switch
                            {
                                "panel" => new PanelResource { Name = Value("/name"), Code = Value("/code") },
                                "node" => new NodeResource { Name = Value("/name"), Code = Value("/code") },
                                _ => new EdgeResource { Name = Value("/name"), Code = Value("/code") },
                            };
                            ResourceJson.Validate(resource);
                            // Only new: rows get aliases; blank-id rows are reachable just by
                            // their row key.
                            if (id.StartsWith("new:", StringComparison.Ordinal))
                            {
                                string key = Identity(kind, id);
                                // Skips the four "new:" characters; keys must be non-empty and
                                // unique within a kind.
                                if (string.IsNullOrWhiteSpace(id.Substring(4)) || result.Aliases.ContainsKey(key))
                                    throw new ResourceContractException("新增资料的 new:键为空或重复。");
                                result.Aliases.Add(key, resource.Id);
                            }
                            // The row index in the key must match the index Preview uses to find
                            // this row again.
                            result.Rows.Add($"{kind}/{row}", resource);
                        }
                        catch (ResourceContractException ex)
                        {
                            preview.Errors.Add($"{sheet.Name} 第 {row + 1} 行：{ex.Message}");
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Besides finding the sheet, enforces the row limit; the header row is not counted.
    /// </summary>
    private static IWorksheet RequireSheet(IWorkbook workbook, string name)
    {
        var sheet = FindSheet(workbook, name) ?? throw new ResourceContractException("Excel 缺少模板工作表：" + name);
        if (sheet.UsedRange.LastRow - 1 > MaxRows)
            throw new ResourceContractException("Excel 行数超过 100000。");
        return sheet;
    }

    /// <summary>
    /// Maps each normalized, non-blank header to its 0-based column; blank headers are skipped and
    /// duplicates throw.
    /// </summary>
    private static Dictionary<string, int> ReadHeaders(WorkbookReader reader, IWorksheet sheet)
    {
        if (sheet.UsedRange.LastRow - 1 > MaxRows)
            throw new ResourceContractException("Excel 行数超过 100000。");
        int columns = sheet.UsedRange.LastColumn;
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int column = 0; column < columns; column++)
        {
            string header = ResourceFields.NormalizeHeader(reader.ReadText(Cell(sheet, 0, column)));
            if (header.Length == 0) continue;
            if (result.ContainsKey(header)) throw new ResourceContractException("Excel 列标题重复：" + header);
            result.Add(header, column);
        }
        return result;
    }

    private static void RequireColumn(IReadOnlyDictionary<string, int> headers, string column, string sheet)
    {
        if (!headers.ContainsKey(column)) throw new ResourceContractException(sheet + "缺少身份或明细列：" + column);
    }

    /// <summary>
    /// Keys resources as "kind/id"; list keys append the field path directly.
    /// </summary>
    private static string Identity(string kind, string id) => kind + "/" + id;

    /// <summary>
    /// Maps a kind to its visible sheet; unknown kinds fall back to the edge sheet.
    /// </summary>
    private static string SheetName(string kind) => kind switch { "panel" => "板材", "node" => "节点", _ => "收边" };

    /// <summary>
    /// Serializes the strings to a JSON array and clones the root element, so it stays valid after
    /// the document is disposed.
    /// </summary>
    private static System.Text.Json.JsonElement ToJson(List<string> values)
    {
        using var document = System.Text.Json.JsonDocument.Parse(
            System.Text.Json.JsonSerializer.Serialize(values));
        return document.RootElement.Clone();
    }

    private static IWorksheet? FindSheet(IWorkbook workbook, string name) =>
        workbook.Worksheets.Cast<IWorksheet>().FirstOrDefault(sheet => sheet.Name == name);

    /// <summary>
    /// Converts 0-based row and column to the 1-based indices the worksheet range uses.
    /// </summary>
    private static IRange Cell(IWorksheet sheet, int row, int column) =>
        sheet.Range[row + 1, column + 1];

    private static void WriteText(IWorksheet sheet, int row, int column, string value) =>
        Cell(sheet, row, column).Text = value;

    /// <summary>
    /// Writes the values as text into consecutive columns of one row, starting at column 0.
    /// </summary>
    private static void WriteRow(IWorksheet sheet, int index, params string[] values)
    {
        for (int i = 0; i < values.Length; i++) WriteText(sheet, index, i, values[i]);
    }
}
