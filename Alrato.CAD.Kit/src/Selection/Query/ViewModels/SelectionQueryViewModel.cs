/*
 * Holds the state of a selection query dialog. In similar mode it keeps the match options; in
 * filter mode it keeps a simple per-field filter page and an advanced condition tree. It also
 * holds the scope, tolerance and colour settings and the last result report. Setters and the
 * editors built here call Invalidate on input changes, which marks the preview invalid and raises
 * notifications for the report-derived properties, so the apply labels stay disabled until
 * SetReport supplies fresh rows. BuildExpression reads whichever filter page is active, while
 * SwitchToAdvanced and TrySwitchToSimple carry a draft between pages. Tree edits find parents by
 * searching down from the single node kept in Roots.
 */
using Alrato.CAD.Kit.Selection.Query.Calculation;
using Alrato.CAD.Kit.Selection.Query.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Alrato.CAD.Kit.Selection.Query.ViewModels;

internal sealed class SelectionQueryViewModel : INotifyPropertyChanged
{
    private string _toleranceText = "0";
    private int _scopeIndex;
    private int _colorModeIndex;
    private bool _previewValid;
    private int _applicableCount;
    private int _simpleJunctionIndex;
    private bool _exclude;
    private int _filterPageIndex;
    private SelectionConditionNode? _selectedNode;
    private int _originalCount;
    private int _candidateCount;
    private int _resultFilterIndex;
    /// <summary>
    /// Both stay null until SetSelectionTotals runs and are cleared by each SetReport, so
    /// AppendLabel falls back to its plain text until fresh totals arrive for the current report.
    /// </summary>
    private int? _appendTotal;
    private int? _appendAdded;
    private bool _hasReport;
    public ObservableCollection<SelectionSimpleFieldEditor> SimpleFields { get; } = new();
    public ObservableCollection<SelectionConditionNode> Roots { get; } = new();
    public ObservableCollection<SelectionMatchOption> MatchOptions { get; } = new();
    public bool OptionsExpanded { get; set; }
    public bool DetailsExpanded { get; set; }
    internal double WindowWidth { get; set; }
    internal double WindowHeight { get; set; }
    internal double ScrollOffset { get; set; }
    public int ResultFilterIndex
    {
        get => _resultFilterIndex;
        set { _resultFilterIndex = value; Notify(nameof(ResultFilterIndex)); Notify(nameof(VisibleRows)); }
    }
    /// <summary>
    /// Index 0 keeps matched rows, 1 keeps matched rows that are not applicable, 2 keeps diagnostic
    /// rows, and any other index keeps every row; a new array is built on each read.
    /// </summary>
    public IReadOnlyList<SelectionResultRow> VisibleRows => Rows.Where(row => ResultFilterIndex switch
    {
        0 => row.Matched,
        1 => row.Matched && !row.Applicable,
        2 => row.Diagnostic,
        _ => true
    }).ToArray();
    /// <summary>
    /// Rebuilt on every read so the counts stored by SetContext appear; the two counted scopes pass
    /// true as the third argument only when their count is positive.
    /// </summary>
    public IReadOnlyList<SelectionScopeChoice> ScopeChoices => new[]
    {
        new SelectionScopeChoice(0, "当前空间", true),
        new SelectionScopeChoice(1, "原选择（" + _originalCount + " 个）", _originalCount > 0),
        new SelectionScopeChoice(2, "拾取范围（" + _candidateCount + " 个）", _candidateCount > 0),
        new SelectionScopeChoice(3, "模型及全部布局", true)
    };
    public string ScopeDescription => ScopeIndex switch
    {
        0 => "查询当前模型或纸空间的顶层对象，包含离屏对象；不进入块内部。",
        1 => "仅在命令开始时的 " + _originalCount + " 个预选对象中过滤，不扩大范围。",
        2 => "仅查询明确拾取的 " + _candidateCount + " 个对象；重新拾取取消时保留原范围。",
        _ => "按空间报告全部布局顶层对象；只向当前空间应用可选择的命中，不切换布局。"
    };
    /// <summary>
    /// Every count except the applicable one is recomputed from Rows on each read, while
    /// _applicableCount comes from SetReport; once an input change clears _previewValid, the old
    /// counts stay visible with a stale marker appended.
    /// </summary>
    public string ResultCounts => !_hasReport ? "尚未查询" :
        "候选 " + Rows.Count + "  |  命中 " + Rows.Count(x => x.Matched) + "  |  当前可应用 " + _applicableCount +
        "  |  仅报告 " + Rows.Count(x => x.Matched && !x.Applicable) + "  |  诊断 " + Rows.Count(x => x.Diagnostic) +
        (_previewValid ? "" : "  （结果已失效）");
    public string ReplaceLabel => CanApply ? "替换选集（" + _applicableCount + "）" : "替换选集";
    /// <summary>
    /// The pattern match shows totals only after SetSelectionTotals has run for the current report
    /// and only while CanApply holds.
    /// </summary>
    public string AppendLabel => CanApply && _appendTotal is { } total ?
        "追加后 " + total + " 个（新增 " + _appendAdded + "）" : "追加到选集";
    public bool SimilarMode { get; }
    public bool FilterMode => !SimilarMode;
    public SelectionConditionNode? SelectedNode { get => _selectedNode; set { _selectedNode = value; Notify(nameof(SelectedNode)); } }
    public int SimpleJunctionIndex { get => _simpleJunctionIndex; set { _simpleJunctionIndex = value; Notify(nameof(SimpleJunctionIndex)); Invalidate(); } }
    public bool Exclude { get => _exclude; set { _exclude = value; Notify(nameof(Exclude)); Invalidate(); } }
    /// <summary>
    /// Changing the page invalidates the preview because BuildExpression switches to the other
    /// page's draft.
    /// </summary>
    public int FilterPageIndex { get => _filterPageIndex; private set { _filterPageIndex = value; Notify(nameof(FilterPageIndex)); Invalidate(); } }
    public bool HasFilterDraft => SimpleFields.Any(x => x.Values.Count > 0) ||
                                   (Roots.Count > 0 && Roots[0].Children.Count > 0);
    /// <summary>
    /// ScopeIndex and ColorModeIndex return early on an unchanged value so that rebinding does not
    /// discard a valid result, unlike SimpleJunctionIndex and Exclude, which invalidate on every
    /// assignment.
    /// </summary>
    public int ScopeIndex { get => _scopeIndex; set { if (_scopeIndex == value) return; _scopeIndex = value; Notify(nameof(ScopeIndex)); Notify(nameof(ScopeDescription)); Invalidate(); } }
    public int ColorModeIndex { get => _colorModeIndex; set { if (_colorModeIndex == value) return; _colorModeIndex = value; Notify(nameof(ColorModeIndex)); Invalidate(); } }
    public string ToleranceText
    {
        get => _toleranceText;
        set
        {
            if (_toleranceText == value) return;
            _toleranceText = value;
            Notify(nameof(ToleranceText));
            Invalidate();
        }
    }
    public string Message { get => _message; private set { _message = value; Notify(nameof(Message)); } }
    public string Context { get => _context; private set { _context = value; Notify(nameof(Context)); } }
    public string Summary { get => _summary; private set { _summary = value; Notify(nameof(Summary)); } }
    public IReadOnlyList<SelectionResultRow> Rows { get => _rows; private set { _rows = value; Notify(nameof(Rows)); } }
    private string _message = "配置匹配项后点击查询；只有明确替换/追加才改变选集。";
    private string _context = "";
    private string _summary = "";
    private IReadOnlyList<SelectionResultRow> _rows = Array.Empty<SelectionResultRow>();
    public bool CanApply => _previewValid && _applicableCount > 0;
    /// <summary>
    /// ORs the flags of the selected options together; with none selected the result is
    /// SelectionMatchFields.None.
    /// </summary>
    public SelectionMatchFields Fields => MatchOptions.Where(x => x.Selected).Aggregate(
        SelectionMatchFields.None,
        (flags, option) => flags | SelectionFieldNames.Flag(option.Field));

