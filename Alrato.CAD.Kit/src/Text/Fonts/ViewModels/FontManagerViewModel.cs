/*
 * View models for a font-management window and its preset editor, all built on one
 * change-notification base. FontManagerViewModel asks the backend for a scan, turns each style
 * into a FontStyleRow, and fills the primary and BigFont choice lists from candidates that
 * resolved. A replacement runs in this order: prepare a preview, ask the caller to confirm, apply,
 * then rescan. Every async step goes through RunAsync, which allows one operation at a time, owns
 * the single cancellation source and turns failures into status text. FontPresetEditorViewModel
 * edits a working copy of the stored presets and compares it with the last loaded or saved list to
 * report unsaved changes.
 */
using Alrato.CAD.Kit.Text.Fonts.Configuration;
using Alrato.CAD.Kit.Text.Fonts.Interaction;
using Alrato.CAD.Kit.Text.Fonts.Models;
using System; using System.Collections.Generic; using System.Threading; using System.Threading.Tasks;
using System.Collections.ObjectModel; using System.Diagnostics; using System.IO; using System.Linq;

namespace Alrato.CAD.Kit.Text.Fonts.ViewModels;
internal sealed class FontManagerViewModel : FontObservable, IDisposable
{
    private readonly IFontManagerBackend _backend; private readonly FontPresetStore _store;
    /// <summary>
    /// _onlyProblems starts true, so VisibleRows hides rows without problems until the user turns
    /// the filter off. _committed holds the number of styles written by the current operation, and
    /// the error messages in RunAsync use it.
    /// </summary>
    private CancellationTokenSource? _operation; private bool _busy, _ended, _usePrimary, _useBig, _hasSnapshot, _onlyProblems = true;
    private FontPreset? _preset; private int _committed; private string _primary = "", _big = "", _status = "正在等待首次扫描。", _configWarning = "", _scanWarning = "";
    public ObservableCollection<FontStyleRow> Rows { get; } = [];
    public ObservableCollection<FontPreset> Presets { get; } = [];
    public ObservableCollection<string> PrimaryChoices { get; } = [];
    public ObservableCollection<string> BigFontChoices { get; } = [];
    public IReadOnlyList<FontCandidate> Candidates { get; private set; } = [];
    /// <summary>
    /// ReloadPresets runs here, before any scan has filled the choice lists. The preset's font
    /// names are therefore kept as they are, and SetSnapshot resolves them once when the first
    /// snapshot arrives.
    /// </summary>
    internal FontManagerViewModel(IFontManagerBackend backend, FontPresetStore store) { _backend = backend; _store = store; ReloadPresets(); }
    /// <summary>
    /// Goes up each time a non-null preset is picked through SelectedPreset, so the view can reset
    /// its target controls even when the font strings do not change.
    /// </summary>
    public long TargetResetVersion { get; private set; }
    /// <summary>
    /// Builds a new array on every read; the view only sees filter changes because OnlyProblems and
    /// SetSnapshot raise VisibleRows.
    /// </summary>
    public IReadOnlyList<FontStyleRow> VisibleRows => [.. Rows.Where(row => !OnlyProblems || row.HasProblem)];
    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) StateChanged(); } }
    public bool HasEnded => _ended;
    public bool CanInteract => !IsBusy && !_ended;
    public bool CanReplace => CanInteract && (UsePrimary || UseBigFont);
    public bool OnlyProblems { get => _onlyProblems; set { if (Set(ref _onlyProblems, value)) Raise(nameof(VisibleRows)); } }
    public bool UsePrimary { get => _usePrimary; set { if (Set(ref _usePrimary, value)) TargetsChanged(); } }
    public bool UseBigFont { get => _useBig; set { if (Set(ref _useBig, value)) TargetsChanged(); } }
    public string PrimaryFont { get => _primary; set { if (Set(ref _primary, value ?? "")) TargetsChanged(); } }
    public string BigFont { get => _big; set { if (Set(ref _big, value ?? "")) TargetsChanged(); } }
    public string Status { get => _status; private set => Set(ref _status, value); }
    public string ConfigurationWarning { get => _configWarning; private set => Set(ref _configWarning, value); }
    public string ScanWarning { get => _scanWarning; private set => Set(ref _scanWarning, value); }
    /// <summary>
    /// The counts include rows hidden by the OnlyProblems filter, and the line is raised again
    /// whenever any row's IsSelected changes.
    /// </summary>
    public string SelectionSummary => $"样式 {Rows.Count}，有问题 {Rows.Count(row => row.HasProblem)}，已勾选 {Rows.Count(row => row.IsSelected)}（含筛选隐藏项）。";
    /// <summary>
    /// Fonts are applied only when the preset actually changes and is not null. Setting null clears
    /// the selection but leaves PrimaryFont and BigFont as they were.
    /// </summary>
    public FontPreset? SelectedPreset { get => _preset; set { if (Set(ref _preset, value) && value != null) { PrimaryFont = ResolveResourceName(value.ShxFont, PrimaryChoices); BigFont = ResolveResourceName(value.BigFont, BigFontChoices); TargetResetVersion++; Raise(nameof(TargetResetVersion)); } } }
    internal void ReloadPresets()
    {
        try
        {
            // When a preset was already selected, the field is set directly below so that a reload
            // keeps the user's current font choices. Otherwise the setter applies the first
            // preset's fonts. The match is by name, ignoring case, and falls back to the first
            // preset.
            string? previous = SelectedPreset?.Name; bool preserve = SelectedPreset != null;
            IReadOnlyList<FontPreset> presets = _store.Load();
            Presets.Clear();
            foreach (FontPreset item in presets) Presets.Add(item);
            FontPreset? selected = Presets.FirstOrDefault(item => string.Equals(item.Name, previous, StringComparison.OrdinalIgnoreCase)) ?? Presets.FirstOrDefault();
            if (preserve) { _preset = selected; Raise(nameof(SelectedPreset)); }
            else SelectedPreset = selected;
            ConfigurationWarning = "";
        }
        catch (Exception exception) { ConfigurationWarning = "预设读取失败，原文件未覆盖；可手动选择字体。 " + exception.Message; Debug.WriteLine("[Alrato.CAD.Kit.Fonts.UI] " + exception); }
    }
    /// <summary>
    /// SetSnapshot checks the token before touching any rows, so a scan that finishes after a
    /// cancel is thrown away.
    /// </summary>
    internal Task RefreshAsync() => RunAsync(async token => { SetSnapshot(await _backend.RefreshAsync(token), token); Status = "扫描完成。未验证/解析失败不作为缺失自动修复；悬停状态可查看证据。"; });
    internal void SelectVisible(bool invert)
    {
        if (!CanInteract) return;
        // With invert set, each visible selectable row is toggled; otherwise each one is selected.
        // Rows hidden by the filter keep their state.
        foreach (FontStyleRow row in VisibleRows.Where(row => row.CanSelect)) row.IsSelected = invert ? !row.IsSelected : true;
    }
    internal Task ReplaceAsync(bool missingOnly, Func<FontUiPreparation, bool> confirm) => RunAsync(async token =>
    {
        // A target font is sent as empty when its toggle is off. If Validate throws, RunAsync
        // reports the operation as not committed.
        var options = new FontReplacementOptions(missingOnly ? FontReplacementMode.MissingOnly : FontReplacementMode.OverrideSelected,
            UsePrimary ? PrimaryFont : "", UseBigFont ? BigFont : "", false); options.Validate();
        // In missing-only mode no names are sent. Otherwise the names are the selected rows that
        // can be selected, including rows the filter hides.
        string[]? names = missingOnly ? null : [.. Rows.Where(row => row.IsSelected && row.CanSelect).Select(row => row.Name)];
        if (names?.Length == 0) throw new InvalidOperationException("请先勾选要替换的样式。");
        // EnsureActive after each await stops the sequence if a cancel or a session end arrived
        // while the backend was working.
        FontUiPreparation preview = await _backend.PrepareAsync(options, names, token); EnsureActive(token);
        if (preview.Plan.ChangedStyleCount == 0) { Status = "没有需要写入的已授权字段。预检诊断：" + preview.Diagnostics.Count; return; }
        // confirm is called synchronously with the preview; returning false ends the operation
        // before ApplyAsync, so nothing is written.
        if (!confirm(preview)) { Status = "已取消，未写入字体。"; return; }
        // _committed is set straight after the write, so a later cancel or failure can still
        // report how many styles were changed.
        EnsureActive(token); FontUiApplyResult applied = await _backend.ApplyAsync(preview.Id, token); _committed = applied.Result.ChangedStyleCount; EnsureActive(token);
        string success = $"已提交 {_committed} 个样式；未变化/跳过 {applied.Result.UnchangedStyleCount} 个。可执行一次 Undo。";
        if (applied.RefreshWarning.Length > 0) success += " 刷新提示：" + applied.RefreshWarning;
        // Cancellation during the rescan goes on to RunAsync, which reports the committed count.
        // Any other rescan failure keeps the success text and adds the error after it.
        try { SetSnapshot(await _backend.RefreshAsync(token), token); Status = success; }
        catch (OperationCanceledException) { throw; }
        catch (Exception refreshFailure) { EnsureActive(token); Status = success + " 重新扫描失败：" + refreshFailure.Message; Debug.WriteLine(refreshFailure); }
    });
    /// <summary>
    /// Only signals the running token; RunAsync sets the final status once the backend call
    /// returns.
    /// </summary>
    internal void Cancel() { _operation?.Cancel(); if (IsBusy && !_ended) Status = "已请求取消，等待 CAD 命令收尾。"; }
    internal void EndSession()
    {
        // _ended is set before Cancel, so Cancel skips its own status and the session-ended text
        // stays. StateChanged then disables interaction.
        if (_ended) return; _ended = true; Cancel(); Status = "图纸已切换或关闭，当前窗口会话已结束。"; StateChanged();
    }
    /// <summary>
    /// Returns at once while busy or ended, so operations never overlap. _operation is cleared in
    /// finally, before the using block disposes the source. Error texts are not written once the
    /// session has ended, so the ended message is kept.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        if (!CanInteract) return;
        using var operation = new CancellationTokenSource();
        try { _operation = operation; _committed = 0; IsBusy = true; await action(operation.Token); }
        catch (OperationCanceledException) { if (!_ended) Status = _committed > 0 ? $"已提交 {_committed} 个样式，后续刷新已取消。" : "已取消，未提交字体修改。"; }
        catch (Exception exception) { if (!_ended) Status = (_committed > 0 ? $"已提交 {_committed} 个样式，后续处理失败：" : "操作未提交：") + exception.Message; Debug.WriteLine("[Alrato.CAD.Kit.Fonts.UI] " + exception); }
        finally { _operation = null; IsBusy = false; }
    }
    /// <summary>
    /// Event handlers are taken off the old rows before they are dropped, so they stop raising
    /// SelectionSummary. Only candidates whose resolution is Resolved become choices, each going to
    /// the list that matches its kind. On the first snapshot only, the current font names are
    /// mapped onto the new choices.
    /// </summary>
    private void SetSnapshot(FontUiSnapshot snapshot, CancellationToken token)
    {
        EnsureActive(token);
        foreach (FontStyleRow row in Rows) row.PropertyChanged -= RowChanged;
        Rows.Clear();
        foreach (FontStyleSnapshot style in snapshot.Styles) { var row = new FontStyleRow(style); row.PropertyChanged += RowChanged; Rows.Add(row); }
        PrimaryChoices.Clear(); BigFontChoices.Clear(); Candidates = snapshot.Candidates; Raise(nameof(Candidates));
        foreach (FontCandidate candidate in snapshot.Candidates.Where(item => item.Resolution.Status == FontResolutionStatus.Resolved))
        {
            if (candidate.Kind == ShxFontKind.TextFont) PrimaryChoices.Add(candidate.Name);
            if (candidate.Kind == ShxFontKind.BigFont) BigFontChoices.Add(candidate.Name);
        }
        if (!_hasSnapshot) { PrimaryFont = ResolveResourceName(PrimaryFont, PrimaryChoices); BigFont = ResolveResourceName(BigFont, BigFontChoices); _hasSnapshot = true; }
        // TargetsChanged runs again because the rows are new and still show the default preview.
        // The scan warning shows the diagnostic count and only the first reason.
        TargetsChanged(); Raise(nameof(VisibleRows)); Raise(nameof(SelectionSummary)); ScanWarning = snapshot.Diagnostics.Count > 0 ? "扫描有 " + snapshot.Diagnostics.Count + " 条诊断，结果可能不完整：" + snapshot.Diagnostics[0].Reason : "";
    }
    private void RowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) { if (args.PropertyName == nameof(FontStyleRow.IsSelected)) Raise(nameof(SelectionSummary)); }
    private void TargetsChanged()
    {
        var targets = new List<string>(); if (UsePrimary) targets.Add("主字体 → " + PrimaryFont); if (UseBigFont) targets.Add("BigFont → " + BigFont);
        // Rows that cannot be selected always show the read-only text. Otherwise, with both
        // toggles on, the preview has two lines, the primary target and then the BigFont target.
        foreach (FontStyleRow row in Rows) row.TargetPreview = !row.CanSelect ? "外参只读" : targets.Count == 0 ? "保持原值" : string.Join(Environment.NewLine, targets);
        Raise(nameof(CanReplace));
    }
    private void StateChanged() { Raise(nameof(CanInteract)); Raise(nameof(CanReplace)); Raise(nameof(HasEnded)); }
    /// <summary>
    /// Blank values and values that look like paths (rooted, or containing a slash, backslash or
    /// colon) are returned unchanged. A name already among the choices, ignoring case, is kept as
    /// is. Otherwise the rooted choices whose file name equals the value are collected. For
    /// example, "a.shx" with the single choice "D:\f\a.shx" becomes that full path; no match or
    /// several distinct matches return the value unchanged.
    /// </summary>
    private static string ResolveResourceName(string value, IEnumerable<string> choices)
    {
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value) || value.IndexOfAny(['/', '\\', ':']) >= 0) return value;
        var names = choices.ToArray();
        if (names.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase))) return value;
        string[] matches = [.. names.Where(item => Path.IsPathRooted(item) && string.Equals(Path.GetFileName(item), value, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase)];
        return matches.Length == 1 ? matches[0] : value;
    }
    /// <summary>
    /// A session end is treated as cancellation, so RunAsync takes its cancel branch, which stays
    /// silent once the session has ended.
    /// </summary>
    private void EnsureActive(CancellationToken token) { token.ThrowIfCancellationRequested(); if (_ended) throw new OperationCanceledException("图纸会话已结束。"); }
    /// <summary>
    /// Rows are not cleared here; only their handlers are removed.
    /// </summary>
    public void Dispose() { EndSession(); foreach (FontStyleRow row in Rows) row.PropertyChanged -= RowChanged; }
}
internal abstract class FontObservable : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// When the default comparer finds the values equal, nothing is stored or raised and the method
    /// returns false. Callers use this result to skip follow-up notifications.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? property = null) { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; Raise(property); return true; }
    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? property = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property));
}
#region Preset editor and rows
/// <summary>
/// Rows are a working copy. _baseline is the list last loaded or saved and is what IsDirty compares
/// against, using FontPreset's own equality, item by item and in order.
/// </summary>
internal sealed class FontPresetEditorViewModel : FontObservable
{
    private readonly FontPresetStore _store;
    private IReadOnlyList<FontPreset> _baseline;
    private FontPresetEditRow? _selected;
    private string _error = "";
    public ObservableCollection<FontPresetEditRow> Rows { get; } = [];
    internal FontPresetEditorViewModel(FontPresetStore store)
    {
        _store = store; _baseline = store.Load(); ReplaceRows(_baseline);
    }
    public FontPresetEditRow? SelectedRow { get => _selected; set { if (Set(ref _selected, value)) Raise(nameof(CanDelete)); } }
    public bool CanDelete => SelectedRow is { IsOfficial: false };
    public bool IsDirty => !CreateDraft().SequenceEqual(_baseline);
    public string Error { get => _error; private set => Set(ref _error, value); }
    public string UserFile => _store.UserFile;
    internal void Add()
    {
        string name = "新预设"; int number = 2;
        while (Rows.Any(row => string.Equals(row.Name.Trim(), name, StringComparison.OrdinalIgnoreCase))) name = "新预设 " + number++;
        var row = new FontPresetEditRow(new FontPreset(name, "", ""), false); row.PropertyChanged += RowChanged; Rows.Add(row);
        SelectedRow = row; Raise(nameof(IsDirty));
    }
    /// <summary>
    /// Official rows cannot be deleted. After a delete the selection moves to the first remaining
    /// row, or to null when none are left.
    /// </summary>
    internal void Delete() { if (!CanDelete) return; FontPresetEditRow row = SelectedRow!; row.PropertyChanged -= RowChanged; Rows.Remove(row); SelectedRow = Rows.FirstOrDefault(); Raise(nameof(IsDirty)); }
    /// <summary>
    /// The restored list replaces the rows but not _baseline, so IsDirty shows whether the restore
    /// differs from what was last saved.
    /// </summary>
    internal void Restore() { try { ReplaceRows(_store.RestoreDefaults(CreateDraft())); Error = ""; } catch (Exception e) { Fail(e); } }
    /// <summary>
    /// The official names are read before saving and the saved list becomes the new baseline. On
    /// any exception the rows are left as they were and false is returned.
    /// </summary>
    internal bool Save() { try { IReadOnlyList<string> officialNames = _store.ReadOfficialNames(); IReadOnlyList<FontPreset> saved = _store.Save(CreateDraft()); _baseline = saved; ReplaceRows(saved, officialNames); Error = ""; return true; } catch (Exception e) { Fail(e); return false; } }
    internal bool ApplyPaste(IReadOnlyDictionary<FontPresetEditRow, FontPreset> replacements)
    {
        try
        {
            // Every check runs before any row is changed, so a paste is applied completely or not
            // at all.
            if (replacements.Keys.Any(row => !Rows.Contains(row))) throw new InvalidOperationException("目标预设行已失效，请重新选择。");
            foreach (KeyValuePair<FontPresetEditRow, FontPreset> update in replacements)
            if (update.Key.IsOfficial && !string.Equals(update.Key.Name, update.Value.Name.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("内置预设名称不能修改。" + update.Key.Name);
            // Runs the merged list of current rows plus pasted values through
            // FontPresetRules.Normalize to check it; the rows are then written from the pasted
            // values below.
            FontPresetRules.Normalize(Rows.Select(row => replacements.TryGetValue(row, out FontPreset? value) ? value : row.ToPreset()));
        }
        catch (Exception exception) { Fail(exception); return false; }
        foreach (KeyValuePair<FontPresetEditRow, FontPreset> update in replacements)
        {
            // Each setter raises IsDirty through RowChanged. For official rows the Name setter
            // ignores the value, and the checks above already required the same name.
            update.Key.Name = update.Value.Name; update.Key.ShxFont = update.Value.ShxFont; update.Key.BigFont = update.Value.BigFont;
        }
        Error = ""; return true;
    }
    private IReadOnlyList<FontPreset> CreateDraft() => Rows.Select(row => row.ToPreset()).ToArray();
    private void ReplaceRows(IReadOnlyList<FontPreset> values, IReadOnlyList<string>? officialNames = null)
    {
        // Rows are marked official by name, ignoring case. The store is asked for the names only
        // when the caller did not pass them.
        var official = new HashSet<string>(officialNames ?? _store.ReadOfficialNames(), StringComparer.OrdinalIgnoreCase);
        foreach (FontPresetEditRow row in Rows) row.PropertyChanged -= RowChanged;
        Rows.Clear();
        foreach (FontPreset value in values) { var row = new FontPresetEditRow(value, official.Contains(value.Name)); row.PropertyChanged += RowChanged; Rows.Add(row); }
        SelectedRow = Rows.FirstOrDefault(); Raise(nameof(IsDirty));
    }
    private void RowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => Raise(nameof(IsDirty));
    private void Fail(Exception exception) { Error = exception.Message; Debug.WriteLine("[Alrato.CAD.Kit.Fonts.PresetEditor] " + exception); }
}
/// <summary>
/// Supports grid-style editing. BeginEdit keeps only the first backup, so repeated BeginEdit calls
/// do not overwrite it. CancelEdit writes the fields directly, which also restores Name on official
/// rows.
/// </summary>
internal sealed class FontPresetEditRow : FontObservable, System.ComponentModel.IEditableObject
{
    private FontPreset? _editBackup;
    private string _name, _shx, _big;
    internal FontPresetEditRow(FontPreset preset, bool official) { _name = preset.Name; _shx = preset.ShxFont; _big = preset.BigFont; IsOfficial = official; }
    public bool IsOfficial { get; }
    /// <summary>
    /// On official rows the name is fixed; assignments are ignored without raising a change.
    /// </summary>
    public string Name { get => _name; set { if (!IsOfficial) Set(ref _name, value ?? ""); } }
    public string ShxFont { get => _shx; set => Set(ref _shx, value ?? ""); }
    public string BigFont { get => _big; set => Set(ref _big, value ?? ""); }
    internal FontPreset ToPreset() => new(Name, ShxFont, BigFont);
    public void BeginEdit() { _editBackup ??= ToPreset(); }
    public void EndEdit() => _editBackup = null;
    public void CancelEdit() { FontPreset? backup = _editBackup; if (backup == null) return; _editBackup = null; Set(ref _name, backup.Name, nameof(Name)); Set(ref _shx, backup.ShxFont, nameof(ShxFont)); Set(ref _big, backup.BigFont, nameof(BigFont)); }
}
/// <summary>
/// Wraps one scanned style. Its display texts are computed from the snapshot on each read, while
/// selection and target preview are its only mutable state.
/// </summary>
internal sealed class FontStyleRow(FontStyleSnapshot snapshot) : FontObservable
{
    private bool _selected; private string _target = "保持原值";
    internal FontStyleSnapshot Snapshot { get; } = snapshot;
    public string Name => Snapshot.Name;
    public string PrimaryText => Snapshot.IsTrueType ? "TrueType: " + Snapshot.TypeFace : Snapshot.FileName;
    public string BigFontText => Snapshot.BigFontFileName;
    public FontResolutionStatus PrimaryStatus => Snapshot.Primary.Status;
    public FontResolutionStatus BigFontStatus => Snapshot.BigFont.Status;
    public string PrimaryStatusText => Label(PrimaryStatus);
    public string BigFontStatusText => Label(BigFontStatus);
    public string StyleHint => Snapshot.IsDependent ? (Snapshot.IsShapeFile ? "外参 · 只读 · 形定义" : "外参 · 只读") : (Snapshot.IsShapeFile ? "形定义" : "");
    public bool CanSelect => !Snapshot.IsDependent;
    /// <summary>
    /// Rows that cannot be selected always store false, whatever value is assigned.
    /// </summary>
    public bool IsSelected { get => _selected; set => Set(ref _selected, CanSelect && value); }
    public bool HasMissing => Snapshot.Primary.Status == FontResolutionStatus.Missing || Snapshot.BigFont.Status == FontResolutionStatus.Missing;
    /// <summary>
    /// Missing, Unverified and Failed count as problems, while NotDeclared does not; HasMissing
    /// covers only Missing.
    /// </summary>
    public bool HasProblem => HasMissing || Uncertain(Snapshot.Primary.Status) || Uncertain(Snapshot.BigFont.Status);
    public string StatusText => (Snapshot.IsDependent ? "外参只读；" : "") + (Snapshot.IsShapeFile ? "shape 主字体；" : "") + "主：" + Label(Snapshot.Primary.Status) + "；大：" + Label(Snapshot.BigFont.Status);
    /// <summary>
    /// Four lines: the primary reason and path, then the BigFont reason and path.
    /// </summary>
    public string Evidence => "主字体：" + Snapshot.Primary.Reason + "\n" + Snapshot.Primary.ResolvedPath + "\nBigFont：" + Snapshot.BigFont.Reason + "\n" + Snapshot.BigFont.ResolvedPath;
    public string TargetPreview { get => _target; internal set => Set(ref _target, value); }
    internal static bool Uncertain(FontResolutionStatus status) => status is FontResolutionStatus.Unverified or FontResolutionStatus.Failed;
    /// <summary>
    /// Any status not listed gets the unknown label.
    /// </summary>
    private static string Label(FontResolutionStatus status) => status switch { FontResolutionStatus.Resolved => "已解析", FontResolutionStatus.Missing => "缺失", FontResolutionStatus.Unverified => "未验证", FontResolutionStatus.Failed => "解析失败", FontResolutionStatus.NotDeclared => "未声明", _ => "未知" };
}
#endregion
