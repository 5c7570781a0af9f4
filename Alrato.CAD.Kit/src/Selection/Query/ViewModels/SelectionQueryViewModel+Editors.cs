/*
 * Backs the selection query editor: SelectionSimpleFieldEditor keeps one field's value editors, a
 * searchable choice list and RGB inputs, and SelectionResultRow carries display flags derived from
 * status text. Every add or remove in Values, every Text, Glob or Enabled change on a value, and
 * the field's own Enabled change invoke one shared callback. Search, SelectedChoice and the RGB
 * fields only raise PropertyChanged. Build turns the enabled values into conditions for the query.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
namespace Alrato.CAD.Kit.Selection.Query.ViewModels;
internal sealed record SelectionResultRow(string Key, string SpaceName, string Status, string Detail)
{
    public string TypeName { get; init; } = "";
    public string LayerName { get; init; } = "";
    public string ColorName { get; init; } = "";
    /// <summary>
    /// Matched accepts any status beginning with the prefix, so "匹配（仅报告）" counts as matched while
    /// Applicable stays false for it; Diagnostic is true for any status outside the three listed.
    /// </summary>
    public bool Matched { get; init; } = Status.StartsWith("匹配", StringComparison.Ordinal);
    public bool Applicable { get; init; } = Status == "匹配";
    public bool Diagnostic { get; init; } = Status != "匹配" && Status != "匹配（仅报告）" && Status != "不匹配";
}
internal sealed class SelectionSimpleFieldEditor : INotifyPropertyChanged
{ private readonly Action _changed; private bool _enabled=true; private SelectionValueChoice? _selectedChoice; private string _red = "255", _green = "0", _blue = "0";
    internal SelectionSimpleFieldEditor(Models.SelectionField field, Action changed)
    {
        Field = field; _changed = changed;
        // Values is initialised before the constructor body runs, so this subscription sees every
        // later add and remove.
        Values.CollectionChanged += (_, _) => _changed();
        // Only EntityType gets preset choices, each labelled as "label (TOKEN)", for example "圆
        // (CIRCLE)"; other fields start empty until SetChoices is called.
        if (field == Models.SelectionField.EntityType) SetChoices(new[] { ("LINE", "直线"), ("LWPOLYLINE", "二维多段线"), ("POLYLINE", "经典/三维多段线"), ("CIRCLE", "圆"), ("ARC", "圆弧"), ("INSERT", "块参照"), ("TEXT", "单行文字"), ("MTEXT", "多行文字"), ("DIMENSION", "标注"), ("HATCH", "填充"), ("SPLINE", "样条曲线"), ("ELLIPSE", "椭圆") }.Select(x => new SelectionValueChoice(x.Item1, $"{x.Item2} ({x.Item1})")));
    }
    public Models.SelectionField Field { get; } public ObservableCollection<SelectionSimpleValueEditor> Values { get; } = []; public bool IsColor => Field == Models.SelectionField.Color;
    /// <summary>
    /// Filters case-insensitively on a substring of label or token; an empty search keeps every
    /// choice because IndexOf of an empty string returns 0.
    /// </summary>
    public IReadOnlyList<SelectionValueChoice> Choices => _choices.Where(x => x.Label.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0 || x.Token.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    private IReadOnlyList<SelectionValueChoice> _choices = Array.Empty<SelectionValueChoice>(); private string _search = string.Empty;
    public string Search { get => _search; set { _search = value; Notify(nameof(Search)); Notify(nameof(Choices)); } }
    public SelectionValueChoice? SelectedChoice { get => _selectedChoice; set { _selectedChoice = value; Notify(nameof(SelectedChoice)); } }
    public string Red { get => _red; set { _red = value; Notify(nameof(Red)); } } public string Green { get => _green; set { _green = value; Notify(nameof(Green)); } } public string Blue { get => _blue; set { _blue = value; Notify(nameof(Blue)); } }
    public string Label => Calculation.SelectionFieldNames.Label(Field);
    public string Hint => Field switch { Models.SelectionField.EntityType => "DXF 类型，如 LINE / CIRCLE / INSERT / DIMENSION / TEXT / MTEXT / HATCH", Models.SelectionField.Color => "ByLayer / ByBlock / ACI:1 / RGB:255,0,0；逗号不是多值分隔符", Models.SelectionField.Layer => "名称按字面值比较；需要 A* 时勾选通配符", _ => "ByLayer / ByBlock 或命名线型" };
    /// <summary>
    /// Unlike the other settings, toggling Enabled also runs the shared callback, since it changes
    /// what Build returns.
    /// </summary>
    public bool Enabled { get => _enabled; set { _enabled=value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Enabled))); _changed(); } }
    /// <summary>
    /// The previous selection survives if its token is still present; otherwise the first choice
    /// passing the current search is taken, or null when none does.
    /// </summary>
    internal void SetChoices(IEnumerable<SelectionValueChoice> choices) { var previous = SelectedChoice?.Token; _choices=choices.ToArray(); Notify(nameof(Choices)); SelectedChoice=_choices.FirstOrDefault(x => x.Token == previous) ?? Choices.FirstOrDefault(); }
    /// <summary>
    /// Each token is replaced by its parsed text and then deduplicated case-insensitively. A text
    /// is skipped only when a non-glob value with the same text exists, so it is still added beside
    /// a glob value with equal text. Returns how many were added.
    /// </summary>
    internal int AddTokens(IEnumerable<string> tokens) { var parsed = tokens.Select(x => Calculation.SelectionValueParser.Parse(Field, x).Text).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); var added=0; foreach (var text in parsed) if (!Values.Any(x => !x.Glob && string.Equals(x.Text, text, StringComparison.OrdinalIgnoreCase))) { Add(text); added++; } return added; }
    internal int AddSelected() => SelectedChoice is null ? throw new ArgumentException("请先从列表选择一个值。") : AddTokens([SelectedChoice.Token]);
    /// <summary>
    /// Red, Green and Blue go into the token exactly as typed; this method checks only that the
    /// field is Color.
    /// </summary>
    internal int AddRgb() { if (!IsColor) throw new ArgumentException("只有颜色属性支持 RGB。"); return AddTokens([$"RGB:{Red},{Green},{Blue}"]); }
    private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    /// <summary>
    /// Does no duplicate check; the collection change triggers the shared callback.
    /// </summary>
    internal SelectionSimpleValueEditor Add(string text = "", bool glob = false) { var v = new SelectionSimpleValueEditor(_changed, text, glob); Values.Add(v); return v; }
    /// <summary>
    /// A disabled field yields no conditions, and disabled values are skipped; each value's Glob
    /// flag picks the operator, Glob or Equal, both for parsing and for the condition.
    /// </summary>
    internal Models.SelectionCondition[] Build() => !Enabled ? [] : Values.Where(x => x.Enabled).Select(x => new Models.SelectionCondition(Field, x.Glob ? Models.SelectionOperator.Glob : Models.SelectionOperator.Equal, Calculation.SelectionValueParser.Parse(Field, x.Text, x.Glob ? Models.SelectionOperator.Glob : Models.SelectionOperator.Equal), Enabled: true)).ToArray();
    public event PropertyChangedEventHandler? PropertyChanged;
}
/// <summary>
/// Each setter notifies and calls the shared callback even when the new value equals the old one.
/// </summary>
internal sealed class SelectionSimpleValueEditor : INotifyPropertyChanged { private readonly Action _changed; private string _text; private bool _glob,_enabled=true; internal SelectionSimpleValueEditor(Action changed,string text="",bool glob=false) { _changed=changed;_text=text;_glob=glob; } public string Text { get=>_text; set { _text=value;Change(nameof(Text));} } public bool Glob { get=>_glob; set { _glob=value;Change(nameof(Glob));} } public bool Enabled { get=>_enabled; set { _enabled=value;Change(nameof(Enabled));} } private void Change(string name) { PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));_changed(); } public event PropertyChangedEventHandler? PropertyChanged; }
/// <summary>
/// A choice has a swatch only when Swatch differs from the default "Transparent".
/// </summary>
internal sealed record SelectionValueChoice(string Token,string Label,string Swatch="Transparent") { public bool HasSwatch => Swatch != "Transparent"; }
internal sealed record SelectionScopeChoice(int Value, string Label, bool Available);
