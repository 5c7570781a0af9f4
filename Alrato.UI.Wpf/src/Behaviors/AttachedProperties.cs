/*
 * Adds three opt-in behaviors to WPF DataGrid through attached properties. A right-click on a
 * column header opens a menu of checkable items that show or hide columns while keeping one column
 * visible. Cell editors are watched for input errors, which surface as a read-only flag on the
 * cell, and a commit is cancelled when an input rejects its value. The grid's default collection
 * view is filtered by a text term: any filter already on the view is wrapped, and it is put back
 * when the term empties, the source changes or the grid unloads. Each property callback removes
 * its handlers before adding them, so setting true twice does not subscribe twice.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Alrato.UI.Wpf.Editing;
using Alrato.UI.Wpf.Controls;

namespace Alrato.UI.Wpf.Behaviors;

public static class DataGridColumns
{
    public static readonly DependencyProperty EnableColumnChooserProperty =
        DependencyProperty.RegisterAttached("EnableColumnChooser", typeof(bool), typeof(DataGridColumns),
            new PropertyMetadata(false, OnEnableColumnChooserChanged));

    public static bool GetEnableColumnChooser(DependencyObject obj) => (bool)obj.GetValue(EnableColumnChooserProperty);

    public static void SetEnableColumnChooser(DependencyObject obj, bool value) => obj.SetValue(EnableColumnChooserProperty, value);

    private static void OnEnableColumnChooserChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!(d is DataGrid dataGrid)) return;
        dataGrid.PreviewMouseRightButtonUp -= OnPreviewMouseRightButtonUp;
        if ((bool)e.NewValue) dataGrid.PreviewMouseRightButtonUp += OnPreviewMouseRightButtonUp;
    }

    private static void OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only clicks whose original source lies inside a column header with a column attached
        // open the menu; a header with no column, such as the filler past the last column, is
        // ignored.
        if (!(sender is DataGrid dataGrid)
            || !(e.OriginalSource is DependencyObject source)
            || FindVisualParent<DataGridColumnHeader>(source) is not DataGridColumnHeader header
            || header.Column is null)
        {
            return;
        }

        // The menu is rebuilt on every right-click, so it reflects the current column set and
        // visibility.
        var menu = CreateColumnChooserMenu(dataGrid);
        // With no nameable columns the event is left unhandled, so other right-click handling
        // proceeds.
        if (menu.Items.Count == 0) return;

        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.PlacementTarget = header;
        menu.IsOpen = true;
        e.Handled = true;
    }

    /// <summary>
    /// Each item keeps its column in Tag. StaysOpenOnClick lets several columns be toggled before
    /// the menu closes.
    /// </summary>
    internal static ContextMenu CreateColumnChooserMenu(DataGrid dataGrid)
    {
        var menu = new ContextMenu();
        foreach (var column in dataGrid.Columns)
        {
            var header = GetColumnHeader(column);
            // A column with blank header text and no SortMemberPath fallback gets no item and
            // cannot be toggled from this menu.
            if (string.IsNullOrWhiteSpace(header)) continue;
            var menuItem = new MenuItem { Header = header, IsCheckable = true,
                IsChecked = column.Visibility == Visibility.Visible, StaysOpenOnClick = true,
                Tag = column };
            // The lambda captures this menu and item, so a click refreshes every item of the same
            // menu.
            menuItem.Click += (_, _) => UpdateColumnVisibility(dataGrid, menu, menuItem);
            menu.Items.Add(menuItem);
        }

        RefreshMenuState(dataGrid, menu);
        return menu;
    }

    /// <summary>
    /// IsCheckable has already flipped IsChecked when Click fires, so IsChecked holds the requested
    /// state.
    /// </summary>
    private static void UpdateColumnVisibility(
        DataGrid dataGrid,
        ContextMenu menu,
        MenuItem menuItem)
    {
        if (!(menuItem.Tag is DataGridColumn column)) return;
        // Pending cell and row edits are committed before the layout changes; if either commit
        // fails, visibility is left as is and the checkmarks are reset to the columns' real state.
        if (!dataGrid.CommitEdit(DataGridEditingUnit.Cell, true) || !dataGrid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            RefreshMenuState(dataGrid, menu);
            return;
        }

        // Unchecking the only visible column is reverted, e.g. three columns with two collapsed:
        // unchecking the third gives a visible count of 1, so it is re-checked and stays visible.
        if (!menuItem.IsChecked
            && column.Visibility == Visibility.Visible
            && dataGrid.Columns.Count(candidate => candidate.Visibility == Visibility.Visible) <= 1)
        {
            menuItem.IsChecked = true;
        }

        column.Visibility = menuItem.IsChecked ? Visibility.Visible : Visibility.Collapsed;
        RefreshMenuState(dataGrid, menu);
    }

    private static void RefreshMenuState(DataGrid dataGrid, ContextMenu menu)
    {
        // The count covers all columns, including those with no menu item.
        var visibleCount = dataGrid.Columns.Count(column => column.Visibility == Visibility.Visible);
        foreach (var menuItem in menu.Items.OfType<MenuItem>())
        {
            if (!(menuItem.Tag is DataGridColumn column)) continue;
            var isVisible = column.Visibility == Visibility.Visible;
            menuItem.IsChecked = isVisible;
            // Hidden columns stay enabled; a visible column's item is disabled when it is the only
            // visible one, e.g. with 2 visible both are enabled, with 1 visible that item is
            // greyed out.
            menuItem.IsEnabled = !isVisible || visibleCount > 1;
        }
    }

    /// <summary>
    /// Header text comes from a string, AccessText or TextBlock header; a null header falls back to
    /// SortMemberPath, and any other object uses its ToString.
    /// </summary>
    private static string GetColumnHeader(DataGridColumn column) => column.Header switch
    {
        string text => text,
        AccessText text => text.Text,
        TextBlock text => text.Text,
        null => column.SortMemberPath,
        var header => header.ToString() ?? column.SortMemberPath
    };

    /// <summary>
    /// Starts at the element itself and climbs visual parents for visuals, Parent for content
    /// elements such as a Run, and logical parents otherwise, returning null when the root is
    /// passed.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        var parent = child;
        while (parent is not null)
        {
            if (parent is T match) return match;
            parent = parent is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(parent)
                : parent is FrameworkContentElement content
                    ? content.Parent
                    : System.Windows.LogicalTreeHelper.GetParent(parent);
        }
        return null;
    }
}

public static class DataGridEditing
{
    /// <summary>
    /// Read-only, so only code holding the key can set it; it is set on the DataGridCell being
    /// edited.
    /// </summary>
    private static readonly DependencyPropertyKey HasEditorErrorPropertyKey =
        DependencyProperty.RegisterAttachedReadOnly(
            "HasEditorError", typeof(bool), typeof(DataGridEditing), new PropertyMetadata(false));
    public static readonly DependencyProperty HasEditorErrorProperty = HasEditorErrorPropertyKey.DependencyProperty;
        
    /// <summary>
    /// Holds the EditorState of an editing element so later events can find and dispose it.
    /// </summary>
    private static readonly DependencyProperty EditorStateProperty =
        DependencyProperty.RegisterAttached(
            "EditorState", typeof(EditorState), typeof(DataGridEditing));

    /// <summary>
    /// Watches the error flags of every text box, combo box and date picker in an editor's visual
    /// tree and mirrors their logical OR onto the cell's HasEditorError.
    /// </summary>
    private sealed class EditorState : IDisposable
    {
        private readonly FrameworkElement _editor;
        private readonly DataGridCell _cell;
        private readonly List<FrameworkElement> _inputs = [];

        /// <summary>
        /// Descriptors let the state subscribe to changes of the attached error properties on each
        /// input instance.
        /// </summary>
        private readonly DependencyPropertyDescriptor _feedback =
            DependencyPropertyDescriptor.FromProperty(
                InputFeedback.HasErrorProperty, typeof(FrameworkElement));
        private readonly DependencyPropertyDescriptor _validation =
            DependencyPropertyDescriptor.FromProperty(
                Validation.HasErrorProperty, typeof(FrameworkElement));

        internal EditorState(FrameworkElement editor, DataGridCell cell)
        {
            _editor = editor; _cell = cell;
        }

        internal void Attach()
        {
            // Inputs are gathered now and again on Loaded, since template parts may only join the
            // visual tree once loaded.
            ObserveInputs();
            _editor.Loaded += OnEditorLoaded;
            _editor.Unloaded += OnUnloaded;
            // Runs immediately so errors present before any change still mark the cell.
            Update();
        }

        private void OnEditorLoaded(object sender, RoutedEventArgs args)
        {
            ObserveInputs(); Update();
        }

        private void ObserveInputs()
        {
            // Clearing earlier subscriptions and the list first keeps a second gather from
            // duplicating handlers or entries.
            StopObservingInputs(); Gather(_editor);
            foreach (var input in _inputs)
            {
                _feedback.AddValueChanged(input, OnErrorChanged);
                _validation.AddValueChanged(input, OnErrorChanged);
            }
        }

        private void Gather(DependencyObject node)
        {
            // Recursion continues below a matched input, so inputs nested in another's template,
            // such as the text box inside a date picker, are watched too.
            if (node is TextBoxBase or ComboBox or DatePicker) _inputs.Add((FrameworkElement)node);
            for (var index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); index++)
                Gather(System.Windows.Media.VisualTreeHelper.GetChild(node, index));
        }

        private void OnErrorChanged(object sender, EventArgs args) => Update();

        private void Update()
        {
            // Any single input in error marks the cell; with no inputs the flag is false.
            var hasError = false;
            foreach (var input in _inputs)
                hasError |= InputFeedback.GetHasError(input)
                          || Validation.GetHasError(input);
            _cell.SetValue(DataGridEditing.HasEditorErrorPropertyKey, hasError);
        }

        /// <summary>
        /// When the editor leaves the tree the state disposes itself; the attached value is cleared
        /// only by the grid callbacks. A second Dispose just resets the flag again.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs args) => Dispose();

        public void Dispose()
        {
            _editor.Loaded -= OnEditorLoaded;
            _editor.Unloaded -= OnUnloaded;
            StopObservingInputs();
            // Resetting the flag keeps an error mark from outliving the edit.
            _cell.SetValue(DataGridEditing.HasEditorErrorPropertyKey, false);
        }

        private void StopObservingInputs()
        {
            foreach (var input in _inputs)
            {
                _feedback.RemoveValueChanged(input, OnErrorChanged);
                _validation.RemoveValueChanged(input, OnErrorChanged);
            }
            _inputs.Clear();
        }
    }
        
    public static readonly DependencyProperty EnableCommitValidationProperty =
        DependencyProperty.RegisterAttached(
            "EnableCommitValidation",
            typeof(bool),
            typeof(DataGridEditing),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnableCommitValidation(DependencyObject element) =>
        (bool)element.GetValue(EnableCommitValidationProperty);

    public static void SetEnableCommitValidation(DependencyObject element, bool value) =>
        element.SetValue(EnableCommitValidationProperty, value);

    public static bool GetHasEditorError(DependencyObject element) =>
        (bool)element.GetValue(HasEditorErrorProperty);

    private static void OnEnabledChanged(
        DependencyObject element,
        DependencyPropertyChangedEventArgs args)
    {
        // Enabling wires both grid events; disabling walks the grid's visual tree and disposes
        // every tracked editor.
        if (element is not DataGrid dataGrid) return;
        dataGrid.CellEditEnding -= OnCellEditEnding;
        dataGrid.PreparingCellForEdit -= OnPreparingCellForEdit;
        if ((bool)args.NewValue)
        {
            dataGrid.CellEditEnding += OnCellEditEnding;
            dataGrid.PreparingCellForEdit += OnPreparingCellForEdit;
        }
        else
        {
            DisposeEditors(dataGrid);
        }
    }

    /// <summary>
    /// Recursive visual-tree walk that disposes and clears each EditorState it finds.
    /// </summary>
    private static void DisposeEditors(DependencyObject root)
    {
        if (root.GetValue(EditorStateProperty) is EditorState state)
        {
            state.Dispose(); root.ClearValue(EditorStateProperty);
        }
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            DisposeEditors(VisualTreeHelper.GetChild(root, index));
    }

    private static void OnPreparingCellForEdit(
        object sender,
        DataGridPreparingCellForEditEventArgs args)
    {
        // Applying the template first makes template inputs exist before they are gathered; a
        // state left on a reused editing element is disposed before a new one replaces it.
        args.EditingElement.ApplyTemplate();
        if (args.EditingElement.GetValue(EditorStateProperty) is EditorState previous)
            previous.Dispose();
        // An editor with no DataGridCell ancestor gets no tracking.
        if (FindCell(args.EditingElement) is not { } cell) return;
        var state = new EditorState(args.EditingElement, cell);
        args.EditingElement.SetValue(EditorStateProperty, state);
        state.Attach();
    }

    private static void OnCellEditEnding(
        object sender,
        DataGridCellEditEndingEventArgs args)
    {
        // A commit already cancelled by another handler is left alone.
        if (args.EditAction == DataGridEditAction.Commit && args.Cancel) return;
        foreach (var input in FindInputs(args.EditingElement))
        {
            // On cancel, number boxes and date pickers discard pending input and every input's
            // feedback is cleared.
            if (args.EditAction == DataGridEditAction.Cancel)
            {
                if (input is FsNumberBox number) number.CancelInput();
                else if (input is DatePicker date) InputFeedback.CancelDate(date);
                InputFeedback.Clear(input);
            }
            else
            {
                // On commit, number boxes and date pickers report whether their text was accepted,
                // other inputs count as accepted, and any rejection or feedback error cancels the
                // commit so the cell stays in edit. The loop does not stop early, so every input
                // gets its commit attempt.
                var accepted = input is FsNumberBox number ? number.CommitInput()
                    : input is DatePicker date ? InputFeedback.CommitDate(date) : true;
                if (!accepted || InputFeedback.GetHasError(input)) args.Cancel = true;
            }
        }
        // Only a cancelled edit disposes the state here; after a commit it is left to the editor's
        // Unloaded handler or the next preparation.
        if (args.EditAction == DataGridEditAction.Cancel
            && args.EditingElement.GetValue(EditorStateProperty) is EditorState state)
        {
            state.Dispose();
            args.EditingElement.ClearValue(EditorStateProperty);
        }
    }

    private static DataGridCell? FindCell(DependencyObject element)
    {
        while (element is not null)
        {
            if (element is DataGridCell cell) return cell;
            element = VisualTreeHelper.GetParent(element);
        }
        return null;
    }

    /// <summary>
    /// Lazily yields the same input kinds that EditorState gathers, root included, in depth-first
    /// order.
    /// </summary>
    private static IEnumerable<FrameworkElement> FindInputs(DependencyObject root)
    {
        if (root is TextBoxBase or ComboBox or DatePicker) yield return (FrameworkElement)root;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var child in FindInputs(VisualTreeHelper.GetChild(root, index))) yield return child;
    }
}

public static class DataGridFilter
{
    /// <summary>
    /// Text and member paths share one callback, so changing either re-filters.
    /// </summary>
    public static readonly DependencyProperty FilterTextProperty =
        DependencyProperty.RegisterAttached("FilterText", typeof(string),
            typeof(DataGridFilter), new PropertyMetadata(string.Empty, OnFilterPropertyChanged));
    public static readonly DependencyProperty FilterMemberPathsProperty =
        DependencyProperty.RegisterAttached("FilterMemberPaths", typeof(string),
            typeof(DataGridFilter), new PropertyMetadata(string.Empty, OnFilterPropertyChanged));

    private static readonly DependencyProperty FilterStateProperty =
        DependencyProperty.RegisterAttached("FilterState", typeof(FilterState), typeof(DataGridFilter));
    /// <summary>
    /// Used to observe ItemsSource changes on a particular grid instance.
    /// </summary>
    private static readonly DependencyPropertyDescriptor ItemsSourceDescriptor =
        DependencyPropertyDescriptor.FromProperty(
            ItemsControl.ItemsSourceProperty,
            typeof(DataGrid));

    /// <summary>
    /// View is where the filter was installed, BaseFilter the view's own filter before wrapping,
    /// and AppliedFilter the wrapper installed on top of it.
    /// </summary>
    private sealed class FilterState
    {
        public ICollectionView? View { get; set; }
        public Predicate<object>? BaseFilter { get; set; }
        public Predicate<object>? AppliedFilter { get; set; }
        public bool IsItemsSourceListenerAttached { get; set; }
    }

    /// <summary>
    /// Setters and getters both turn null into an empty string.
    /// </summary>
    public static string GetFilterText(DependencyObject obj) => (string?)obj.GetValue(FilterTextProperty) ?? string.Empty;
    public static void SetFilterText(DependencyObject obj, string value) =>
        obj.SetValue(FilterTextProperty, value ?? string.Empty);

    public static string GetFilterMemberPaths(DependencyObject obj) => (string?)obj.GetValue(FilterMemberPathsProperty) ?? string.Empty;
    public static void SetFilterMemberPaths(DependencyObject obj, string value) =>
        obj.SetValue(FilterMemberPathsProperty, value ?? string.Empty);

    private static void OnFilterPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!(d is DataGrid dataGrid)) return;

        // The per-grid state, with its Loaded and Unloaded handlers, is created once on the first
        // property change.
        var state = (FilterState?)dataGrid.GetValue(FilterStateProperty);
        if (state is null)
        {
            state = new FilterState();
            dataGrid.SetValue(FilterStateProperty, state);
            dataGrid.Loaded += OnDataGridLoaded;
            dataGrid.Unloaded += OnDataGridUnloaded;
        }

        // An unloaded grid gets its ItemsSource listener from the Loaded handler instead.
        if (dataGrid.IsLoaded)
        {
            AttachItemsSourceListener(dataGrid, state);
        }

        ApplyFilter(dataGrid, state);
    }

    private static void OnDataGridLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is DataGrid dataGrid && GetState(dataGrid) is { } state)
        {
            AttachItemsSourceListener(dataGrid, state);
            ApplyFilter(dataGrid, state);
        }
    }

    private static void OnDataGridUnloaded(object sender, RoutedEventArgs e)
    {
        // Detaching on unload drops the descriptor's reference to the grid, and the view gets its
        // own filter back; Loaded re-attaches and re-filters.
        if (sender is DataGrid dataGrid && GetState(dataGrid) is { } state)
        {
            DetachItemsSourceListener(dataGrid, state);
            RestoreFilter(state);
        }
    }

    private static void OnItemsSourceChanged(object? sender, EventArgs e)
    {
        if (sender is DataGrid dataGrid && GetState(dataGrid) is { } state)
        {
            // The old view's filter is restored before the new source's view is filtered.
            RestoreFilter(state);
            ApplyFilter(dataGrid, state);
        }
    }

    private static FilterState? GetState(DataGrid dataGrid) =>
        (FilterState?)dataGrid.GetValue(FilterStateProperty);

    private static void AttachItemsSourceListener(DataGrid dataGrid, FilterState state)
    {
        if (state.IsItemsSourceListenerAttached) return;
        ItemsSourceDescriptor.AddValueChanged(dataGrid, OnItemsSourceChanged);
        state.IsItemsSourceListenerAttached = true;
    }

    private static void DetachItemsSourceListener(DataGrid dataGrid, FilterState state)
    {
        if (!state.IsItemsSourceListenerAttached) return;
        ItemsSourceDescriptor.RemoveValueChanged(dataGrid, OnItemsSourceChanged);
        state.IsItemsSourceListenerAttached = false;
    }

    private static void ApplyFilter(DataGrid dataGrid, FilterState state)
    {
        // Filtering can remove or reorder rows, so pending edits are committed first; if a commit
        // fails, the filter change is skipped until the next change or load.
        if (!dataGrid.CommitEdit(DataGridEditingUnit.Cell, true)
            || !dataGrid.CommitEdit(DataGridEditingUnit.Row, true))
        {
            return;
        }

        var source = dataGrid.ItemsSource;
        // The default view is shared by everything bound to the same source, which is why its
        // earlier filter is kept and restored.
        var view = source == null ? null : CollectionViewSource.GetDefaultView(source);
        if (!ReferenceEquals(state.View, view))
        {
            RestoreFilter(state);
            state.View = view;
        }

        if (view is null || !view.CanFilter) return;

        var term = GetFilterText(dataGrid).Trim();
        // A blank or whitespace-only term removes the wrapper.
        if (term.Length == 0)
        {
            RestoreFilter(state);
            return;
        }

        // A view filter other than the wrapper is treated as the new base; when the wrapper is
        // still installed the base is kept, so wrappers do not nest. E.g. view filter F: first
        // apply stores F and installs W1; a new term sees W1, keeps F and installs W2.
        if (!ReferenceEquals(view.Filter, state.AppliedFilter))
        {
            state.BaseFilter = view.Filter;
        }

        // Copied to a local so the predicate keeps the base it was built with.
        var baseFilter = state.BaseFilter;
        Predicate<object> appliedFilter = item =>
            (baseFilter is null || baseFilter(item))
            && Matches(dataGrid, item, term);
        state.AppliedFilter = appliedFilter;
        view.Filter = appliedFilter;
    }

    private static void RestoreFilter(FilterState state)
    {
        // The base is put back only while the wrapper is still installed; a filter set by someone
        // else since then stays. The state is reset either way.
        if (state.View is not null
            && state.AppliedFilter is not null
            && ReferenceEquals(state.View.Filter, state.AppliedFilter))
        {
            state.View.Filter = state.BaseFilter;
        }

        state.View = null;
        state.BaseFilter = null;
        state.AppliedFilter = null;
    }

    private static bool Matches(DataGrid dataGrid, object item, string term)
    {
        // Paths split on commas or semicolons, e.g. "Name; Address.City" gives two paths, read on
        // every item test.
        var explicitPaths = GetFilterMemberPaths(dataGrid)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(path => path.Trim())
            .Where(path => path.Length > 0)
            .ToArray();

        if (explicitPaths.Length > 0)
        {
            // Explicit paths match on the raw property value formatted with the current culture.
            return explicitPaths.Any(path =>
                ContainsTerm(ReadPropertyPath(item, path), term, CultureInfo.CurrentCulture));
        }

        // Otherwise only bound columns with a plain Binding take part; template columns and
        // non-Binding bindings are not searched.
        var bindings = dataGrid.Columns
            .OfType<DataGridBoundColumn>()
            .Select(column => column.Binding)
            .OfType<Binding>();
        foreach (var binding in bindings)
        {
            var bindingText = GetBindingText(binding, item);
            if (bindingText is not null && ContainsTerm(bindingText, term)) return true;
        }
        return false;
    }

    /// <summary>
    /// Rebuilds a binding's display text: path, TargetNullValue, Converter, then StringFormat.
    /// </summary>
    private static string? GetBindingText(Binding binding, object item)
    {
        var path = binding.Path?.Path;
        try
        {
            var culture = binding.ConverterCulture ?? CultureInfo.CurrentCulture;
            // An empty path or "." binds the item itself.
            var value = string.IsNullOrWhiteSpace(path) || path == "."
                ? item : ReadPropertyPath(item, path);
            if (value == null
                && !ReferenceEquals(
                    binding.TargetNullValue,
                    DependencyProperty.UnsetValue))
            {
                value = binding.TargetNullValue;
            }

            if (binding.Converter != null)
            {
                value = binding.Converter.Convert(
                    value, typeof(string), binding.ConverterParameter, culture);
            }

            if (value == null
                || value == DependencyProperty.UnsetValue
                || value == Binding.DoNothing)
            {
                return null;
            }

            // A format without a brace is treated as a specifier, e.g. "N2" becomes "{0:N2}", so
            // 3.5 prints as "3.50" in an English culture.
            return string.IsNullOrEmpty(binding.StringFormat)
                ? Convert.ToString(value, culture)
                : string.Format(culture, binding.StringFormat.IndexOf('{') < 0
                    ? "{0:" + binding.StringFormat + "}"
                    : binding.StringFormat, value);
        }
        catch (Exception)
        {
            // Any failure while reading, converting or formatting yields null, so that column
            // simply does not match.
            return null;
        }
    }

    /// <summary>
    /// Follows dot-separated property names through TypeDescriptor, case-sensitively; a null value
    /// or missing property part way returns null.
    /// </summary>
    private static object? ReadPropertyPath(object item, string path)
    {
        var value = item;
        foreach (var segment in path.Split('.'))
        {
            if (value == null) return null;
            var property = TypeDescriptor.GetProperties(value).Find(segment, false);
            if (property == null) return null;
            value = property.GetValue(value);
        }
        return value;
    }

    private static bool ContainsTerm(
        object? value,
        string term,
        IFormatProvider? provider = null)
    {
        // A null value becomes an empty string, which a non-empty term cannot match; the
        // comparison ignores case under the current culture.
        var text = Convert.ToString(value, provider ?? CultureInfo.CurrentCulture);
        return text?.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0;
    }
}
