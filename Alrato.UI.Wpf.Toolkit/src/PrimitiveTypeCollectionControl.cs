/*
 * Provides a templated WPF control for editing a list of strings or integers as a draft that is
 * committed or discarded as a whole. A reset snapshots ItemsSource, infers the item type and fills
 * DraftItems with PrimitiveDraftItem entries. Editor text changes update each entry's DraftText
 * and error flags, and TryCommitItemEdit turns that text into a typed Value. Changing the
 * selection, adding, deleting or moving first commits the selected item's edit and stops if that
 * fails. TryCommit validates all items, builds a typed List, offers it to an optional acceptor and
 * raises Committed, while CancelChanges reloads from the source and raises Cancelled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;

namespace Alrato.UI.Wpf.Toolkit
{
    /// <summary>
    /// The template contract: each named part is looked up in OnApplyTemplate and may be absent, in
    /// which case the related UI update is skipped while the draft logic keeps working.
    /// </summary>
    [TemplatePart(Name = PART_ListBox, Type = typeof(ListBox))]
    [TemplatePart(Name = PART_AddButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_DeleteButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_MoveUpButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_MoveDownButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_CancelItemButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_StringEditor, Type = typeof(TextBox))]
    [TemplatePart(Name = PART_IntegerEditor, Type = typeof(IntegerUpDown))]
    [TemplatePart(Name = PART_ItemEditorPanel, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = PART_EmptySelectionPlaceholder, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = PART_ItemErrorBorder, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = PART_ItemErrorTextBlock, Type = typeof(TextBlock))]
    [TemplatePart(Name = PART_StatusBorder, Type = typeof(FrameworkElement))]
    [TemplatePart(Name = PART_GlobalErrorTextBlock, Type = typeof(TextBlock))]
    [TemplatePart(Name = PART_ItemCountTextBlock, Type = typeof(TextBlock))]
    [TemplatePart(Name = PART_CommitButton, Type = typeof(Button))]
    [TemplatePart(Name = PART_CancelButton, Type = typeof(Button))]
    public class PrimitiveTypeCollectionControl : Control
    {
        #region Constructors

        /// <summary>
        /// Points the default style key at this type so the control picks up its own theme style
        /// rather than the plain Control style.
        /// </summary>
        static PrimitiveTypeCollectionControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(typeof(PrimitiveTypeCollectionControl)));
        }

        /// <summary>
        /// Wires the routed commands to the same methods the template buttons call, keeps derived
        /// state in step with DraftItems, and loads an initial draft. At construction no template
        /// parts exist, so only properties and the draft itself are set up here.
        /// </summary>
        public PrimitiveTypeCollectionControl()
        {
            // The CanExecute handlers repeat the enabled rules of UpdateToolbarButtonsState, so
            // command-bound buttons and the directly wired template buttons agree.
            CommandBindings.Add(new CommandBinding(AddItemCommand,
                (_, _) => AddItem(),
                (_, e) => e.CanExecute = !IsReadOnly));

            CommandBindings.Add(new CommandBinding(DeleteItemCommand,
                (_, _) => DeleteItem(),
                (_, e) => e.CanExecute = !IsReadOnly && SelectedIndex >= 0));

            CommandBindings.Add(new CommandBinding(MoveUpCommand,
                (_, _) => MoveUp(),
                (_, e) => e.CanExecute = !IsReadOnly && SelectedIndex > 0));

            // Move down is allowed only when a next item exists; with 3 items, indices 0 and 1
            // qualify and index 2 does not.
            CommandBindings.Add(new CommandBinding(MoveDownCommand,
                (_, _) => MoveDown(),
                (_, e) => e.CanExecute = !IsReadOnly && SelectedIndex >= 0 && SelectedIndex < DraftItems.Count - 1));

            CommandBindings.Add(new CommandBinding(CancelItemEditCommand,
                (_, _) => CancelActiveItemEdit(),
                (_, e) => e.CanExecute = !IsReadOnly && SelectedItem != null));

            // The result and message are discarded here; callers that need them use TryCommit
            // directly or listen to Committed.
            CommandBindings.Add(new CommandBinding(CommitCommand,
                (_, _) => TryCommit(out _, out _),
                (_, e) => e.CanExecute = !IsReadOnly));

            // No CanExecute handler or read-only check is given, and CancelChanges itself does not
            // look at IsReadOnly, so a cancel reaches it in read-only mode too.
            CommandBindings.Add(new CommandBinding(CancelCommand,
                (_, _) => CancelChanges()));

            // Fires on every Add, RemoveAt, Move and Clear, so the count, the 1-based display
            // numbers, the button states and the count text follow structural changes without each
            // operation updating them itself.
            DraftItems.CollectionChanged += (_, _) =>
            {
                DraftCount = DraftItems.Count;
                UpdateItemIndices();
                UpdateToolbarButtonsState();
                UpdateItemCountText();
            };

            Loaded += (_, _) =>
            {
                // The draft is reloaded only when it is still empty, a source exists and nothing was
                // edited or committed, so edits made before Loaded survive a later Loaded event.
                if (DraftItems.Count == 0 && ItemsSource != null && !HasPendingChanges && CommittedResult is null)
                {
                    ResetDraftFromSource();
                }
            };

            // With no ItemsSource yet, this leaves an empty draft and lets the ItemType coercion
            // fall back to string.
            ResetDraftFromSource();
        }

        #endregion

        #region Fields

        /// <summary>
        /// Snapshot of ItemsSource taken at the last reset; ValidateConfiguration checks its
        /// elements, so a source with nulls or wrong types is reported even though none of them
        /// enter the draft.
        /// </summary>
        private object?[] _sourceValues = Array.Empty<object?>();
        /// <summary>
        /// Item values as of the last load or successful commit; CancelActiveItemEdit compares the
        /// draft against this to recompute HasPendingChanges.
        /// </summary>
        private object[] _baselineValues = Array.Empty<object>();

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Any change reloads the draft from the new source, discarding uncommitted edits and
        /// CommittedResult.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Declared source type, consulted before the runtime type of ItemsSource when inferring
        /// the element type.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceTypeProperty =
            DependencyProperty.Register(nameof(ItemsSourceType), typeof(Type), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// The coerce callback resolves the effective type as the explicit value, else the inferred
        /// source element type, else string, so the getter does not return null. Example:
        /// ItemsSource set to an int[] with ItemType unset yields typeof(int).
        /// </summary>
        public static readonly DependencyProperty ItemTypeProperty =
            DependencyProperty.Register(nameof(ItemType), typeof(Type), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(null,
                    OnItemTypeChanged,
                    (d, value) => (value as Type) ?? ((PrimitiveTypeCollectionControl)d)._inferredItemType ?? typeof(string)));

        /// <summary>
        /// Toggling only refreshes button and editor state; each editing method also checks
        /// IsReadOnly on its own.
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(false, OnIsReadOnlyChanged));

        /// <summary>
        /// Checked only during TryCommit; duplicate entries are allowed in the draft while editing.
        /// </summary>
        public static readonly DependencyProperty AllowDuplicatesProperty =
            DependencyProperty.Register(nameof(AllowDuplicates), typeof(bool), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Enforced both on each string edit and again during TryCommit.
        /// </summary>
        public static readonly DependencyProperty AllowEmptyItemsProperty =
            DependencyProperty.Register(nameof(AllowEmptyItems), typeof(bool), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Null means no lower bound; bounds are inclusive and a change is pushed to the integer
        /// editor.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(int?), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(null, OnNumericRangeChanged));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(int?), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(null, OnNumericRangeChanged));

        public static readonly DependencyProperty ShowActionButtonsProperty =
            DependencyProperty.Register(nameof(ShowActionButtons), typeof(bool), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// Read-only mirror of DraftItems.Count for template bindings, updated from the
        /// CollectionChanged handler and after each reload.
        /// </summary>
        private static readonly DependencyPropertyKey DraftCountPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(DraftCount), typeof(int), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(0));

        public static readonly DependencyProperty DraftCountProperty = DraftCountPropertyKey.DependencyProperty;

        /// <summary>
        /// HasErrors and ErrorMessage change together, only through SetControlError and
        /// ClearControlError.
        /// </summary>
        private static readonly DependencyPropertyKey HasErrorsPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(HasErrors), typeof(bool), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty HasErrorsProperty = HasErrorsPropertyKey.DependencyProperty;

        private static readonly DependencyPropertyKey ErrorMessagePropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(ErrorMessage), typeof(string), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(string.Empty));

        public static readonly DependencyProperty ErrorMessageProperty = ErrorMessagePropertyKey.DependencyProperty;

        /// <summary>
        /// Set when the draft is edited and cleared on reload or successful commit;
        /// CancelActiveItemEdit recomputes it from the baseline.
        /// </summary>
        private static readonly DependencyPropertyKey HasPendingChangesPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(HasPendingChanges), typeof(bool), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty HasPendingChangesProperty = HasPendingChangesPropertyKey.DependencyProperty;

        /// <summary>
        /// -1 means no selection; two-way by default so an outer view model can drive it, with the
        /// callback translating it to SelectedItem.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));

        /// <summary>
        /// Holds the selected PrimitiveDraftItem; its change callback is where the edit of the item
        /// being left is committed.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(PrimitiveTypeCollectionControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        #endregion

        #region CLR Properties

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public Type? ItemsSourceType
        {
            get => (Type?)GetValue(ItemsSourceTypeProperty);
            set => SetValue(ItemsSourceTypeProperty, value);
        }

        public Type? ItemType
        {
            get => (Type?)GetValue(ItemTypeProperty);
            set => SetValue(ItemTypeProperty, value);
        }

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        public bool AllowDuplicates
        {
            get => (bool)GetValue(AllowDuplicatesProperty);
            set => SetValue(AllowDuplicatesProperty, value);
        }

        public bool AllowEmptyItems
        {
            get => (bool)GetValue(AllowEmptyItemsProperty);
            set => SetValue(AllowEmptyItemsProperty, value);
        }

        public int? Minimum
        {
            get => (int?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public int? Maximum
        {
            get => (int?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public bool ShowActionButtons
        {
            get => (bool)GetValue(ShowActionButtonsProperty);
            set => SetValue(ShowActionButtonsProperty, value);
        }

        public int DraftCount
        {
            get => (int)GetValue(DraftCountProperty);
            private set => SetValue(DraftCountPropertyKey, value);
        }

        public bool HasErrors
        {
            get => (bool)GetValue(HasErrorsProperty);
            private set => SetValue(HasErrorsPropertyKey, value);
        }

        public string ErrorMessage
        {
            get => (string)GetValue(ErrorMessageProperty);
            private set => SetValue(ErrorMessagePropertyKey, value);
        }

        public bool HasPendingChanges
        {
            get => (bool)GetValue(HasPendingChangesProperty);
            private set => SetValue(HasPendingChangesPropertyKey, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        /// <summary>
        /// Working copy shown in the list box; edits live here until TryCommit copies the values
        /// into a new list.
        /// </summary>
        public ObservableCollection<PrimitiveDraftItem> DraftItems { get; } = new();

        /// <summary>
        /// Last list accepted by TryCommit, reset to null by every draft reload; the Loaded handler
        /// uses it to avoid reloading over a committed state.
        /// </summary>
        public IList? CommittedResult { get; private set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised only after validation passes, the optional acceptor agrees, and the baseline has
        /// been updated.
        /// </summary>
        public event EventHandler<PrimitiveCollectionCommittedEventArgs>? Committed;
        /// <summary>
        /// Raised after the draft has already been reloaded from ItemsSource.
        /// </summary>
        public event EventHandler? Cancelled;

        #endregion

        #region Commands

        /// <summary>
        /// Routed commands owned by this type; their handlers are the command bindings added in the
        /// constructor.
        /// </summary>
        public static readonly RoutedCommand AddItemCommand = new(nameof(AddItemCommand), typeof(PrimitiveTypeCollectionControl));
        public static readonly RoutedCommand DeleteItemCommand = new(nameof(DeleteItemCommand), typeof(PrimitiveTypeCollectionControl));
        public static readonly RoutedCommand MoveUpCommand = new(nameof(MoveUpCommand), typeof(PrimitiveTypeCollectionControl));
        public static readonly RoutedCommand MoveDownCommand = new(nameof(MoveDownCommand), typeof(PrimitiveTypeCollectionControl));
        public static readonly RoutedCommand CancelItemEditCommand = new(nameof(CancelItemEditCommand), typeof(PrimitiveTypeCollectionControl));
        public static readonly RoutedCommand CommitCommand = new(nameof(CommitCommand), typeof(PrimitiveTypeCollectionControl));
        public static readonly RoutedCommand CancelCommand = new(nameof(CancelCommand), typeof(PrimitiveTypeCollectionControl));

        #endregion

        #region Template Parts

        /// <summary>
        /// Each part name equals its constant's identifier through nameof, so templates use these
        /// exact element names.
        /// </summary>
        public const string PART_ListBox = nameof(PART_ListBox);
        public const string PART_AddButton = nameof(PART_AddButton);
        public const string PART_DeleteButton = nameof(PART_DeleteButton);
        public const string PART_MoveUpButton = nameof(PART_MoveUpButton);
        public const string PART_MoveDownButton = nameof(PART_MoveDownButton);
        public const string PART_CancelItemButton = nameof(PART_CancelItemButton);
        public const string PART_StringEditor = nameof(PART_StringEditor);
        public const string PART_IntegerEditor = nameof(PART_IntegerEditor);
        public const string PART_ItemEditorPanel = nameof(PART_ItemEditorPanel);
        public const string PART_EmptySelectionPlaceholder = nameof(PART_EmptySelectionPlaceholder);
        public const string PART_ItemErrorBorder = nameof(PART_ItemErrorBorder);
        public const string PART_ItemErrorTextBlock = nameof(PART_ItemErrorTextBlock);
        public const string PART_StatusBorder = nameof(PART_StatusBorder);
        public const string PART_GlobalErrorTextBlock = nameof(PART_GlobalErrorTextBlock);
        public const string PART_ItemCountTextBlock = nameof(PART_ItemCountTextBlock);
        public const string PART_CommitButton = nameof(PART_CommitButton);
        public const string PART_CancelButton = nameof(PART_CancelButton);

        /// <summary>
        /// Template part references, null until OnApplyTemplate finds them or when a template omits
        /// a part.
        /// </summary>
        private ListBox? _listBox;
        private Button? _addButton;
        private Button? _deleteButton;
        private Button? _moveUpButton;
        private Button? _moveDownButton;
        private Button? _cancelItemButton;
        private TextBox? _stringEditor;
        private IntegerUpDown? _integerEditor;
        private FrameworkElement? _itemEditorPanel;
        private FrameworkElement? _emptySelectionPlaceholder;
        private FrameworkElement? _itemErrorBorder;
        private TextBlock? _itemErrorTextBlock;
        private FrameworkElement? _statusBorder;
        private TextBlock? _globalErrorTextBlock;
        private TextBlock? _itemCountTextBlock;
        private Button? _commitButton;
        private Button? _cancelButton;

        #endregion

        #region Internal State

        /// <summary>
        /// Set while the code writes into the editors so their change handlers do not treat the
        /// write as user input.
        /// </summary>
        private bool _isUpdatingEditor;
        /// <summary>
        /// Set while SelectedItem, SelectedIndex and the list box selection are synced to one
        /// another, so their change callbacks do not recurse.
        /// </summary>
        private bool _isSuppressingSelection;
        /// <summary>
        /// Reentrancy flag for TryCommit; a nested call made while one is in progress fails at once
        /// instead of validating a second time.
        /// </summary>
        private bool _committingSnapshot;
        /// <summary>
        /// Item whose selection was last accepted; its edit is committed when the selection moves
        /// away, and a failed commit reselects it.
        /// </summary>
        private PrimitiveDraftItem? _previousValidSelection;
        /// <summary>
        /// Element type inferred from the source at the last reset; read by the ItemType coercion
        /// and by configuration validation.
        /// </summary>
        private Type? _inferredItemType;
        /// <summary>
        /// Reentrancy flag for ResetDraftFromSource: the reload coerces ItemType, which can raise
        /// OnItemTypeChanged and request another reset.
        /// </summary>
        private bool _resettingDraft;

        #endregion

        #region Property Change Callbacks

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PrimitiveTypeCollectionControl control)
            {
                control.ResetDraftFromSource();
            }
        }

        /// <summary>
        /// A new effective item type changes parsing and validation, so the draft is rebuilt from
        /// the source rather than converted.
        /// </summary>
        private static void OnItemTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PrimitiveTypeCollectionControl control)
            {
                control.ResetDraftFromSource();
            }
        }

        private static void OnIsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PrimitiveTypeCollectionControl control)
            {
                control.UpdateToolbarButtonsState();
                control.UpdateEditorReadOnlyState();
            }
        }

        private static void OnNumericRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is PrimitiveTypeCollectionControl control)
            {
                control.ApplyNumericBoundsToEditor();
            }
        }

        /// <summary>
        /// Maps an index to the matching draft item, with out-of-range indices giving null. Setting
        /// SelectedItem runs its own callback, which then writes the index back under suppression.
        /// </summary>
        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PrimitiveTypeCollectionControl control || control._isSuppressingSelection)
            {
                return;
            }

            int newIndex = (int)e.NewValue;
            PrimitiveDraftItem? newItem = (newIndex >= 0 && newIndex < control.DraftItems.Count) ? control.DraftItems[newIndex] : null;
            if (control.SelectedItem != newItem)
            {
                control.SelectedItem = newItem;
            }
        }

        /// <summary>
        /// Central selection handler. Before accepting a new item it commits the edit on the
        /// previous valid selection; if that commit fails, the selection is put back on the
        /// previous item and the error is shown. Otherwise it records the new item, syncs index and
        /// list box, and refreshes the editor.
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PrimitiveTypeCollectionControl control || control._isSuppressingSelection)
            {
                return;
            }

            // Any value that is not a draft item is handled as no selection.
            var newItem = e.NewValue as PrimitiveDraftItem;

            // Commit the previous item's edit when navigating away
            if (control._previousValidSelection is not null &&
                control.DraftItems.Contains(control._previousValidSelection) &&
                !ReferenceEquals(newItem, control._previousValidSelection))
            {
                // The Contains test skips items already removed from DraftItems, such as after a
                // delete or reload, so their edits are not committed.
                if (!control.TryCommitItemEdit(control._previousValidSelection, out string? commitError))
                {
                    // Commit failed: keep the previous selection and show error
                    control._isSuppressingSelection = true;
                    try
                    {
                        control.SelectedItem = control._previousValidSelection;
                        control.SelectedIndex = control.DraftItems.IndexOf(control._previousValidSelection);
                        if (control._listBox is not null)
                        {
                            control._listBox.SelectedItem = control._previousValidSelection;
                        }
                    }
                    finally
                    {
                        control._isSuppressingSelection = false;
                    }

                    control.SetControlError(commitError!);
                    return;
                }
            }

            // Recorded only after a successful commit or when there was nothing to commit.
            control._previousValidSelection = newItem;

            control._isSuppressingSelection = true;
            try
            {
                // IndexOf returns -1 for an item not in DraftItems, which leaves the index at no
                // selection.
                control.SelectedIndex = newItem is not null ? control.DraftItems.IndexOf(newItem) : -1;
                if (control._listBox is not null && control._listBox.SelectedItem != newItem)
                {
                    control._listBox.SelectedItem = newItem;
                }
            }
            finally
            {
                control._isSuppressingSelection = false;
            }

            // The editor is refreshed after the index is synced, so it shows the new item's
            // DraftText and error state.
            control.RefreshEditorFromCurrentSelection();
            control.UpdateToolbarButtonsState();
        }

        #endregion

        #region Draft Management

        /// <summary>
        /// Discards the draft, errors, pending flag and CommittedResult, and rebuilds them from the
        /// current ItemsSource; nested calls return at once.
        /// </summary>
        public void ResetDraftFromSource()
        {
            if (_resettingDraft)
            {
                return;
            }

            _resettingDraft = true;
            try
            {
                LoadDraftFromSource();
            }
            finally
            {
                _resettingDraft = false;
            }
        }

        /// <summary>
        /// Reload order matters: clear state, snapshot the source, infer the type and re-coerce
        /// ItemType, validate, then fill items, baseline, selection and UI, and finally report any
        /// error.
        /// </summary>
        private void LoadDraftFromSource()
        {
            DraftItems.Clear();
            ClearControlError();
            HasPendingChanges = false;
            CommittedResult = null;

            // A null ItemsSource gives an empty snapshot, so the draft becomes empty without an
            // error.
            _sourceValues = ItemsSource?.Cast<object?>().ToArray() ?? Array.Empty<object?>();
            _inferredItemType = InferSourceItemType(_sourceValues);
            // Re-runs the coercion so a newly inferred type applies when ItemType has no explicit
            // value.
            CoerceValue(ItemTypeProperty);

            // The Minimum/Maximum check is held back here so an inverted range does not keep the
            // source items from loading; it is reported after loading.
            bool configurationValid = ValidateConfiguration(out string? configurationError, validateRange: false);
            if (configurationValid)
            {
                // On a configuration error no items are loaded, leaving an empty draft with the
                // error shown.
                int displayIndex = 1;
                foreach (object? value in _sourceValues)
                {
                    var item = new PrimitiveDraftItem
                    {
                        Value = value,
                        DraftText = value?.ToString() ?? string.Empty,
                        DisplayIndex = displayIndex++,
                        HasError = false,
                        ErrorMessage = string.Empty
                    };
                    DraftItems.Add(item);
                }
            }

            DraftCount = DraftItems.Count;
            UpdateItemIndices();

            // Taken from the loaded values so later comparisons start from the source state.
            _baselineValues = DraftItems.Select(item => item.Value).ToArray();

            // Setting SelectedIndex runs the selection callbacks; the previous selection points at
            // a cleared item by then, so no stale edit is committed.
            if (DraftItems.Count > 0)
            {
                SelectedIndex = 0;
                SelectedItem = DraftItems[0];
                _previousValidSelection = DraftItems[0];
            }
            else
            {
                SelectedIndex = -1;
                SelectedItem = null;
                _previousValidSelection = null;
            }

            UpdateEditorVisibility();
            UpdateToolbarButtonsState();
            UpdateItemCountText();
            RefreshEditorFromCurrentSelection();

            // A configuration error takes precedence; otherwise an inverted range is reported
            // while the loaded items stay in place.
            if (!configurationValid)
            {
                SetControlError(configurationError!);
            }
            else if (!ValidateConfiguration(out string? itemError, validateRange: true))
            {
                SetControlError(itemError!);
            }
        }

        /// <summary>
        /// Tries in turn: ItemsSourceType as an array or IEnumerable&lt;T&gt;, then the runtime
        /// type of ItemsSource the same way, then the type of the first non-null value. Example: an
        /// ArrayList holding "a" has no generic interface and resolves to string from its first
        /// element; an empty ArrayList yields null.
        /// </summary>
        private Type? InferSourceItemType(IReadOnlyList<object?> values)
        {
            if (ItemsSourceType is not null)
            {
                if (ItemsSourceType.IsArray)
                {
                    return ItemsSourceType.GetElementType();
                }

                Type? fromType = FindEnumerableItemType(ItemsSourceType);
                if (fromType is not null)
                {
                    return fromType;
                }
            }

            if (ItemsSource is not null)
            {
                var type = ItemsSource.GetType();
                if (type.IsArray)
                {
                    return type.GetElementType();
                }

                Type? fromType = FindEnumerableItemType(type);
                if (fromType is not null)
                {
                    return fromType;
                }
            }

            return values.FirstOrDefault(item => item is not null)?.GetType();
        }

        /// <summary>
        /// Looks at the type itself and then its interfaces for IEnumerable&lt;T&gt; and returns T
        /// from the first match. Example: List&lt;int&gt; yields int through its
        /// IEnumerable&lt;int&gt; interface.
        /// </summary>
        private static Type? FindEnumerableItemType(Type type)
        {
            return new[] { type }.Concat(type.GetInterfaces())
                .FirstOrDefault(candidate => candidate.IsGenericType &&
                                             candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>))?
                .GetGenericArguments()[0];
        }

        /// <summary>
        /// Checks in order, stopping at the first failure: the effective type is string or int, it
        /// matches any inferred source type, every source element is non-null and exactly of that
        /// type, and optionally Minimum is not above Maximum. Valid means the error text stayed
        /// empty.
        /// </summary>
        private bool ValidateConfiguration(out string error, bool validateRange = true)
        {
            error = string.Empty;

            if (ItemType != typeof(string) && ItemType != typeof(int))
            {
                error = "首版仅支持字符串或整数集合。";
            }
            else if (_inferredItemType is not null && _inferredItemType != ItemType)
            {
                error = $"源集合元素类型 {_inferredItemType.Name} 与指定的 {ItemType?.Name} 不一致。";
            }
            else if (_sourceValues.Any(item => item is null || item.GetType() != ItemType))
            {
                error = "源集合包含空引用或不匹配的元素类型。";
            }
            else if (validateRange && Minimum is not null && Maximum is not null && Minimum.Value > Maximum.Value)
            {
                error = "最小值不能大于最大值。";
            }

            return error.Length == 0;
        }

        #endregion

        #region Item Operations

        /// <summary>
        /// Display numbers are 1-based positions; error messages quote them, so they must follow
        /// every reorder.
        /// </summary>
        private void UpdateItemIndices()
        {
            for (int i = 0; i < DraftItems.Count; i++)
            {
                DraftItems[i].DisplayIndex = i + 1;
            }
        }

        private void UpdateItemCountText()
        {
            if (_itemCountTextBlock is not null)
            {
                _itemCountTextBlock.Text = $"共 {DraftItems.Count} 项";
            }
        }

        /// <summary>
        /// Appends a new item after validating the configuration, checking the type of any given
        /// value, and committing the selected item's edit. The new item is selected, marked as a
        /// pending change, and the matching editor is focused.
        /// </summary>
        public void AddItem(object? initialValue = null)
        {
            if (IsReadOnly)
            {
                return;
            }

            if (!ValidateConfiguration(out string? configError, validateRange: true))
            {
                SetControlError(configError!);
                return;
            }

            // Only an exact type match is accepted; a null initialValue falls through to the
            // default.
            if (initialValue is not null && initialValue.GetType() != ItemType)
            {
                SetControlError("新增项类型与集合元素类型不一致。");
                return;
            }

            // Commit pending edit on the currently selected item before switching to the new one
            if (SelectedItem is PrimitiveDraftItem currentItem &&
                !TryCommitItemEdit(currentItem, out string? commitError))
            {
                SetControlError(commitError!);
                return;
            }

            // The integer default is 0 clamped into the bounds. Example: Minimum 5, Maximum 10
            // gives Max(5,0)=5 then Min(10,5)=5; Minimum -10, Maximum -3 gives Max(-10,0)=0 then
            // Min(-3,0)=-3. Strings start empty.
            object? value = initialValue ?? (ItemType == typeof(int) ? Math.Min(Maximum ?? int.MaxValue, Math.Max(Minimum ?? int.MinValue, 0)) : string.Empty);

            var draftItem = new PrimitiveDraftItem
            {
                Value = value,
                DraftText = value?.ToString() ?? string.Empty,
                DisplayIndex = DraftItems.Count + 1,
                HasError = false,
                ErrorMessage = string.Empty
            };

            DraftItems.Add(draftItem);

            // Selecting the new item goes through the selection callback, which commits the
            // previous item again; it was already committed above, so that step succeeds.
            SelectedIndex = DraftItems.Count - 1;
            SelectedItem = draftItem;
            _previousValidSelection = draftItem;

            HasPendingChanges = true;

            // Focus the editor on the newly added item
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (ItemType == typeof(int))
                {
                    _integerEditor?.Focus();
                }
                else
                {
                    _stringEditor?.Focus();
                }
            }), DispatcherPriority.Input);
            ClearControlError();
        }

        /// <summary>
        /// Removes the selected item and selects its neighbour, first committing the selected
        /// item's edit; an invalid edit on the item being deleted therefore blocks the delete.
        /// </summary>
        public void DeleteItem()
        {
            if (IsReadOnly)
            {
                return;
            }

            if (SelectedIndex < 0 || SelectedIndex >= DraftItems.Count)
            {
                return;
            }

            // If deleting the item currently being edited, commit first
            if (SelectedItem is PrimitiveDraftItem currentItem &&
                !TryCommitItemEdit(currentItem, out string? commitError))
            {
                SetControlError(commitError!);
                return;
            }

            int deletedIndex = SelectedIndex;

            // RemoveAt fires CollectionChanged while SelectedIndex still points at the removed
            // slot; the selection is corrected just below.
            DraftItems.RemoveAt(deletedIndex);

            HasPendingChanges = true;
            ClearControlError();

            if (DraftItems.Count > 0)
            {
                // Keeps the same position, or the last item when the end was removed. Example:
                // deleting index 2 of 3 leaves 2 items and selects Min(2,1)=1; deleting index 0
                // selects the new item 0.
                int newIndex = Math.Min(deletedIndex, DraftItems.Count - 1);
                SelectedIndex = newIndex;
                SelectedItem = DraftItems[newIndex];
                _previousValidSelection = DraftItems[newIndex];
            }
            else
            {
                SelectedIndex = -1;
                SelectedItem = null;
                _previousValidSelection = null;
            }

            // Called directly because the index may not change, for example after deleting index
            // 0, and then only the SelectedItem callback runs.
            RefreshEditorFromCurrentSelection();
        }

        /// <summary>
        /// Swaps the selected item with the one above it after committing its edit; the first item
        /// and out-of-range indices are ignored.
        /// </summary>
        public void MoveUp()
        {
            if (IsReadOnly)
            {
                return;
            }

            int index = SelectedIndex;
            if (index <= 0 || index >= DraftItems.Count)
            {
                return;
            }

            // Commit pending edit before moving
            if (SelectedItem is PrimitiveDraftItem currentItem &&
                !TryCommitItemEdit(currentItem, out string? commitError))
            {
                SetControlError(commitError!);
                return;
            }

            PrimitiveDraftItem itemToMove = DraftItems[index];
            // Move raises CollectionChanged, which renumbers DisplayIndex for both moved items.
            DraftItems.Move(index, index - 1);

            // The item reference stays the same, so only the index changes and the SelectedItem
            // callback is not retriggered.
            SelectedIndex = index - 1;
            SelectedItem = itemToMove;
            _previousValidSelection = itemToMove;
            HasPendingChanges = true;
            ClearControlError();
        }

        /// <summary>
        /// Mirror of MoveUp. Example: with 3 items, index 2 is already last and returns without
        /// change.
        /// </summary>
        public void MoveDown()
        {
            if (IsReadOnly)
            {
                return;
            }

            int index = SelectedIndex;
            if (index < 0 || index >= DraftItems.Count - 1)
            {
                return;
            }

            // Commit pending edit before moving
            if (SelectedItem is PrimitiveDraftItem currentItem &&
                !TryCommitItemEdit(currentItem, out string? commitError))
            {
                SetControlError(commitError!);
                return;
            }

            PrimitiveDraftItem itemToMove = DraftItems[index];
            DraftItems.Move(index, index + 1);

            SelectedIndex = index + 1;
            SelectedItem = itemToMove;
            _previousValidSelection = itemToMove;
            HasPendingChanges = true;
            ClearControlError();
        }

        #endregion

        #region Item Editing

        /// <summary>
        /// Turns an item's DraftText into its typed Value according to ItemType, or flags the item
        /// with HasError and a message. The control-level error display is left to callers. A null
        /// item counts as success.
        /// </summary>
        public bool TryCommitItemEdit(PrimitiveDraftItem item, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (item is null)
            {
                return true;
            }

            if (ItemType == typeof(int))
            {
                // A null DraftText becomes empty so later comparisons and error checks see a
                // string.
                string text = item.DraftText ?? string.Empty;
                item.DraftText = text;

                if (string.IsNullOrWhiteSpace(text))
                {
                    errorMessage = $"第 {item.DisplayIndex} 项整数不可为空。";
                    item.HasError = true;
                    item.ErrorMessage = errorMessage;
                    return false;
                }

                // Parses with the editor's culture when an editor exists, so the text is read the
                // way it was shown.
                var culture = _integerEditor?.CultureInfo ?? CultureInfo.InvariantCulture;

                // NumberStyles.Integer allows surrounding whitespace and a leading sign but no
                // group separators. Example: " 42 " parses to 42 while "1,000" fails.
                if (!int.TryParse(text, NumberStyles.Integer, culture, out int number))
                {
                    errorMessage = $"第 {item.DisplayIndex} 项输入无效：请输入有效整数。";
                    item.HasError = true;
                    item.ErrorMessage = errorMessage;
                    return false;
                }

                // Bounds are inclusive. Example: with Minimum 1, 0 fails and 1 passes.
                if (Minimum is not null && number < Minimum.Value)
                {
                    errorMessage = $"第 {item.DisplayIndex} 项数值超出范围：允许最小值为 {Minimum.Value}。";
                    item.HasError = true;
                    item.ErrorMessage = errorMessage;
                    return false;
                }

                if (Maximum is not null && number > Maximum.Value)
                {
                    errorMessage = $"第 {item.DisplayIndex} 项数值超出范围：允许最大值为 {Maximum.Value}。";
                    item.HasError = true;
                    item.ErrorMessage = errorMessage;
                    return false;
                }

                // The text is rewritten in canonical form. Example: "+007" becomes Value 7 and
                // DraftText "7".
                item.Value = number;
                item.DraftText = number.ToString(culture);
                item.HasError = false;
                item.ErrorMessage = string.Empty;
                return true;
            }
            else if (ItemType == typeof(string))
            {
                string text = item.DraftText ?? string.Empty;
                item.DraftText = text;

                // Only an empty string is rejected; a whitespace-only string passes, unlike the
                // integer branch, which rejects whitespace.
                if (string.IsNullOrEmpty(text) && !AllowEmptyItems)
                {
                    errorMessage = $"第 {item.DisplayIndex} 项字符串不可为空。";
                    item.HasError = true;
                    item.ErrorMessage = errorMessage;
                    return false;
                }

                item.Value = text ?? string.Empty;
                item.HasError = false;
                item.ErrorMessage = string.Empty;
                return true;
            }
            else
            {
                // Reached only when ItemType is neither type; the item is flagged so it cannot be
                // committed.
                errorMessage = $"不支持的集合项类型: {ItemType?.Name}。首版仅支持不可变简单值。";
                item.HasError = true;
                item.ErrorMessage = errorMessage;
                return false;
            }
        }

        /// <summary>
        /// Throws away the selected item's unsaved text and restores it from Value, clearing item
        /// and control errors, then recomputes whether the draft still differs from the baseline.
        /// </summary>
        public void CancelActiveItemEdit()
        {
            if (SelectedItem is not PrimitiveDraftItem item)
            {
                return;
            }

            _isUpdatingEditor = true;
            try
            {
                if (ItemType == typeof(int))
                {
                    // When Value holds no int, the fallback is Minimum if it is positive, else 0.
                    // Example: Minimum 5 gives 5; Minimum -3 gives 0.
                    int previous = item.Value is int value ? value : (Minimum is not null and > 0 ? Minimum.Value : 0);
                    item.Value = previous;
                    // Formatted with the invariant culture, while TryCommitItemEdit formats with
                    // the editor's culture.
                    item.DraftText = previous.ToString(CultureInfo.InvariantCulture);

                    if (_integerEditor is not null)
                    {
                        _integerEditor.Value = previous;
                        _integerEditor.Text = item.DraftText;
                    }
                }
                else
                {
                    string previous = item.Value?.ToString() ?? string.Empty;
                    item.Value = previous;
                    item.DraftText = previous;

                    if (_stringEditor is not null)
                    {
                        _stringEditor.Text = previous;
                    }
                }

                item.HasError = false;
                item.ErrorMessage = string.Empty;
                ClearControlError();
                UpdateItemErrorUI(item);

                // Pending if the count differs from the baseline, or any item's Value differs from
                // the baseline at the same index, or its text differs from its value. The count
                // test comes first so indexing into the baseline stays in range. Example: baseline
                // [1,2] and draft [2,1] are pending.
                HasPendingChanges = DraftItems.Count != _baselineValues.Length ||
                    DraftItems.Where((draft, index) =>
                        !Equals(draft.Value, _baselineValues[index]) ||
                        !string.Equals(draft.DraftText, draft.Value?.ToString() ?? string.Empty, StringComparison.Ordinal)).Any();
            }
            finally
            {
                _isUpdatingEditor = false;
            }
        }

        #endregion

        #region Control Actions

        /// <summary>
        /// Commit without an external acceptor.
        /// </summary>
        public bool TryCommit(out IList? result, out string? errorMessage)
            => TryCommit(out result, out errorMessage, null);

        /// <summary>
        /// Wraps TryCommitCore with the reentrancy flag, so an acceptor or Committed handler
        /// calling TryCommit again gets false. The flag is cleared in finally even when the commit
        /// throws.
        /// </summary>
        public bool TryCommit(out IList? result, out string? errorMessage, PrimitiveCollectionResultAcceptor? acceptResult)
        {
            if (_committingSnapshot)
            {
                result = null;
                errorMessage = "正在处理本次集合确认。";
                return false;
            }

            _committingSnapshot = true;
            try
            {
                return TryCommitCore(out result, out errorMessage, acceptResult);
            }
            finally
            {
                _committingSnapshot = false;
            }
        }

        /// <summary>
        /// Commit pipeline: configuration, value types, read-only state, the selected item's edit,
        /// every item's edit, empties, duplicates, list building, acceptor, then state update and
        /// event. The first failure sets the message and control error and returns false without
        /// touching CommittedResult or the baseline.
        /// </summary>
        private bool TryCommitCore(out IList? result, out string? errorMessage, PrimitiveCollectionResultAcceptor? acceptResult)
        {
            result = null;
            errorMessage = null;

            // Validate configuration
            if (!ValidateConfiguration(out string? configError, validateRange: true))
            {
                errorMessage = configError;
                SetControlError(configError!);
                return false;
            }

            // Validate items cross-type
            if (DraftItems.Any(item => item.Value?.GetType() != ItemType))
            {
                errorMessage = "集合包含空引用或不匹配的元素类型。";
                SetControlError(errorMessage);
                return false;
            }

            if (IsReadOnly)
            {
                errorMessage = "只读模式下不可提交修改。";
                SetControlError(errorMessage);
                return false;
            }

            // Commit active item edit
            if (SelectedItem is PrimitiveDraftItem currentItem &&
                !TryCommitItemEdit(currentItem, out string? currentError))
            {
                errorMessage = currentError;
                SetControlError(errorMessage);
                return false;
            }

            // Validate all items
            for (int i = 0; i < DraftItems.Count; i++)
            {
                if (!TryCommitItemEdit(DraftItems[i], out string? itemError))
                {
                    errorMessage = itemError;
                    SetControlError(errorMessage);
                    SelectedItem = DraftItems[i];
                    SelectedIndex = i;
                    return false;
                }
            }

            // Validate empty items
            if (!AllowEmptyItems)
            {
                for (int i = 0; i < DraftItems.Count; i++)
                {
                    object? itemValue = DraftItems[i].Value;
                    if (itemValue is null || (itemValue is string str && string.IsNullOrEmpty(str)))
                    {
                        errorMessage = $"第 {i + 1} 项不可为空。";
                        DraftItems[i].HasError = true;
                        DraftItems[i].ErrorMessage = errorMessage;
                        SetControlError(errorMessage);
                        SelectedItem = DraftItems[i];
                        SelectedIndex = i;
                        return false;
                    }
                }
            }

            // Validate duplicates
            if (!AllowDuplicates)
            {
                // Uses default equality: boxed ints compare by value and strings compare ordinally
                // and case-sensitively. Example: ["a","b","a"] fails on item 3, the later copy.
                var seen = new HashSet<object?>();
                for (int i = 0; i < DraftItems.Count; i++)
                {
                    if (DraftItems[i].Value is not null && !seen.Add(DraftItems[i].Value))
                    {
                        errorMessage = $"第 {i + 1} 项存在重复值 '{DraftItems[i].Value}'。";
                        DraftItems[i].HasError = true;
                        DraftItems[i].ErrorMessage = errorMessage;
                        SetControlError(errorMessage);
                        SelectedItem = DraftItems[i];
                        SelectedIndex = i;
                        return false;
                    }
                }
            }

            // Build typed list
            var itemType = ItemType ?? typeof(string);
            // Builds a List<T> of the effective item type, so callers receive a List<int> or
            // List<string> through the IList interface.
            var committed = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType))!;
            foreach (PrimitiveDraftItem item in DraftItems)
            {
                committed.Add(item.Value);
            }

            // The acceptor can reject with its own message or by throwing; in both cases the draft
            // stays uncommitted and the innermost exception's message is shown.
            if (acceptResult is not null)
            {
                try
                {
                    if (!acceptResult(committed, out string? acceptError))
                    {
                        errorMessage = acceptError ?? "调用方未接受集合结果。";
                        SetControlError(errorMessage);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    errorMessage = $"调用方未接受集合结果：{ex.GetBaseException().Message}";
                    SetControlError(errorMessage);
                    return false;
                }
            }

            result = committed;

            CommittedResult = committed;
            // Later revert comparisons treat the committed values as unchanged.
            _baselineValues = DraftItems.Select(item => item.Value).ToArray();
            HasPendingChanges = false;
            ClearControlError();

            Committed?.Invoke(this, new PrimitiveCollectionCommittedEventArgs(committed));
            return true;
        }

        /// <summary>
        /// Reloads from ItemsSource, not from the last commit, and clears CommittedResult, so
        /// committed-but-unsaved values are discarded too.
        /// </summary>
        public void CancelChanges()
        {
            ResetDraftFromSource();
            Cancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns the stored Values only; text typed but not yet committed is not included.
        /// </summary>
        public IReadOnlyList<object?> GetDraftValues()
        {
            return DraftItems.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// True when the selected item has an error, or its text differs from the string form of
        /// its value. No selection means no pending edit.
        /// </summary>
        public bool HasPendingItemEdit
        {
            get
            {
                if (SelectedItem is not PrimitiveDraftItem item)
                {
                    return false;
                }

                if (item.HasError)
                {
                    return true;
                }

                return !string.Equals(item.DraftText, item.Value?.ToString() ?? string.Empty, StringComparison.Ordinal);
            }
        }

        #endregion

        #region UI Event Handlers

        /// <summary>
        /// Pushes list box selection into SelectedItem, whose callback decides whether the change
        /// is allowed; changes made while syncing are ignored.
        /// </summary>
        private void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isSuppressingSelection)
            {
                return;
            }

            var selected = _listBox?.SelectedItem as PrimitiveDraftItem;
            if (SelectedItem != selected)
            {
                SelectedItem = selected;
            }
        }

        /// <summary>
        /// Shows the editor panel or the placeholder, loads the selected item's DraftText into the
        /// editor for the current ItemType, and shows its error. The editing flag keeps these
        /// writes from being taken as user edits.
        /// </summary>
        private void RefreshEditorFromCurrentSelection()
        {
            _isUpdatingEditor = true;
            try
            {
                var item = SelectedItem as PrimitiveDraftItem;

                bool hasSelection = item is not null;
                if (_itemEditorPanel is not null)
                {
                    _itemEditorPanel.Visibility = hasSelection ? Visibility.Visible : Visibility.Collapsed;
                }

                if (_emptySelectionPlaceholder is not null)
                {
                    _emptySelectionPlaceholder.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
                }

                // With no selection both editors are cleared, so a later selection does not start
                // from stale text.
                if (item is null)
                {
                    if (_stringEditor is not null)
                    {
                        _stringEditor.Text = string.Empty;
                    }
                    if (_integerEditor is not null)
                    {
                        _integerEditor.Value = null;
                        _integerEditor.Text = string.Empty;
                    }

                    UpdateItemErrorUI(null);
                    return;
                }

                if (ItemType == typeof(int))
                {
                    if (_stringEditor is not null)
                    {
                        _stringEditor.Visibility = Visibility.Collapsed;
                    }
                    if (_integerEditor is not null)
                    {
                        _integerEditor.Visibility = Visibility.Visible;
                        // The spinner's Value is null when the item holds no int, while its Text
                        // still shows the draft text.
                        int? value = item.Value is int v ? v : null;
                        _integerEditor.Value = value;
                        _integerEditor.Text = item.DraftText;
                    }
                }
                else
                {
                    if (_integerEditor is not null)
                    {
                        _integerEditor.Visibility = Visibility.Collapsed;
                    }
                    if (_stringEditor is not null)
                    {
                        _stringEditor.Visibility = Visibility.Visible;
                        _stringEditor.Text = item.DraftText ?? string.Empty;
                    }
                }

                UpdateItemErrorUI(item);
            }
            finally
            {
                _isUpdatingEditor = false;
            }
        }

        /// <summary>
        /// Keeps the selected item's DraftText in step with the text box and validates emptiness on
        /// each keystroke; Value is only updated later by TryCommitItemEdit.
        /// </summary>
        private void OnStringEditorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingEditor || IsReadOnly)
            {
                return;
            }

            if (SelectedItem is not PrimitiveDraftItem item)
            {
                return;
            }

            string text = _stringEditor?.Text ?? string.Empty;
            item.DraftText = text;

            if (string.IsNullOrEmpty(text) && !AllowEmptyItems)
            {
                item.HasError = true;
                item.ErrorMessage = $"第 {item.DisplayIndex} 项字符串不可为空。";
                SetControlError(item.ErrorMessage);
            }
            else
            {
                item.HasError = false;
                item.ErrorMessage = string.Empty;
                ClearControlError();
                // Marked pending on any valid keystroke, even if the text ends up equal to the
                // original.
                HasPendingChanges = true;
            }

            UpdateItemErrorUI(item);
        }

        /// <summary>
        /// Live validation for the integer editor with the same rules and messages as
        /// TryCommitItemEdit, setting DraftText but not Value. It is attached with AddHandler, so
        /// it hears TextChanged bubbling up from the editor's inner text box.
        /// </summary>
        private void OnIntegerEditorTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingEditor || IsReadOnly)
            {
                return;
            }

            if (SelectedItem is not PrimitiveDraftItem item)
            {
                return;
            }

            // The text box that raised the event is preferred, with the editor's own Text as
            // fallback.
            string text = ((e.OriginalSource as TextBox)?.Text) ?? _integerEditor?.Text ?? string.Empty;
            item.DraftText = text;
            CultureInfo culture = _integerEditor?.CultureInfo ?? CultureInfo.InvariantCulture;

            if (string.IsNullOrWhiteSpace(text))
            {
                item.HasError = true;
                item.ErrorMessage = $"第 {item.DisplayIndex} 项整数不可为空。";
                SetControlError(item.ErrorMessage);
            }
            else if (int.TryParse(text, NumberStyles.Integer, culture, out int number))
            {
                if (Minimum is not null && number < Minimum.Value)
                {
                    item.HasError = true;
                    item.ErrorMessage = $"第 {item.DisplayIndex} 项数值超出范围：允许最小值为 {Minimum.Value}。";
                    SetControlError(item.ErrorMessage);
                }
                else if (Maximum is not null && number > Maximum.Value)
                {
                    item.HasError = true;
                    item.ErrorMessage = $"第 {item.DisplayIndex} 项数值超出范围：允许最大值为 {Maximum.Value}。";
                    SetControlError(item.ErrorMessage);
                }
                else
                {
                    item.HasError = false;
                    item.ErrorMessage = string.Empty;
                    ClearControlError();
                    HasPendingChanges = true;
                }
            }
            else
            {
                item.HasError = true;
                item.ErrorMessage = $"第 {item.DisplayIndex} 项输入无效：请输入有效整数。";
                SetControlError(item.ErrorMessage);
            }

            UpdateItemErrorUI(item);
        }

        /// <summary>
        /// Value changes from the integer editor are written straight into the item as already
        /// valid, with text in invariant form. A null or non-int new value is ignored.
        /// </summary>
        private void OnIntegerEditorValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_isUpdatingEditor || IsReadOnly)
            {
                return;
            }

            if (SelectedItem is not PrimitiveDraftItem item)
            {
                return;
            }

            if (e.NewValue is int newValue)
            {
                item.Value = newValue;
                item.DraftText = newValue.ToString(CultureInfo.InvariantCulture);
                item.HasError = false;
                item.ErrorMessage = string.Empty;
                ClearControlError();
                HasPendingChanges = true;
                UpdateItemErrorUI(item);
            }
        }

        /// <summary>
        /// Needs both the border and the text block; with either missing, nothing is shown.
        /// </summary>
        private void UpdateItemErrorUI(PrimitiveDraftItem? item)
        {
            if (_itemErrorBorder is null || _itemErrorTextBlock is null)
            {
                return;
            }

            if (item is not null && item.HasError)
            {
                _itemErrorBorder.Visibility = Visibility.Visible;
                _itemErrorTextBlock.Text = item.ErrorMessage;
            }
            else
            {
                _itemErrorBorder.Visibility = Visibility.Collapsed;
                _itemErrorTextBlock.Text = string.Empty;
            }
        }

        /// <summary>
        /// Sets the control-level error properties and, if present, the status parts.
        /// </summary>
        private void SetControlError(string message)
        {
            HasErrors = true;
            ErrorMessage = message;

            if (_statusBorder is not null)
            {
                _statusBorder.Visibility = Visibility.Visible;
            }
            if (_globalErrorTextBlock is not null)
            {
                _globalErrorTextBlock.Text = message;
            }
        }

        private void ClearControlError()
        {
            HasErrors = false;
            ErrorMessage = string.Empty;

            if (_statusBorder is not null)
            {
                _statusBorder.Visibility = Visibility.Collapsed;
            }
            if (_globalErrorTextBlock is not null)
            {
                _globalErrorTextBlock.Text = string.Empty;
            }
        }

        /// <summary>
        /// Same rules as the command CanExecute handlers, applied to the directly wired template
        /// buttons.
        /// </summary>
        private void UpdateToolbarButtonsState()
        {
            bool canEdit = !IsReadOnly;

            if (_addButton is not null)
            {
                _addButton.IsEnabled = canEdit;
            }
            if (_deleteButton is not null)
            {
                _deleteButton.IsEnabled = canEdit && SelectedIndex >= 0;
            }
            if (_moveUpButton is not null)
            {
                _moveUpButton.IsEnabled = canEdit && SelectedIndex > 0;
            }
            if (_moveDownButton is not null)
            {
                _moveDownButton.IsEnabled = canEdit && SelectedIndex >= 0 && SelectedIndex < DraftItems.Count - 1;
            }
            if (_cancelItemButton is not null)
            {
                _cancelItemButton.IsEnabled = canEdit && SelectedItem is not null;
            }
        }

        private void UpdateEditorReadOnlyState()
        {
            if (_stringEditor is not null)
            {
                _stringEditor.IsReadOnly = IsReadOnly;
            }
            if (_integerEditor is not null)
            {
                _integerEditor.IsReadOnly = IsReadOnly;
            }
        }

        /// <summary>
        /// Needs both editors; with only one present, its visibility is set later by
        /// RefreshEditorFromCurrentSelection.
        /// </summary>
        private void UpdateEditorVisibility()
        {
            if (_stringEditor is null || _integerEditor is null)
            {
                return;
            }

            if (ItemType == typeof(int))
            {
                _stringEditor.Visibility = Visibility.Collapsed;
                _integerEditor.Visibility = Visibility.Visible;
            }
            else
            {
                _stringEditor.Visibility = Visibility.Visible;
                _integerEditor.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Copies the bounds into the integer editor, using the full int range for a null bound. An
        /// inverted range shows an error and leaves the editor's old bounds in place. The control
        /// error is cleared only if no item is flagged, so item errors stay visible.
        /// </summary>
        private void ApplyNumericBoundsToEditor()
        {
            if (_integerEditor is null)
            {
                return;
            }

            if (!ValidateConfiguration(out string? error, validateRange: true))
            {
                SetControlError(error!);
                return;
            }

            _integerEditor.Minimum = Minimum ?? int.MinValue;
            _integerEditor.Maximum = Maximum ?? int.MaxValue;

            if (!DraftItems.Any(item => item.HasError))
            {
                ClearControlError();
            }
        }

        // Template action button handlers
        private void OnAddButtonClick(object sender, RoutedEventArgs e) => AddItem();
        private void OnDeleteButtonClick(object sender, RoutedEventArgs e) => DeleteItem();
        private void OnMoveUpButtonClick(object sender, RoutedEventArgs e) => MoveUp();
        private void OnMoveDownButtonClick(object sender, RoutedEventArgs e) => MoveDown();
        private void OnCancelItemButtonClick(object sender, RoutedEventArgs e) => CancelActiveItemEdit();
        /// <summary>
        /// The commit result is ignored here; the outcome appears through the error state and the
        /// Committed event.
        /// </summary>
        private void OnCommitButtonClick(object sender, RoutedEventArgs e) => TryCommit(out _, out _);
        private void OnCancelButtonClick(object sender, RoutedEventArgs e) => CancelChanges();

        #endregion

        #region Template Application

        /// <summary>
        /// Unbinds handlers from the previous template's parts before replacing the fields, so old
        /// parts stop raising events into this control. It then rebinds and resyncs the new parts
        /// with the current draft.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            UnbindTemplateParts();

            _listBox = GetTemplateChild(PART_ListBox) as ListBox;
            _addButton = GetTemplateChild(PART_AddButton) as Button;
            _deleteButton = GetTemplateChild(PART_DeleteButton) as Button;
            _moveUpButton = GetTemplateChild(PART_MoveUpButton) as Button;
            _moveDownButton = GetTemplateChild(PART_MoveDownButton) as Button;
            _cancelItemButton = GetTemplateChild(PART_CancelItemButton) as Button;
            _stringEditor = GetTemplateChild(PART_StringEditor) as TextBox;
            _integerEditor = GetTemplateChild(PART_IntegerEditor) as IntegerUpDown;
            _itemEditorPanel = GetTemplateChild(PART_ItemEditorPanel) as FrameworkElement;
            _emptySelectionPlaceholder = GetTemplateChild(PART_EmptySelectionPlaceholder) as FrameworkElement;
            _itemErrorBorder = GetTemplateChild(PART_ItemErrorBorder) as FrameworkElement;
            _itemErrorTextBlock = GetTemplateChild(PART_ItemErrorTextBlock) as TextBlock;
            _statusBorder = GetTemplateChild(PART_StatusBorder) as FrameworkElement;
            _globalErrorTextBlock = GetTemplateChild(PART_GlobalErrorTextBlock) as TextBlock;
            _itemCountTextBlock = GetTemplateChild(PART_ItemCountTextBlock) as TextBlock;
            _commitButton = GetTemplateChild(PART_CommitButton) as Button;
            _cancelButton = GetTemplateChild(PART_CancelButton) as Button;

            BindTemplateParts();
            UpdateEditorVisibility();
            UpdateToolbarButtonsState();
            UpdateItemCountText();
            RefreshEditorFromCurrentSelection();
        }

        private void UnbindTemplateParts()
        {
            if (_listBox is not null)
            {
                _listBox.SelectionChanged -= OnListBoxSelectionChanged;
            }
            if (_addButton is not null)
            {
                _addButton.Click -= OnAddButtonClick;
            }
            if (_deleteButton is not null)
            {
                _deleteButton.Click -= OnDeleteButtonClick;
            }
            if (_moveUpButton is not null)
            {
                _moveUpButton.Click -= OnMoveUpButtonClick;
            }
            if (_moveDownButton is not null)
            {
                _moveDownButton.Click -= OnMoveDownButtonClick;
            }
            if (_cancelItemButton is not null)
            {
                _cancelItemButton.Click -= OnCancelItemButtonClick;
            }
            if (_stringEditor is not null)
            {
                _stringEditor.TextChanged -= OnStringEditorTextChanged;
            }
            if (_integerEditor is not null)
            {
                // RemoveHandler matches the AddHandler call in BindTemplateParts by delegate
                // equality on the same method.
                _integerEditor.RemoveHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnIntegerEditorTextChanged));
                _integerEditor.ValueChanged -= OnIntegerEditorValueChanged;
            }
            if (_commitButton is not null)
            {
                _commitButton.Click -= OnCommitButtonClick;
            }
            if (_cancelButton is not null)
            {
                _cancelButton.Click -= OnCancelButtonClick;
            }
        }

        private void BindTemplateParts()
        {
            if (_listBox is not null)
            {
                // The list box shows DraftItems directly, so structural changes appear without
                // further sync.
                _listBox.ItemsSource = DraftItems;
                _listBox.SelectionChanged += OnListBoxSelectionChanged;
            }
            if (_addButton is not null)
            {
                _addButton.Click += OnAddButtonClick;
            }
            if (_deleteButton is not null)
            {
                _deleteButton.Click += OnDeleteButtonClick;
            }
            if (_moveUpButton is not null)
            {
                _moveUpButton.Click += OnMoveUpButtonClick;
            }
            if (_moveDownButton is not null)
            {
                _moveDownButton.Click += OnMoveDownButtonClick;
            }
            if (_cancelItemButton is not null)
            {
                _cancelItemButton.Click += OnCancelItemButtonClick;
            }
            if (_stringEditor is not null)
            {
                _stringEditor.TextChanged += OnStringEditorTextChanged;
            }
            if (_integerEditor is not null)
            {
                _integerEditor.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnIntegerEditorTextChanged));
                _integerEditor.ValueChanged += OnIntegerEditorValueChanged;
                // Bounds are applied as soon as the editor is present, since range changes made
                // before the template existed could not reach it.
                ApplyNumericBoundsToEditor();
            }
            if (_commitButton is not null)
            {
                _commitButton.Click += OnCommitButtonClick;
            }
            if (_cancelButton is not null)
            {
                _cancelButton.Click += OnCancelButtonClick;
            }
        }

        #endregion

        #region Keyboard Shortcuts

        /// <summary>
        /// Delete and Insert act only while focus is inside the list box, so they still work
        /// normally in the editors. Alt+Up and Alt+Down reorder from anywhere within the control.
        /// With Alt held, WPF reports the key in SystemKey, so both fields are checked.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);

            if (IsReadOnly)
            {
                return;
            }

            if (e.Key == Key.Delete && _listBox?.IsKeyboardFocusWithin == true)
            {
                // With no selection the key is left unhandled and goes on to other handlers.
                if (SelectedIndex >= 0)
                {
                    DeleteItem();
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Insert && _listBox?.IsKeyboardFocusWithin == true)
            {
                AddItem();
                e.Handled = true;
            }
            else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                if (e.SystemKey == Key.Up || e.Key == Key.Up)
                {
                    if (SelectedIndex > 0)
                    {
                        MoveUp();
                        e.Handled = true;
                    }
                }
                else if (e.SystemKey == Key.Down || e.Key == Key.Down)
                {
                    if (SelectedIndex >= 0 && SelectedIndex < DraftItems.Count - 1)
                    {
                        MoveDown();
                        e.Handled = true;
                    }
                }
            }
        }

        #endregion
    }
}
