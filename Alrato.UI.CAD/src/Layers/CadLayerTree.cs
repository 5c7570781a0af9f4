/*
 * Builds, in code, a WPF control that shows CAD layers as a grouped tree with a search box, check
 * boxes and per-row off/frozen/locked toggle buttons, and keeps that tree in step with its
 * dependency properties. Layers come from LayersSource, or from SnapshotProvider when that is
 * null. RefreshLayers copies them into _allLayers, RebuildTreeNodes groups them into
 * CadLayerTreeNode objects under _rootNodes through the grouping strategy, and then ApplyFilter
 * and UpdateCheckedSummary walk that tree. Node state changes come back through each node's
 * OnNodeStateChanged callback, which recomputes CheckedLayers for check changes and raises the
 * bubbling LayerStatusChanged event. Selection is mirrored both ways between the TreeView and
 * SelectedLayer, and _isInternalSelectionChange stops each side from re-triggering the other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Alrato.UI.CAD.Layers
{
    /// <summary>
    /// 通用 CAD 图层树组件控件 (Presentation & State Layer)
    /// 提供分组图层树与批量操作能力，支持搜索、批量开关/解冻/锁定切换、批量全选与反选。
    /// </summary>
    public class CadLayerTree : ContentControl
    {
        #region 依赖属性 (Dependency Properties)

        /// <summary>
        /// Changing this property runs a full RefreshLayers. The sequence is copied to a list at
        /// that moment, and the control does not subscribe to the collection itself, so later
        /// in-place additions show up only after another RefreshLayers call.
        /// </summary>
        public static readonly DependencyProperty LayersSourceProperty =
            DependencyProperty.Register(
                nameof(LayersSource),
                typeof(IEnumerable<CadLayerItem>),
                typeof(CadLayerTree),
                new PropertyMetadata(null, OnLayersSourceChanged));

        public IEnumerable<CadLayerItem> LayersSource
        {
            get => (IEnumerable<CadLayerItem>)GetValue(LayersSourceProperty);
            set => SetValue(LayersSourceProperty, value);
        }

        /// <summary>
        /// Consulted only when LayersSource is null. Setting it also runs RefreshLayers, so
        /// swapping providers reloads the tree immediately.
        /// </summary>
        public static readonly DependencyProperty SnapshotProviderProperty =
            DependencyProperty.Register(
                nameof(SnapshotProvider),
                typeof(ICadLayerSnapshotProvider),
                typeof(CadLayerTree),
                new PropertyMetadata(null, OnSnapshotProviderChanged));

        public ICadLayerSnapshotProvider SnapshotProvider
        {
            get => (ICadLayerSnapshotProvider)GetValue(SnapshotProviderProperty);
            set => SetValue(SnapshotProviderProperty, value);
        }

        /// <summary>
        /// Decides each layer's group path and leaf name. A change rebuilds the nodes from the
        /// already loaded _allLayers and reapplies the filter, but it does not fetch layers again.
        /// </summary>
        public static readonly DependencyProperty GroupingStrategyProperty =
            DependencyProperty.Register(
                nameof(GroupingStrategy),
                typeof(ILayerGroupingStrategy),
                typeof(CadLayerTree),
                new PropertyMetadata(DelimiterLayerGroupingStrategy.Default, OnGroupingStrategyChanged));

        public ILayerGroupingStrategy GroupingStrategy
        {
            get => (ILayerGroupingStrategy)GetValue(GroupingStrategyProperty);
            set => SetValue(GroupingStrategyProperty, value);
        }

        /// <summary>
        /// Two-way bound to the search box with a PropertyChanged trigger, so each keystroke reruns
        /// ApplyFilter. A '*' or '?' in the trimmed text switches matching from substring to
        /// wildcard.
        /// </summary>
        public static readonly DependencyProperty FilterTextProperty =
            DependencyProperty.Register(
                nameof(FilterText),
                typeof(string),
                typeof(CadLayerTree),
                new FrameworkPropertyMetadata(string.Empty, OnFilterTextChanged));

        public string FilterText
        {
            get => (string)GetValue(FilterTextProperty);
            set => SetValue(FilterTextProperty, value);
        }

        /// <summary>
        /// Two-way by default. SyncSelectedLayer matches it to tree nodes by layer Name, ignoring
        /// case, not by reference, so another CadLayerItem instance with the same name selects the
        /// existing node.
        /// </summary>
        public static readonly DependencyProperty SelectedLayerProperty =
            DependencyProperty.Register(
                nameof(SelectedLayer),
                typeof(CadLayerItem),
                typeof(CadLayerTree),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedLayerChanged));

        public CadLayerItem SelectedLayer
        {
            get => (CadLayerItem)GetValue(SelectedLayerProperty);
            set => SetValue(SelectedLayerProperty, value);
        }

        /// <summary>
        /// Replaced with a newly built list on each UpdateCheckedSummary. It is written through
        /// SetCurrentValue, so a binding placed on it by the host is kept. It stays an empty array
        /// until the first summary runs.
        /// </summary>
        public static readonly DependencyProperty CheckedLayersProperty =
            DependencyProperty.Register(
                nameof(CheckedLayers),
                typeof(IReadOnlyList<CadLayerItem>),
                typeof(CadLayerTree),
                new FrameworkPropertyMetadata(
                    Array.Empty<CadLayerItem>(),
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public IReadOnlyList<CadLayerItem> CheckedLayers
        {
            get => (IReadOnlyList<CadLayerItem>)GetValue(CheckedLayersProperty);
            set => SetValue(CheckedLayersProperty, value);
        }

        /// <summary>
        /// Read by a binding with Source set to this control inside the row template. False
        /// collapses the check box column of every row.
        /// </summary>
        public static readonly DependencyProperty ShowCheckBoxesProperty =
            DependencyProperty.Register(
                nameof(ShowCheckBoxes),
                typeof(bool),
                typeof(CadLayerTree),
                new PropertyMetadata(true));

        public bool ShowCheckBoxes
        {
            get => (bool)GetValue(ShowCheckBoxesProperty);
            set => SetValue(ShowCheckBoxesProperty, value);
        }

        /// <summary>
        /// Bound the same way as ShowCheckBoxes. False collapses the panel of three status toggle
        /// buttons in every row.
        /// </summary>
        public static readonly DependencyProperty ShowStatusIconsProperty =
            DependencyProperty.Register(
                nameof(ShowStatusIcons),
                typeof(bool),
                typeof(CadLayerTree),
                new PropertyMetadata(true));

        public bool ShowStatusIcons
        {
            get => (bool)GetValue(ShowStatusIconsProperty);
            set => SetValue(ShowStatusIconsProperty, value);
        }

        #endregion

        #region 事件 (Events)

        /// <summary>
        /// Bubbles up from the control. The args carry the affected layers, the kind of change and
        /// the new value, as built in HandleNodeStateChanged.
        /// </summary>
        public static readonly RoutedEvent LayerStatusChangedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(LayerStatusChanged),
                RoutingStrategy.Bubble,
                typeof(EventHandler<CadLayerStatusChangedEventArgs>),
                typeof(CadLayerTree));

        public event EventHandler<CadLayerStatusChangedEventArgs> LayerStatusChanged
        {
            add { AddHandler(LayerStatusChangedEvent, value); }
            remove { RemoveHandler(LayerStatusChangedEvent, value); }
        }

        #endregion

        #region 内部字段 (Fields)

        /// <summary>
        /// Serves as the TreeView's ItemsSource. Rebuilds clear and refill this same instance
        /// rather than replacing it, so the TreeView binding never has to be reset.
        /// </summary>
        private readonly ObservableCollection<CadLayerTreeNode> _rootNodes = new ObservableCollection<CadLayerTreeNode>();
        /// <summary>
        /// Flat copy of the layers from the last refresh. Its count is what the status text reports
        /// as the total.
        /// </summary>
        private List<CadLayerItem> _allLayers = new List<CadLayerItem>();
        /// <summary>
        /// Guard set while selection is pushed from one side (SelectedLayer or TreeView) to the
        /// other, so the resulting change events do not echo back.
        /// </summary>
        private bool _isInternalSelectionChange;

        private TextBox? _searchBox;
        private TreeView? _treeView;
        private TextBlock? _statusTextBlock;

        #endregion

        #region 生命周期 (Lifecycle)

        /// <summary>
        /// Points the default style key at ContentControl, so the control uses ContentControl's
        /// default style and does not look for a template keyed to CadLayerTree. The whole UI is
        /// supplied as Content by BuildTreeUi.
        /// </summary>
        static CadLayerTree()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(CadLayerTree),
                new FrameworkPropertyMetadata(typeof(ContentControl)));
        }

        /// <summary>
        /// The UI is built in the constructor so that _treeView and _statusTextBlock already exist
        /// when property-changed callbacks run during initialization. The Loaded handler is a
        /// fallback refresh.
        /// </summary>
        public CadLayerTree()
        {
            BuildTreeUi();
            Loaded += OnLoaded;
        }

        public ObservableCollection<CadLayerTreeNode> RootNodes => _rootNodes;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Skips the refresh if property callbacks already loaded layers. When the sources
            // really yield no layers, the count stays 0 and this refresh runs again on each
            // Loaded.
            if (_allLayers.Count == 0)
            {
                RefreshLayers();
            }
        }

        /// <summary>
        /// 刷新图层数据。
        /// </summary>
        public void RefreshLayers()
        {
            // LayersSource wins over SnapshotProvider whenever both are set.
            IEnumerable<CadLayerItem>? layers = LayersSource;
            if (layers == null && SnapshotProvider != null)
            {
                layers = SnapshotProvider.GetLayersSnapshot(0);
            }

            // A null source becomes an empty list, so the tree is emptied and not left showing
            // stale nodes.
            _allLayers = layers != null ? layers.ToList() : new List<CadLayerItem>();
            // Order matters: the filter and the checked summary both walk the freshly built nodes,
            // so the rebuild must come first.
            RebuildTreeNodes();
            ApplyFilter();
            UpdateCheckedSummary();
        }

        /// <summary>
        /// Clears the roots and, for each layer in order, asks the strategy for a group path and a
        /// leaf name. A layer with an empty path becomes a root leaf. Otherwise
        /// EnsureGroupPathExists creates or reuses the chain of group nodes. For example, a path of
        /// ["Arch","Walls"] and the leaf "Ext" give root group Arch, child group Walls and leaf Ext
        /// under it. groupDict is local and case-insensitive, so "arch" and "Arch" share one group
        /// that keeps the first spelling seen.
        /// </summary>
        private void RebuildTreeNodes()
        {
            _rootNodes.Clear();
            // Falls back to the default strategy if the property was explicitly set to null.
            var strategy = GroupingStrategy ?? DelimiterLayerGroupingStrategy.Default;
            var groupDict = new Dictionary<string, CadLayerTreeNode>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in _allLayers)
            {
                var groupPath = strategy.GetGroupPath(item);
                var leafName = strategy.GetLeafName(item);

                var leafNode = new CadLayerTreeNode(leafName, item);
                // Every leaf gets the callback so its state changes reach HandleNodeStateChanged
                // and the routed event.
                leafNode.OnNodeStateChanged = HandleNodeStateChanged;

                if (groupPath.Count == 0)
                {
                    _rootNodes.Add(leafNode);
                }
                else
                {
                    var currentGroup = EnsureGroupPathExists(groupPath.ToArray(), groupDict);
                    currentGroup.AddChild(leafNode);
                }
            }

            // The old nodes are gone, so the current SelectedLayer is re-applied to the new node
            // with the same layer name.
            SyncSelectedLayer();
        }

        /// <summary>
        /// Invoked through each node's OnNodeStateChanged callback. The list of affected layers is
        /// whatever GetDescendantLayers reports for that node and is materialized before raising
        /// the event. Only CheckState changes recompute CheckedLayers and the status text. Off,
        /// frozen and lock changes only raise LayerStatusChanged.
        /// </summary>
        private void HandleNodeStateChanged(CadLayerTreeNode node, CadLayerPropertyChangeType propertyType, object newValue)
        {
            var affected = node.GetDescendantLayers().ToList();
            if (propertyType == CadLayerPropertyChangeType.CheckState)
            {
                UpdateCheckedSummary();
            }

            var args = new CadLayerStatusChangedEventArgs(affected, propertyType, newValue, LayerStatusChangedEvent);
            RaiseEvent(args);
        }

        /// <summary>
        /// Walks every node under every root and keeps leaves whose IsChecked is exactly true, so
        /// null (indeterminate) does not count. Distinct collapses the same CadLayerItem reached
        /// twice under default equality. The status text then reports _allLayers.Count as the
        /// total, so with 12 layers and 3 checked leaves it reads 共 12 个图层，已勾选 3 个.
        /// </summary>
        private void UpdateCheckedSummary()
        {
            var checkedLayers = _rootNodes
                .SelectMany(r => r.GetAllDescendantNodes())
                .Where(n => !n.IsGroup && n.IsChecked == true && n.LayerItem != null)
                .Select(n => n.LayerItem!)
                .Distinct()
                .ToList();

            SetCurrentValue(CheckedLayersProperty, checkedLayers);

            if (_statusTextBlock != null)
            {
                _statusTextBlock.Text = $"共 {_allLayers.Count} 个图层，已勾选 {checkedLayers.Count} 个";
            }
        }

        #endregion

        #region 过滤与选中同步 (Filter & Selection)

        /// <summary>
        /// Trims the text first, so whitespace-only input counts as no filter and every node is
        /// shown. For wildcards, the text is escaped and the escaped \* and \? are turned back into
        /// .* and ., anchored at both ends and matched ignoring case. For example, "WALL*" becomes
        /// ^WALL.*$, which matches "wall-ext" but not "A-WALL". Without wildcards, regex stays null
        /// and a case-insensitive substring test is used.
        /// </summary>
        public void ApplyFilter()
        {
            var filter = FilterText?.Trim();
            bool hasFilter = !string.IsNullOrEmpty(filter);
            Regex? regex = null;
            if (hasFilter)
            {
                // 含通配符时转换为正则表达式匹配；如果不是通配符，则执行标准文本包含匹配查找
                if (filter!.Contains('*') || filter.Contains('?'))
                {
                    var pattern = "^" + Regex.Escape(filter!).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                    regex = new Regex(pattern, RegexOptions.IgnoreCase);
                }
            }

            foreach (var root in _rootNodes)
            {
                ApplyFilterToNodeRecursive(root, hasFilter, filter!, regex);
            }
        }

        /// <summary>
        /// Returns whether the node ends up visible so parents can aggregate. With no filter, every
        /// node is made visible recursively. A group is visible exactly when at least one child is,
        /// and it is expanded then. A leaf matches on FullPath or Name in regex mode, but only on
        /// FullPath in substring mode.
        /// </summary>
        private static bool ApplyFilterToNodeRecursive(CadLayerTreeNode node, bool hasFilter, string filter, Regex? regex)
        {
            if (!hasFilter)
            {
                node.IsVisibleInView = true;
                foreach (var child in node.Children)
                {
                    ApplyFilterToNodeRecursive(child, hasFilter, filter, regex);
                }
                return true;
            }

            if (node.IsGroup)
            {
                bool anyChildVisible = false;
                // The loop never stops at the first visible child, because every child's
                // IsVisibleInView must be set for this pass.
                foreach (var child in node.Children)
                {
                    if (ApplyFilterToNodeRecursive(child, hasFilter, filter, regex))
                    {
                        anyChildVisible = true;
                    }
                }
                node.IsVisibleInView = anyChildVisible;
                if (anyChildVisible)
                {
                    // Groups are only ever expanded here, never collapsed, so groups opened by a
                    // search stay open after the filter is cleared.
                    node.IsExpanded = true;
                }
                return anyChildVisible;
            }
            else
            {
                bool isMatch = regex != null
                    ? regex.IsMatch(node.FullPath) || regex.IsMatch(node.Name)
                    : node.FullPath.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

                node.IsVisibleInView = isMatch;
                return isMatch;
            }
        }

        /// <summary>
        /// Runs a full reload, the same as an explicit RefreshLayers call.
        /// </summary>
        private static void OnLayersSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadLayerTree tree)
            {
                tree.RefreshLayers();
            }
        }

        private static void OnSnapshotProviderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadLayerTree tree)
            {
                tree.RefreshLayers();
            }
        }

        /// <summary>
        /// Rebuilds from the layers already loaded. The new nodes then need the current filter
        /// applied again.
        /// </summary>
        private static void OnGroupingStrategyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadLayerTree tree)
            {
                tree.RebuildTreeNodes();
                tree.ApplyFilter();
            }
        }

        private static void OnFilterTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadLayerTree tree)
            {
                tree.ApplyFilter();
            }
        }

        /// <summary>
        /// Skipped while the guard is set, because the change then came from the TreeView and the
        /// nodes already reflect it.
        /// </summary>
        private static void OnSelectedLayerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadLayerTree tree && !tree._isInternalSelectionChange)
                tree.SyncSelectedLayer();
        }

        /// <summary>
        /// Flattens all nodes and picks the first whose layer name equals SelectedLayer's name,
        /// ignoring case. Group nodes have no LayerItem and never match. Every node's IsSelected is
        /// then set to true only for that target, so a null SelectedLayer or an unknown name clears
        /// the selection. Each ancestor of the target is expanded so its row can be shown.
        /// </summary>
        private void SyncSelectedLayer()
        {
            var allNodes = _rootNodes.SelectMany(root => root.GetAllDescendantNodes()).ToArray();
            var targetNode = SelectedLayer == null ? null
                : allNodes.FirstOrDefault(node => node.LayerItem?.Name.Equals(SelectedLayer.Name, StringComparison.OrdinalIgnoreCase) == true);

            // The previous guard value is saved and restored rather than reset to false, so a call
            // made while the guard is already set leaves it set when this returns.
            bool oldState = _isInternalSelectionChange;
            _isInternalSelectionChange = true;
            try
            {
                // IsSelected is bound two-way to TreeViewItem, so this can raise
                // SelectedItemChanged. The guard keeps that from writing SelectedLayer back.
                foreach (var node in allNodes) node.IsSelected = ReferenceEquals(node, targetNode);
                for (var parent = targetNode?.Parent; parent != null; parent = parent.Parent) parent.IsExpanded = true;
            }
            finally { _isInternalSelectionChange = oldState; }
        }

        #endregion

        #region 树操作与批量操作 (Tree & Batch Operations)

        public void ExpandAll()
        {
            foreach (var root in _rootNodes)
            {
                root.SetExpandedRecursive(true);
            }
        }

        public void CollapseAll()
        {
            foreach (var root in _rootNodes)
            {
                root.SetExpandedRecursive(false);
            }
        }

        /// <summary>
        /// Checks through each root with SetIsChecked and then recomputes the summary once, after
        /// all roots are done.
        /// </summary>
        public void CheckAll()
        {
            foreach (var root in _rootNodes)
            {
                root.SetIsChecked(true, true, true);
            }
            UpdateCheckedSummary();
        }

        public void UncheckAll()
        {
            foreach (var root in _rootNodes)
            {
                root.SetIsChecked(false, true, true);
            }
            UpdateCheckedSummary();
        }

        /// <summary>
        /// Flips only leaves that pass the current filter, so hidden leaves keep their state.
        /// Because the test is IsChecked != true, an indeterminate (null) leaf becomes checked.
        /// With a filter active, a visible leaf always has visible ancestors, since groups are
        /// visible exactly when a child is.
        /// </summary>
        public void InvertCheck()
        {
            var visibleLeaves = _rootNodes
                .SelectMany(r => r.GetAllDescendantNodes())
                .Where(n => !n.IsGroup && n.IsVisibleInView);

            foreach (var node in visibleLeaves)
            {
                node.SetIsChecked(node.IsChecked != true, false, true);
            }
            UpdateCheckedSummary();
        }

        /// <summary>
        /// The parameter means "turn off", so true switches layers off. Each node's property setter
        /// takes care of any notification, and no summary update is done here.
        /// </summary>
        public void SetBatchVisibility(bool isOff)
        {
            var targets = GetOperationTargetNodes();
            foreach (var node in targets)
            {
                node.IsOff = isOff;
            }
        }

        public void SetBatchFrozen(bool isFrozen)
        {
            var targets = GetOperationTargetNodes();
            foreach (var node in targets)
            {
                node.IsFrozen = isFrozen;
            }
        }

        public void SetBatchLocked(bool isLocked)
        {
            var targets = GetOperationTargetNodes();
            foreach (var node in targets)
            {
                node.IsLocked = isLocked;
            }
        }

        /// <summary>
        /// 批量操作目标：优先取已勾选的图层，无勾选时取全部图层。
        /// </summary>
        private IEnumerable<CadLayerTreeNode> GetOperationTargetNodes()
        {
            var checkedNodes = _rootNodes
                .SelectMany(r => r.GetAllDescendantNodes())
                .Where(n => !n.IsGroup && n.IsChecked == true)
                .ToList();

            if (checkedNodes.Count > 0)
            {
                return checkedNodes;
            }

            return _rootNodes
                .SelectMany(r => r.GetAllDescendantNodes())
                .Where(n => !n.IsGroup);
        }

        #endregion

        #region UI 构建 (Programmatic UI Construction)

        /// <summary>
        /// Lays the parts out in a DockPanel: search and tool buttons at the top, the batch bar
        /// below them, the status text at the bottom, and the TreeView added last. DockPanel's
        /// default LastChildFill gives the TreeView the remaining space, so it must stay the final
        /// child.
        /// </summary>
        private void BuildTreeUi()
        {
            var mainPanel = new DockPanel();

            // 顶部搜索和工具栏区域
            var topPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(topPanel, Dock.Top);

            // 搜索过滤框带轮廓高光
            var searchBorder = new Border
            {
                BorderBrush = new SolidColorBrush(Color.FromArgb(50, 110, 120, 135)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var searchGrid = new Grid();
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            searchGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _searchBox = new TextBox
            {
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 4, 6, 4),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            // Source is this control, because the control's own DataContext may belong to the
            // host. The PropertyChanged trigger filters as the user types.
            _searchBox.SetBinding(TextBox.TextProperty, new Binding(nameof(FilterText))
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            Grid.SetColumn(_searchBox, 0);
            searchGrid.Children.Add(_searchBox);

            var clearSearchBtn = new Button
            {
                Content = "✕",
                Width = 20, Height = 20,
                Padding = new Thickness(0),
                Margin = new Thickness(0, 0, 3, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "清空搜索"
            };
            // Clearing FilterText empties the box through the two-way binding and reruns
            // ApplyFilter, which shows all nodes again.
            clearSearchBtn.Click += (s, e) => { FilterText = string.Empty; };
            Grid.SetColumn(clearSearchBtn, 1);
            searchGrid.Children.Add(clearSearchBtn);

            searchBorder.Child = searchGrid;
            topPanel.Children.Add(searchBorder);

            // 快速按钮栏
            var toolBar = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            var expandBtn = CreateSmallButton("展开", (s, e) => ExpandAll());
            var collapseBtn = CreateSmallButton("折叠", (s, e) => CollapseAll());
            var checkAllBtn = CreateSmallButton("全选", (s, e) => CheckAll());
            var uncheckAllBtn = CreateSmallButton("全不选", (s, e) => UncheckAll());
            var invertBtn = CreateSmallButton("反选", (s, e) => InvertCheck());

            toolBar.Children.Add(expandBtn);
            toolBar.Children.Add(collapseBtn);
            toolBar.Children.Add(checkAllBtn);
            toolBar.Children.Add(uncheckAllBtn);
            toolBar.Children.Add(invertBtn);

            topPanel.Children.Add(toolBar);
            mainPanel.Children.Add(topPanel);

            // 批量操作按钮栏（高亮底色背景区别于普通工具栏）
            var batchToolPanel = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(246, 248, 251)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 120, 130, 145)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 4, 6, 4),
                Margin = new Thickness(0, 0, 0, 6)
            };
            DockPanel.SetDock(batchToolPanel, Dock.Top);

            var batchWrap = new WrapPanel { Orientation = Orientation.Horizontal };
            var batchLabel = new TextBlock
            {
                Text = "批量操作: ",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(90, 95, 105)),
                Margin = new Thickness(0, 2, 4, 2),
                FontSize = 11.5
            };
            batchWrap.Children.Add(batchLabel);

            // "Open" passes false because SetBatchVisibility's parameter means off; the close
            // button passes true.
            var batchVOnBtn = CreateSmallButton("全部打开", (s, e) => SetBatchVisibility(false));
            var batchVOffBtn = CreateSmallButton("全部关闭", (s, e) => SetBatchVisibility(true));
            var batchFOnBtn = CreateSmallButton("全部解冻", (s, e) => SetBatchFrozen(false));
            var batchFOffBtn = CreateSmallButton("全部冻结", (s, e) => SetBatchFrozen(true));
            var batchLOnBtn = CreateSmallButton("全部解锁", (s, e) => SetBatchLocked(false));
            var batchLOffBtn = CreateSmallButton("全部锁定", (s, e) => SetBatchLocked(true));

            batchWrap.Children.Add(batchVOnBtn);
            batchWrap.Children.Add(batchVOffBtn);
            batchWrap.Children.Add(batchFOnBtn);
            batchWrap.Children.Add(batchFOffBtn);
            batchWrap.Children.Add(batchLOnBtn);
            batchWrap.Children.Add(batchLOffBtn);

            batchToolPanel.Child = batchWrap;
            mainPanel.Children.Add(batchToolPanel);

            // 底部统计状态栏
            _statusTextBlock = new TextBlock
            {
                Text = "共 0 个图层，已勾选 0 个",
                Foreground = new SolidColorBrush(Color.FromRgb(120, 125, 135)),
                Margin = new Thickness(2, 6, 2, 0),
                FontSize = 11.5
            };
            // Docked before the TreeView is added, so it takes the bottom edge and the tree fills
            // the space between.
            DockPanel.SetDock(_statusTextBlock, Dock.Bottom);
            mainPanel.Children.Add(_statusTextBlock);

            // 核心 TreeView 呈现
            _treeView = new TreeView
            {
                ItemsSource = _rootNodes,
                BorderBrush = new SolidColorBrush(Color.FromArgb(40, 120, 130, 145)),
                BorderThickness = new Thickness(1),
                ItemTemplate = CreateHierarchicalTemplate(),
                ItemContainerStyle = CreateItemContainerStyle()
            };
            // This handler carries tree clicks into SelectedLayer, which is the opposite direction
            // to SyncSelectedLayer.
            _treeView.SelectedItemChanged += OnTreeViewSelectedItemChanged;
            mainPanel.Children.Add(_treeView);

            this.Content = mainPanel;
        }

        /// <summary>
        /// Shared factory for the small tool buttons; the caller's handler is attached to Click.
        /// </summary>
        private static Button CreateSmallButton(string text, RoutedEventHandler onClick)
        {
            var btn = new Button
            {
                Content = text,
                Padding = new Thickness(5, 2, 5, 2),
                Margin = new Thickness(2, 2, 2, 2),
                FontSize = 11.0,
                Cursor = Cursors.Hand
            };
            btn.Click += onClick;
            return btn;
        }

        /// <summary>
        /// Builds one row per node with four columns: a check box, a color square, the name with a
        /// count badge, and three status buttons. Children come from the node's Children property,
        /// so groups nest to any depth. Bindings without a Source resolve against the row's
        /// CadLayerTreeNode DataContext.
        /// </summary>
        private HierarchicalDataTemplate CreateHierarchicalTemplate()
        {
            var template = new HierarchicalDataTemplate(typeof(CadLayerTreeNode))
            {
                ItemsSource = new Binding(nameof(CadLayerTreeNode.Children))
            };

            var rowGridFactory = new FrameworkElementFactory(typeof(LayerRowGrid));
            rowGridFactory.SetValue(Grid.MarginProperty, new Thickness(2, 2, 2, 2));

            // 列 0：主开关 CheckBox
            var checkBoxFactory = new FrameworkElementFactory(typeof(CheckBox));
            checkBoxFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            checkBoxFactory.SetValue(Grid.MarginProperty, new Thickness(0, 0, 6, 0));
            // Two-way, so clicking the box writes IsChecked on the node. The node's callback then
            // triggers the CheckState summary update.
            checkBoxFactory.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(CadLayerTreeNode.IsChecked))
            {
                Mode = BindingMode.TwoWay
            });
            // Source is set to this control because inside the template the DataContext is the
            // node, which has no ShowCheckBoxes property.
            checkBoxFactory.SetBinding(VisibilityProperty, new Binding(nameof(ShowCheckBoxes))
            {
                Source = this,
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            });
            checkBoxFactory.SetValue(Grid.ColumnProperty, 0);
            rowGridFactory.AppendChild(checkBoxFactory);

            // 列 1：雅致颜色方块指示器
            var colorIndicatorBorder = new FrameworkElementFactory(typeof(Border));
            colorIndicatorBorder.SetValue(WidthProperty, 12.0);
            colorIndicatorBorder.SetValue(HeightProperty, 12.0);
            colorIndicatorBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            colorIndicatorBorder.SetValue(Grid.MarginProperty, new Thickness(0, 0, 6, 0));
            colorIndicatorBorder.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            colorIndicatorBorder.SetBinding(Border.BackgroundProperty, new Binding(nameof(CadLayerTreeNode.DisplayBrush)));
            colorIndicatorBorder.SetValue(Grid.ColumnProperty, 1);
            rowGridFactory.AppendChild(colorIndicatorBorder);

            // 列 2：文本内容面板
            var textPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
            textPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            textPanelFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            textPanelFactory.SetValue(Grid.ColumnProperty, 2);

            var nameTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            nameTextFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            nameTextFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadLayerTreeNode.Name)));
            textPanelFactory.AppendChild(nameTextFactory);

            var badgeTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            badgeTextFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            badgeTextFactory.SetValue(ForegroundProperty, new SolidColorBrush(Color.FromRgb(128, 135, 145)));
            badgeTextFactory.SetValue(Grid.MarginProperty, new Thickness(4, 0, 0, 0));
            badgeTextFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
            badgeTextFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadLayerTreeNode.LayerCountBadge)));
            textPanelFactory.AppendChild(badgeTextFactory);

            rowGridFactory.AppendChild(textPanelFactory);

            // 列 3：可点击式状态图块面板
            var statusPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
            statusPanelFactory.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            statusPanelFactory.SetValue(Grid.MarginProperty, new Thickness(8, 0, 0, 0));
            statusPanelFactory.SetBinding(VisibilityProperty, new Binding(nameof(ShowStatusIcons))
            {
                Source = this,
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            });
            statusPanelFactory.SetValue(Grid.ColumnProperty, 3);

            // 1. 开关状态：IsOff
            var visTogFactory = CreateStatusToggleButton(nameof(CadLayerTreeNode.VisibilityIcon), nameof(CadLayerTreeNode.VisibilityToolTip), nameof(CadLayerTreeNode.VisibilityBrush), "Visibility");
            // 2. 冻结状态：IsFrozen
            var frozTogFactory = CreateStatusToggleButton(nameof(CadLayerTreeNode.FrozenIcon), nameof(CadLayerTreeNode.FrozenToolTip), nameof(CadLayerTreeNode.FrozenBrush), "Frozen");
            // 3. 锁定状态：IsLocked
            var lockTogFactory = CreateStatusToggleButton(nameof(CadLayerTreeNode.LockedIcon), nameof(CadLayerTreeNode.LockedToolTip), nameof(CadLayerTreeNode.LockedBrush), "Locked");

            statusPanelFactory.AppendChild(visTogFactory);
            statusPanelFactory.AppendChild(frozTogFactory);
            statusPanelFactory.AppendChild(lockTogFactory);

            rowGridFactory.AppendChild(statusPanelFactory);

            template.VisualTree = rowGridFactory;
            return template;
        }

        /// <summary>
        /// Returns a factory for a transparent 22×20 button. Its content, tooltip and foreground
        /// are bound to the node properties named by the first three arguments, and Tag records
        /// which flag to toggle. The click handler is static and shared, so it reads the node from
        /// the button's DataContext rather than capturing it.
        /// </summary>
        private static FrameworkElementFactory CreateStatusToggleButton(string iconProp, string tipProp, string brushProp, string tag)
        {
            var btnFactory = new FrameworkElementFactory(typeof(Button));
            btnFactory.SetValue(WidthProperty, 22.0);
            btnFactory.SetValue(HeightProperty, 20.0);
            btnFactory.SetValue(Grid.MarginProperty, new Thickness(1, 0, 1, 0));
            btnFactory.SetValue(PaddingProperty, new Thickness(0));
            btnFactory.SetValue(FontSizeProperty, 11.0);
            btnFactory.SetValue(BackgroundProperty, Brushes.Transparent);
            btnFactory.SetValue(BorderThicknessProperty, new Thickness(0));
            btnFactory.SetValue(CursorProperty, Cursors.Hand);
            btnFactory.SetValue(TagProperty, tag);

            btnFactory.SetBinding(ContentControl.ContentProperty, new Binding(iconProp));
            btnFactory.SetBinding(ToolTipProperty, new Binding(tipProp));
            btnFactory.SetBinding(ForegroundProperty, new Binding(brushProp));

            btnFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(OnStatusButtonClicked));
            return btnFactory;
        }

        /// <summary>
        /// 处理节点状态切换按钮的点击交互。
        /// </summary>
        private static void OnStatusButtonClicked(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is CadLayerTreeNode node && btn.Tag is string statusTag)
            {
                e.Handled = true;
                switch (statusTag)
                {
                    case "Visibility":
                        node.IsOff = !node.IsOff;
                        break;
                    case "Frozen":
                        node.IsFrozen = !node.IsFrozen;
                        break;
                    case "Locked":
                        node.IsLocked = !node.IsLocked;
                        break;
                }
            }
        }

        /// <summary>
        /// Links each TreeViewItem to its node: expansion and selection two-way, and visibility
        /// from IsVisibleInView. BooleanToVisibilityConverter maps false to Collapsed, so filtered
        /// rows take no space.
        /// </summary>
        private static Style CreateItemContainerStyle()
        {
            var style = new Style(typeof(TreeViewItem));
            style.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(CadLayerTreeNode.IsExpanded)) { Mode = BindingMode.TwoWay }));
            style.Setters.Add(new Setter(TreeViewItem.IsSelectedProperty, new Binding(nameof(CadLayerTreeNode.IsSelected)) { Mode = BindingMode.TwoWay }));
            var visBinding = new Binding(nameof(CadLayerTreeNode.IsVisibleInView))
            {
                Converter = new System.Windows.Controls.BooleanToVisibilityConverter()
            };
            style.Setters.Add(new Setter(TreeViewItem.VisibilityProperty, visBinding));
            return style;
        }

        /// <summary>
        /// Ignored while SyncSelectedLayer is pushing selection into the nodes. Selecting a group
        /// row leaves SelectedLayer unchanged because groups have no LayerItem. The guard stops
        /// OnSelectedLayerChanged from calling SyncSelectedLayer again. SetCurrentValue keeps any
        /// binding on SelectedLayer intact.
        /// </summary>
        private void OnTreeViewSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_isInternalSelectionChange) return;
            if (e.NewValue is CadLayerTreeNode node && node.LayerItem != null)
            {
                _isInternalSelectionChange = true;
                try
                {
                    SetCurrentValue(SelectedLayerProperty, node.LayerItem);
                }
                finally
                {
                    _isInternalSelectionChange = false;
                }
            }
        }

        #endregion
        #region 辅助方法 (Private Helpers)

        /// <summary>
        /// Walks the segments and builds a cumulative "/"-joined key for each level, so ["A","B"]
        /// looks up "A" and then "A/B". Missing groups are created with that key, wired to the
        /// state callback, and attached to the roots or to the previous level. Callers pass at
        /// least one segment; with none, the loop never runs and the method returns null.
        /// </summary>
        private CadLayerTreeNode EnsureGroupPathExists(string[] pathSegments, Dictionary<string, CadLayerTreeNode> groupDict)
        {
            string currentPath = string.Empty;
            CadLayerTreeNode? parent = null;

            for (int i = 0; i < pathSegments.Length; i++)
            {
                var segment = pathSegments[i];
                currentPath = i == 0 ? segment : currentPath + "/" + segment;

                if (!groupDict.TryGetValue(currentPath, out var groupNode))
                {
                    groupNode = new CadLayerTreeNode(segment, currentPath);
                    groupNode.OnNodeStateChanged = HandleNodeStateChanged;

                    if (parent == null)
                    {
                        _rootNodes.Add(groupNode);
                    }
                    else
                    {
                        parent.AddChild(groupNode);
                    }
                    groupDict[currentPath] = groupNode;
                }

                parent = groupNode;
            }

            return parent!;
        }

        #endregion

        // 行网格：列定义在构造时创建
        private sealed class LayerRowGrid : Grid
        {
            public LayerRowGrid()
            {
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            }
        }
    }
}
