/*
 * Holds the view-model pieces of the resource edit form: scalar fields, ordered string lists, and
 * listed problems. Each field and list keeps its original value so it can report whether it
 * changed, and calls a shared change callback after every accepted edit. The field definition
 * validates scalar text on each change, and the failure message is stored rather than thrown.
 * Lists hold either free expressions or references restricted to the edge choices passed in.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// Pairs a stored value with the text shown for it; ToString returns the label so plain list
/// controls display it.
/// </summary>
public sealed class EditorChoice
{
    public EditorChoice(string value, string label) { Value = value; Label = label; }
    public string Value { get; }
    public string Label { get; }
    public override string ToString() => Label;
}

public sealed class ResourceEditorField : ObservableObject
{
    private readonly Action _changed;
    private readonly string _originalText;
    private string _text;
    private string _error = string.Empty;

    public ResourceEditorField(ResourceFieldDefinition definition, JsonElement value, Action changed)
    {
        Definition = definition;
        _changed = changed;
        // The original display text is the baseline that IsChanged compares against.
        _text = _originalText = definition.Display(value);
        // Choices from the definition use the same string for both value and label.
        Choices = definition.Choices.Select(pair => new EditorChoice(pair.Value, pair.Value)).ToList();
        // Nullable boolean fields always get a fixed three-entry list, whose first entry has an
        // empty value, in place of any definition choices.
        if (Nullable.GetUnderlyingType(definition.Type) == typeof(bool))
            Choices = new[] { new EditorChoice(string.Empty, "未知"),
                new EditorChoice("是", "是"), new EditorChoice("否", "否") };
    }

    public ResourceFieldDefinition Definition { get; }
    public string Label => Definition.Label;
    public IReadOnlyList<EditorChoice> Choices { get; }
    public bool HasChoices => Choices.Count != 0;
    public bool IsText => !HasChoices;
    public bool IsNotes => Definition.Path == "/notes";
    public string InputHint => Nullable.GetUnderlyingType(Definition.Type) is not null
        ? "留空表示未填写；数值 0 会保留。"
        : IsNotes ? "可分行填写备注。" : string.Empty;
    /// <summary>
    /// Compares display text rather than parsed values, so retyping the original text counts as
    /// unchanged.
    /// </summary>
    public bool IsChanged => Text != _originalText;
    public string Hint => Definition.Path == "/data/yieldRate"
        ? "0–1，例如 0.85 表示 85%" : string.Empty;
    public bool HasHint => Hint.Length != 0;
    public bool HasError => Error.Length != 0;

    public string Text
    {
        get => _text;
        set
        {
            // Null becomes empty, and an unchanged value returns here, so neither validation nor
            // the change callback runs.
            if (!SetProperty(ref _text, value ?? string.Empty))
                return;
            // Parsing serves only as a check: the result is discarded and a contract failure
            // becomes the visible error.
            try { Definition.ParseText(_text); Error = string.Empty; }
            catch (ResourceContractException exception) { Error = exception.Message; }
            // Runs even when the text failed to parse.
            _changed();
        }
    }

    public string Error
    {
        get => _error;
        // HasError derives from Error, so it is announced only when the message actually changes.
        private set { if (SetProperty(ref _error, value)) OnPropertyChanged(nameof(HasError)); }
    }
}

public sealed class ResourceEditorFieldGroup
{
    public ResourceEditorFieldGroup(string label, IEnumerable<ResourceEditorField> fields)
    { Label = label; Fields = fields.ToList(); }
    public string Label { get; }
    public IReadOnlyList<ResourceEditorField> Fields { get; }
}

public sealed class ResourceEditorListValue : ObservableObject
{
    private readonly Action _changed;
    private readonly Func<string, string> _label;
    private readonly Func<string, bool>? _unavailable;
    private string _value;
    private int _order;

    public ResourceEditorListValue(string value, Func<string, string> label, Action changed,
        Func<string, bool>? unavailable = null)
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
            // Label and IsUnavailable are computed from Value, so both are re-announced before the
            // owner is told of the change.
            if (!SetProperty(ref _value, value ?? string.Empty)) return;
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(IsUnavailable));
            _changed();
        }
    }

    public string Label => _label(Value);
    public bool IsUnavailable => _unavailable?.Invoke(Value) == true;
    /// <summary>
    /// A one-based position that the owning list writes after each structural change.
    /// </summary>
    public int Order { get => _order; internal set => SetProperty(ref _order, value); }
}

/// <summary>
/// Edits a string array field either as free expression rows or as references to edge ids picked
/// from Choices, and keeps whatever order the user arranges.
/// </summary>
public sealed class ResourceEditorList : ObservableObject
{
    private readonly Action _changed;
    private readonly string[] _original;
    private EditorChoice? _selectedChoice;

    public ObservableCollection<ResourceEditorListValue> Values { get; } = new();

    public ResourceEditorList(ResourceFieldDefinition definition, JsonElement original,
        IReadOnlyList<EditorChoice> edges, Action changed)
    {
        Definition = definition;
        _changed = changed;
        IsReference = definition.Path == "/data/edgeIds";
        Choices = edges;
        // Each element is read as a string, so the original JSON must be an array of strings.
        _original = original.EnumerateArray().Select(value => value.GetString()!).ToArray();
        foreach (var value in _original) Values.Add(Create(value));
        AddCommand = new RelayCommand(Add, CanAdd);
        RemoveCommand = new RelayCommand<ResourceEditorListValue?>(value => Remove(value),
            value => value is not null && Values.Contains(value));
        UpCommand = new RelayCommand<ResourceEditorListValue?>(value => Move(value, -1),
            value => CanMove(value, -1));
        DownCommand = new RelayCommand<ResourceEditorListValue?>(value => Move(value, 1),
            value => CanMove(value, 1));
        Reorder();
    }

    public ResourceFieldDefinition Definition { get; }
    public string Label => Definition.Label;
    public bool IsReference { get; }
    public bool IsExpression => !IsReference;
    public string Hint => IsReference
        ? "仅选择当前来源的收边；已关联项不能重复添加，顺序与节点关联顺序一致。"
        : "每行一个表达式；按行保存顺序，逗号不拆分。";
    public IReadOnlyList<EditorChoice> Choices { get; }

    public EditorChoice? SelectedChoice
    {
        get => _selectedChoice;
        set { if (SetProperty(ref _selectedChoice, value)) AddCommand.NotifyCanExecuteChanged(); }
    }

    /// <summary>
    /// The ordinal comparison is order-sensitive, so moving a row counts as a change even when the
    /// set of values is the same.
    /// </summary>
    public bool IsChanged => !_original.SequenceEqual(Values.Select(value => value.Value),
        StringComparer.Ordinal);
    public IRelayCommand AddCommand { get; }
    public IRelayCommand<ResourceEditorListValue?> RemoveCommand { get; }
    public IRelayCommand<ResourceEditorListValue?> UpCommand { get; }
    public IRelayCommand<ResourceEditorListValue?> DownCommand { get; }

    public JsonElement ToJson()
    {
        // Cloning lets the returned element outlive the document, which is disposed when this
        // method ends.
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(
            Values.Select(value => value.Value)));
        return document.RootElement.Clone();
    }

    private string Display(string value)
    {
        if (!IsReference) return value;
        // A reference with no matching edge choice shows a fixed prefix followed by its raw id.
        return Choices.FirstOrDefault(choice => choice.Value == value)?.Label
            ?? "关联收边不可用：" + value;
    }

    private ResourceEditorListValue Create(string value) => new(value, Display, _changed,
        item => IsReference && Choices.All(choice => choice.Value != item));
    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, expression lists can always add, while reference
    /// lists need a selection that is not already present.
    /// </summary>
    private bool CanAdd() => !IsReference || SelectedChoice is not null
        && Values.All(item => item.Value != SelectedChoice.Value);
    private bool CanMove(ResourceEditorListValue? value, int offset)
    {
        if (value is null) return false;
        var index = Values.IndexOf(value);
        return index >= 0 && index + offset >= 0 && index + offset < Values.Count;
    }

    private void Add()
    {
        if (!CanAdd()) return;
        // Expression lists add an empty row; in reference mode the selection is cleared, which
        // also refreshes the add command.
        var value = IsReference ? SelectedChoice!.Value : string.Empty;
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
        var index = Values.IndexOf(value);
        var target = index + offset;
        // For example, moving the first row up gives a target of -1 and is ignored, as is moving
        // the last row down.
        if (index < 0 || target < 0 || target >= Values.Count) return;
        Values.Move(index, target);
        Reorder();
        _changed();
    }

    private void Reorder()
    {
        // Renumbering and refreshing all four commands after each add, remove, or move keeps
        // positions and enabled states in step with the collection.
        for (var index = 0; index < Values.Count; index++) Values[index].Order = index + 1;
        AddCommand.NotifyCanExecuteChanged();
        RemoveCommand.NotifyCanExecuteChanged();
        UpCommand.NotifyCanExecuteChanged();
        DownCommand.NotifyCanExecuteChanged();
    }
}

public sealed class ResourceEditorProblem
{
    public ResourceEditorProblem(string message, ResourceRecord? record = null)
    { Message = message; Record = record; }

    public string Message { get; }
    public ResourceRecord? Record { get; }
    public bool CanLocate => Record is not null;
    /// <summary>
    /// Without a record, a fixed source-level label is used; otherwise the kind comes first, then
    /// code and name, with the code left out when blank, so code A1 and name X give kind · A1 · X.
    /// </summary>
    public string ResourceLabel => Record is null ? "来源结构"
        : ResourceEditorLabels.Kind(Record.Key.Kind)
          + " · " + (string.IsNullOrWhiteSpace(Record.Resource.Code)
              ? Record.Resource.Name
              : Record.Resource.Code + " · " + Record.Resource.Name);
}
