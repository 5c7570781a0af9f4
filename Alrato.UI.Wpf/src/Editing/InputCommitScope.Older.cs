/*
 * Commits edited input across an owner element's subtree before a save, and rejects the save when
 * any input is still invalid. Setting IsEnabled hooks the owner's preview mouse and key events. A
 * left click or Space on an element under an IsSaveAction marker, or any Enter press, starts a
 * "saving" gesture that snapshots each FsNumberBox's CommitFailureVersion. TryCommit then commits
 * data grids, number boxes, text boxes, combo boxes and date pickers. It fails if any of them
 * reports an error or if a number box's version moved since the snapshot. Per-owner State is kept
 * in a private attached property and created on first use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Alrato.UI.Wpf.Controls;

namespace Alrato.UI.Wpf.Editing;

/// <summary>
/// Commits uncommitted editing input inside the owner of a top-level save action.
/// </summary>
public static class InputCommitScope
{
    /// <summary>
    /// Turning this on for a FrameworkElement wires the preview handlers. Turning it off removes
    /// them, and either change discards the owner's State.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(Boolean),
            typeof(InputCommitScope),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Marks an element, such as a save button, so that clicks and Space presses inside its subtree
    /// count as save gestures.
    /// </summary>
    public static readonly DependencyProperty IsSaveActionProperty =
        DependencyProperty.RegisterAttached(
            "IsSaveAction",
            typeof(Boolean),
            typeof(InputCommitScope),
            new PropertyMetadata(false));

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            nameof(State),
            typeof(State),
            typeof(InputCommitScope));

    /// <summary>
    /// Per-owner gesture data, stored through StateProperty and created lazily by GetState.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// CommitFailureVersion of each number box, captured at the start of a saving gesture. It
        /// is null outside one, and TryCommit always resets it to null.
        /// </summary>
        internal Dictionary<FsNumberBox, Int64>? Versions;
        /// <summary>
        /// Key whose KeyDown was handled here, so its auto-repeats and its KeyUp are swallowed too.
        /// Key.None means no key is held.
        /// </summary>
        internal Key ConsumedKey;
    }

    public static Boolean GetIsEnabled(DependencyObject element) => (Boolean)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, Boolean value) => element.SetValue(IsEnabledProperty, value);
    public static Boolean GetIsSaveAction(DependencyObject element) => (Boolean)element.GetValue(IsSaveActionProperty);
    public static void SetIsSaveAction(DependencyObject element, Boolean value) => element.SetValue(IsSaveActionProperty, value);

    private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement owner) return;
        // Handlers are removed before anything else so that repeated enabling never subscribes
        // twice.
        owner.PreviewMouseDown -= OnPreviewMouseDown;
        owner.PreviewKeyDown -= OnPreviewKeyDown;
        owner.PreviewKeyUp -= OnPreviewKeyUp;
        owner.ClearValue(StateProperty);
        if (!(Boolean)args.NewValue) return;
        owner.PreviewMouseDown += OnPreviewMouseDown;
        owner.PreviewKeyDown += OnPreviewKeyDown;
        owner.PreviewKeyUp += OnPreviewKeyUp;
    }

    private static void OnPreviewMouseDown(Object sender, MouseButtonEventArgs args)
    {
        var owner = (FrameworkElement)sender;
        // A click ends any consumed-key tracking from an earlier key press.
        GetState(owner).ConsumedKey = Key.None;
        // Only a left button press whose original source sits under an IsSaveAction element is
        // treated as a save gesture. Any other press clears the snapshot.
        BeginGesture(owner, args.ChangedButton == MouseButton.Left && IsSaveTarget(args.OriginalSource as DependencyObject));
    }

    private static void OnPreviewKeyDown(Object sender, KeyEventArgs args)
    {
        var owner = (FrameworkElement)sender;
        var state = GetState(owner);
        // Auto-repeats never start a new gesture. They are only swallowed while the key that was
        // consumed is still held.
        if (args.IsRepeat)
        {
            if (args.Key == state.ConsumedKey) args.Handled = true;
            return;
        }
        state.ConsumedKey = Key.None;
        // Precedence groups this as Enter || (Space && save target), so Enter anywhere counts as
        // saving, but Space only does on a save action.
        BeginGesture(owner, args.Key == Key.Enter ||
            args.Key == Key.Space && IsSaveTarget(args.OriginalSource as DependencyObject));
        var source = args.OriginalSource as DependencyObject;
        // Only Enter and Escape act here. Number boxes and data-grid cells in edit mode are left
        // to their own key handling.
        if (args.Key is not (Key.Enter or Key.Escape) ||
            FindAncestor<FsNumberBox>(source) is not null ||
            FindAncestor<DataGridCell>(source)?.IsEditing == true) return;
        var comboBox = FindAncestor<ComboBox>(source);
        if (comboBox?.IsDropDownOpen == true) return;
        var datePicker = FindAncestor<DatePicker>(source);
        if (datePicker?.IsDropDownOpen == true) return;
        // Choice of target: a date picker first, then an editable combo box, then the nearest
        // TextBox. A non-editable combo box falls through to the TextBox lookup.
        var element = datePicker ?? (comboBox?.IsEditable == true ? (FrameworkElement?)comboBox : FindAncestor<TextBox>(source));
        if (element is TextBox textBox && textBox.AcceptsReturn) return;
        if (element is null) return;
        var property = element is ComboBox ? ComboBox.TextProperty :
            element is DatePicker ? DatePicker.SelectedDateProperty : TextBox.TextProperty;
        var expression = BindingOperations.GetBindingExpression(element, property);
        // Enter or Escape is only consumed when there is something to commit or revert: a dirty
        // binding, a flagged error, or a pending date draft. Otherwise the key routes normally.
        var canRevert = expression?.IsDirty == true || InputFeedback.GetHasError(element);
        if (element is DatePicker datePickerForRevert) canRevert |= InputFeedback.HasDateDraft(datePickerForRevert);
        if (!canRevert) return;
        // Escape reverts: UpdateTarget reloads the bound source value into the control, and the
        // error feedback is cleared. Enter instead pushes the value to the source.
        if (args.Key == Key.Escape)
        {
            if (element is DatePicker cancelledDatePicker)
                InputFeedback.CancelDate(cancelledDatePicker);
            else
                expression?.UpdateTarget();
            InputFeedback.Clear(element);
        }
        else
        {
            if (element is DatePicker committedDatePicker)
                InputFeedback.CommitDate(committedDatePicker);
            else
                expression?.UpdateSource();
        }
        // Remembering the key lets OnPreviewKeyUp and auto-repeats also be marked handled, so
        // later handlers never see half of the keystroke.
        state.ConsumedKey = args.Key;
        args.Handled = true;
    }

    /// <summary>
    /// Swallows the release of a consumed key and always ends the tracking.
    /// </summary>
    private static void OnPreviewKeyUp(Object sender, KeyEventArgs args)
    {
        var state = GetState((FrameworkElement)sender);
        if (args.Key == state.ConsumedKey) args.Handled = true;
        state.ConsumedKey = Key.None;
    }

    /// <summary>
    /// Starting any gesture replaces the previous snapshot. A non-saving gesture clears it, so a
    /// later TryCommit takes a fresh snapshot.
    /// </summary>
    private static void BeginGesture(FrameworkElement root, Boolean saving)
    {
        var state = GetState(root);
        state.Versions = saving
            ? Enumerate(root).OfType<FsNumberBox>().ToDictionary(number => number, number => number.CommitFailureVersion)
            : null;
    }

    /// <summary>
    /// Returns true only if every grid, number box and bound input committed without error. Callers
    /// proceed with the save only on true.
    /// </summary>
    public static Boolean TryCommit(FrameworkElement root)
    {
        if (root is null) throw new ArgumentNullException(nameof(root));
        var elements = Enumerate(root).OfType<FrameworkElement>().ToArray();
        var numbers = elements.OfType<FsNumberBox>().ToArray();
        var state = GetState(root);
        // Without a saving gesture, the snapshot is taken now, so no number box can count as
        // restored in this call.
        var versions = state.Versions ??= numbers.ToDictionary(number => number, number => number.CommitFailureVersion);
        // A box counts as restored when its version moved since the snapshot. For example, with
        // snapshot 3 and current 4, a commit failed during this gesture, such as on losing focus
        // to the save button.
        var restored = numbers.Where(number => versions.TryGetValue(number, out var version) &&
            number.CommitFailureVersion != version).ToArray();
        // Grids holding a restored box are not committed at all. Their restored box becomes the
        // focus target in the number-box pass.
        var dataGrids = new HashSet<DataGrid>(restored.Select(FindAncestor<DataGrid>).OfType<DataGrid>());
        FrameworkElement? firstInvalid = null;
        var committed = true;
        try
        {
            foreach (var grid in elements.OfType<DataGrid>())
            {
                if (dataGrids.Contains(grid)) { committed = false; continue; }
                // The first editing input inside this grid is found before committing, because
                // CommitEdit leaves edit mode and that ancestry check would no longer match.
                var gridInvalid = elements.FirstOrDefault(element =>
                    element is FsNumberBox or DatePicker or TextBox &&
                    FindAncestor<DataGrid>(element) == grid &&
                    FindAncestor<DataGridCell>(element)?.IsEditing == true);
                // With ||, the row commit is only tried after the cell commit succeeded.
                if ((!grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true) ||
                        !grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true)))
                {
                    committed = false;
                    firstInvalid ??= gridInvalid ?? grid;
                }
            }
            // Restored boxes fail without calling CommitInput. All other boxes must commit their
            // own text.
            foreach (var number in numbers)
            {
                if (versions.TryGetValue(number, out var version) && number.CommitFailureVersion != version)
                {
                    committed = false;
                    firstInvalid ??= number;
                }
                else if (!number.CommitInput()) { committed = false; firstInvalid ??= number; }
            }
            // Number boxes were handled above. Other inputs only push dirty bindings, so unchanged
            // values are never written back.
            foreach (var element in elements)
            {
                if (element is FsNumberBox) continue;
                if (element is TextBox textBox)
                    Update(textBox, TextBox.TextProperty);
                else if (element is ComboBox comboBox)
                {
                    Update(comboBox, ComboBox.TextProperty);
                    // Text, selected value and selected item are pushed separately, since a combo
                    // box may bind any of them.
                    Update(comboBox, Selector.SelectedValueProperty);
                    Update(comboBox, Selector.SelectedItemProperty);
                }
                else if (element is DatePicker datePicker && !InputFeedback.CommitDate(datePicker))
                {
                    committed = false;
                    firstInvalid ??= datePicker;
                }
                // An error flag already on any element fails the save, even when its binding was
                // not dirty.
                if (InputFeedback.GetHasError(element)) { committed = false; firstInvalid ??= element; }
            }
            // firstInvalid is the first failure in the order grids, number boxes, other inputs.
            // That element is scrolled into view and focused.
            if (!committed)
            {
                firstInvalid?.BringIntoView();
                firstInvalid?.Focus();
                Debug.WriteLine("[InputCommitScope] save rejected: invalid or restored input in this gesture.");
            }
            return committed;
        }
        finally
        {
            // The snapshot belongs to one gesture. Clearing it here, even on an exception, keeps a
            // later TryCommit from comparing against stale versions.
            state.Versions = null;
        }
    }

    /// <summary>
    /// After a successful save, clears the notices that InputFeedback shows on every element under
    /// root.
    /// </summary>
    public static void CompleteSave(FrameworkElement root)
    {
        foreach (var element in Enumerate(root).OfType<FrameworkElement>()) InputFeedback.ClearNotice(element);
    }

    /// <summary>
    /// Writes to the source only when the binding holds an uncommitted change. Elements without a
    /// binding on that property are ignored.
    /// </summary>
    private static void Update(FrameworkElement element, DependencyProperty property)
    {
        var expression = BindingOperations.GetBindingExpression(element, property);
        if (expression?.IsDirty == true) expression.UpdateSource();
    }

    /// <summary>
    /// True when the element, or any ancestor reached through visual, logical or templated parents,
    /// has IsSaveAction set.
    /// </summary>
    private static Boolean IsSaveTarget(DependencyObject? element)
    {
        while (element is not null)
        {
            if (GetIsSaveAction(element)) return true;
            // A visual parent is preferred. Non-visual elements, or roots without one, fall back
            // to the logical parent and then the templated parent.
            var parent = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : null;
            element = parent ?? LogicalTreeHelper.GetParent(element) ?? (element as FrameworkElement)?.TemplatedParent;
        }
        return false;
    }

    /// <summary>
    /// Lazily creates the owner's State on first access, so handlers and TryCommit share one
    /// instance.
    /// </summary>
    private static State GetState(FrameworkElement root)
    {
        if (root.GetValue(StateProperty) is State existing) return existing;
        var state = new State();
        root.SetValue(StateProperty, state);
        return state;
    }

    /// <summary>
    /// Returns the element itself or its nearest ancestor of type T, using the same parent walk as
    /// IsSaveTarget. Returns null when none is found.
    /// </summary>
    internal static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null)
        {
            if (element is T result) return result;
            var parent = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : null;
            element = parent ?? LogicalTreeHelper.GetParent(element) ?? (element as FrameworkElement)?.TemplatedParent;
        }
        return null;
    }

    /// <summary>
    /// Lazy depth-first walk over both visual and logical children. Callers materialize it with
    /// ToArray before committing anything.
    /// </summary>
    private static IEnumerable<DependencyObject> Enumerate(DependencyObject root)
    {
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var element = pending.Pop();
            // An element reachable through both trees is yielded only once.
            if (!visited.Add(element)) continue;
            yield return element;
            // Children are pushed in reverse so they pop in index order.
            if (element is Visual or System.Windows.Media.Media3D.Visual3D)
                for (var index = VisualTreeHelper.GetChildrenCount(element) - 1; index >= 0; index--)
                    pending.Push(VisualTreeHelper.GetChild(element, index));
            // Logical children can be plain objects such as strings, so only dependency objects
            // are followed.
            foreach (var child in LogicalTreeHelper.GetChildren(element))
                if (child is DependencyObject dependency) pending.Push(dependency);
        }
    }
}
