using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Alrato.UI.Wpf.Editing;

/// <summary>
/// Commits one explicit FsLib save gesture without changing WPF TextBox.Text to an event-synchronized update mode.
/// </summary>
public static class InputCommitScope
{
    /// <summary>
    /// When true, this element and its descendants participate in explicit save commits.
    /// Enter and Escape only commit or cancel the focused editor's draft.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(InputCommitScope),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Marks a clickable element that means "save this open document".
    /// A left click or Space on it opens a save gesture.
    /// </summary>
    public static readonly DependencyProperty IsSaveActionProperty =
        DependencyProperty.RegisterAttached(
            "IsSaveAction",
            typeof(bool),
            typeof(InputCommitScope),
            new PropertyMetadata(false));

    /// <summary>
    /// Created lazily per scope root by GetState; with no default it reads null until first use.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(State),
            typeof(InputCommitScope));

    /// <summary>
    /// Reads the effective explicit-save participation flag.
    /// </summary>
    public static bool GetIsEnabled(DependencyObject element)
    {
        return (bool)element.GetValue(IsEnabledProperty);
    }

    /// <summary>
    /// Sets the explicit-save participation flag.
    /// </summary>
    public static void SetIsEnabled(DependencyObject element, bool value)
    {
        element.SetValue(IsEnabledProperty, value);
    }

    /// <summary>
    /// Reads whether the element is a safe observer for a save gesture.
    /// </summary>
    public static bool GetIsSaveAction(DependencyObject element)
    {
        return (bool)element.GetValue(IsSaveActionProperty);
    }

    /// <summary>
    /// Marks an element as a safe observer for a save gesture.
    /// </summary>
    public static void SetIsSaveAction(DependencyObject element, bool value)
    {
        element.SetValue(IsSaveActionProperty, value);
    }

    private static void OnEnabledChanged(DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        if (element is not FrameworkElement scope)
            return;

        // Detach and drop state first, so re-enabling never double-subscribes and no stale
        // snapshot or consumed key survives.
        scope.PreviewMouseDown -= OnPreviewMouseDown;
        scope.PreviewKeyDown -= OnPreviewKeyDown;
        scope.PreviewKeyUp -= OnPreviewKeyUp;
        scope.ClearValue(StateProperty);

        if (!(bool)args.NewValue)
            return;

        // Tunnelling handlers on the root run before the focused editor sees the input.
        scope.PreviewMouseDown += OnPreviewMouseDown;
        scope.PreviewKeyDown += OnPreviewKeyDown;
        scope.PreviewKeyUp += OnPreviewKeyUp;
    }

    private static void OnPreviewMouseDown(object sender, MouseButtonEventArgs args)
    {
        // The cast holds because handlers are only attached to FrameworkElement scopes.
        var scope = (FrameworkElement)sender;
        // Any press starts a new gesture. Only a left press on or inside a save action takes a
        // snapshot; any other press clears it.
        GetState(scope).ConsumedKey = Key.None;
        BeginGesture(scope, args.ChangedButton == MouseButton.Left &&
            IsSaveTarget(args.OriginalSource as DependencyObject));
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs args)
    {
        var scope = (FrameworkElement)sender;
        var state = GetState(scope);

        // Repeats neither start a gesture nor commit, so the snapshot from the first press stays.
        if (args.IsRepeat)
        {
            // Autorepeat belongs to the editor command that initiated it.
            if (args.Key == state.ConsumedKey)
                args.Handled = true;

            return;
        }

        state.ConsumedKey = Key.None;
        // Enter opens a save gesture from any element; Space only does so on a save action.
        BeginGesture(scope, args.Key == Key.Enter ||
            (args.Key == Key.Space &&
             IsSaveTarget(args.OriginalSource as DependencyObject)));

        var element = args.OriginalSource as DependencyObject;
        var dataGridCell = FindAncestor<DataGridCell>(element);

        switch (args.Key)
        {
            // Participants handle their own keys, and DataGrid owns Enter/Esc while a cell
            // is in edit mode.
            case Key.Enter:
            case Key.Escape:
                if (FindAncestor<IInputCommitParticipant>(element) is not null
                    || dataGridCell?.IsEditing == true)
                    return;
                break;
            // Every other key passes through untouched.
            default:
                return;
        }

        // An open drop-down owns Enter/Esc.
        var comboBox = FindAncestor<ComboBox>(element);
        if (comboBox?.IsDropDownOpen == true)
            return;

        var datePicker = FindAncestor<DatePicker>(element);
        if (datePicker?.IsDropDownOpen == true)
            return;

        var editableComboBox = comboBox?.IsEditable == true ? comboBox : null;
        // The source is an editable ComboBox or an enclosing TextBox, and an enclosing DatePicker
        // takes precedence. A non-editable ComboBox is never a source itself.
        FrameworkElement? source = (FrameworkElement?)editableComboBox ??
            FindAncestor<TextBox>(element);
        source = datePicker ?? source;

        // Preserve multiline TextBox newline behaviour.
        if (source is TextBox { AcceptsReturn: true })
            return;

        if (source is null)
            return;

        // A DatePicker draft is tracked through SelectedDate; ComboBox and TextBox through Text.
        var textProperty = source is ComboBox
            ? ComboBox.TextProperty
            : source is DatePicker datePickerSource
                ? DatePicker.SelectedDateProperty
                : TextBox.TextProperty;
        var bindingExpression = BindingOperations.GetBindingExpression(source, textProperty);
        // Escape is a command to discard any invalid or restored draft. Keep it available even
        // when the editor has not changed the bound value.
        var hasDraftsToCancel = bindingExpression?.IsDirty == true ||
            InputFeedback.GetHasError(source) ||
            (source is DatePicker draftDate && InputFeedback.HasDateDraft(draftDate));
        // With nothing dirty, in error or drafted, the key stays unhandled and travels on as
        // usual.
        if (!hasDraftsToCancel)
            return;

        if (args.Key == Key.Escape)
        {
            // Escape reloads the editor from the bound value and clears its feedback; Enter pushes
            // the draft into the source.
            if (source is DatePicker cancelledDate)
                InputFeedback.CancelDate(cancelledDate);
            else bindingExpression?.UpdateTarget();
            InputFeedback.Clear(source);
        }
        else
        {
            if (source is DatePicker committedDate)
                InputFeedback.CommitDate(committedDate);
            else bindingExpression?.UpdateSource();
        }

        // Remembered so the matching autorepeats and key-up are swallowed too.
        state.ConsumedKey = args.Key;
        args.Handled = true;
    }

    private static void OnPreviewKeyUp(object sender, KeyEventArgs args)
    {
        var state = GetState((FrameworkElement)sender);
        // The key-up belongs to the same Enter/Esc gesture that was just consumed.
        if (args.Key == state.ConsumedKey)
            args.Handled = true;
        // Reset on every key-up, so a consumed key never leaks into a later gesture.
        state.ConsumedKey = Key.None;
    }

    private static void BeginGesture(FrameworkElement root, bool saving)
    {
        var state = GetState(root);
        // Each participant's failure version at gesture start. TryCommit treats any change as a
        // failure during the gesture: version 3 at the press and 4 at save rejects the save.
        state.Versions = saving
            ? Enumerate(root).OfType<FrameworkElement>()
                .Where(element => element is IInputCommitParticipant)
                .ToDictionary(element => element,
                    element => ((IInputCommitParticipant)element).CommitFailureVersion)
            : null;
    }

    /// <summary>
    /// Flushes supported dirty editors under the root and reports whether a save may continue.
    /// The value is written into the view model only; saving itself is left to the caller.
    /// </summary>
    public static bool TryCommit(FrameworkElement root)
    {
        if (root is null)
            throw new ArgumentNullException(nameof(root));

        // This order decides which invalid element is focused.
        var elements = Enumerate(root).OfType<FrameworkElement>().ToArray();
        var participants = elements.Where(element => element is IInputCommitParticipant).ToArray();
        // With no open gesture the snapshot is taken now, so nothing counts as changed and every
        // participant is asked through CommitInput.
        var state = GetState(root);
        // A direct CommitInput call has no opening gesture; do not manufacture one here.
        var versions = state.Versions ??
            participants.ToDictionary(element => element,
                element => ((IInputCommitParticipant)element).CommitFailureVersion);
        // Participants whose commit failed since the gesture began.
        var changedParticipants = participants.Where(
            element => versions.TryGetValue(element, out var version) &&
                ((IInputCommitParticipant)element).CommitFailureVersion != version).ToArray();
        // Such grids are skipped without CommitEdit, so their edit stays open.
        var affectedGrids = new HashSet<DataGrid>(
            changedParticipants.Select(element => FindAncestor<DataGrid>(element))
                .OfType<DataGrid>());
        FrameworkElement? firstInvalid = null;
        var accepted = true;
        try
        {
            foreach (var grid in elements.OfType<DataGrid>())
            {
                // A grid holding a participant that failed during this gesture rejects the save.
                if (affectedGrids.Contains(grid))
                {
                    accepted = false;
                    continue;
                }

                // Looked up before committing, since a committed cell leaves edit mode.
                FrameworkElement? invalid = elements.FirstOrDefault(element =>
                    (element is IInputCommitParticipant || element is DatePicker || element is TextBox) &&
                    FindAncestor<DataGrid>(element) == grid &&
                    FindAncestor<DataGridCell>(element) is { IsEditing: true });
                // Cell first, then row; a failed cell commit skips the row commit.
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true) ||
                    !grid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true))
                {
                    accepted = false;
                    firstInvalid ??= invalid ?? grid;
                }
            }

            // Every participant is processed even after a failure, so each gets its turn;
            // firstInvalid keeps the first in tree order.
            foreach (var participant in participants)
            {
                // A failure recorded during the gesture rejects the save; otherwise ask the participant.
                var commitParticipant = (IInputCommitParticipant)participant;
                // A participant absent from the snapshot, added after the gesture began, is asked
                // directly.
                if (versions.TryGetValue(participant, out var version) &&
                    commitParticipant.CommitFailureVersion != version)
                {
                    accepted = false;
                    firstInvalid ??= participant;
                }
                else if (!commitParticipant.CommitInput())
                {
                    accepted = false;
                    firstInvalid ??= participant;
                }
            }

            // Flush only editors not owned by a participant and therefore out of their narrow reach.
            foreach (var element in elements)
            {
                // HasError on these elements is not checked here either.
                if (FindAncestor<IInputCommitParticipant>(element) is not null)
                    continue;

                if (element is TextBox textBox) Update(textBox, TextBox.TextProperty);
                else if (element is ComboBox comboBox)
                {
                    Update(comboBox, ComboBox.TextProperty);
                    // Text, SelectedValue and SelectedItem may each be bound; only dirty ones are
                    // pushed.
                    Update(comboBox, Selector.SelectedValueProperty);
                    Update(comboBox, Selector.SelectedItemProperty);
                }
                else if (element is DatePicker datePicker && !InputFeedback.CommitDate(datePicker))
                {
                    accepted = false;
                    firstInvalid ??= datePicker;
                }

                if (InputFeedback.GetHasError(element))
                {
                    accepted = false;
                    firstInvalid ??= element;
                }
            }

            if (!accepted)
            {
                // Only the first invalid element is scrolled to and focused.
                firstInvalid?.BringIntoView();
                firstInvalid?.Focus();
                System.Diagnostics.Debug.WriteLine(
                    "[InputCommitScope] save rejected: invalid or restored input in this gesture.");
            }

            return accepted;
        }
        finally
        {
            // Cleared even on exception, so a snapshot serves at most one TryCommit.
            state.Versions = null;
        }
    }

    public static void CompleteSave(FrameworkElement root)
    {
        // Walks the same visual and logical tree as TryCommit.
        foreach (var element in Enumerate(root).OfType<FrameworkElement>())
            InputFeedback.ClearNotice(element);
    }

    /// <summary>
    /// Unbound or clean properties are left alone.
    /// </summary>
    private static void Update(FrameworkElement element, DependencyProperty property)
    {
        var expression = BindingOperations.GetBindingExpression(element, property);
        if (expression?.IsDirty == true)
            expression.UpdateSource();
    }

    private static bool IsSaveTarget(DependencyObject? element)
    {
        while (element is not null)
        {
            if (GetIsSaveAction(element))
                return true;

            // Visual parent first, then logical, then templated parent, so content elements
            // without a visual parent and template parts still reach their owner.
            element = (element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : null) ?? LogicalTreeHelper.GetParent(element) ??
                (element as FrameworkElement)?.TemplatedParent;
        }

        return false;
    }

    private static State GetState(FrameworkElement root)
    {
        if (root.GetValue(StateProperty) is State state)
            return state;

        state = new State();
        root.SetValue(StateProperty, state);
        return state;
    }

    internal static T? FindAncestor<T>(DependencyObject? element) where T : class
    {
        while (element is not null)
        {
            if (element is T typed)
                return typed;

            // Same parent chain as IsSaveTarget; T may be an interface such as
            // IInputCommitParticipant.
            element = (element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : null) ?? LogicalTreeHelper.GetParent(element) ??
                (element as FrameworkElement)?.TemplatedParent;
        }

        return null;
    }

    private static IEnumerable<DependencyObject> Enumerate(DependencyObject root)
    {
        // Elements appear in both trees, so visited stops repeats, and logical children outside
        // the visual tree are still reached.
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var element = pending.Pop();
            if (!visited.Add(element))
                continue;

            yield return element;

            if (element is Visual or System.Windows.Media.Media3D.Visual3D)
            {
                // Pushed in reverse so they pop in child order; logical children, pushed later,
                // pop before them.
                for (var i = VisualTreeHelper.GetChildrenCount(element) - 1; i >= 0; i--)
                    pending.Push(VisualTreeHelper.GetChild(element, i));
            }

            foreach (var child in LogicalTreeHelper.GetChildren(element))
                if (child is DependencyObject dependency) pending.Push(dependency);
        }
    }

    /// <summary>
    /// Per-root gesture state.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// Null means no save gesture is open.
        /// </summary>
        internal Dictionary<FrameworkElement, long>? Versions;
        /// <summary>
        /// Key.None means no key-up or autorepeat is waiting to be swallowed.
        /// </summary>
        internal Key ConsumedKey;
    }
}
