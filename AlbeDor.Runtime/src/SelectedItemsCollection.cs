/*
 * Holds a source list and a selected subset of it, both observable, and keeps the subset tied to
 * the source. Removing or clearing source items drops them from the selection, and adding items
 * can auto-select them and discards duplicates. Filtering is lazy: FilteredSource applies the
 * current predicate on each read, and filter changes only raise property notifications. Every
 * change to the selection raises SelectedCount and SelectionChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

public class SelectedItemsCollection<T> : INotifyPropertyChanged where T : class, IEquatable<T> {
    private readonly ObservableCollection<T> _sourceCollection;
    private readonly ObservableCollection<T> _selectedItems;
    /// <summary>
    /// Starts by accepting every item, so FilteredSource equals the source until a filter is set.
    /// </summary>
    private Predicate<T> _filter = item => true;
    private string _filterText = string.Empty;
    private bool _isFiltering = false;

    private bool _isExpanded = true;
    public bool Expanded {
        get => _isExpanded;
        set {
            if (_isExpanded != value) {
                bool oldValue = _isExpanded;
                _isExpanded = value;
                // Only raised on a real change, with the old value before the new one.
                ExpandedChanged?.Invoke(this , oldValue , _isExpanded);
            }
        }
    }

    public event ExpandedChangedEventHandler ExpandedChanged;
    public event PropertyChangedEventHandler PropertyChanged;
    public event EventHandler SelectionChanged;

    /// <summary>
    /// When true, items added to the source are also added to the selection by the source-change
    /// handler.
    /// </summary>
    public bool SelectNewItems { get; set; } = true;

    /// <summary>
    /// 源集合（CheckCollection使用）
    /// </summary>
    public ObservableCollection<T> SourceCollection => _sourceCollection;

    /// <summary>
    /// 已选择项（CheckCollection使用）
    /// </summary>
    public ObservableCollection<T> SelectedItems => _selectedItems;

    /// <summary>
    /// 经过筛选的源集合
    /// </summary>
    public IEnumerable<T> FilteredSource => _sourceCollection.Where(item => _filter(item));

    /// <summary>
    /// 筛选文本
    /// </summary>
    public string FilterText {
        get => _filterText;
        set {
            if (_filterText != value) {
                _filterText = value;
                OnPropertyChanged(nameof(FilterText));
                // Turns the text into a CustomFilter predicate, and that setter raises the filter
                // notifications.
                ApplyTextFilter();
            }
        }
    }

    /// <summary>
    /// 自定义筛选器
    /// </summary>
    public Predicate<T> CustomFilter {
        get => _filter;
        set {
            _filter = value ?? (item => true); // 默认为总是返回true
            ApplyFilter();
        }
    }

    /// <summary>
    /// 是否正在筛选
    /// </summary>
    public bool IsFiltering {
        get => _isFiltering;
        private set {
            if (_isFiltering != value) {
                _isFiltering = value;
                OnPropertyChanged(nameof(IsFiltering));
            }
        }
    }

    /// <summary>
    /// 选择项数量
    /// </summary>
    public int SelectedCount => _selectedItems.Count;

    /// <summary>
    /// 筛选后的项数量
    /// </summary>
    public int FilteredCount => FilteredSource.Count();

    /// <summary>
    /// 总项数量
    /// </summary>
    public int TotalCount => _sourceCollection.Count;

    /// <summary>
    /// 创建空的选择集合
    /// </summary>
    public SelectedItemsCollection() {
        _sourceCollection = new ObservableCollection<T>();
        _selectedItems = new ObservableCollection<T>();

        _sourceCollection.CollectionChanged += OnSourceCollectionChanged;
        _selectedItems.CollectionChanged += OnSelectedItemsChanged;
    }

    /// <summary>
    /// 使用初始项创建选择集合
    /// </summary>
    public SelectedItemsCollection(IEnumerable<T> sourceItems) : this() {
        foreach (var item in sourceItems) {
            _sourceCollection.Add(item);
        }
    }

    /// <summary>
    /// 添加项到源集合
    /// </summary>
    public void AddToSource(T item) {
        // Contains uses equality rather than reference, so an equal item already present is
        // skipped.
        if (!_sourceCollection.Contains(item)) {
            _sourceCollection.Add(item);
        }
    }

    /// <summary>
    /// 从源集合移除项
    /// </summary>
    public bool RemoveFromSource(T item) {
        // Removes from the selection first; the source removal then raises a Remove event whose
        // handler tries the same removal again without effect.
        _selectedItems.Remove(item);
        return _sourceCollection.Remove(item);
    }

    /// <summary>
    /// 选择项
    /// </summary>
    public void SelectItem(T item) {
        // Items not in the source can never become selected.
        if (_sourceCollection.Contains(item) && !_selectedItems.Contains(item)) {
            _selectedItems.Add(item);
        }
    }

    /// <summary>
    /// 使用条件选择项
    /// </summary>
    public void SelectByPredicate(Predicate<T> predicate) {
        // The source is matched into a list before the loop, so the predicate runs for every item
        // before any selection event fires.
        var itemsToSelect = _sourceCollection.Where(i => predicate(i)).ToList();
        foreach (var item in itemsToSelect) {
            SelectItem(item);
        }
    }

    /// <summary>
    /// 取消选择项
    /// </summary>
    public void DeselectItem(T item) {
        _selectedItems.Remove(item);
    }

    /// <summary>
    /// 按条件取消选择项
    /// </summary>
    public void DeselectByPredicate(Predicate<T> predicate) {
        var itemsToDeselect = _sourceCollection.Where(i => predicate(i)).ToList();
        foreach (var item in itemsToDeselect) {
            DeselectItem(item);
        }
    }

    /// <summary>
    /// 切换项的选择状态
    /// </summary>
    public void ToggleSelection(T item) {
        if (_selectedItems.Contains(item)) {
            DeselectItem(item);
        } 
        else if (_sourceCollection.Contains(item)) {
            SelectItem(item);
        }
    }

    /// <summary>
    /// 选择所有可见项
    /// </summary>
    public void SelectAllVisible() {
        // Items from FilteredSource are already in the source, so they are added directly; each
        // addition raises its own SelectionChanged.
        foreach (var item in FilteredSource) {
            if (!_selectedItems.Contains(item)) {
                _selectedItems.Add(item);
            }
        }
    }

    /// <summary>
    /// 取消选择所有项
    /// </summary>
    public void DeselectAll() {
        _selectedItems.Clear();
    }

    /// <summary>
    /// 根据已选择的项更新选中状态
    /// </summary>
    public void SelectByValues(IEnumerable<T> values) {
        // Replaces the whole selection, and values missing from the source are dropped.
        _selectedItems.Clear();

        foreach (var value in values) {
            if (_sourceCollection.Contains(value)) {
                _selectedItems.Add(value);
            }
        }
    }

    /// <summary>
    /// 检查项是否被选中
    /// </summary>
    public bool IsSelected(T item) {
        return _selectedItems.Contains(item);
    }

    /// <summary>
    /// 应用文本筛选
    /// </summary>
    private void ApplyTextFilter() {
        // Empty or whitespace-only text removes the text filter rather than matching everything by
        // substring.
        if (string.IsNullOrWhiteSpace(_filterText)) {
            CustomFilter = null; // 将触发使用默认过滤器ApplyFilter()
            return;
        }

        // Matching is a case-insensitive substring test on ToString(): with FilterText "Ab", an
        // item showing "Cab" matches and one showing "Cat" does not.
        string searchText = _filterText.ToLower();
        CustomFilter = item => (item.ToString()?.ToLower() ?? string.Empty).Contains(searchText);
    }

    /// <summary>
    /// 应用筛选后的逻辑
    /// </summary>
    private void ApplyFilter() {
        // IsFiltering is true only while the two notifications run, so listeners see it as true
        // during them.
        IsFiltering = true;
        try {
            // 通知界面筛选结果已更改
            OnPropertyChanged(nameof(FilteredSource));
            OnPropertyChanged(nameof(FilteredCount));
        } finally {
            IsFiltering = false;
        }
    }

    /// <summary>
    /// 清除筛选条件
    /// </summary>
    public void ClearFilter() {
        FilterText = string.Empty;
        // Clearing the text already resets the filter when the text was non-empty; this line also
        // resets a custom filter set while the text was empty.
        CustomFilter = null;
    }

    /// <summary>
    /// 当源集合变化时处理
    /// </summary>
    private void OnSourceCollectionChanged(object sender , NotifyCollectionChangedEventArgs e) {
        switch (e.Action) {
            // ObservableCollection.Clear raises Reset with no OldItems, so the second pass removes
            // every selected item no longer in the source.
            case NotifyCollectionChangedAction.Reset:
            case NotifyCollectionChangedAction.Remove:
                // 如果项从源集合中移除，也从选择集合中移除
                if (e.OldItems != null) {
                    foreach (var item in e.OldItems) {
                        _selectedItems.Remove((T)item);
                    }
                }
                if (e.Action == NotifyCollectionChangedAction.Reset) {
                    foreach (var item in _selectedItems.Where(i => !_sourceCollection.Contains(i)).ToList()) {
                        _selectedItems.Remove(item);
                    }
                }
                break;

            case NotifyCollectionChangedAction.Add:
                if (e.NewItems != null) {
                    // NewStartingIndex is where the added items start, and the loop walks back
                    // from the end to it. For example, source [a, b] then Add(a): i = 2,
                    // IndexOf(a) = 0 < 2, so the duplicate is removed. ObservableCollection allows
                    // this change inside its own event only while a single handler is subscribed;
                    // with more it throws.
                    var FilterCount = e.NewStartingIndex;
                    for (int i = _sourceCollection.Count - 1; i >= FilterCount; i--) {
                        var obj = _sourceCollection[i];
                        var containIndex = _sourceCollection.IndexOf(obj);
                        if (containIndex >= 0 && containIndex < i) {
                            _sourceCollection.RemoveAt(i);
                            continue;
                        }
                        // Only positions inside the newly added range are selected, never older
                        // items the loop passes.
                        if (SelectNewItems && i < FilterCount + e.NewItems.Count && !_selectedItems.Contains(obj)) {
                            _selectedItems.Add(obj);
                        }
                    }
                }
                break;
        }

        // 更新相关属性
        OnPropertyChanged(nameof(TotalCount));
        ApplyFilter();
    }

    /// <summary>
    /// 当选择集合变化时处理
    /// </summary>
    private void OnSelectedItemsChanged(object sender , NotifyCollectionChangedEventArgs e) {
        // 更新相关属性
        OnPropertyChanged(nameof(SelectedCount));

        // 触发选择变更事件
        SelectionChanged?.Invoke(this , EventArgs.Empty);
    }

    /// <summary>
    /// 触发属性变更事件
    /// </summary>
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
        PropertyChanged?.Invoke(this , new PropertyChangedEventArgs(propertyName));
    }
}
