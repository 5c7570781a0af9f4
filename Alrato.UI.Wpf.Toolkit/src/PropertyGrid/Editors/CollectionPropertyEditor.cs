using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

/// <summary>
/// Base of property-grid editors that show a collection summary on a button and edit the collection in a dialog.
/// </summary>
public abstract class CollectionPropertyEditor : Button, IInputCommitParticipant
{
    #region 依赖

    /// <summary> Current property value, used for the summary shown on the button. </summary>
    public static readonly DependencyProperty SourceValueProperty =
        DependencyProperty.Register(
            nameof(SourceValue),
            typeof(object),
            typeof(CollectionPropertyEditor),
            new PropertyMetadata(null, OnSourceValueChanged));

    #endregion

    /// <summary> Edited property item. </summary>
    protected readonly PropertyItem Item;

    /// <summary>
    /// Snapshot taken by BeginEdit and cleared by EndEdit. It is only meaningful while IsEditing is
    /// true.
    /// </summary>
    object? _valueAtOpen;
    PropertyGrid? _gridAtOpen;
    object? _modelAtOpen;
    Window? _dialog;

    /// <summary> Creates the editing window; returns null when it cannot be opened. </summary>
    protected abstract Window? CreateWindow(out string? error);

    /// <summary> Source collection of the property binding (automatically synchronized to the property display value). </summary>
    public object? SourceValue
    {
        get
        {
            #region -

            return GetValue(SourceValueProperty);

            #endregion
        }
    }

    /// <summary> Whether the property editor dialog is open. </summary>
    public bool IsEditing { get; private set; }
    #region IInputCommitParticipant Member

    /// <summary>
    /// An open dialog counts as pending input, so commit scopes will not treat the grid as settled
    /// while it is open.
    /// </summary>
    public bool HasUncommittedText
    {
        get { return IsEditing; }
    }

    public long CommitFailureVersion { get; private set; }

    #endregion

    /// <summary> Source collection read when the dialog was opened. </summary>
    protected object? OpeningValue
    {
        get { return _valueAtOpen; }
    }

    /// <summary> Construction. </summary>
    protected CollectionPropertyEditor(PropertyItem item)
    {
        #region -

        Item = item;
        SetResourceReference(StyleProperty, "Alrato.UI.Button");
        InputFeedback.SetEnable(this, true);
        InputCommitScope.SetIsSaveAction(this, true);
        SetBinding(SourceValueProperty, new Binding(nameof(PropertyItem.Value)) { Source = item, Mode = BindingMode.OneWay });
        UpdateSummary();

        #endregion
    }

    static void OnSourceValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((CollectionPropertyEditor)d).UpdateSummary();
    void UpdateSummary()
    {
        #region -

        // The button reads as action, "collection", then a count. A null value shows an empty
        // marker, and a non-ICollection value shows an ellipsis. Example: a three-item list gives
        // the edit label followed by "3".
        string action = Item.IsReadOnly ? "查看" : "编辑";
        string kind = "集合 · ";
        ICollection? collection = SourceValue as ICollection;
        Content = $"{action}{kind}" + (collection != null ? collection.Count + " 项" : SourceValue == null ? "空" : "…");

        #endregion
    }

    /// <summary> Find the root Grid of this property. </summary>
    protected PropertyGrid? FindGrid()
    {
        #region -

        // Climbs past nested property items. It stops at the first parent that is not a
        // PropertyItemBase and returns null unless that parent is a PropertyGrid.
        IPropertyContainer? node = Item.ParentNode;
        while (node is PropertyItemBase owner)
        {
            node = owner.ParentNode;
        }
        return node as PropertyGrid;

        #endregion
    }

    /// <summary> Attempts to start editing the opening window. </summary>
    protected bool BeginEdit(out string? error)
    {
        #region -

        error = null;
        if (IsEditing)
        {
            error = "集合编辑窗口已经打开。";
            return false;
        }
        InputFeedback.Clear(this);
        PropertyGrid? grid = FindGrid();
        // Pending edits elsewhere must be committed before the dialog snapshots the value. Without
        // a grid, the item's own scope is committed instead. A null grid counts as success for the
        // second check.
        if (!InputCommitScope.TryCommit(grid ?? (FrameworkElement)Item) || grid?.TryCommitCurrentEdits() == false)
        {
            error = "请先处理当前属性输入。";
            InputFeedback.SetNotice(this, error);
            return false;
        }
        try
        {
            // Read through the descriptor rather than the bound Value, so that TryAcceptValue
            // compares against the same source.
            _valueAtOpen = ReadSourceValue();
        }
        catch (Exception ex)
        {
            error = "无法读取集合：" + ex.GetBaseException().Message;
            InputFeedback.SetNotice(this, error);
            return false;
        }
        // State is recorded only after the read succeeds, and IsEditing is set last. A failed open
        // therefore leaves no editing state behind.
        _gridAtOpen = grid;
        _modelAtOpen = grid?.SelectedObject;
        IsEditing = true;
        return true;

        #endregion
    }

