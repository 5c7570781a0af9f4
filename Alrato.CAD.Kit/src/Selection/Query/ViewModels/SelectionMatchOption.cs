/*
 * Toggle for whether one field takes part in matching; it holds the field and its on/off state and
 * calls the owner's callback when that state changes.
 */
using System.ComponentModel;

namespace Alrato.CAD.Kit.Selection.Query.ViewModels;

/// <summary>匹配字段开关，独立于查询字段选择。</summary>
internal sealed class SelectionMatchOption : INotifyPropertyChanged {
    private bool _selected;
    private readonly System.Action _changed;
    public Models.SelectionField Field { get; }
    public string Label => Calculation.SelectionFieldNames.Label(Field);
    public bool Selected {
        get => _selected;
        set {
            // Reassigning the current value returns early without notifying or calling back; the
            // constructor sets the state directly, so the initial value triggers neither.
            if (_selected == value)
                return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            _changed();
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;

    internal SelectionMatchOption(Models.SelectionField field, bool selected, System.Action changed) {
        Field = field;
        _selected = selected;
        _changed = changed;
    }
}