    public event PropertyChangedEventHandler? PropertyChanged;

    internal SelectionQueryViewModel(bool similar = true, bool hasOriginal = false)
    {
        SimilarMode = similar;
        // A filter-mode dialog opened with a preselection starts on scope 1; writing the backing
        // field avoids notifications and invalidation during construction.
        if (!similar && hasOriginal) _scopeIndex = 1;
        // One option per enum value, initially selected when its flag shares a bit with the mask
        // 15; each option gets Invalidate as its change callback.
        foreach (SelectionField field in Enum.GetValues(typeof(SelectionField)))
            MatchOptions.Add(new(field,
                (15 & (int)SelectionFieldNames.Flag(field)) != 0, Invalidate));
        foreach (var field in new[] { SelectionField.EntityType, SelectionField.Layer, SelectionField.Color, SelectionField.Linetype })
            SimpleFields.Add(new(field, Invalidate));
        // SetRoot leaves exactly one node in Roots, which every Roots[0] access below relies on.
        SetRoot(new(true, Invalidate, SelectionJunction.And));
    }

    internal SelectionQueryOptions ReadOptions()
    {
        // Invariant culture with NumberStyles.Float accepts "0.05" but rejects "0,05", and NaN,
        // infinities and negatives are also refused.
        if (!double.TryParse(ToleranceText, NumberStyles.Float, CultureInfo.InvariantCulture,
                out var tolerance) || double.IsNaN(tolerance) || double.IsInfinity(tolerance) || tolerance < 0)
        {
            // The options panel is expanded before throwing so the bad tolerance field is visible
            // to the user.
            OptionsExpanded = true;
            Notify(nameof(OptionsExpanded));
            throw new ArgumentException("字高绝对容差必须是有限非负数（图形单位，小数用点）。");
        }
        return new() { AbsoluteTolerance = tolerance, ColorMode = (SelectionColorMode)ColorModeIndex };
    }
    /// <summary>
    /// Only stores counts and refreshes scope texts; it does not invalidate the current result.
    /// </summary>
    internal void SetContext(int original, int references, int candidates)
    {
        _originalCount = original;
        _candidateCount = candidates;
        Context = SimilarMode
            ? "匹配依据：" + references + " 个参考对象  |  原选择：" + original + " 个"
            : "原选择：" + original + " 个。各属性内多值为 OR；属性间按下方设置组合。";
        Notify(nameof(ScopeChoices));
        Notify(nameof(ScopeDescription));
    }
    /// <summary>
    /// Apart from the constructor default, this is the only place that sets _previewValid to true;
    /// it also drops the append totals, so SetSelectionTotals must be called after it for
    /// AppendLabel to show them.
    /// </summary>
    internal void SetReport(IReadOnlyList<SelectionResultRow> rows, string summary, string message, int applicable)
    {
        Rows = rows; Summary = summary; Message = message; _applicableCount = applicable;
        _previewValid = true; _hasReport = true;
        _appendTotal = null; _appendAdded = null;
        NotifyReport();
    }
    internal void SetSelectionTotals(int total, int added)
    { _appendTotal = total; _appendAdded = added; Notify(nameof(AppendLabel)); }
    /// <summary>
    /// Keeps the old rows but marks them invalid, so CanApply becomes false.
    /// </summary>
    internal void Error(string message) { Message = message; _previewValid = false; NotifyReport(); }
    /// <summary>
    /// Replaces the message only; preview validity and rows are untouched.
    /// </summary>
    internal void Inform(string message) => Message = message;
    internal void Invalidate()
    {
        _previewValid = false;
        // The message is replaced only when there are rows whose result has gone stale.
        if (Rows.Count > 0) Message = "输入已改变，旧结果失效；请重新查询。";
        NotifyReport();
    }
    private void NotifyReport()
    {
        Notify(nameof(CanApply)); Notify(nameof(VisibleRows));
        Notify(nameof(ResultCounts)); Notify(nameof(ReplaceLabel)); Notify(nameof(AppendLabel));
    }
    private void Notify(string name) => PropertyChanged?.Invoke(this, new(name));
    internal SelectionExpression BuildExpression() =>
        FilterPageIndex == 0 ? BuildSimple() : Roots[0].Build();
    /// <summary>
    /// Flattens every field editor's conditions; junction index 0 means And and any other index
    /// means Or.
    /// </summary>
    private SelectionExpression BuildSimple() => SelectionSimpleFilterBuilder.Build(
        SimpleFields.SelectMany(x => x.Build()),
        SimpleJunctionIndex == 0 ? SelectionJunction.And : SelectionJunction.Or,
        Exclude);
    /// <summary>
    /// Each non-empty field becomes an Or group with one Equal or Glob leaf per value, under a root
    /// using the simple junction. For example, Layer values A and B* plus Color 1 with junction And
    /// give And(Or(Layer = A, Layer glob B*), Or(Color = 1)). Exclude wraps the whole tree in a Not
    /// group. The simple page draft is left as it is.
    /// </summary>
    internal void SwitchToAdvanced()
    {
        var root = new SelectionConditionNode(true, Invalidate,
            SimpleJunctionIndex == 0 ? SelectionJunction.And : SelectionJunction.Or);
        foreach (var field in SimpleFields.Where(x => x.Values.Count > 0))
        {
            var group = new SelectionConditionNode(true, Invalidate, SelectionJunction.Or) { Enabled = field.Enabled };
            foreach (var value in field.Values)
                group.Children.Add(new(false, Invalidate, SelectionJunction.And)
                {
                    Field = field.Field, Operation = value.Glob ? SelectionOperator.Glob : SelectionOperator.Equal,
                    Text = value.Text, Enabled = value.Enabled
                });
            root.Children.Add(group);
        }
        if (Exclude) { var ex = new SelectionConditionNode(true, Invalidate, SelectionJunction.Not); ex.Children.Add(root); root = ex; }
        SetRoot(root);
        // Set last so the page switch invalidates after the new root is in place.
        FilterPageIndex = 1;
    }
    internal bool TrySwitchToSimple()
    {
        // On failure nothing has changed, and the advanced tree remains editable.
        if (!TryReadSimpleDraft(Roots[0], out var values, out var junction, out var exclude)) return false;
        // 映射与 fallback 完成前绝不清空简单页，失败可继续改高级表达式。
        foreach (var field in SimpleFields)
        {
            field.Values.Clear();
            if (!values.TryGetValue(field.Field, out var draft)) continue;
            field.Enabled = draft.Enabled;
            foreach (var value in draft.Values) field.Add(value.Text, value.Operation == SelectionOperator.Glob).Enabled = value.Enabled;
        }
        SimpleJunctionIndex = junction == SelectionJunction.And ? 0 : 1;
        Exclude = exclude; FilterPageIndex = 0;
        return true;
    }
    /// <summary>
    /// Accepts only trees the simple page can express: an optional enabled Not with one child, then
    /// an And or Or group or a single leaf. Each child must be a leaf or an Or group of leaves that
    /// all use the same simple field, with Equal or Glob, an empty Upper and zero CategoryIndex and
    /// SolidIndex.
    /// </summary>
    private bool TryReadSimpleDraft(SelectionConditionNode root, out Dictionary<SelectionField, (bool Enabled, List<SelectionConditionNode> Values)> draft,
        out SelectionJunction junction, out bool exclude)
    {
        draft = new();
        junction = SelectionJunction.And;
        exclude = false;
        // A disabled root has no simple-page form, so it is rejected.
        if (!root.Enabled) return false;
        if (root.IsGroup && root.Junction == SelectionJunction.Not)
        {
            if (root.Children.Count != 1) return false;
            root = root.Children[0];
            exclude = true;
            if (!root.Enabled) return false;
        }
        if (root.IsGroup)
        {
            if (root.Junction != SelectionJunction.And && root.Junction != SelectionJunction.Or) return false;
            junction = root.Junction;
        }
        // A root that is a leaf is treated as a group with that single child; ToArray takes a
        // snapshot of the children.
        foreach (var child in root.IsGroup ? root.Children.ToArray() : new[] { root })
        {
            SelectionConditionNode[] values = child.IsLeaf ? new[] { child } :
                child.Junction == SelectionJunction.Or && child.Children.All(x => x.IsLeaf) ? child.Children.ToArray() :
                Array.Empty<SelectionConditionNode>();
            if (values.Length == 0 || values.Any(x => !SimpleFields.Any(f => f.Field == x.Field) || x.Field != values[0].Field ||
                (x.Operation != SelectionOperator.Equal && x.Operation != SelectionOperator.Glob) ||
                x.Upper.Length != 0 || x.CategoryIndex != 0 || x.SolidIndex != 0)) return false;
            // A bare leaf counts as an enabled group; its own Enabled flag stays on the value and
            // is copied to the simple entry later.
            var enabled = child.IsLeaf || child.Enabled;
            // A field repeated across children merges only under an Or root with both parts
            // enabled. For example, Or(Layer = A, Layer = B) yields Layer A, B, while the same
            // pair under And is refused because values within one field are ORed on the simple
            // page.
            if (draft.TryGetValue(values[0].Field, out var old))
            {
                if (junction != SelectionJunction.Or || !old.Enabled || !enabled) return false;
                old.Values.AddRange(values);
            }
            else draft.Add(values[0].Field, (enabled, values.ToList()));
        }
        return true;
    }
    internal void ResetSimple() { FillSimple(Array.Empty<SelectionCondition>(), SelectionJunction.And, false); FilterPageIndex = 0; }
    /// <summary>
    /// Each snapshot value of a simple field becomes an Equal condition with Identity blanked;
    /// duplicates of the same field and text keep only the first.
    /// </summary>
    internal void ImportSimple(IReadOnlyList<SelectionEntitySnapshot> snapshots)
    {
        // 即使每个字段在所有快照里只有一个值也组成 OR，不能暗改为 AND。
        var imported = SimpleFields.SelectMany(field => snapshots.Where(x => x.Values.ContainsKey(field.Field))
            .Select(x => new SelectionCondition(field.Field, SelectionOperator.Equal, x.Values[field.Field] with { Identity = "" }, null, true)))
            .GroupBy(x => (x.Field, x.Value.Text)).Select(x => x.First()).ToArray();
        FillSimple(imported, SelectionJunction.And, false);
        FilterPageIndex = 0;
    }
    internal int ImportProperty(SelectionField field, IReadOnlyList<SelectionEntitySnapshot> snapshots)
    {
        if (SimilarMode || FilterPageIndex != 0) throw new ArgumentException("请在简单过滤页按属性拾取。");
        var editor = SimpleFields.SingleOrDefault(x => x.Field == field) ?? throw new ArgumentException("不是简单过滤属性。");
        // Validation happens before any edit, so an incomplete extraction leaves the draft
        // unchanged.
        if (snapshots.Count == 0 || snapshots.Any(x => x.Errors.Count > 0 || !x.Values.ContainsKey(field)))
            throw new ArgumentException("提取未完成，保留原草稿。");
        return editor.AddTokens(snapshots.Select(x => x.Values[field].Text));
    }
    /// <summary>
    /// Every field is re-enabled and refilled from the conditions in order; the Glob flag follows
    /// each condition's operator.
    /// </summary>
    private void FillSimple(IEnumerable<SelectionCondition> conditions, SelectionJunction junction, bool exclude)
    {
        var items = conditions.ToArray();
        foreach (var field in SimpleFields)
        {
            field.Values.Clear();
            field.Enabled = true;
            foreach (var condition in items.Where(x => x.Field == field.Field))
                field.Add(condition.Value.Text, condition.Operator == SelectionOperator.Glob);
        }
        SimpleJunctionIndex = junction == SelectionJunction.And ? 0 : 1;
        Exclude = exclude;
        Invalidate();
    }
    internal void AddCondition() => TargetGroup().Children.Add(new(false, Invalidate, SelectionJunction.And));
    internal void AddGroup(SelectionJunction junction) => TargetGroup().Children.Add(new(true, Invalidate, junction));
    /// <summary>
    /// In the parent, the target is replaced at its own index before being moved into the new Not
    /// group, which then becomes the selection. Wrapping the root makes the group the new root.
    /// </summary>
    internal void WrapNot()
    {
        var target = SelectedNode ?? Roots[0]; var group = new SelectionConditionNode(true, Invalidate, SelectionJunction.Not);
        var parent = Parent(Roots[0], target);
        if (parent is null) { group.Children.Add(target); SetRoot(group); }
        else { var index = parent.Children.IndexOf(target); parent.Children[index] = group; group.Children.Add(target); SelectedNode = group; }
        Invalidate();
    }
    /// <summary>
    /// Deleting the root resets the tree to an empty And group; otherwise the selection moves to
    /// the removed node's parent.
    /// </summary>
    internal void DeleteSelected()
    {
        var target = SelectedNode ?? Roots[0];
        var parent = Parent(Roots[0], target);
        if (parent is null) SetRoot(new(true, Invalidate, SelectionJunction.And));
        else { parent.Children.Remove(target); SelectedNode = parent; }
        Invalidate();
    }
    /// <summary>
    /// Picks the selected group, else the parent of a selected leaf, else the root, so new nodes
    /// always land in a group.
    /// </summary>
    private SelectionConditionNode TargetGroup()
    {
        var target = SelectedNode ?? Roots[0];
        return target.IsGroup ? target : Parent(Roots[0], target) ?? Roots[0];
    }
    private void SetRoot(SelectionConditionNode root)
    { Roots.Clear(); Roots.Add(root); SelectedNode = root; Invalidate(); }
    /// <summary>
    /// Depth-first search using Children.Contains; it returns null for the root itself or for a
    /// node not in the tree, which callers treat as the root case.
    /// </summary>
    private static SelectionConditionNode? Parent(SelectionConditionNode root, SelectionConditionNode target)
    {
        if (root.Children.Contains(target)) return root;
        foreach (var child in root.Children)
        {
            var found = Parent(child, target);
            if (found is not null) return found;
        }
        return null;
    }
}
