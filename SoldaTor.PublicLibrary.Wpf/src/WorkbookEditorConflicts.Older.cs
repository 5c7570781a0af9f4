/*
 * Supports reviewing a workbook import with three types: an immutable record of one field edit, a
 * labelled tri-state choice, and an observable wrapper around one import conflict. The wrapper
 * shows the baseline, current and incoming values as display text. When the user picks a different
 * choice, it writes that choice's TakeIncoming onto the underlying conflict and then invokes the
 * owner's callback.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>User-reviewable edit audit.</summary>
public sealed class ResourceEditorChange
{
    public ResourceEditorChange(string resourceLabel, string field, string before, string after)
    {
        ResourceLabel = resourceLabel;
        Field = field;
        Before = before;
        After = after;
    }

    public string ResourceLabel { get; }
    public string Field { get; }
    public string Before { get; }
    public string After { get; }
}

/// <summary>Local user choice over one typed field.</summary>
public sealed class WorkbookConflictResolution
{
    public WorkbookConflictResolution(bool? takeIncoming, string label)
    {
        TakeIncoming = takeIncoming;
        Label = label;
    }

    // Null is deliberately unresolved.
    public bool? TakeIncoming { get; }
    public string Label { get; }

    /// <summary>
    /// Returning the label lets a list or combo box show the choice text without a template.
    /// </summary>
    public override string ToString() => Label;
}

public sealed class WorkbookEditorConflict : ObservableObject
{
    private readonly Excel.WorkbookImportConflict _conflict;
    private readonly Action _changed;
    private WorkbookConflictResolution _resolution;

    /// <summary>
    /// Each conflict builds its own three choices; the first one, with a null value, is the
    /// unresolved state.
    /// </summary>
    public IReadOnlyList<WorkbookConflictResolution> Choices { get; } =
    [
        new(null, "请选择"),
        new(false, "保留本机"),
        new(true, "采用 Excel")
    ];

    public WorkbookEditorConflict(string resourceLabel, string field,
        Excel.WorkbookImportConflict conflict, Action changed)
    {
        ResourceLabel = resourceLabel;
        Field = field;
        _conflict = conflict;
        _changed = changed;
        // The constructor does not write TakeIncoming, so the conflict keeps its own value until
        // the user picks a choice.
        _resolution = Choices[0];
    }

    public string ResourceLabel { get; }
    public string Field { get; }
    public string Baseline => Core.ResourceFieldDiff.Display(_conflict.Field.Baseline);
    public string Current => Core.ResourceFieldDiff.Display(_conflict.Field.Current);
    public string Incoming => Core.ResourceFieldDiff.Display(_conflict.Field.Incoming);

    public WorkbookConflictResolution Resolution
    {
        get => _resolution;
        set
        {
            // There is no Equals override, so SetProperty compares by reference. Picking the same
            // choice again neither writes to the conflict nor raises the callback.
            if (!SetProperty(ref _resolution, value))
                return;
            // A null value, such as a binding clearing the selection, also sets TakeIncoming to
            // null.
            _conflict.TakeIncoming = value?.TakeIncoming;
            // The callback runs after the conflict is updated, so the owner sees the new choice.
            _changed();
        }
    }
}
