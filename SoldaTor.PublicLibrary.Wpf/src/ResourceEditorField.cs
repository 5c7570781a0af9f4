/*
 * Wraps resource field definitions in bindable view models for the editor form. A scalar field is
 * kept as text. Each edit re-parses it through its definition to raise a validation error, and
 * comparing it with the starting text reports changes. A list field holds an ordered string array,
 * either free expressions or edge references picked from supplied choices. Its add, remove and
 * move commands are re-queried after every structural change. Each edit calls the owner's changed
 * callback, and ToJson turns the rows back into a JSON array.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// ToString returns Label, so selectors without a display template show the label.
/// </summary>
public sealed class EditorChoice(string value, string label)
{
    public string Value { get; } = value;
    public string Label { get; } = label;

    public override string ToString() => Label;
}

/// <summary>
/// Its Error property also serves as IDataErrorInfo.Error, and the indexer routes that message to
/// the Text binding only.
/// </summary>
public sealed class ResourceEditorField : ObservableObject, System.ComponentModel.IDataErrorInfo
{
    private readonly System.Action _changed;
    private readonly string _originalText;
    private string _text;
    private string _error = string.Empty;

    public ResourceEditorField(ResourceFieldDefinition definition, JsonElement value, System.Action changed)
    {
        Definition = definition;
        _changed = changed;
        // Current and original text both start as the definition's display form of value, so
        // IsChanged is false until Text is edited.
        _text = _originalText = definition.Display(value);
        Choices = definition.Choices.Select(pair => new EditorChoice(pair.Value, pair.Value)).ToList();
        // Nullable bool fields replace any definition choices with a fixed three-entry list whose
        // first entry leaves the value unset.
        if (Nullable.GetUnderlyingType(definition.Type) == typeof(bool))
        {
            Choices = [new("", "未知"), new("是", "是"), new("否", "否")];
        }
    }

    public ResourceFieldDefinition Definition { get; }
    public string Label => Definition.Label;
    public IReadOnlyList<EditorChoice> Choices { get; }
    public bool HasChoices => Choices.Count != 0;
    /// <summary>
    /// A field is edited as free text exactly when it has no choices, so a numeric field with
    /// choices still shows a picker.
    /// </summary>
    public bool IsText => !HasChoices;
    public bool IsNumeric => Definition.Type == typeof(double?) || Definition.Type == typeof(int?);
    public bool IsNotes => Definition.Path == "/notes";
    /// <summary>
    /// The nullable check wins, so the notes hint appears only when the notes field's type is not
    /// Nullable&lt;T&gt;.
    /// </summary>
    public string InputHint => Nullable.GetUnderlyingType(Definition.Type) is not null
        ? "留空表示未填写；数值 0 会保留。"
        : IsNotes ? "可分行填写备注。" : string.Empty;
    /// <summary>
    /// Ordinal comparison against the starting text, so editing and then restoring the same text
    /// reads as unchanged.
    /// </summary>
    public bool IsChanged => Text != _originalText;
    public string Hint => Definition.Path == "/data/yieldRate" ? "0–1，例如 0.85 表示 85%" : string.Empty;
    public bool HasHint => Hint.Length != 0;
    public bool HasError => Error.Length != 0;

    public string Text
    {
        get => _text;
        set
        {
            // Null becomes empty; an unchanged value stops here, so neither validation nor the
            // callback runs.
            if (!SetProperty(ref _text, value ?? string.Empty)) return;
            try
            {
                // Parsing only validates: the result is dropped, and Text keeps the raw input even
                // when it is invalid.
                Definition.ParseText(_text);
                Error = string.Empty;
            }
            catch (SoldaTor.PublicLibrary.Contracts.ResourceContractException error)
            {
                // Only ResourceContractException becomes a shown message; any other exception
                // escapes the setter before _changed runs.
                Error = error.Message;
            }
            _changed();
        }
    }

    public string Error
    {
        get => _error;
        // HasError is raised here because it is computed from Error.
        private set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }

    public string this[string columnName] => columnName == nameof(Text) ? Error : string.Empty;
}

public sealed class ResourceEditorFieldGroup(string label, IEnumerable<ResourceEditorField> fields)
{
    public string Label { get; } = label;
    /// <summary>
    /// Copied at construction, so later changes to the source sequence are not seen.
    /// </summary>
    public IReadOnlyList<ResourceEditorField> Fields { get; } = fields.ToList();
}

/// <summary>
/// One row of a ResourceEditorList; Label and IsUnavailable are recomputed from Value through
/// delegates the list supplies.
/// </summary>
public sealed class ResourceEditorListValue : ObservableObject
{
    private readonly System.Action _changed;
    private readonly System.Func<string, string> _label;
    private readonly System.Func<string, bool>? _unavailable;
    private string _value;
    private int _order;

    public ResourceEditorListValue(string value, System.Func<string, string> label, System.Action changed,
        System.Func<string, bool>? unavailable = null)
    {
        _value = value;
        _label = label;
        _changed = changed;
        _unavailable = unavailable;
    }

    public string Value
    {
        get => _value;
        set
        {
            if (!SetProperty(ref _value, value ?? string.Empty)) return;
            // Label and IsUnavailable both derive from Value, so they are re-announced before the
            // owner is notified.
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(IsUnavailable));
            _changed();
        }
    }

    public string Label => _label(Value);
    public bool IsUnavailable => _unavailable?.Invoke(Value) ?? false;
    /// <summary>
    /// One-based position, renumbered by the list after every add, remove or move.
    /// </summary>
    public int Order { get => _order; internal set => SetProperty(ref _order, value); }
}

public sealed class ResourceEditorList : ObservableObject
{
    private readonly System.Action _changed;
    private readonly string[] _original;
    private EditorChoice? _selectedChoice;

    public ObservableCollection<ResourceEditorListValue> Values { get; } = [];

    public ResourceEditorList(ResourceFieldDefinition definition, JsonElement original,
        IReadOnlyList<EditorChoice> edges, System.Action changed)
    {
        Definition = definition;
        _changed = changed;
        // Only the /data/edgeIds path makes a reference list; every other path is an expression
        // list.
        IsReference = definition.Path == "/data/edgeIds";
        Choices = edges;
        // original must be a JSON array of strings, or enumeration and GetString throw; this
        // snapshot is what IsChanged compares against.
        _original = original.EnumerateArray().Select(value => value.GetString()!).ToArray();
        foreach (var value in _original) Values.Add(Create(value));
        AddCommand = new RelayCommand(Add, CanAdd);
        // Remove and move are enabled only for rows still in Values, and moves only when the
        // target index stays inside the list.
        RemoveCommand = new RelayCommand<ResourceEditorListValue>(Remove, value => value is not null && Values.Contains(value));
        UpCommand = new RelayCommand<ResourceEditorListValue>(value => Move(value, -1), value => CanMove(value, -1));
        DownCommand = new RelayCommand<ResourceEditorListValue>(value => Move(value, 1), value => CanMove(value, 1));
        Reorder();
    }

    public ResourceFieldDefinition Definition { get; }
    public string Label => Definition.Label;
    public string DisplayLabel => IsReference ? Label : Label.Replace("数组", "表达式");
    public bool IsReference { get; }
    public bool IsExpression => !IsReference;
    public string Hint => IsReference
        ? "仅选择当前来源的收边；已关联项不能重复添加，顺序与节点关联顺序一致。"
        : "每行一个表达式；按行保存顺序，逗号不拆分。";
    public IReadOnlyList<EditorChoice> Choices { get; }
    public EditorChoice? SelectedChoice
    {
        get => _selectedChoice;
        // CanAdd depends on the selection, so AddCommand is re-queried whenever it changes.
        set { if (SetProperty(ref _selectedChoice, value)) AddCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// Ordinal and order-sensitive: swapping two rows counts as a change, and swapping them back
    /// reads as unchanged.
    /// </summary>
    public bool IsChanged => !_original.SequenceEqual(Values.Select(value => value.Value), StringComparer.Ordinal);

    public IRelayCommand AddCommand { get; }
    public IRelayCommand<ResourceEditorListValue> RemoveCommand { get; }
    public IRelayCommand<ResourceEditorListValue> UpCommand { get; }
    public IRelayCommand<ResourceEditorListValue> DownCommand { get; }

    /// <summary>
    /// Rows a and b give ["a","b"]; cloning the root keeps the element valid after the document is
    /// disposed.
    /// </summary>
    public JsonElement ToJson()
    {
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(Values.Select(value => value.Value)));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Reference rows show the matching edge label, or a not-available prefix plus the raw id when
    /// no edge matches; expression rows show the value itself.
    /// </summary>
    private string Display(string value)
    {
        if (!IsReference) return value;
        var match = Choices.FirstOrDefault(choice => choice.Value == value);
        return match?.Label ?? "关联收边不可用：" + value;
    }

    private ResourceEditorListValue Create(string value) =>
        new(value, Display, _changed,
            item => IsReference && Choices.All(choice => choice.Value != item));

    /// <summary>
    /// &amp;&amp; binds before ||: expression lists can always add a blank row, while reference
    /// lists need a selected edge not already present, which blocks duplicates.
    /// </summary>
    private bool CanAdd() => !IsReference || SelectedChoice is not null && Values.All(item => item.Value != SelectedChoice.Value);
    private bool CanMove(ResourceEditorListValue? value, int offset)
    {
        if (value is null) return false;
        var index = Values.IndexOf(value);
        return index >= 0 && index + offset >= 0 && index + offset < Values.Count;
    }
    private void Add()
    {
        if (!CanAdd()) return;
        var value = IsReference ? SelectedChoice!.Value : string.Empty;
        // Clearing the selection disables Add until another edge is picked.
        if (IsReference) SelectedChoice = null;
        Values.Add(Create(value));
        Reorder();
        _changed();
    }
    private void Remove(ResourceEditorListValue? value)
    {
        if (value is not null && Values.Remove(value)) { Reorder(); _changed(); }
    }
    private void Move(ResourceEditorListValue? value, int offset)
    {
        if (value is null) return;
        var from = Values.IndexOf(value);
        var to = from + offset;
        // Rechecks bounds so that a direct call outside the range does nothing.
        if (from < 0 || to < 0 || to >= Values.Count) return;
        Values.Move(from, to);
        Reorder();
        _changed();
    }
    /// <summary>
    /// Renumbers rows from 1 and re-queries all four commands, since any structural change alters
    /// which rows can move and whether the selected edge is still free.
    /// </summary>
    private void Reorder()
    {
        for (var index = 0; index < Values.Count; index++) Values[index].Order = index + 1;
        AddCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
        UpCommand.NotifyCanExecuteChanged();
        DownCommand.NotifyCanExecuteChanged();
    }
}