    /// <summary> Track the opening window, allowing editors to control its end. </summary>
    protected TDialog Track<TDialog>(TDialog dialog) where TDialog : Window
    {
        #region -

        _dialog = dialog;
        CollectionDialogHost.ApplyTheme(dialog, this);
        EventHandler? closed = null;
        // The handler unsubscribes itself and ends editing however the dialog closes: accept,
        // cancel, CancelInput or the finally in OnClick.
        closed = (_, _) =>
        {
            dialog.Closed -= closed;
            EndEdit();
        };
        dialog.Closed += closed;
        return dialog;

        #endregion
    }

    /// <summary> End editing. </summary>
    protected void EndEdit()
    {
        #region -

        IsEditing = false;
        _dialog = null;
        _valueAtOpen = null;
        _gridAtOpen = null;
        _modelAtOpen = null;

        #endregion
    }

    /// <summary> Checks the status of the data source and writes the collection during the property transaction. </summary>
    protected bool TryAcceptValue(object? value, out string? error)
    {
        #region -

        error = null;
        // Read-only is checked again here because it can change while the dialog is open.
        if (!IsEditing || Item.IsReadOnly || FindGrid()?.IsReadOnly == true)
        {
            error = "当前属性不可写入。";
            return false;
        }
        // The grid must still show the same object instance that was selected when the dialog
        // opened.
        if (_gridAtOpen != null && !ReferenceEquals(_gridAtOpen.SelectedObject, _modelAtOpen))
        {
            error = "属性表上下文已切换，请取消窗口后重新打开。";
            return false;
        }
        // Only the instance is compared, not its contents. A replacement collection with equal
        // items is still rejected.
        if (!ReferenceEquals(ReadSourceValue(), _valueAtOpen))
        {
            error = "源集合已被外部替换，请取消窗口后重新打开。";
            return false;
        }
        // The binding is pushed to the source right away, so the validation below sees the written
        // value.
        Item.SetCurrentValue(CustomPropertyItem.ValueProperty, value);
        BindingExpression? expression = Item.GetBindingExpression(CustomPropertyItem.ValueProperty);
        if (expression?.IsDirty == true)
        {
            expression.UpdateSource();
        }
        ValidationResult validation = Item.ValidateSourceValue();
        // When this check fails the opening value is written back to the item, and only false tells
        // the dialog to stay open.
        if (!validation.IsValid)
        {
            error = validation.ErrorContent?.ToString() ?? "数据源拒绝集合结果。";
            Item.SetCurrentValue(CustomPropertyItem.ValueProperty, _valueAtOpen);
            expression?.UpdateSource();
                return false;
        }
        return true;

        #endregion
    }

    object? ReadSourceValue()
        => Item.PropertyDescriptor.GetValue(Item.DescriptorDefinition.GetValueInstance(Item.Instance));
    #region IInputCommitParticipant Member

    public bool CommitInput()
    {
        #region -

        if (!IsEditing) return true;
        // Each refused commit while the dialog is open bumps the version, so observers can tell
        // repeated failures apart.
        CommitFailureVersion++;
        return false;

        #endregion
    }

    public void CancelInput()
    {
        #region -

        // This only has an effect for dialogs passed through Track. Closing raises Closed, which
        // ends editing.
        _dialog?.Close();

        #endregion
    }

    #endregion
    protected override void OnClick()
    {
        #region -

        base.OnClick();
        Window? dialog = CreateWindow(out string? error);
        // CreateWindow may return null with no error; nothing is shown then.
        if (dialog == null)
        {
            if (error != null) { InputFeedback.SetNotice(this, error); }
            return;
        }
        try
        {
            dialog.ShowDialog();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            InputFeedback.SetNotice(this, "无法打开集合窗口：" + ex.GetBaseException().Message);
        }
        finally
        {
            // Runs even when ShowDialog throws, so the Closed handler still gets the chance to end
            // editing.
            dialog.Close();
        }

        #endregion
    }

    /// <summary> Judge whether the property type is a collection that the editor framework can form. </summary>
    protected static bool Supports<T>(Type type)
        => type == typeof(T[]) || (typeof(IEnumerable<T>).IsAssignableFrom(type) && type.IsAssignableFrom(typeof(List<T>)));
    /// <summary>
    /// Returns an array for a T[] property and a List&lt;T&gt; otherwise. Supports guarantees the
    /// list fits the property.
    /// </summary>
    protected static object ConvertResult<T>(Type type, IEnumerable<T> values)
        => type == typeof(T[]) ? values.ToArray() : values.ToList();
}
