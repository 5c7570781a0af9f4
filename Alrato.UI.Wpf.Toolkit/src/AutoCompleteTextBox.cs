/*
 * Implements an editable ComboBox that filters its candidates as the user types into a template
 * TextBox, and treats a choice as final only once it has been "accepted". The control keeps a
 * private accepted item and accepted text. Typed text feeds Text and a filter over an internal
 * CollectionViewSource that wraps the caller's ItemsSource. Keyboard, mouse, SelectedItem changes
 * and CommitInput all funnel into TryAcceptChoice, which writes Text, SelectedItem and
 * AcceptedItem, pushes their bindings and rolls back when validation fails. The
 * _isSynchronizingText flag is raised around the control's own writes so that the change callbacks
 * and the TextChanged handler do not mistake them for user edits. CancelInput restores the
 * accepted state, and failures are reported through InputFeedback and counted in
 * CommitFailureVersion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Alrato.UI.Wpf.Editing;

namespace Alrato.UI.Wpf.Toolkit;

[TemplatePart(Name = SearchTextBoxTemplateName, Type = typeof(TextBox))]
[TemplatePart(Name = PopupTemplateName, Type = typeof(Popup))]
public class AutoCompleteTextBox : ComboBox, IInputCommitParticipant
{
    /// <summary>
    /// Incremented on every failed commit or acceptance. A caller can compare two readings of
    /// CommitFailureVersion to tell whether another failure occurred, even when the error message
    /// has not changed.
    /// </summary>
    private long _commitFailureVersion;
    /// <summary>
    /// True when the visible text (the search box text, else Text, else empty) differs ordinally
    /// from the accepted text, or when SelectedItem is not Equals to the accepted item. For
    /// example, with "Apple" accepted, both "Appl" and "apple" count as uncommitted, because the
    /// comparison is case-sensitive.
    /// </summary>
    public bool HasUncommittedText
    {
        get
        {
            string currentText = _searchTextBox?.Text ?? Text ?? string.Empty;
            if (!string.Equals(currentText, _acceptedText, StringComparison.Ordinal))
                return true;

            if (!object.Equals(SelectedItem, _acceptedItem))
                return true;

            return false;
        }
    }

    public long CommitFailureVersion => _commitFailureVersion;

    /// <summary>
    /// When nothing is dirty, this still checks that the accepted item is present in the source and
    /// passes the external filter. Dirty empty text accepts null, and dirty text equal to a
    /// candidate's display text accepts that candidate. Any other text fails with an error. Because
    /// userInitiated is false, SelectedConfirmed is never raised from here.
    /// </summary>
    public bool CommitInput()
    {
        if (!HasUncommittedText)
        {
            if (_acceptedItem != null && !IsCandidateAvailable(_acceptedItem))
            {
                _commitFailureVersion++;
                InputFeedback.SetError(this, "当前已接受项已不在候选列表中，请重新选择。");
                return false;
            }
            // Returns false while an earlier error is still shown, for example after a binding
            // rejected the last choice.
            return !InputFeedback.GetHasError(this);
        }

        string currentText = _searchTextBox?.Text ?? Text ?? string.Empty;
        if (string.IsNullOrEmpty(currentText))
        {
            // Clearing the text and committing accepts null, which empties the accepted item.
            return TryAcceptChoice(null, userInitiated: false, commitSource: true);
        }

        // The match must cover the whole display text under FilterComparison. With the default
        // CurrentCultureIgnoreCase, "apple" matches an item shown as "Apple", but "app" does not.
        object? exactMatch = FindExactMatch(currentText);
        if (exactMatch != null)
        {
            return TryAcceptChoice(exactMatch, userInitiated: false, commitSource: true);
        }

        _commitFailureVersion++;
        InputFeedback.SetError(this, "请选择一个匹配的候选项。");
        return false;
    }

    /// <summary>
    /// Puts the search box, Text, the filter and SelectedItem back to the accepted state under the
    /// synchronizing flag, so none of those writes re-enters the change callbacks. Any shown error
    /// is cleared.
    /// </summary>
    public void CancelInput()
    {
        if (IsDropDownOpen)
        {
            SetCurrentValue(IsDropDownOpenProperty, false);
        }

        _highlightedIndex = -1;
        ClearContainerHighlighting();

        _isSynchronizingText = true;
        try
        {
            if (_searchTextBox is not null)
            {
                _searchTextBox.Text = _acceptedText;
                _searchTextBox.CaretIndex = _acceptedText.Length;
            }

            SetCurrentValue(TextProperty, _acceptedText);
            // The filter is refreshed with the restored text before SelectedItem is set. Filtered
            // with the typed text, the accepted item could be missing from Items.
            ApplyCurrentFilter();
            SetCurrentValue(SelectedItemProperty, _acceptedItem);
            InputFeedback.Clear(this);
        }
        finally
        {
            _isSynchronizingText = false;
        }
    }

    /// <summary>
    /// Scans the raw source rather than the filtered view, skipping nulls and items the external
    /// predicate rejects. When several items share a display text, the first in source order wins.
    /// Returns null when there is no source or no match.
    /// </summary>
    private object? FindExactMatch(string query)
    {
        if (_internalViewSource.Source is not IEnumerable source)
        {
            return null;
        }

        foreach (object item in source)
        {
            if (item is null)
                continue;
            if (_externalPredicate?.Invoke(item) == false)
                continue;

            if (string.Equals(GetDisplayText(item), query, FilterComparison))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses the same scan as FindExactMatch but compares items with object.Equals. Returns false
    /// when no source is set.
    /// </summary>
    private bool IsCandidateAvailable(object candidate)
    {
        if (_internalViewSource.Source is not IEnumerable source)
        {
            return false;
        }

        foreach (object item in source)
        {
            if (item is null)
                continue;
            if (!object.Equals(candidate, item))
                continue;
            if (_externalPredicate?.Invoke(item) == false)
                continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Text and SelectedItem bind two-way by default. SelectedItem uses the Explicit trigger, so
    /// its source only changes when TryAcceptChoice calls UpdateSource. Text gets a coercion that
    /// keeps visible input from being blanked.
    /// </summary>
    static AutoCompleteTextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(typeof(AutoCompleteTextBox)));

        TextProperty.OverrideMetadata(
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextPropertyChanged,
                CoerceText));

        var selectedItemMetadata = new FrameworkPropertyMetadata(
            null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnSelectedItemPropertyChanged)
        {
            DefaultUpdateSourceTrigger = UpdateSourceTrigger.Explicit
        };
        SelectedItemProperty.OverrideMetadata(typeof(AutoCompleteTextBox), selectedItemMetadata);

        IsReadOnlyProperty.OverrideMetadata(
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(false, OnReadOnlyPropertyChanged));

        DisplayMemberPathProperty.OverrideMetadata(
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(string.Empty, OnDisplayMemberPathChanged));
    }

    /// <summary>
    /// Turning read-only on discards uncommitted edits and closes the popup. Turning it off does
    /// nothing.
    /// </summary>
    private static void OnReadOnlyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AutoCompleteTextBox control && (bool)e.NewValue)
        {
            control.CancelInput();
            control.SetCurrentValue(IsDropDownOpenProperty, false);
        }
    }

    /// <summary>
    /// Recomputes the accepted text from the accepted item under the new path. For example, an item
    /// with Name "A" and Code "1" shows "1" after the path changes from Name to Code. Text the user
    /// has typed but not committed is kept as it is.
    /// </summary>
    private static void OnDisplayMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AutoCompleteTextBox control)
        {
            return;
        }

        if (control._acceptedItem is not null)
        {
            // Must be read before _acceptedText changes. Afterwards, the old visible text would
            // always compare unequal to the new accepted text, so the control would look dirty.
            bool wasDirty = control.HasUncommittedText;
            string text = control.GetDisplayText(control._acceptedItem);
            control._acceptedText = text;

            control._isSynchronizingText = true;
            try
            {
                if (!wasDirty)
                {
                    if (control._searchTextBox is not null)
                    {
                        control._searchTextBox.Text = text;
                        control._searchTextBox.CaretIndex = text.Length;
                    }
                    control.SetCurrentValue(TextProperty, text);
                }
            }
            finally
            {
                control._isSynchronizingText = false;
            }
        }

        control.ApplyCurrentFilter();
    }


    /// <summary>
    /// Index into Items of the keyboard highlight, where -1 means none. It is reset whenever the
    /// list contents or the popup state change, because indices then point at different items.
    /// </summary>
    private int _highlightedIndex = -1;
    /// <summary>
    /// Together with _acceptedItem, this holds the last committed state that HasUncommittedText,
    /// CancelInput and CoerceText fall back to.
    /// </summary>
    private string _acceptedText = string.Empty;
    public const string SearchTextBoxTemplateName = "PART_SearchTextBox";
    public const string PopupTemplateName = "PART_Popup";

    /// <summary>
    /// Its View becomes the base ItemsSource, so filtering, sorting and grouping happen here and
    /// never on the caller's own collection or view.
    /// </summary>
    private readonly CollectionViewSource _internalViewSource = new();
    private TextBox? _searchTextBox;
    private Popup? _popup;
    /// <summary>
    /// True while the control writes Text, SelectedItem, AcceptedItem or the search box itself. The
    /// change handlers return early while it is set.
    /// </summary>
    private bool _isSynchronizingText;
    private object? _acceptedItem;
    /// <summary>
    /// The Filter copied from a caller-supplied ICollectionView. It is applied before the text
    /// filter and in exact-match lookups.
    /// </summary>
    private Predicate<object>? _externalPredicate;
    /// <summary>
    /// Remembered so the weak CollectionChanged subscription can be removed when ItemsSource
    /// changes.
    /// </summary>
    private INotifyCollectionChanged? _subscribedCollectionChanged;

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius),
        typeof(CornerRadius),
        typeof(AutoCompleteTextBox),
        new FrameworkPropertyMetadata(
            new CornerRadius(4),
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty WatermarkProperty =
        DependencyProperty.Register(
            nameof(Watermark),
            typeof(object),
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty EmptyContentProperty = DependencyProperty.Register(
        nameof(EmptyContent),
        typeof(object),
        typeof(AutoCompleteTextBox),
        new FrameworkPropertyMetadata("无匹配结果"));

    /// <summary>
    /// Used both for substring filtering and for exact matching. Changing it refreshes the view.
    /// </summary>
    public static readonly DependencyProperty FilterComparisonProperty = DependencyProperty.Register(
        nameof(FilterComparison),
        typeof(StringComparison),
        typeof(AutoCompleteTextBox),
        new FrameworkPropertyMetadata(
            StringComparison.CurrentCultureIgnoreCase,
            OnFilterComparisonChanged));

    public static readonly DependencyProperty GroupMemberPathProperty =
        DependencyProperty.Register(
            nameof(GroupMemberPath),
            typeof(string),
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(
                string.Empty,
                OnGroupMemberPathChanged));

    /// <summary>
    /// Hides ItemsControl.ItemsSource. This property holds the caller's value, while the base
    /// property receives only the internal view.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(
                null,
                OnItemsSourceChangedPrivate));

    /// <summary>
    /// Written by TryAcceptChoice after a successful acceptance. A value set from outside goes
    /// through OnAcceptedItemChanged and becomes the accepted item.
    /// </summary>
    public static readonly DependencyProperty AcceptedItemProperty =
        DependencyProperty.Register(
            nameof(AcceptedItem),
            typeof(object),
            typeof(AutoCompleteTextBox),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnAcceptedItemChanged));

    /// <summary>
    /// Bubbles after a user-initiated acceptance that succeeded and was not a repeat of the
    /// unchanged accepted item.
    /// </summary>
    public static readonly RoutedEvent SelectedConfirmedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(SelectedConfirmed),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(AutoCompleteTextBox));


    /// <summary>
    /// Turning IsSynchronizedWithCurrentItem off keeps the internal view's CurrentItem from driving
    /// SelectedItem.
    /// </summary>
    public AutoCompleteTextBox()
    {
        IsSynchronizedWithCurrentItem = false;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }
    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }
    public object? Watermark
    {
        get => GetValue(WatermarkProperty);
        set => SetValue(WatermarkProperty, value);
    }

    public object? EmptyContent
    {
        get => GetValue(EmptyContentProperty);
        set => SetValue(EmptyContentProperty, value);
    }

    public StringComparison FilterComparison
    {
        get => (StringComparison)GetValue(FilterComparisonProperty);
        set => SetValue(FilterComparisonProperty, value);
    }

    public string GroupMemberPath
    {
        get => (string)GetValue(GroupMemberPathProperty);
        set => SetValue(GroupMemberPathProperty, value);
    }

    public object? AcceptedItem
    {
        get => GetValue(AcceptedItemProperty);
        set => SetValue(AcceptedItemProperty, value);
    }

    public string AcceptedText => _acceptedText;

    public new IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public event RoutedEventHandler SelectedConfirmed
    {
        add => AddHandler(SelectedConfirmedEvent, value);
        remove => RemoveHandler(SelectedConfirmedEvent, value);
    }

    /// <summary>
    /// Handlers are detached from the previous template parts before the new ones are fetched. A
    /// default group header style is added only when no GroupStyle or GroupStyleSelector is
    /// configured.
    /// </summary>
    public override void OnApplyTemplate()
    {
        DetachTemplateParts();
        base.OnApplyTemplate();

        if (GroupStyle.Count == 0 && GroupStyleSelector is null)
        {
            if (TryFindResource("Alrato.UI.Toolkit.AutoCompleteGroupHeaderTemplate") is DataTemplate headerTemplate)
            {
                GroupStyle.Add(new GroupStyle
                {
                    HeaderTemplate = headerTemplate,
                    HidesIfEmpty = true
                });
            }
        }

        AttachTemplateParts();
        SynchronizeSearchTextBoxFromState();
    }

    private void DetachTemplateParts()
    {
        if (_searchTextBox is not null)
        {
            _searchTextBox.GotFocus -= SearchTextBox_GotFocus;
            _searchTextBox.LostFocus -= SearchTextBox_LostFocus;
            _searchTextBox.PreviewKeyDown -= SearchTextBox_PreviewKeyDown;
            _searchTextBox.TextChanged -= SearchTextBox_TextChanged;
            _searchTextBox = null;
        }

        if (_popup is not null)
        {
            _popup.Opened -= Popup_Opened;
            _popup.Closed -= Popup_Closed;
            _popup = null;
        }
    }

    private void AttachTemplateParts()
    {
        _searchTextBox = GetTemplateChild(SearchTextBoxTemplateName) as TextBox;
        if (_searchTextBox is not null)
        {
            _searchTextBox.GotFocus += SearchTextBox_GotFocus;
            _searchTextBox.LostFocus += SearchTextBox_LostFocus;
            _searchTextBox.PreviewKeyDown += SearchTextBox_PreviewKeyDown;
            _searchTextBox.TextChanged += SearchTextBox_TextChanged;
        }

        _popup = GetTemplateChild(PopupTemplateName) as Popup;
        if (_popup is not null)
        {
            _popup.Opened += Popup_Opened;
            _popup.Closed += Popup_Closed;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Re-aligns the search box with Text or SelectedItem each time the control loads.
        SynchronizeSearchTextBoxFromState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (IsDropDownOpen)
        {
            SetCurrentValue(IsDropDownOpenProperty, false);
        }
    }

    protected override bool IsItemItsOwnContainerOverride(object item)
    {
        // The custom container carries the IsHighlighted state used for keyboard navigation.
        return item is AutoCompleteTextBoxItem;
    }

    protected override DependencyObject GetContainerForItemOverride()
    {
        return new AutoCompleteTextBoxItem();
    }

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);

        if (element is AutoCompleteTextBoxItem itemContainer)
        {
            // Removing the handler before adding it keeps a single subscription when a container
            // is prepared again. Clearing the highlight drops state left from a previous item.
            itemContainer.PreviewMouseLeftButtonUp -= OnItemPreviewMouseLeftButtonUp;
            itemContainer.PreviewMouseLeftButtonUp += OnItemPreviewMouseLeftButtonUp;
            itemContainer.IsHighlighted = false;
        }
    }

    protected override void ClearContainerForItemOverride(DependencyObject element, object item)
    {
        if (element is AutoCompleteTextBoxItem itemContainer)
        {
            itemContainer.PreviewMouseLeftButtonUp -= OnItemPreviewMouseLeftButtonUp;
            itemContainer.IsHighlighted = false;
        }

        base.ClearContainerForItemOverride(element, item);
    }

    /// <summary>
    /// Replaces a null or empty Text with the search box text, or failing that the accepted text.
    /// For example, with "ap" in the box, setting Text to "" yields "ap". An empty value gets
    /// through only when both fallbacks are empty.
    /// </summary>
    private static object? CoerceText(DependencyObject d, object? baseValue)
    {
        if (d is AutoCompleteTextBox text && string.IsNullOrEmpty(baseValue as string))
        {
            if (text._searchTextBox is not null && !string.IsNullOrEmpty(text._searchTextBox.Text))
            {
                return text._searchTextBox.Text;
            }

            if (!string.IsNullOrEmpty(text._acceptedText))
            {
                return text._acceptedText;
            }
        }

        return baseValue;
    }

    protected override void OnSelectionChanged(SelectionChangedEventArgs e)
    {
        // Captured before the base handler runs. If Text comes back empty while text was present,
        // the captured text is put back.
        string preservedText = _searchTextBox?.Text ?? Text ?? string.Empty;

        base.OnSelectionChanged(e);

        if (!string.IsNullOrEmpty(preservedText) &&
            string.IsNullOrEmpty(Text))
        {
            _isSynchronizingText = true;
            try
            {
                SetCurrentValue(TextProperty, preservedText);
            }
            finally
            {
                _isSynchronizingText = false;
            }
        }

        // A selection change made while the popup is open, and not by the control itself, is taken
        // as a user pick. The popup closes only if the pick is accepted.
        if (!_isSynchronizingText &&
            IsDropDownOpen &&
            e.AddedItems.Count > 0)
        {
            object selectedItem = e.AddedItems[0];
            if (TryAcceptChoice(selectedItem, userInitiated: true, commitSource: true))
                SetCurrentValue(IsDropDownOpenProperty, false);
        }
    }

    private static void OnFilterComparisonChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is AutoCompleteTextBox control)
        {
            control.ApplyCurrentFilter();
        }
    }

    private static void OnGroupMemberPathChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is AutoCompleteTextBox control)
        {
            control.UpdateGrouping();
        }
    }

    /// <summary>
    /// 处理 ItemsSource 属性值变更（静态回调）。
    /// </summary>
    private static void OnItemsSourceChangedPrivate(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AutoCompleteTextBox control)
        {
            control.UpdateItemsSourceBinding(e.OldValue as IEnumerable, e.NewValue as IEnumerable);
        }
    }

    /// <summary>
    /// 更新内部数据源并建立必要的状态监听。
    /// </summary>
    private void UpdateItemsSourceBinding(IEnumerable? oldSource, IEnumerable? newSource)
    {
        // 清理旧数据源的事件监听
        if (_subscribedCollectionChanged != null)
        {
            // CollectionChangedEventManager holds the handler weakly, so the source collection
            // does not keep the control alive.
            CollectionChangedEventManager.RemoveHandler(_subscribedCollectionChanged, OnSourceCollectionChanged);
            _subscribedCollectionChanged = null;
        }

        _externalPredicate = null;
        _internalViewSource.SortDescriptions.Clear();
        _internalViewSource.GroupDescriptions.Clear();

        if (newSource == null)
        {
            _internalViewSource.Source = null;
            base.ItemsSource = null;
            return;
        }

        if (newSource is ICollectionView externalView)
        {
            // The external view's Filter and SortDescriptions are copied at this point only. The
            // external view itself is not watched for later changes, and its groups are copied in
            // UpdateGrouping.
            _externalPredicate = externalView.Filter;
            _internalViewSource.Source = externalView.SourceCollection;

            foreach (SortDescription sort in externalView.SortDescriptions)
            {
                _internalViewSource.SortDescriptions.Add(sort);
            }

            if (externalView.SourceCollection is INotifyCollectionChanged notifySource)
            {
                _subscribedCollectionChanged = notifySource;
                CollectionChangedEventManager.AddHandler(_subscribedCollectionChanged, OnSourceCollectionChanged);
            }
        }
        else
        {
            _internalViewSource.Source = newSource;

            if (newSource is INotifyCollectionChanged notifySource)
            {
                _subscribedCollectionChanged = notifySource;
                CollectionChangedEventManager.AddHandler(_subscribedCollectionChanged, OnSourceCollectionChanged);
            }
        }

        // Besides groups, this installs the text filter on the View, which may be a new object now
        // that Source has changed.
        UpdateGrouping();

        // 数据源变更后把 CollectionView 当前项复位到 BeforeFirst，再清空选择并重新应用筛选。
        _internalViewSource.View?.MoveCurrentToPosition(-1);

        base.ItemsSource = _internalViewSource.View;

        // With empty text and no binding on AcceptedItem, this reaches
        // OnSelectedItemPropertyChanged and accepts null.
        base.SetCurrentValue(SelectedItemProperty, null);
        SetCurrentValue(SelectedIndexProperty, -1);

        // 重新应用筛选以确保当前显示文本能触发过滤并正确匹配新数据源。
        ApplyCurrentFilter();

        // 如果当前输入文本恰好等于已提交文本，则尝试恢复 SelectedItem。
        if (_acceptedItem != null && string.Equals(Text, _acceptedText, StringComparison.Ordinal))
        {
            // Items is the filtered view, so the selection is restored only when the accepted item
            // is in the new source and passes both filters. The flag is saved and restored rather
            // than cleared, so any enclosing synchronizing section stays guarded.
            if (Items.Contains(_acceptedItem))
            {
                bool wasSyncing = _isSynchronizingText;
                _isSynchronizingText = true;
                try
                {
                    SetCurrentValue(SelectedItemProperty, _acceptedItem);
                }
                finally
                {
                    _isSynchronizingText = wasSyncing;
                }
            }
        }
    }

    /// <summary>
    /// 当外部源的内容发生变更时，清除下拉高亮状态。
    /// </summary>
    private void OnSourceCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Collection changes shift indices, so the old highlight index could point at a different
        // item.
        _highlightedIndex = -1;
        ClearContainerHighlighting();
    }

    /// <summary>
    /// 更新内部视图的分组定义。
    /// </summary>
    private void UpdateGrouping()
    {
        // GroupMemberPath takes precedence over groups from an external view. DeferRefresh batches
        // the changes into one refresh, which runs under the flag because refreshing can change
        // the selection.
        _highlightedIndex = -1;
        ClearContainerHighlighting();
        bool wasSyncing = _isSynchronizingText;
        _isSynchronizingText = true;
        try
        {
            using (_internalViewSource.DeferRefresh())
            {
                _internalViewSource.GroupDescriptions.Clear();

                if (!string.IsNullOrWhiteSpace(GroupMemberPath))
                {
                    _internalViewSource.GroupDescriptions.Add(new PropertyGroupDescription(GroupMemberPath));
                }
                else if (ItemsSource is ICollectionView externalView && externalView.CanGroup && externalView.GroupDescriptions != null)
                {
                    foreach (GroupDescription group in externalView.GroupDescriptions)
                    {
                        _internalViewSource.GroupDescriptions.Add(CopyGroupDescription(group));
                    }
                }
            }

            if (_internalViewSource.View is not null)
            {
                // The filter holds the control only weakly. Once the control is collected, the
                // filter rejects every item.
                _internalViewSource.View.Filter = CreateWeakFilter(this);
            }
        }
        finally
        {
            _isSynchronizingText = wasSyncing;
        }
    }

    /// <summary>
    /// 复制分组定义副本以避免多个视图共享引用。
    /// </summary>
    private static GroupDescription CopyGroupDescription(GroupDescription group)
    {
        // Only the exact PropertyGroupDescription type is copied. Subclasses and other group
        // descriptions are shared as they are. CustomSort is shared by reference, while sort
        // descriptions are copied item by item.
        if (group.GetType() != typeof(PropertyGroupDescription))
        {
            return group;
        }

        var prop = (PropertyGroupDescription)group;
        var newGroup = new PropertyGroupDescription(prop.PropertyName, prop.Converter, prop.StringComparison);

        foreach (var name in prop.GroupNames)
        {
            newGroup.GroupNames.Add(name);
        }

        if (prop.CustomSort != null)
        {
            newGroup.CustomSort = prop.CustomSort;
        }
        else
        {
            foreach (var sort in prop.SortDescriptions)
            {
                newGroup.SortDescriptions.Add(sort);
            }
        }

        return newGroup;
    }

    /// <summary>
    /// 自定义数据过滤逻辑。
    /// </summary>
    private bool ItemFilterPredicate(object item)
    {
        // The external predicate runs first, and empty text then passes everything. Otherwise the
        // item is kept if its display text contains the input under FilterComparison. For example,
        // "pp" keeps "Apple", while "AP" drops it under Ordinal.
        if (_externalPredicate != null && !_externalPredicate(item))
        {
            return false;
        }

        string filterText = _searchTextBox?.Text ?? Text ?? string.Empty;
        if (string.IsNullOrEmpty(filterText))
        {
            return true;
        }

        string itemText = GetDisplayText(item);
        return itemText.IndexOf(filterText, FilterComparison) >= 0;
    }

    /// <summary>
    /// 构造一个不强引用该控件的弱引用包装过滤器。
    /// </summary>
    private static Predicate<object> CreateWeakFilter(AutoCompleteTextBox owner)
    {
        var weak = new WeakReference<AutoCompleteTextBox>(owner);
        return item =>
        {
            return weak.TryGetTarget(out var instance)
                && instance.ItemFilterPredicate(item);
        };
    }

    /// <summary>
    /// 刷新筛选器。
    /// </summary>
    private void ApplyCurrentFilter()
    {
        _internalViewSource.View?.Refresh();
    }



    /// <summary>
    /// 根据 DisplayMemberPath 或 ToString 获取候选项对应的展示文本。
    /// </summary>
    public string GetDisplayText(object? item)
    {
        if (item is null)
            return string.Empty;

        string memberPath = DisplayMemberPath;
        if (string.IsNullOrEmpty(memberPath))
            return item.ToString() ?? string.Empty;

        try
        {
            PropertyInfo? propertyInfo = item.GetType().GetProperty(memberPath);
            if (propertyInfo is not null)
            {
                return propertyInfo.GetValue(item, null)?.ToString() ?? string.Empty;
            }
        }
        catch { }

        return item.ToString() ?? string.Empty;
    }

    /// <summary>
    /// 将搜索 TextBox 同步为当前真实状态。
    /// </summary>
    private void SynchronizeSearchTextBoxFromState()
    {
        if (_searchTextBox is null)
        {
            return;
        }

        _isSynchronizingText = true;
        try
        {
            // Text is preferred, then the display text of SelectedItem. The box is written only
            // when the text differs, so the caret is otherwise left where it is.
            string stateText = !string.IsNullOrEmpty(Text) ? Text :
                               SelectedItem != null ? GetDisplayText(SelectedItem) :
                               string.Empty;

            if (!string.Equals(_searchTextBox.Text, stateText, StringComparison.Ordinal))
            {
                _searchTextBox.Text = stateText;
                _searchTextBox.CaretIndex = stateText.Length;
            }
        }
        finally
        {
            _isSynchronizingText = false;
        }
    }

    /// <summary>
    /// Handles AcceptedItem set from outside. Writes made by TryAcceptChoice arrive while the flag
    /// is set and are ignored here.
    /// </summary>
    private static void OnAcceptedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (AutoCompleteTextBox)d;

        if (control._isSynchronizingText)
        {
            return;
        }

        // Before the control loads it counts as clean, so a bound initial value replaces the
        // displayed text.
        bool wasDirty = control.IsLoaded && control.HasUncommittedText;
        string dirtyText = control._searchTextBox?.Text ?? control.Text ?? string.Empty;

        control._acceptedItem = e.NewValue;
        control._acceptedText = control.GetDisplayText(e.NewValue);

        control._isSynchronizingText = true;
        try
        {
            if (!wasDirty)
            {
                if (control._searchTextBox is not null)
                {
                    control._searchTextBox.Text = control._acceptedText;
                }

                control.SetCurrentValue(TextProperty, control._acceptedText);
                InputFeedback.Clear(control);
            }

            // The view is refreshed with the new accepted text before SelectedItem is set, so the
            // new item is present in Items. When the control was dirty, the typed text is restored
            // and the view filtered again.
            control.ApplyCurrentFilter();

            control.SetCurrentValue(SelectedItemProperty, e.NewValue);

            if (wasDirty)
            {
                if (control._searchTextBox is not null)
                {
                    control._searchTextBox.Text = dirtyText;
                }
                control.SetCurrentValue(TextProperty, dirtyText);
                control.ApplyCurrentFilter();
            }
        }
        finally
        {
            control._isSynchronizingText = false;
        }
    }

    /// <summary>
    /// Handles SelectedItem changes that come from a binding or from the base selector. When
    /// AcceptedItem is bound, that binding governs, and SelectedItem changes are ignored.
    /// </summary>
    private static void OnSelectedItemPropertyChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        if (d is not AutoCompleteTextBox control ||
            control._isSynchronizingText)
        {
            return;
        }

        if (BindingOperations.IsDataBound(control, AcceptedItemProperty))
        {
            return;
        }

        // A null selection is ignored while text is present, for example when filtering drops the
        // selected item, so typed text is not wiped.
        if (e.NewValue is null &&
            (!string.IsNullOrEmpty(control.Text) ||
             (control._searchTextBox is not null &&
              !string.IsNullOrEmpty(control._searchTextBox.Text))))
        {
            return;
        }

        // Because userInitiated is false, bindings are not pushed explicitly and no event is
        // raised.
        control.AcceptChoice(e.NewValue, userInitiated: false);
    }

    /// <summary>
    /// An outside Text write is mirrored into the search box and re-filters the view. It does not
    /// touch the accepted state, so the control can become dirty.
    /// </summary>
    private static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not AutoCompleteTextBox control ||
            control._isSynchronizingText)
        {
            return;
        }

        string newText = (string)(e.NewValue ?? string.Empty);

        if (control._searchTextBox is not null &&
            !string.Equals(control._searchTextBox.Text, newText, StringComparison.Ordinal))
        {
            control._isSynchronizingText = true;
            try
            {
                control._searchTextBox.Text = newText;
                control._searchTextBox.CaretIndex = newText.Length;
            }
            finally
            {
                control._isSynchronizingText = false;
            }
        }

        control.ApplyCurrentFilter();
    }

    private void SearchTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (IsReadOnly || !IsEnabled)
            return;

        // The popup opens on focus only when there is text to filter by.
        if (!string.IsNullOrEmpty(_searchTextBox?.Text ?? string.Empty))
        {
            ApplyCurrentFilter();
            SetCurrentValue(IsDropDownOpenProperty, true);
        }
    }
    private void SearchTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        // The popup closes only once keyboard focus has left the whole control.
        if (IsDropDownOpen && !IsKeyboardFocusWithin)
        {
            SetCurrentValue(IsDropDownOpenProperty, false);
        }
    }
    /// <summary>
    /// Handles user typing. Any error is cleared, and the text is copied to Text under the flag so
    /// OnTextPropertyChanged does not write back and move the caret. When the box is emptied,
    /// CoerceText keeps Text at the accepted text, while the filter and dirty check read the empty
    /// box.
    /// </summary>
    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isSynchronizingText || _searchTextBox is null)
        {
            return;
        }

        string currentSearchText = _searchTextBox.Text;
        InputFeedback.Clear(this);

        _isSynchronizingText = true;
        try
        {
            SetCurrentValue(TextProperty, currentSearchText);
        }
        finally
        {
            _isSynchronizingText = false;
        }

        ApplyCurrentFilter();

        if (string.IsNullOrEmpty(currentSearchText))
        {
            _highlightedIndex = -1;
            SetCurrentValue(IsDropDownOpenProperty, false);
        }
        else
        {
            if (!IsReadOnly &&
                IsEnabled)
            {
                // The highlight is reset because the refreshed list has new indices.
                _highlightedIndex = -1;
                SetCurrentValue(IsDropDownOpenProperty, true);
            }
        }
    }

    private void SearchTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys consumed by an IME composition are not treated as navigation or commit keys.
        if (e.Key == Key.ImeProcessed)
            return;

        if (IsReadOnly || !IsEnabled)
            return;

        if (e.Key == Key.Down)
        {
            HandleKeyDownNavigation(isDown: true);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            HandleKeyDownNavigation(isDown: false);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Return)
        {
            if (IsDropDownOpen)
            {
                // Starts as true, so Enter with no highlight, no exact match and several items
                // simply closes the popup and leaves the text uncommitted.
                bool accepted = true;
                if (_highlightedIndex >= 0 && _highlightedIndex < Items.Count)
                {
                    object? selected = Items[_highlightedIndex];
                    accepted = TryAcceptChoice(selected, userInitiated: true, commitSource: true);
                }
                else
                {
                    string filterText = _searchTextBox?.Text ?? Text ?? string.Empty;
                    object? exactMatch = FindExactMatch(filterText);
                    if (exactMatch != null)
                    {
                        accepted = TryAcceptChoice(exactMatch, userInitiated: true, commitSource: true);
                    }
                    else if (Items.Count == 1)
                    {
                        // A single remaining candidate is accepted even if the text only partly
                        // matches it.
                        accepted = TryAcceptChoice(Items[0], userInitiated: true, commitSource: true);
                    }
                }

                if (accepted)
                    SetCurrentValue(IsDropDownOpenProperty, false);
                _highlightedIndex = -1;
                ClearContainerHighlighting();
                e.Handled = true;
                return;
            }

            // With the popup closed, Enter commits only dirty text. Clean Enter and Escape keys
            // are left unhandled.
            if (HasUncommittedText)
            {
                string filterText = _searchTextBox?.Text ?? Text ?? string.Empty;
                object? exactMatch = FindExactMatch(filterText);
                if (exactMatch != null)
                {
                    // This path raises SelectedConfirmed, whereas the CommitInput fallback never
                    // does.
                    TryAcceptChoice(exactMatch, userInitiated: true, commitSource: true);
                }
                else
                {
                    CommitInput();
                }

                e.Handled = true;
                return;
            }
        }

        if (e.Key == Key.Escape)
        {
            // The first Escape closes the popup, and a later one reverts uncommitted text.
            if (IsDropDownOpen)
            {
                SetCurrentValue(IsDropDownOpenProperty, false);
                _highlightedIndex = -1;
                ClearContainerHighlighting();
                e.Handled = true;
                return;
            }

            if (HasUncommittedText)
            {
                CancelInput();
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// 统一处理键盘上下键导航，无论下拉面板是打开还是关闭。
    /// </summary>
    private void HandleKeyDownNavigation(bool isDown)
    {
        // Opening the popup refreshes the filter first, so Items reflects the current text. With
        // no items the popup still opens, but nothing is highlighted.
        if (!IsDropDownOpen)
        {
            ApplyCurrentFilter();
            SetCurrentValue(IsDropDownOpenProperty, true);
        }

        int count = Items.Count;
        if (count == 0)
            return;

        // The index wraps around. With 3 items: Down from -1 goes to 0, Down from 2 goes to 0, Up
        // from -1 goes to 2, and Up from 0 goes to 2.
        if (isDown)
        {
            _highlightedIndex = (_highlightedIndex + 1 >= count) ? 0 : _highlightedIndex + 1;
        }
        else
        {
            _highlightedIndex = (_highlightedIndex - 1 < 0) ? count - 1 : _highlightedIndex - 1;
        }

        UpdateContainerHighlighting(_highlightedIndex);
    }

    private void UpdateContainerHighlighting(int targetIndex)
    {
        // Only items with a generated container are touched. An item without one gets no highlight
        // and is not scrolled into view.
        for (int i = 0; i < Items.Count; i++)
        {
            if (ItemContainerGenerator.ContainerFromItem(Items[i]) is AutoCompleteTextBoxItem container)
            {
                container.IsHighlighted = (i == targetIndex);

                if (i == targetIndex)
                {
                    container.BringIntoView();
                }
            }
        }
    }

    private void ClearContainerHighlighting()
    {
        for (int i = 0; i < Items.Count; i++)
        {
            if (ItemContainerGenerator.ContainerFromItem(Items[i]) is AutoCompleteTextBoxItem container)
            {
                container.IsHighlighted = false;
            }
        }
    }

    private void OnItemPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is AutoCompleteTextBoxItem container)
        {
            // ItemFromContainer returns UnsetValue for a container this control did not generate.
            // The event is marked handled so the click does not travel on to other handlers.
            object item = ItemContainerGenerator.ItemFromContainer(container);
            if (item != DependencyProperty.UnsetValue)
            {
                if (TryAcceptChoice(item, userInitiated: true, commitSource: true))
                    SetCurrentValue(IsDropDownOpenProperty, false);
                _highlightedIndex = -1;
                ClearContainerHighlighting();
                e.Handled = true;
            }
        }
    }

    private void Popup_Opened(object sender, EventArgs e)
    {
        _highlightedIndex = -1;
        ClearContainerHighlighting();
    }

    private void Popup_Closed(object sender, EventArgs e)
    {
        _highlightedIndex = -1;
        ClearContainerHighlighting();
    }

    /// <summary>
    /// commitSource follows userInitiated, so a programmatic call updates targets without
    /// explicitly pushing the SelectedItem binding and without checking the Text binding.
    /// </summary>
    public void AcceptChoice(object? item, bool userInitiated)
    {
        TryAcceptChoice(item, userInitiated, commitSource: userInitiated);
    }

    /// <summary>
    /// Writes the accepted fields, the search box, Text and SelectedItem, then validates three
    /// bindings in turn: SelectedItem, AcceptedItem and Text. Any error restores the typed text,
    /// sets an error and returns false, and later steps are skipped. The whole sequence runs under
    /// the synchronizing flag.
    /// </summary>
    private bool TryAcceptChoice(object? item, bool userInitiated, bool commitSource)
    {
        string displayText = GetDisplayText(item);

        // True when the same item is accepted again with nothing dirty, for example clicking the
        // already accepted entry. Bindings are still pushed, but SelectedConfirmed is not raised.
        bool isIdleRepeatedCommit =
            !HasUncommittedText &&
            object.Equals(item, _acceptedItem) &&
            string.Equals(displayText, _acceptedText, StringComparison.Ordinal);

        object? previousItem = _acceptedItem;
        string previousText = _acceptedText;
        string acceptedSearchText = _searchTextBox?.Text ?? Text ?? string.Empty;

        bool accepted = true;
        _isSynchronizingText = true;
        try
        {
            // The accepted fields and the search box are set before Text. When the new display
            // text is empty, as with null, CoerceText would otherwise bring back the old text.
            _acceptedItem = item;
            _acceptedText = displayText;

            if (_searchTextBox is not null)
            {
                _searchTextBox.Text = displayText;
                _searchTextBox.CaretIndex = displayText.Length;
            }

            SetCurrentValue(TextProperty, displayText);
            // Refreshing with the item's own display text keeps the item in the filtered Items
            // before it is selected.
            ApplyCurrentFilter();
            SetCurrentValue(SelectedItemProperty, item);

            var selectionExpression = GetBindingExpression(SelectedItemProperty);
            if (commitSource && selectionExpression?.IsDirty == true)
            {
                selectionExpression.UpdateSource();
            }

            // HasError is checked even when commitSource is false, so an error already on the
            // binding also fails the acceptance.
            if (selectionExpression?.HasError == true)
            {
                var errors = Validation.GetErrors(this);
                string? errorMessage = errors.Count > 0 ? errors[0].ErrorContent?.ToString() : null;

                _acceptedItem = previousItem;
                _acceptedText = previousText;
                // Reloads SelectedItem from the source. The flag keeps
                // OnSelectedItemPropertyChanged from treating this as a new choice.
                selectionExpression.UpdateTarget();

                if (_searchTextBox is not null)
                {
                    _searchTextBox.Text = acceptedSearchText;
                    _searchTextBox.CaretIndex = acceptedSearchText.Length;
                }
                SetCurrentValue(TextProperty, acceptedSearchText);
                ApplyCurrentFilter();

                _commitFailureVersion++;
                InputFeedback.SetError(this, "输入未被接受。" + errorMessage);
                accepted = false;
            }
            else
            {
                InputFeedback.Clear(this);
            }

            if (accepted)
            {
                // Written under the flag, so OnAcceptedItemChanged ignores it.
                SetCurrentValue(AcceptedItemProperty, item);
                var acceptedExpression = GetBindingExpression(AcceptedItemProperty);
                if (acceptedExpression?.IsDirty == true)
                {
                    acceptedExpression.UpdateSource();
                }

                if (acceptedExpression?.HasError == true)
                {
                    var acceptedErrors = Validation.GetErrors(this);
                    string? acceptedMessage = acceptedErrors.Count > 0 ? acceptedErrors[0].ErrorContent?.ToString() : null;
                    _acceptedItem = previousItem;
                    _acceptedText = previousText;
                    acceptedExpression.UpdateTarget();
                    if (_searchTextBox is not null)
                    {
                        _searchTextBox.Text = acceptedSearchText;
                        _searchTextBox.CaretIndex = acceptedSearchText.Length;
                    }
                    SetCurrentValue(TextProperty, acceptedSearchText);
                    ApplyCurrentFilter();
                    _commitFailureVersion++;
                    InputFeedback.SetError(this, "输入未被接受。" + acceptedMessage);
                    accepted = false;
                }
            }

            if (accepted && commitSource)
            {
                var textExpression = GetBindingExpression(TextProperty);
                if (textExpression?.IsDirty == true)
                {
                    textExpression.UpdateSource();
                }

                // Unlike the two earlier checks, this one leaves the accepted item and text at
                // their new values and only restores the typed text.
                if (textExpression?.HasError == true)
                {
                    var errors = Validation.GetErrors(this);
                    string? errorMessage = errors.Count > 0 ? errors[0].ErrorContent?.ToString() : null;

                    if (_searchTextBox is not null)
                    {
                        _searchTextBox.Text = acceptedSearchText;
                        _searchTextBox.CaretIndex = acceptedSearchText.Length;
                    }
                    SetCurrentValue(TextProperty, acceptedSearchText);
                    ApplyCurrentFilter();

                    _commitFailureVersion++;
                    InputFeedback.SetError(this, "输入未被接受。" + errorMessage);
                    accepted = false;
                }
            }

            _highlightedIndex = -1;
        }
        finally
        {
            _isSynchronizingText = false;
        }

        // Raised after the flag is cleared, so handlers that write to the control go through the
        // normal callbacks.
        if (accepted && userInitiated && !isIdleRepeatedCommit)
        {
            RaiseEvent(new RoutedEventArgs(SelectedConfirmedEvent, this));
        }

        return accepted;
    }
}
