/*
 * Holds the rows shown for text editing and tracks whether the last preview still matches them.
 * Any property change on a row, or a reorder, bumps a version counter and raises Changed.
 * AcceptPreview records the version it saw, so CanApply stays true only until the next edit, which
 * forces a new preview. FreezeValues and SelectedKeys export the selectable rows that are ticked,
 * in display order.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace Alrato.CAD.Kit.Text.Editing.ViewModels;

public sealed class TextEditingRow : INotifyPropertyChanged
{
    private bool _selected;
    private string _newText;
    public string Key { get; }
    public string Kind { get; }
    public string Raw { get; }
    public string Display { get; }
    public string Status { get; }
    public bool CanSelect { get; }
    /// <summary>
    /// Setting true on a row that cannot be selected stores false, so such a row can never count as
    /// selected.
    /// </summary>
    public bool Selected { get => _selected; set { bool next = CanSelect && value; if (_selected == next) return; _selected = next; PropertyChanged?.Invoke(this, new(nameof(Selected))); } }
    public string NewText { get => _newText; set { if (_newText == value) return; _newText = value; PropertyChanged?.Invoke(this, new(nameof(NewText))); } }
    public TextEditingRow(string key, string kind, string raw, string display, bool canSelect, string status)
    { Key = key; Kind = kind; Raw = raw; Display = display; CanSelect = canSelect; Status = status; _newText = display; _selected = canSelect; }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class TextEditingState
{
    /// <summary>
    /// The preview version starts at -1 so CanApply is false until AcceptPreview has run once.
    /// </summary>
    private long _version; private long _previewVersion = -1; private bool _previewHasChanges;
    private readonly ObservableCollection<TextEditingRow> _rows;
    public ReadOnlyObservableCollection<TextEditingRow> Rows { get; }
    public bool CanApply => _previewVersion == _version && _previewHasChanges;
    public event Action? Changed;
    public TextEditingState(IEnumerable<TextEditingRow> rows)
    {
        _rows = new(rows); Rows = new(_rows);
        // Keys are compared ordinally, so keys differing only in case count as distinct;
        // uniqueness here keeps ToDictionary in FreezeValues from throwing.
        if (_rows.Select(row => row.Key).Distinct(StringComparer.Ordinal).Count() != _rows.Count) throw new ArgumentException("对象键重复。", nameof(rows));
        // Any row property change, not only Selected or NewText, marks the accepted preview as
        // stale.
        foreach (TextEditingRow row in _rows) row.PropertyChanged += (_, _) => Invalidate();
    }
    public void Invalidate() { _version++; Changed?.Invoke(); }
    public void AcceptPreview(bool hasChanges) { _previewVersion = _version; _previewHasChanges = hasChanges; Changed?.Invoke(); }
    /// <summary>
    /// Out-of-range indexes or a move onto the same slot are ignored without raising Changed; a
    /// real move invalidates because order is part of what a preview saw.
    /// </summary>
    public void Move(int index, int next)
    { if (index < 0 || index >= _rows.Count || next < 0 || next >= _rows.Count || index == next) return; _rows.Move(index, next); Invalidate(); }
    public IReadOnlyDictionary<string, string> FreezeValues() => new ReadOnlyDictionary<string, string>(Rows.Where(row => row.Selected && row.CanSelect).ToDictionary(row => row.Key, row => row.NewText, StringComparer.Ordinal));
    public IReadOnlyList<string> SelectedKeys() => Array.AsReadOnly(Rows.Where(row => row.Selected && row.CanSelect).Select(row => row.Key).ToArray());
}
