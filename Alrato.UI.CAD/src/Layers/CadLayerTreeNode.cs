/*
 * Models one node of a layer tree for WPF binding. A group node has no layer item and only holds
 * children, while a leaf wraps a CadLayerItem and copies its off, frozen, locked and plottable
 * flags at construction. Setting one of those flags on a group pushes it down through the same
 * setters on every descendant, and each node that acts reports to the OnNodeStateChanged callback,
 * children before their group. Check boxes are three-state: a definite value is pushed down, then
 * each parent is recalculated from its children and becomes null when they disagree. AddChild
 * hands the callback down, so it must be assigned to a node before children are added below it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace Alrato.UI.CAD.Layers
{
    /// <summary>
    /// 图层树节点资源模型。
    /// 支持 WPF TreeView 绑定，提供级联三态勾选状态和图层状态双向同步。
    /// </summary>
    /// <remarks>
    /// 该类负责展示图层树的 MVVM 资源模型，包含层级结构、状态图标及同步回调。
    ///
    /// 典型用法：
    /// <code>
    /// var root = new CadLayerTreeNode("全部图层", string.Empty);
    /// var child = new CadLayerTreeNode("标注", new CadLayerItem("标注"));
    /// root.AddChild(child);
    /// root.IsChecked = true;
    /// </code>
    /// </remarks>
    public sealed class CadLayerTreeNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields are written through SetField, which raises PropertyChanged only on a real
        /// change.
        /// </summary>
        private string _name = string.Empty;
        private string _fullPath = string.Empty;
        /// <summary>
        /// Starts unchecked; null is the indeterminate state that VerifyCheckStateFromChildren sets
        /// when children disagree.
        /// </summary>
        private bool? _isChecked = false;
        private bool _isOff;
        private bool _isFrozen;
        private bool _isLocked;
        private bool _isPlottable = true;
        private bool _isExpanded = true;
        private bool _isSelected;
        private bool _isVisibleInView = true;
        /// <summary>
        /// Re-entrance guard for SetIsChecked on this node only; each node has its own flag.
        /// </summary>
        private bool _isUpdatingCheckState;

        /// <summary>
        /// 状态变化双向连通委托（由顶级组件如 CadLayerTreeView 提供）。
        /// </summary>
        internal Action<CadLayerTreeNode, CadLayerPropertyChangeType, object> OnNodeStateChanged;

        /// <summary>
        /// 属性变更通知事件。
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 节点显示名称。
        /// </summary>
        public string Name
        {
            get => _name;
            set => SetField(ref _name, value);
        }

        /// <summary>
        /// 完整图层名路径。
        /// </summary>
        public string FullPath
        {
            get => _fullPath;
            set => SetField(ref _fullPath, value);
        }

        /// <summary>
        /// 是否为虚拟分组节点。
        /// </summary>
        public bool IsGroup => LayerItem == null;

        /// <summary>
        /// 真实图层项。
        /// </summary>
        public CadLayerItem LayerItem { get; }

        /// <summary>
        /// 父节点。
        /// </summary>
        public CadLayerTreeNode Parent { get; private set; }

        /// <summary>
        /// 树控件三态复选框绑定。
        /// </summary>
        public bool? IsChecked
        {
            get => _isChecked;
            // A write from the UI cascades both down and up; call SetIsChecked directly to limit
            // either direction.
            set => SetIsChecked(value, true, true);
        }

        /// <summary>
        /// 是否关闭。
        /// </summary>
        public bool IsOff
        {
            get => _isOff;
            set
            {
                // SetField reports only a real change. A group cascades and calls back even when it
                // already holds the value, since a layer under it may have been switched on its own
                // since; a leaf that already holds the value is skipped.
                if (SetField(ref _isOff, value) || IsGroup)
                {
                    // IsVisible and the three visibility display values all derive from _isOff, so
                    // each is announced here; on a group they are announced again even when the
                    // value did not change.
                    OnPropertyChanged(nameof(IsVisible));
                    OnPropertyChanged(nameof(VisibilityIcon));
                    OnPropertyChanged(nameof(VisibilityToolTip));
                    OnPropertyChanged(nameof(VisibilityBrush));

                    if (IsGroup)
                    {
                        foreach (var child in Children)
                        {
                            // Each child runs its own setter, so nested groups cascade further,
                            // and every child group and every changed leaf calls back before this
                            // node does. For example, setting off a group over leaf A (already
                            // off) and leaf B (on) gives one callback for B, then one for the
                            // group.
                            child.IsOff = value;
                        }
                    }
                    // The value passed is the IsOff value, so true means hidden even when the
                    // change came in through IsVisible.
                    OnNodeStateChanged?.Invoke(this, CadLayerPropertyChangeType.Visibility, value);
                }
            }
        }

        /// <summary>
        /// 是否可见。
        /// </summary>
        public bool IsVisible
        {
            get => !_isOff;
            // A write to IsVisible goes through IsOff, so it cascades and calls back the same way.
            set => IsOff = !value;
        }

        /// <summary>
        /// 是否冻结。
        /// </summary>
        public bool IsFrozen
        {
            get => _isFrozen;
            set
            {
                // This follows the same rule as IsOff: a group always cascades and calls back, and
                // a leaf does so only on a real change.
                if (SetField(ref _isFrozen, value) || IsGroup)
                {
                    OnPropertyChanged(nameof(FrozenIcon));
                    OnPropertyChanged(nameof(FrozenToolTip));
                    OnPropertyChanged(nameof(FrozenBrush));

                    if (IsGroup)
                    {
                        foreach (var child in Children)
                        {
                            child.IsFrozen = value;
                        }
                    }
                    OnNodeStateChanged?.Invoke(this, CadLayerPropertyChangeType.Frozen, value);
                }
            }
        }

        /// <summary>
        /// 是否锁定。
        /// </summary>
        public bool IsLocked
        {
            get => _isLocked;
            set
            {
                // This follows the same rule as IsOff, and the callback receives the IsLocked
                // value.
                if (SetField(ref _isLocked, value) || IsGroup)
                {
                    OnPropertyChanged(nameof(LockedIcon));
                    OnPropertyChanged(nameof(LockedToolTip));
                    OnPropertyChanged(nameof(LockedBrush));

                    if (IsGroup)
                    {
                        foreach (var child in Children)
                        {
                            child.IsLocked = value;
                        }
                    }
                    OnNodeStateChanged?.Invoke(this, CadLayerPropertyChangeType.Locked, value);
                }
            }
        }

        /// <summary>
        /// 可见状态图标。
        /// </summary>
        public string VisibilityIcon => IsOff ? "🌑" : "💡";

        /// <summary>
        /// 可见状态提示。
        /// </summary>
        public string VisibilityToolTip => IsOff ? "图层已关闭 (点击打开)" : "图层已打开 (点击关闭)";

        /// <summary>
        /// 可见状态画刷。
        /// </summary>
        public Brush VisibilityBrush => IsOff
            ? new SolidColorBrush(Color.FromRgb(160, 165, 175))
            : new SolidColorBrush(Color.FromRgb(230, 160, 0));

        /// <summary>
        /// 冻结状态图标。
        /// </summary>
        public string FrozenIcon => IsFrozen ? "❄" : "☀";

        /// <summary>
        /// 冻结状态提示。
        /// </summary>
        public string FrozenToolTip => IsFrozen ? "图层已冻结 (点击解冻)" : "图层已解冻 (点击冻结)";

        /// <summary>
        /// 冻结状态画刷。
        /// </summary>
        public Brush FrozenBrush => IsFrozen
            ? new SolidColorBrush(Color.FromRgb(40, 140, 240))
            : new SolidColorBrush(Color.FromRgb(160, 165, 175));

        /// <summary>
        /// 锁定状态图标。
        /// </summary>
        public string LockedIcon => IsLocked ? "🔒" : "🔓";

        /// <summary>
        /// 锁定状态提示。
        /// </summary>
        public string LockedToolTip => IsLocked ? "图层已锁定 (点击解锁)" : "图层未锁定 (点击加锁)";

        /// <summary>
        /// 锁定状态画刷。
        /// </summary>
        public Brush LockedBrush => IsLocked
            ? new SolidColorBrush(Color.FromRgb(235, 90, 40))
            : new SolidColorBrush(Color.FromRgb(160, 165, 175));

        /// <summary>
        /// 分组虚拟节点计数显示（例如 <c>[18]</c>）。
        /// </summary>
        public string LayerCountBadge => IsGroup ? $"[{TotalLayerCount}]" : string.Empty;

        /// <summary>
        /// 是否打印。
        /// </summary>
        public bool IsPlottable
        {
            get => _isPlottable;
            set
            {
                // Unlike the other three flags, no derived display values are announced here,
                // because none depend on plottability.
                if (SetField(ref _isPlottable, value) || IsGroup)
                {
                    if (IsGroup)
                    {
                        foreach (var child in Children)
                        {
                            child.IsPlottable = value;
                        }
                    }
                    OnNodeStateChanged?.Invoke(this, CadLayerPropertyChangeType.Plottable, value);
                }
            }
        }

        /// <summary>
        /// 树展开状态。
        /// </summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set => SetField(ref _isExpanded, value);
        }

        /// <summary>
        /// 树选中状态。
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        /// <summary>
        /// 是否达到实时预览勾选条件。
        /// </summary>
        public bool IsVisibleInView
        {
            get => _isVisibleInView;
            set => SetField(ref _isVisibleInView, value);
        }

        /// <summary>
        /// 子节点集合。
        /// </summary>
        public ObservableCollection<CadLayerTreeNode> Children { get; } = new ObservableCollection<CadLayerTreeNode>();

        /// <summary>
        /// 递归统计后代真实图层数量。
        /// </summary>
        public int TotalLayerCount => IsGroup ? Children.Sum(c => c.TotalLayerCount) : 1;

        /// <summary>
        /// 图层指示色艺术笔刷画刷。
        /// </summary>
        public Brush DisplayBrush => LayerItem?.DisplayBrush ?? new SolidColorBrush(Color.FromRgb(120, 140, 160));

        /// <summary>
        /// 图层线型名称。
        /// </summary>
        public string LinetypeName => LayerItem?.LinetypeName ?? string.Empty;

        /// <summary>
        /// 虚拟分组节点专用构造函数。
        /// </summary>
        /// <param name="name">节点显示名称。</param>
        /// <param name="fullPath">分组完整路径。</param>
        public CadLayerTreeNode(string name, string fullPath)
        {
            Name = name;
            FullPath = fullPath;
            // A null LayerItem is what makes IsGroup true, and with it the cascading behaviour of
            // the state setters.
            LayerItem = null;
        }

        /// <summary>
        /// 真实图层叶子节点构造函数。
        /// </summary>
        /// <param name="name">节点显示名称（自动处理缩进）。</param>
        /// <param name="layerItem">图层项。</param>
        public CadLayerTreeNode(string name, CadLayerItem layerItem)
        {
            if (layerItem == null) throw new ArgumentNullException(nameof(layerItem));
            Name = name;
            // FullPath is taken from the layer's own name rather than the display name passed in,
            // so a leaf shown with a short label still carries its full layer name.
            FullPath = layerItem.Name;
            LayerItem = layerItem;

            // 直接初始化内部字段，不触发 OnNodeStateChanged 同步
            _isOff = layerItem.IsOff;
            _isFrozen = layerItem.IsFrozen;
            _isLocked = layerItem.IsLocked;
            _isPlottable = layerItem.IsPlottable;
        }

        /// <summary>
        /// 添加子节点并注入回调关联。
        /// </summary>
        /// <param name="child">子图层树节点。</param>
        /// <exception cref="ArgumentNullException">child 为空时抛出。</exception>
        public void AddChild(CadLayerTreeNode child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            // Parent is the link SetIsChecked uses to walk check state upward.
            child.Parent = this;
            // The delegate is copied as it is at this moment. Children added before
            // OnNodeStateChanged is set on this node keep whatever they had, and this node's
            // IsChecked is not recalculated for the new child.
            child.OnNodeStateChanged = OnNodeStateChanged;
            Children.Add(child);
        }

        /// <summary>
        /// 遍历获取后代所有真实图层项。
        /// </summary>
        /// <returns>后代真实图层。</returns>
        public IEnumerable<CadLayerItem> GetDescendantLayers()
        {
            // A leaf yields its own layer first, and a group yields nothing for itself; the walk
            // then goes depth-first through Children in order. The sequence is lazy, so changing
            // Children while it is being enumerated throws.
            if (LayerItem != null)
            {
                yield return LayerItem;
            }
            foreach (var child in Children)
            {
                foreach (var layer in child.GetDescendantLayers())
                {
                    yield return layer;
                }
            }
        }

        /// <summary>
        /// 遍历当前节点及所有后代节点。
        /// </summary>
        /// <returns>节点枚举。</returns>
        public IEnumerable<CadLayerTreeNode> GetAllDescendantNodes()
        {
            // Pre-order: this node first, then each child's subtree in Children order.
            yield return this;
            foreach (var child in Children)
            {
                foreach (var node in child.GetAllDescendantNodes())
                {
                    yield return node;
                }
            }
        }

        /// <summary>
        /// 设置复选框状态并进行级联发布/级联判断。
        /// </summary>
        /// <param name="value">目标复选状态。</param>
        /// <param name="updateChildren">是否级联更新子节点。</param>
        /// <param name="updateParent">是否向上递归更新父节点状态。</param>
        public void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            // An unchanged value returns before any notification or callback, so setting the same
            // value never cascades.
            if (_isChecked == value) return;

            _isChecked = value;
            // The value is stored and announced before the guard, so even a re-entrant call on
            // this node updates what the check box shows; only the cascade, the parent check and
            // the callback are skipped.
            OnPropertyChanged(nameof(IsChecked));

            // Re-entry happens when a PropertyChanged or OnNodeStateChanged handler sets IsChecked
            // on this same node during the steps below.
            if (_isUpdatingCheckState) return;
            _isUpdatingCheckState = true;
            try
            {
                // 向下级联：若有明确状态（非半选态），强制设置所有子项保持一致
                if (updateChildren && value.HasValue && Children.Count > 0)
                {
                    foreach (var child in Children)
                    {
                        // Children are told not to update their parent, so the parent chain is
                        // checked once after the loop rather than once per child. A null value is
                        // never pushed down, because indeterminate only describes a mix.
                        child.SetIsChecked(value, true, false);
                    }
                }

                // 向上递归：重新校验父容器的综合状态
                if (updateParent && Parent != null)
                {
                    // Example: a parent over children A and B, both unchecked. Checking A makes
                    // the parent null, and checking B as well makes it true.
                    Parent.VerifyCheckStateFromChildren();
                }

                // This callback fires after the children's own callbacks and after ancestors are
                // recalculated; ancestors changed by VerifyCheckStateFromChildren get no callback
                // of their own.
                OnNodeStateChanged?.Invoke(this, CadLayerPropertyChangeType.CheckState, value);
            }
            finally
            {
                _isUpdatingCheckState = false;
            }
        }

        /// <summary>
        /// 根据所有子节点的当前勾选状态计算并更新当前节点的（三态）状态。
        /// </summary>
        private void VerifyCheckStateFromChildren()
        {
            // A node with no children keeps its current state.
            if (Children.Count == 0) return;

            bool allChecked = true;
            bool allUnchecked = true;

            foreach (var child in Children)
            {
                if (child.IsChecked == true)
                {
                    allUnchecked = false;
                }
                else if (child.IsChecked == false)
                {
                    allChecked = false;
                }
                else
                {
                    // 子项为 null（半选态）
                    allChecked = false;
                    allUnchecked = false;
                    // One indeterminate child makes the result null whatever the others are, so
                    // the loop stops.
                    break;
                }
            }

            // Every child clears at least one flag, so true means all children are checked, false
            // means all are unchecked and null means a mix; children true and false give null.
            bool? newState = allChecked ? true
                : (allUnchecked ? false : null);

            if (_isChecked != newState)
            {
                // The field is written directly rather than through SetIsChecked, so a
                // recalculated parent never pushes state back down and never calls
                // OnNodeStateChanged. The upward walk stops at the first ancestor whose state does
                // not change.
                _isChecked = newState;
                OnPropertyChanged(nameof(IsChecked));

                // 递归通知再上一级
                Parent?.VerifyCheckStateFromChildren();
            }
        }

        /// <summary>
        /// 展开或折叠当前及所有后代节点。
        /// </summary>
        /// <param name="expanded">是否展开。</param>
        public void SetExpandedRecursive(bool expanded)
        {
            // This node is set first, then its descendants in pre-order; each raises
            // PropertyChanged only if its value changes.
            IsExpanded = expanded;
            foreach (var child in Children)
            {
                child.SetExpandedRecursive(expanded);
            }
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns whether the field changed; the state setters combine this with IsGroup to
            // decide whether to cascade and call back.
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// 返回节点展示文本。
        /// </summary>
        /// <returns>节点展示文本。</returns>
        public override string ToString() => IsGroup ? $"[组] {Name} ({Children.Count})" : $"[层] {Name}";
    }
}
