/*
 * Reads a drawing's text style records, works out which font files they use, lists SHX font
 * candidates, and plans and applies font replacements across styles. Scan and Prepare both call
 * Capture to take a short read-only snapshot of the style table, then ReadModel to resolve each
 * captured state through FontResolver. GetCatalog joins the files found in search directories with
 * the fonts the styles already reference. Apply accepts only a preview that Prepare built for the
 * same Database. It rechecks that preview against the drawing and disk, writes in a single
 * transaction, and then marks the preview Applied so it cannot be applied a second time. Every
 * public entry first passes EnsureDatabase, which refuses to run inside an outer transaction.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Alrato.CAD.Kit.Text.Fonts.Calculation;
using Alrato.CAD.Kit.Text.Fonts.Models;

namespace Alrato.CAD.Kit.Text.Fonts.Services;

/// <summary>
/// AutoCAD 文字样式字体动作的唯一服务边界。
/// 公开入口内部创建短事务，绝不暴露事务或数据库写对象。
/// </summary>
public sealed class FontService
{
    /// <summary>
    /// Snapshots are sorted by Key with ordinal comparison, so the order is the same on every run.
    /// Dependent styles are skipped unless includeDependentStyles is set. Passing null names to
    /// Capture selects all styles, so no missing-style diagnostics can appear.
    /// </summary>
    public FontScanResult Scan(Database database, bool includeDependentStyles = false, CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        var diagnostics = new List<FontDiagnostic>();
        var resolver = new FontResolver(database);
        var states = Capture(database, null, includeDependentStyles,
            diagnostics, cancellationToken);
        var snapshots = states.Values.OrderBy(item => item.Key, System.StringComparer.Ordinal)
            .Select(item => ReadModel(item, resolver, cancellationToken)).ToArray();
        return new FontScanResult(snapshots, diagnostics);
    }

    /// <summary>
    /// Collects directories from the drawing's own folder, the ACADPREFIX list and the caller's
    /// extra folders, then gathers the top-level .shx file names in them. It adds the font names
    /// that existing styles already reference, resolves each name through FontResolver, and reads
    /// the SHX kind only for names that resolve to a .shx path.
    /// </summary>
    public FontCatalogResult GetCatalog(Database database, IEnumerable<string>? additionalDirectories = null,
        CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        var directories = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Caller folders are kept separately so that files found there are listed both by bare
        // name and by full path.
        var extraDirectories = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        // Names are compared ignoring case, so "TXT.SHX" and "txt.shx" become one entry and the
        // spelling added first is kept.
        var directoryNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var diagnostics = new List<FontDiagnostic>();
        if (!string.IsNullOrWhiteSpace(database.Filename))
            AddDirectory(directories, Path.GetDirectoryName(database.Filename) ?? "", diagnostics);
        try
        {
            // ACADPREFIX is split on ';'. Empty segments are dropped in AddDirectory, and an
            // AutoCAD runtime error becomes a diagnostic instead of stopping the catalog.
            string paths = System.Convert.ToString(Application.GetSystemVariable("ACADPREFIX")) ?? "";
            foreach (string directory in paths.Split(';'))
                AddDirectory(directories, directory, diagnostics);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception exception)
        {
            AddDiagnostic(diagnostics, "ACADPREFIX", exception.ErrorStatus + ": " + exception.Message);
        }
        if (additionalDirectories != null)
        {
            foreach (string directory in additionalDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                AddDirectory(extraDirectories, directory, diagnostics);
            }
        }
        // The merge happens after extraDirectories is filled, so a caller folder that also appears
        // in ACADPREFIX still gets its files listed by full path.
        directories.UnionWith(extraDirectories);

        foreach (string directory in directories.OrderBy(item => item, System.StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // An I/O or access error in one directory is recorded as a diagnostic, and the
                // remaining directories are still scanned.
                foreach (string path in Directory.EnumerateFiles(directory, "*.shx", SearchOption.TopDirectoryOnly))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    directoryNames.Add(Path.GetFileName(path));
                    if (extraDirectories.Contains(directory)) directoryNames.Add(Path.GetFullPath(path));
                }
            }
            catch (IOException exception) { AddDiagnostic(diagnostics, directory, exception.Message); }
            catch (System.UnauthorizedAccessException exception) { AddDiagnostic(diagnostics, directory, exception.Message); }
        }
        // Dependent styles are included here. The primary file name of a TrueType style is skipped
        // because only SHX names are catalogued, but a big font name is always added.
        FontScanResult current = Scan(database, true, cancellationToken);
        diagnostics.AddRange(current.Diagnostics);
        foreach (FontStyleSnapshot style in current.Styles)
        {
            if (!style.IsTrueType && !string.IsNullOrWhiteSpace(style.FileName)) directoryNames.Add(style.FileName.Trim());
            if (!string.IsNullOrWhiteSpace(style.BigFontFileName)) directoryNames.Add(style.BigFontFileName.Trim());
        }
        var resolver = new FontResolver(database);
        var candidates = new List<FontCandidate>();
        foreach (string name in directoryNames.OrderBy(item => item, System.StringComparer.OrdinalIgnoreCase).ThenBy(item => item, System.StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            FontResolution resolution = resolver.ResolveFile(name);
            ShxFontKind kind = ShxFontKind.Unknown;
            // A resolved path without the .shx extension is downgraded to Unverified. A failed
            // read turns the status to Failed, and the candidate is still added with kind Unknown.
            if (resolution.Status == FontResolutionStatus.Resolved && string.Equals(Path.GetExtension(resolution.ResolvedPath), ".shx", System.StringComparison.OrdinalIgnoreCase))
            {
                try { kind = FontFileEvidence.Read(name, resolver, false).Candidate.Kind; }
                catch (System.Exception exception) when (exception is IOException or System.UnauthorizedAccessException or System.InvalidOperationException)
                {
                    resolution = resolution with { Status = FontResolutionStatus.Failed, Reason = "读取候选失败：" + exception.Message };
                    AddDiagnostic(diagnostics, name, resolution.Reason);
                }
            }
            else if (resolution.Status == FontResolutionStatus.Resolved)
                resolution = resolution with { Status = FontResolutionStatus.Unverified, Reason = "宿主结果不是 SHX 文件" };
            candidates.Add(new FontCandidate(name, resolution, kind));
        }
        return new FontCatalogResult(candidates, diagnostics);
    }

    /// <summary>
    /// Validates the options, captures the selected styles (all of them when the list is null,
    /// dependent styles included), and reads evidence for the target fonts. It then hands the rows
    /// to FontReplacementPlanner. The states and rows stored in the preview are the baseline that
    /// Apply later compares against.
    /// </summary>
    public FontReplacementPreview Prepare(Database database, FontReplacementOptions options,
        IEnumerable<string>? selectedStyleNames = null, CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        if (options == null) throw new System.ArgumentNullException(nameof(options));
        options.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        var diagnostics = new List<FontDiagnostic>();
        var resolver = new FontResolver(database);
        var states = Capture(database, selectedStyleNames, true, diagnostics, cancellationToken);
        var rows = states.Values.Select(item => ReadModel(item, resolver, cancellationToken)).ToArray();
        // A blank PrimaryFont or BigFont gives null evidence, which reaches the planner as a null
        // candidate.
        FontFileEvidence? primary = string.IsNullOrWhiteSpace(options.PrimaryFont) ? null
            : FontFileEvidence.Read(options.PrimaryFont.Trim(), resolver, true);
        FontFileEvidence? big = string.IsNullOrWhiteSpace(options.BigFont) ? null
            : FontFileEvidence.Read(options.BigFont.Trim(), resolver, true);
        FontReplacementPlan plan = FontReplacementPlanner.Build(rows, options, primary?.Candidate, big?.Candidate);
        Trace("prepare rows=" + rows.Length + ", changed=" + plan.ChangedStyleCount + ", diagnostics=" + diagnostics.Count);
        return new FontReplacementPreview(database, plan, states, rows, diagnostics, primary, big);
    }

    /// <summary>
    /// Requires the exact Database instance that Prepare used and a preview that has not been
    /// applied. Undo recording is needed only when at least one style will change.
    /// </summary>
    public FontReplacementResult Apply(Database database, FontReplacementPreview preview,
        CancellationToken cancellationToken = default)
    {
        EnsureDatabase(database);
        if (preview == null) throw new System.ArgumentNullException(nameof(preview));
        if (!ReferenceEquals(database, preview.Database) || preview.Applied)
            throw new System.InvalidOperationException("数据库不匹配或计划已应用，请重新预检。");
        cancellationToken.ThrowIfCancellationRequested();
        if (preview.Plan.ChangedStyleCount > 0 && !database.UndoRecording)
            throw new System.InvalidOperationException("数据库未启用撤销记录，不能执行字体替换；本次未写入。");
        var resolver = new FontResolver(database);
        // Rereads each target font and throws if its resolved path, hash or kind differs from what
        // Prepare recorded.
        RevalidateTarget(preview.PrimaryTarget, resolver);
        RevalidateTarget(preview.BigFontTarget, resolver);
        var current = preview.Styles.ToDictionary(item => item.Key, System.StringComparer.Ordinal);
        using var transaction = database.TransactionManager.StartTransaction();
        // The first pass checks every decision before anything is written, so a single stale style
        // stops the call with the drawing unchanged.
        foreach (FontReplacementDecision decision in preview.Plan.Decisions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            FontStyleCadState expected = preview.States[decision.Key];
            // 文档级一致性校验：确保该状态所属的数据库与目标数据库一致（避免跨文档 ObjectId 混淆）
            if (expected.Id.IsNull || !expected.Id.IsValid || expected.Id.IsErased
                || expected.Id.Database != database)
                throw new System.InvalidOperationException("样式已失效：" + decision.StyleName);
            var actual = transaction.GetObject(expected.Id, OpenMode.ForRead) as TextStyleTableRecord;
            // The style must still belong to this drawing's text style table, and its freshly read
            // state must equal the state captured by Prepare.
            if (actual is null || actual.OwnerId != database.TextStyleTableId || FontStyleCadState.Read(actual) != expected)
                throw new System.InvalidOperationException("样式已改变，请重新预检：" + decision.StyleName);
            // Resolving the captured state again and comparing it with the snapshot from Prepare
            // detects font files that appeared, disappeared or moved on disk since then.
            FontStyleSnapshot evidence = expected.ToModel(resolver);
            FontStyleSnapshot currentEvidence = current[decision.Key];
            if (!SameEvidence(currentEvidence.Primary, evidence.Primary) || !SameEvidence(currentEvidence.BigFont, evidence.BigFont))
                throw new System.InvalidOperationException("字体解析状态已改变，请重新预检：" + decision.StyleName);
        }
        // The second pass opens only the styles whose decision requires a write.
        foreach (FontReplacementDecision decision in preview.Plan.Decisions)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!decision.RequiresWrite) continue;
            var style = (TextStyleTableRecord)transaction.GetObject(
                preview.States[decision.Key].Id, OpenMode.ForWrite);
            Trace("write " + decision.Key + " " + decision.StyleName + ", primary=" +
                  decision.ReplacePrimary + ", big=" + decision.ReplaceBigFont);
            if (decision.ReplacePrimary)
            {
                // Replacing the primary font clears the TrueType descriptor and sets IsShapeFile
                // to false, so the style uses the given SHX file instead.
                style.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor("", false, false, 0, 0);
                style.FileName = preview.Plan.Options.PrimaryFont!.Trim();
                style.IsShapeFile = false;
            }
            if (decision.ReplaceBigFont) style.BigFontFileName = preview.Plan.Options.BigFont!.Trim();
            // Rereads the style after the assignments. Protected properties must be unchanged, and
            // so must any font field that this decision did not replace. Throwing here disposes
            // the transaction without Commit, so the writes are discarded.
            var expected = preview.States[decision.Key];
            var after = FontStyleCadState.Read(style);
            bool unsafeMutation = !expected.HasSameProtectedProperties(after)
                || !decision.ReplaceBigFont && expected.BigFontFileName != after.BigFontFileName
                || !decision.ReplacePrimary && (expected.FileName != after.FileName ||
                    expected.IsShapeFile != after.IsShapeFile || expected.Descriptor != after.Descriptor);
            if (unsafeMutation)
                throw new System.InvalidOperationException("宿主改变了未授权样式属性，已终止本次写入：" + decision.StyleName);
        }
        cancellationToken.ThrowIfCancellationRequested();
        int changed = preview.Plan.ChangedStyleCount;
        // With zero changes the transaction is disposed uncommitted. Applied is still set, so the
        // preview cannot be reused, and the result reports changed styles and the remaining
        // decisions as unchanged.
        if (changed > 0) transaction.Commit();
        preview.Applied = true;
        return new FontReplacementResult(changed, preview.Plan.Decisions.Count - changed);
    }

    /// <summary>
    /// Requested names are trimmed and matched ignoring case, and a blank name throws before the
    /// transaction opens. A selected dependent style still counts as known, so it produces no
    /// missing-style diagnostic even when it is skipped. An AutoCAD error on one record becomes a
    /// diagnostic keyed by its ObjectId text. The transaction is never committed because it only
    /// reads.
    /// </summary>
    private static Dictionary<string, FontStyleCadState> Capture(Database database, IEnumerable<string>? names,
        bool includeDependent, List<FontDiagnostic> diagnostics, CancellationToken cancellationToken)
    {
        HashSet<string>? selected = null;
        if (names != null)
        {
            selected = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string name in names)
            {
                if (string.IsNullOrWhiteSpace(name)) throw new System.ArgumentException("样式名不能是空值。", nameof(names));
                selected.Add(name.Trim());
            }
        }
        var knownNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        var states = new Dictionary<string, FontStyleCadState>(System.StringComparer.Ordinal);
        using var transaction = database.TransactionManager.StartTransaction();
        var table = (TextStyleTable)transaction.GetObject(database.TextStyleTableId, OpenMode.ForRead);
        foreach (ObjectId id in table)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var record = (TextStyleTableRecord)transaction.GetObject(id, OpenMode.ForRead);
                if (selected != null && !selected.Contains(record.Name)) continue;
                knownNames.Add(record.Name);
                if (!includeDependent && record.IsDependent) continue;
                var state = FontStyleCadState.Read(record);
                states.Add(state.Key, state);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception)
            {
                AddDiagnostic(diagnostics, id.ToString(), "读取样式失败：" + exception.ErrorStatus);
            }
        }
        if (selected != null)
        {
            // For example, selecting "Standard" and "Title" in a drawing that has only STANDARD
            // reports "Title" as missing.
            foreach (string missing in selected.Except(knownNames, System.StringComparer.OrdinalIgnoreCase))
                AddDiagnostic(diagnostics, missing, "所选样式不存在，未进入写入计划");
        }
        return states;
    }

    private static FontStyleSnapshot ReadModel(FontStyleCadState state, FontResolver resolver,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return state.ToModel(resolver);
    }

    /// <summary>
    /// A null target means that font is not being replaced. The path is compared ignoring case,
    /// while the hash and kind must match exactly.
    /// </summary>
    private static void RevalidateTarget(FontFileEvidence? expected, FontResolver resolver)
    {
        if (expected == null) return;
        var actual = FontFileEvidence.Read(expected.Candidate.Name, resolver, true);
        bool pathsMatch = string.Equals(actual.Candidate.Resolution.ResolvedPath, expected.Candidate.Resolution.ResolvedPath,
            System.StringComparison.OrdinalIgnoreCase);
        if (!pathsMatch
            || actual.Hash != expected.Hash
            || actual.Candidate.Kind != expected.Candidate.Kind)
            throw new System.InvalidOperationException("目标字体路径或内容已改变，请重新预检：" + expected.Candidate.Name);
    }

    /// <summary>
    /// Only status and resolved path are compared, so a different Reason text alone does not count
    /// as a change.
    /// </summary>
    private static bool SameEvidence(FontResolution left, FontResolution right) =>
        left.Status == right.Status && string.Equals(left.ResolvedPath, right.ResolvedPath, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Trims whitespace and then quotes, so ` "C:\Fonts" ` becomes C:\Fonts before it is expanded
    /// to a full path. A missing folder is reported by its full path, and an invalid one by the
    /// original text.
    /// </summary>
    private static void AddDirectory(ISet<string> directories, string path, List<FontDiagnostic> diagnostics)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            string full = Path.GetFullPath(path.Trim().Trim('"'));
            if (Directory.Exists(full)) directories.Add(full); else AddDiagnostic(diagnostics, full, "目录不存在或不可访问");
        }
        catch (System.Exception exception) when (exception is IOException or System.UnauthorizedAccessException or System.ArgumentException or System.NotSupportedException)
        {
            AddDiagnostic(diagnostics, path, "目录无效：" + exception.Message);
        }
    }

    private static void AddDiagnostic(ICollection<FontDiagnostic> diagnostics, string context, string reason)
    {
        diagnostics.Add(new FontDiagnostic(context, reason));
        Trace(context + ": " + reason);
    }

    /// <summary>
    /// The service starts its own transactions and commits only in Apply, so calling it while any
    /// transaction is active is rejected.
    /// </summary>
    private static void EnsureDatabase(Database database)
    {
        if (database == null) throw new System.ArgumentNullException(nameof(database));
        if (database.TransactionManager.NumberOfActiveTransactions != 0)
            throw new System.InvalidOperationException("字体服务拥有自己的事务，请勿在外层事务内调用。");
    }

    /// <summary>
    /// Calls are removed from non-DEBUG builds, including the evaluation of their message
    /// arguments.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private static void Trace(string message) => System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Fonts] " + message);
}
