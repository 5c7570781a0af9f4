/*
 * View model for a quantity statistics panel. It keeps a caller-supplied list of record rows, form
 * fields for units, tolerance, digits, label layer, style, height and templates, and passes each
 * user action to an IStatisticsBackend. Every asynchronous action goes through Run, which ignores
 * the request while another action is busy or after End, gives the action a fresh cancellation
 * token, and turns failures into Status text. After End, backend results are dropped instead of
 * being applied to rows or status. Preferences are read from the settings file in the constructor
 * and written back by SaveSettings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Alrato.CAD.Kit.Statistics.Quantities.Calculation;
using Alrato.CAD.Kit.Statistics.Quantities.Configuration;
using Alrato.CAD.Kit.Statistics.Quantities.Interaction;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
namespace Alrato.CAD.Kit.Statistics.Quantities.ViewModels;
internal sealed class StatisticsViewModel : StatisticsObservable, IDisposable
{
    private readonly IStatisticsBackend _backend;
    private readonly string _settingsFile;
    private string _status = "请选择统计类型和对象范围。";
    /// <summary>
    /// Set once by End and never reset; it blocks new actions and is checked after each await so
    /// late results are discarded.
    /// </summary>
    private bool _ended;
    private bool _busy;
    /// <summary>
    /// Exists only while Run is executing an action, so Cancel has nothing to cancel when idle.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// CaptureAsync reads this as 0 for length, 1 for area and any other value for blocks.
    /// </summary>
    private int _tab;
    private QuantityUnit _source = QuantityUnit.Undefined;
    private QuantityUnit _target = QuantityUnit.Undefined;
    /// <summary>
    /// Holds the handle of the picked reference block, passed to each capture; it is empty when
    /// none is picked.
    /// </summary>
    private string _reference = ""; private string _referenceInfo = "可先选参考块；属性 Tag、动态参数可填写多个，以逗号或分号分隔。";
    public ObservableCollection<QuantityRecordRow> Rows { get; }
    public ObservableCollection<QuantityUnit> Units { get; } = new();
    public ObservableCollection<string> Layers { get; } = new();
    public ObservableCollection<string> Styles { get; } = new();
    /// <summary>
    /// CanInteract depends on the busy flag, so its change is raised here as well.
    /// </summary>
    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) Raise("CanInteract"); } }
    public bool CanInteract => !_ended && !IsBusy;
    public string Status { get => _status; private set => Set(ref _status, value); }
    public int Tab { get => _tab; set => Set(ref _tab, value); }
    /// <summary>
    /// This auto-property and the other plain ones below raise no change notification themselves;
    /// RefreshAsync and SaveSettings raise it for them.
    /// </summary>
    public string DrawingUnitText { get; private set; } = "";
    public string ConfigurationWarning { get; private set; } = "";
    public QuantityUnit SourceUnit { get => _source; set => Set(ref _source, value); }
    public QuantityUnit TargetUnit { get => _target; set => Set(ref _target, value); }
    public bool IncludeNested { get; set; }
    public bool EntireSpace { get; set; }
    public bool SumObjectAreas { get; set; }
    public string ToleranceText { get; set; } = "";
    public string ReferenceInfo { get => _referenceInfo; private set => Set(ref _referenceInfo, value); }
    public string LengthDigitsText { get; set; } = "3";
    public string AreaDigitsText { get; set; } = "2";
    public string Tags { get; set; } = "";
    public string Properties { get; set; } = "";
    public string Layer { get; set; } = "";
    public string TextStyle { get; set; } = "";
    public string HeightText { get; set; } = "3";
    public string LengthTemplate { get; set; } = Alrato.CAD.Kit.Statistics.Quantities.Calculation.QuantityTemplate.Default(QuantityKind.Length);
    public string AreaTemplate { get; set; } = Alrato.CAD.Kit.Statistics.Quantities.Calculation.QuantityTemplate.Default(QuantityKind.Area);
    public string BlockTemplate { get; set; } = Alrato.CAD.Kit.Statistics.Quantities.Calculation.QuantityTemplate.Default(QuantityKind.Blocks);
    public bool SummaryLabels { get; set; }
    public QuantityRecordRow? SelectedRow { get; set; }

    /// <summary>
    /// If loading fails with one of the listed exception types, the property initializer defaults
    /// stay in place and the message goes to ConfigurationWarning; any other exception type reaches
    /// the caller.
    /// </summary>
    internal StatisticsViewModel(IStatisticsBackend backend, ObservableCollection<QuantityRecordRow> rows, string settingsFile, int tab)
    {
        _backend = backend; Rows = rows; _settingsFile = settingsFile; _tab = tab;
        try
        {
            StatisticsPreferences p = StatisticsFiles.Load(settingsFile);
            LengthTemplate = p.LengthTemplate; AreaTemplate = p.AreaTemplate; BlockTemplate = p.BlockTemplate;
            // Height is written with the current culture and "R" so that Number, which parses with
            // the same culture, reads back the same value.
            Layer = p.Layer; TextStyle = p.TextStyle; HeightText = p.Height.ToString("R", CultureInfo.CurrentCulture);
            LengthDigitsText = p.LengthDigits.ToString(CultureInfo.InvariantCulture); AreaDigitsText = p.AreaDigits.ToString(CultureInfo.InvariantCulture);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SerializationException or ArgumentException or XmlException) { ConfigurationWarning = "设置加载失败，原文件保留：" + exception.Message; }
    }
    /// <summary>
    /// Loads backend resources for every row, then rebuilds the unit, layer and style lists and
    /// recomputes each row's stale flag.
    /// </summary>
    internal Task RefreshAsync() => Run(async token =>
    {
        StatisticsResources resources = await _backend.LoadAsync(Rows.Select(x => x.Record).ToArray(), token);
        if (_ended) return;
        DrawingUnitText = resources.Declaration.Length == 0 ? "图纸声明（INSUNITS）：" + resources.DrawingUnit.Name : resources.Declaration;
        Units.Clear();
        // The drawing unit is listed first, and Distinct drops its repeat among the fixed units.
        // For example, a Millimetres drawing gives six entries: Millimetres, Undefined,
        // Centimetres, Metres, Inches, Feet.
        foreach (QuantityUnit unit in new[] { resources.DrawingUnit, QuantityUnit.Undefined, QuantityUnit.Millimetres, QuantityUnit.Centimetres, QuantityUnit.Metres, QuantityUnit.Inches, QuantityUnit.Feet }.Distinct()) Units.Add(unit);
        // Source and target units and the tolerance are reset to the drawing's values, which
        // replaces any edits the user made before the refresh.
        SourceUnit = resources.DrawingUnit; TargetUnit = resources.DrawingUnit; ToleranceText = resources.Tolerance.ToString("R", CultureInfo.CurrentCulture);
        Layers.Clear(); foreach (string name in resources.Layers) Layers.Add(name);
        Styles.Clear(); foreach (string name in resources.Styles) Styles.Add(name);
        // A saved layer or style is kept only if the drawing still has it; otherwise the drawing's
        // current one is used.
        if (!Layers.Contains(Layer)) Layer = resources.CurrentLayer;
        if (!Styles.Contains(TextStyle)) TextStyle = resources.CurrentStyle;
        foreach (QuantityRecordRow row in Rows) row.IsStale = resources.StaleIds.Contains(row.Record.Id);
        // The empty-name raise refreshes the plain auto-properties set above, which raise nothing
        // themselves.
        Raise(""); Status = "已绑定图纸；保留 " + Rows.Count + " 条记录。";
    });
    internal Task CaptureAsync(string areaInput = "selected") => Run(async token =>
    {
        // Blocks in the entire space are captured only on the blocks tab with EntireSpace set, and
        // area takes the caller's input. ObjectSum applies only to an area taken from selected
        // objects with SumObjectAreas set; every other case passes NetRegion.
        QuantityKind kind = Tab == 0 ? QuantityKind.Length : Tab == 1 ? QuantityKind.Area : QuantityKind.Blocks;
        string input = kind == QuantityKind.Area ? areaInput : kind == QuantityKind.Blocks && EntireSpace ? "space" : "selected";
        QuantityRecord? record = await _backend.CaptureAsync(new StatisticsCapture(kind, input, Options(), IncludeNested, _reference, Split(Tags), Split(Properties), kind == QuantityKind.Area && areaInput == "selected" && SumObjectAreas ? AreaMeasureMode.ObjectSum : AreaMeasureMode.NetRegion), token);
        if (_ended || record is null) return;
        // A new row starts checked, so follow-up actions include it right away.
        Rows.Add(new QuantityRecordRow(record) { IsSelected = true });
        Status = record.IsUsable ? "新增统计记录；读取诊断 " + record.Diagnostics.Count + " 项。" : "面积结果已拒绝，请查看明细。";
    });
    internal Task PickReferenceAsync() => Run(async token =>
    {
        StatisticsReference? reference = await _backend.PickReferenceAsync(token);
        if (_ended || reference is null) return;
        // Tags and Properties are replaced by the reference's lists joined with commas, and a null
        // list gives an empty string. They are raised by hand because they are plain
        // auto-properties.
        _reference = reference.Handle; ReferenceInfo = reference.Description; Tags = string.Join(", ", reference.AttributeTags ?? Array.Empty<string>()); Properties = string.Join(", ", reference.DynamicProperties ?? Array.Empty<string>()); Raise("Tags"); Raise("Properties");
        Status = "已按参考块预填全部属性与动态参数；可删减或清空字段以调整匹配条件。";
    });
    /// <summary>
    /// Only the reference and its text are cleared; Tags and Properties keep their current text.
    /// </summary>
    internal void ClearReference() { _reference = ""; ReferenceInfo = "已清除参考块；按全部有效块名及当前填写字段分组。"; }
    internal Task RecomputeAsync() => Run(async token =>
    {
        QuantityRecordRow[] rows = Checked(false);
        IReadOnlyList<QuantityRecord> records = await _backend.RecomputeAsync(rows.Select(x => x.Record).ToArray(), token);
        if (_ended) return;
        // Results are paired with rows by index, so the backend's list must follow the input
        // order.
        for (int index = 0; index < rows.Length; index++) rows[index].Record = records[index];
        Status = "已重新统计；没有自动创建标记。";
    });
    /// <summary>
    /// Clears the stale flag on checked rows whose kind has a summary. It builds one status line
    /// per summary, rendered with the default template and the options of the first checked record
    /// of that kind, then appends the totals' diagnostics.
    /// </summary>
    internal Task SummarizeAsync() => Run(async token => { QuantityRecord[] records = Checked(false).Select(x => x.Record).ToArray(); StatisticsTotals totals = await _backend.SummarizeAsync(records, token); if (_ended) return; foreach (QuantityRecordRow row in Rows.Where(row => records.Contains(row.Record) && totals.Summaries.Any(summary => summary.Kind == row.Record.Request.Kind))) row.IsStale = false; Status = string.Join(Environment.NewLine, totals.Summaries.Select(summary => Alrato.CAD.Kit.Statistics.Quantities.Calculation.QuantityTemplate.Render(Alrato.CAD.Kit.Statistics.Quantities.Calculation.QuantityTemplate.Default(summary.Kind), summary, records.First(x => x.Request.Kind == summary.Kind).Request.Options) + "；去重 " + summary.DuplicateCount + "；诊断 " + summary.Diagnostics.Count).Concat(totals.Diagnostics)); });
    /// <summary>
    /// Labelling has two phases. The backend first prepares texts, the confirm callback previews
    /// them, and only then is anything placed, so a refusal leaves the drawing unchanged.
    /// </summary>
    internal Task LabelAsync(Func<IReadOnlyList<string>, bool> confirm) => Run(async token =>
    {
        QuantityRecord[] records = await CurrentRecordsAsync(token);
        // An invalid height throws here, before the backend is called, and Run shows the message.
        StatisticsLabelOptions options = new(Layer, TextStyle, Number(HeightText, "字高"), new Dictionary<QuantityKind, string> { [QuantityKind.Length] = LengthTemplate, [QuantityKind.Area] = AreaTemplate, [QuantityKind.Blocks] = BlockTemplate }, null, null);
        StatisticsPreparation prepared = await _backend.PrepareAsync(records, options, SummaryLabels, token);
        if (_ended || token.IsCancellationRequested || !confirm(prepared.Texts)) { Status = "已取消标记，未写图。"; return; }
        StatisticsCommit result = await _backend.PlaceAsync(prepared.Id, token);
        if (!_ended) Status = result.Committed ? "已创建 " + result.CreatedCount + " 条标记，可紧接一次 U 撤销。" + result.Warning : "已取消放置，未写图。";
    });
    internal Task SelectAsync() => Run(async token => { await _backend.SelectAsync(await CurrentRecordsAsync(token), token); if (!_ended) Status = "已将可定位的来源顶层对象加入 CAD 选择集。"; });
    /// <summary>
    /// Recomputes staleness for the checked rows, but stale records are still exported; the stale
    /// id set is passed on so the export can mark them. A null path ends the action without writing
    /// anything. A ".json" ending, in any case, selects the JSON format.
    /// </summary>
    internal Task ExportAsync(Func<string?> choosePath) => Run(async token => { QuantityRecord[] records = Checked(false).Select(x => x.Record).ToArray(); StatisticsResources resources = await _backend.LoadAsync(records, token); if (_ended) return; HashSet<string> stale = new(resources.StaleIds, StringComparer.Ordinal); foreach (QuantityRecordRow row in Rows.Where(x => records.Contains(x.Record))) row.IsStale = stale.Contains(row.Record.Id); string? path = choosePath(); if (path is null || _ended || token.IsCancellationRequested) return; StatisticsFiles.Export(path, records, path.EndsWith(".json", StringComparison.OrdinalIgnoreCase), stale); Status = "已导出 " + records.Length + " 条记录；待重算记录按历史快照标注。"; });
    internal void SaveSettings()
    {
        // Runs outside Run, so it is not blocked while busy. Options() still validates tolerance
        // and units, so an invalid tolerance also prevents saving the label settings.
        try { QuantityOptions options = Options(); StatisticsFiles.Save(_settingsFile, new StatisticsPreferences { LengthTemplate = LengthTemplate, AreaTemplate = AreaTemplate, BlockTemplate = BlockTemplate, Layer = Layer, TextStyle = TextStyle, Height = Number(HeightText, "字高"), LengthDigits = options.LengthDigits, AreaDigits = options.AreaDigits }); ConfigurationWarning = ""; Raise("ConfigurationWarning"); Status = "已保存显示和标记设置；统计记录未写入设置文件。"; }
        catch (Exception exception) { Status = "设置未保存：" + exception.Message; Debug.WriteLine(exception); }
    }
    internal void SelectAll(bool selected) { foreach (QuantityRecordRow row in Rows) row.IsSelected = selected; }
    /// <summary>
    /// The checked rows are copied to an array first so the collection is not changed while it is
    /// being enumerated.
    /// </summary>
    internal void RemoveSelected() { foreach (QuantityRecordRow row in Rows.Where(x => x.IsSelected).ToArray()) Rows.Remove(row); Status = "已移除勾选记录。"; }
    internal void Cancel() { _operation?.Cancel(); }
    /// <summary>
    /// When pointOnly is true, only records captured with input "point" are flagged; otherwise
    /// every row is flagged.
    /// </summary>
    internal void MarkStale(bool pointOnly) { foreach (QuantityRecordRow row in Rows.Where(x => !pointOnly || x.Record.Request.Input == "point")) row.IsStale = true; }
    internal Task ValidateRowsAsync() => Run(async token =>
    {
        StatisticsResources resources = await _backend.LoadAsync(Rows.Select(x => x.Record).ToArray(), token);
        if (_ended) return;
        foreach (QuantityRecordRow row in Rows) row.IsStale = resources.StaleIds.Contains(row.Record.Id);
        Status = "来源复核完成；待重算 " + Rows.Count(x => x.IsStale) + " 条。";
    });
    /// <summary>
    /// Cancels any running action and marks the session ended, so Run starts nothing afterwards and
    /// pending results are ignored.
    /// </summary>
    internal void End()
    {
        _ended = true;
        Cancel();
        Raise(nameof(CanInteract));
    }
    private QuantityOptions Options()
    {
        // A non-numeric, non-finite or non-positive tolerance, or non-integer digits, throws
        // ArgumentException before QuantityRules.Validate runs.
        QuantityOptions options = new(SourceUnit, TargetUnit, Number(ToleranceText, "长度容差"), Integer(LengthDigitsText, "长度精度"), Integer(AreaDigitsText, "面积精度"));
        QuantityRules.Validate(options);
        return options;
    }
    private QuantityRecordRow[] Checked(bool current)
    {
        // With nothing checked it throws. Every caller in this class passes false, so the stale
        // and rejected check below is not used here.
        QuantityRecordRow[] selected = Rows.Where(x => x.IsSelected).ToArray();
        if (selected.Length == 0) throw new ArgumentException("请先勾选记录。");
        if (current && selected.Any(x => x.IsStale || !x.Record.IsUsable)) throw new InvalidOperationException("勾选记录含待重算或拒绝项，请先重新统计。");
        return selected;
    }
    private async Task Run(Func<CancellationToken, Task> action)
    {
        // A request made while busy or after End completes at once without doing anything.
        if (!CanInteract) return;
        IsBusy = true; _operation = new CancellationTokenSource();
        try { await action(_operation.Token); }
        catch (OperationCanceledException) { if (!_ended) Status = "任务已取消，已有记录保留。"; }
        catch (Exception exception) { if (!_ended) Status = exception.Message; Debug.WriteLine(exception); }
        finally { _operation.Dispose(); _operation = null; IsBusy = false; }
    }
    /// <summary>
    /// Returns the checked records only if all are usable and none is stale. Stale sources are
    /// reloaded once, and the action still fails if any stay stale after that reload.
    /// </summary>
    private async Task<QuantityRecord[]> CurrentRecordsAsync(CancellationToken token)
    {
        QuantityRecordRow[] rows = Checked(false);
        if (rows.Any(x => !x.Record.IsUsable)) throw new InvalidOperationException("勾选记录含拒绝项，请先重新统计。");
        QuantityRecord[] records = rows.Select(x => x.Record).ToArray();
        if (rows.Any(x => x.IsStale))
        {
            StatisticsResources resources = await _backend.LoadAsync(records, token);
            token.ThrowIfCancellationRequested();
            // An ended session is reported as a cancellation, so Run sets no status.
            if (_ended) throw new OperationCanceledException("图纸会话已结束。");
            foreach (QuantityRecordRow row in rows) row.IsStale = resources.StaleIds.Contains(row.Record.Id);
        }
        if (rows.Any(x => x.IsStale)) throw new InvalidOperationException("勾选记录的来源已变化，请先重新统计。");
        return records;
    }
    /// <summary>
    /// Splits on ASCII and full-width commas and semicolons and drops blank parts; for example, "A,
    /// B；;C " gives A, B and C.
    /// </summary>
    private static string[] Split(string value) => value.Split([',', ';', '，', '；'], StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length != 0).ToArray();
    /// <summary>
    /// Parses with the current culture and accepts only finite values above zero, so "0" is
    /// rejected.
    /// </summary>
    private static double Number(string value, string name) { if (!double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out double number) || !QuantityRules.Finite(number) || number <= 0) throw new ArgumentException(name + "须为有限正数。"); return number; }
    /// <summary>
    /// No range check is done here; accepts zero and negative values.
    /// </summary>
    private static int Integer(string value, string name) { if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out int number)) throw new ArgumentException(name + "须为整数。"); return number; }
    public void Dispose() => End();
}
