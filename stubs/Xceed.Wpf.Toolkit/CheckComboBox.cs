// Stand-in for the CheckComboBox of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds
// (the toolkit is not served): a multiple-selection list whose checked items are a draft, shown as
// text, and committed to SelectionValueProperty by CommitInput (on Enter and on focus loss).
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Toolkit.Primitives;

namespace Alrato.UI.Wpf.Toolkit;

public class CheckComboBox : Selector, IInputCommitParticipant
{
    /// <summary>The checked items as text, separated by "、".</summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(CheckComboBox), new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(CheckComboBox), new PropertyMetadata(false));

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>The property the committed selection is written to; null keeps no value.</summary>
    protected virtual DependencyProperty? SelectionValueProperty => null;

    /// <summary>True while CommitInput writes SelectionValueProperty.</summary>
    protected bool IsCommittingSelection { get; private set; }

    public virtual bool HasUncommittedText => false;

    public long CommitFailureVersion { get; private set; }

    /// <summary>Reads the selection from the committed value.</summary>
    protected virtual void ReadSelectionFromValue()
    {
    }

    /// <summary>The value the current selection stands for.</summary>
    protected virtual object? BuildSelectionValue() => SelectedItems.Cast<object>().ToArray();

    protected virtual object CaptureSelectionDraft() => SelectedItems.Cast<object>().ToArray();

    protected virtual void RestoreSelectionDraft(object draft) => SetSelectionItems((object[])draft);

    /// <summary>True when every item is checked, false when none is, null in between.</summary>
    protected virtual bool? GetAllItemsSelectionState() =>
        SelectedItems.Count == 0 ? false : SelectedItems.Count == Items.Count ? true : null;

    protected virtual void UpdateText() =>
        SetCurrentValue(TextProperty, string.Join("、", SelectedItems.Cast<object>().Select(item => item?.ToString())));

    /// <summary>Rewrites the selection and the text from the committed value.</summary>
    protected void SynchronizeSelectionFromValue()
    {
        ReadSelectionFromValue();
        UpdateText();
    }

    /// <summary>Called after the draft changed.</summary>
    protected void SelectionDraftChanged() => UpdateText();

    protected override void OnSelectedItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
    {
        base.OnSelectedItemsCollectionChanged(sender, args);
        if (!IsSynchronizingSelection) SelectionDraftChanged();
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        // A read-only list keeps its selection.
        if (IsReadOnly) { e.Handled = true; return; }
        base.OnPreviewMouseDown(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter) CommitInput();
        else if (e.Key == Key.Escape) CancelInput();
        base.OnKeyDown(e);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        if (!IsKeyboardFocusWithin) CommitInput();
    }

    /// <summary>
    /// Writes the draft to SelectionValueProperty. When the binding's source refuses it, the value
    /// is reverted, the draft kept and an error shown.
    /// </summary>
    public bool CommitInput()
    {
        if (SelectionValueProperty is not { } property || IsReadOnly || !HasUncommittedText) return true;
        object draft = CaptureSelectionDraft();
        IsCommittingSelection = true;
        try
        {
            SetCurrentValue(property, BuildSelectionValue());
            BindingExpression? expression = GetBindingExpression(property);
            if (expression?.IsDirty == true) expression.UpdateSource();
            if (expression?.HasError == true)
            {
                string? reason = System.Windows.Controls.Validation.GetErrors(this).FirstOrDefault()?.ErrorContent?.ToString();
                expression.UpdateTarget();
                RestoreSelectionDraft(draft);
                CommitFailureVersion++;
                InputFeedback.SetError(this, "选择未被接受。" + reason);
                return false;
            }
        }
        finally { IsCommittingSelection = false; }
        InputFeedback.Clear(this);
        UpdateText();
        return true;
    }

    public void CancelInput()
    {
        InputFeedback.Clear(this);
        SynchronizeSelectionFromValue();
    }
}
