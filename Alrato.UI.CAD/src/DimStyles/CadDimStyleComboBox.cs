/*
 * A WPF combo box that lists dimension styles from a snapshot provider and keeps its selected item
 * in step with the bindable SelectedDimStyleName string. The list is filled on first load, or by
 * RefreshDimStyles, into one private collection. Each change of the name property, of the
 * missing-style policy, or each refill runs SyncSelectionFromProperty, which selects the item
 * whose name matches, ignoring case. A name absent from the list can be kept as a placeholder item
 * marked IsMissing. User picks flow back into the name through OnInternalSelectionChanged, and a
 * shared flag stops each direction from re-triggering the other.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Alrato.UI.CAD.DimStyles;

public class CadDimStyleComboBox : ComboBox
{
    // 内部同步标记，防止环形更新
    private bool _isInternalSelectionChange = false;
    /// <summary>
    /// The only items source of the control; placeholders for missing styles live here beside the
    /// real styles, so clearing or removing from it is how they are dropped.
    /// </summary>
    private readonly ObservableCollection<CadDimStyleItem> _itemsSource = new();

    /// <summary>
    /// Binds two-way by default, so a user pick written by SetCurrentValue reaches the bound
    /// source; the empty default means no selection.
    /// </summary>
    public static readonly DependencyProperty SelectedDimStyleNameProperty =
        DependencyProperty.Register(nameof(SelectedDimStyleName), typeof(string), typeof(CadDimStyleComboBox),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedDimStyleNameChanged));

    /// <summary>
    /// Defaults to true; turning it off removes existing placeholders at once, while turning it on
    /// only lets the next sync add one.
    /// </summary>
    public static readonly DependencyProperty AllowMissingDimStyleProperty =
        DependencyProperty.Register(nameof(AllowMissingDimStyle), typeof(bool), typeof(CadDimStyleComboBox),
            new PropertyMetadata(true, (d, _) => ((CadDimStyleComboBox)d).UpdateMissingPolicy()));

    /// <summary>
    /// Has no change callback: a new provider is read only when RefreshDimStyles next runs.
    /// </summary>
    public static readonly DependencyProperty SnapshotProviderProperty =
        DependencyProperty.Register(nameof(SnapshotProvider), typeof(ICadDimStyleSnapshotProvider), typeof(CadDimStyleComboBox),
            new PropertyMetadata(CadDimStyleSnapshotProvider.Default));

    static CadDimStyleComboBox()
    {
        // Points the default style key at ComboBox so the control takes the ordinary ComboBox
        // theme style instead of needing a style of its own.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CadDimStyleComboBox), new FrameworkPropertyMetadata(typeof(ComboBox)));
    }

    public CadDimStyleComboBox()
    {
        ItemsSource = _itemsSource;
        // Keyboard text search matches on Name, not on ToString, which would carry the
        // missing-style prefix.
        TextSearch.SetTextPath(this, nameof(CadDimStyleItem.Name));
        ItemTemplate = CreateDefaultItemTemplate();

        // The list is first filled on Loaded, after properties set in markup have been applied,
        // rather than in the constructor.
        Loaded += OnLoaded;
        SelectionChanged += OnInternalSelectionChanged;
    }

    public string SelectedDimStyleName
    {
        get => (string)GetValue(SelectedDimStyleNameProperty);
        set => SetValue(SelectedDimStyleNameProperty, value);
    }

    public bool AllowMissingDimStyle
    {
        get => (bool)GetValue(AllowMissingDimStyleProperty);
        set => SetValue(AllowMissingDimStyleProperty, value);
    }

    public ICadDimStyleSnapshotProvider SnapshotProvider
    {
        get => (ICadDimStyleSnapshotProvider)GetValue(SnapshotProviderProperty);
        set => SetValue(SnapshotProviderProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // All is true on an empty list, so the first load fills it; it also refills when only
        // placeholders exist, but a list with real styles is not reloaded on later Loaded events.
        if (_itemsSource.All(item => item.IsMissing))
        {
            RefreshDimStyles();
        }
    }

    public void RefreshDimStyles()
    {
        // A null provider falls back to the default one.
        var provider = SnapshotProvider ?? CadDimStyleSnapshotProvider.Default;
        var snapshot = provider.GetDimStyles();

        // Clearing drops placeholders and the selection; the resulting null selection is ignored
        // by OnInternalSelectionChanged, so SelectedDimStyleName keeps its value for the resync
        // below.
        _itemsSource.Clear();
        foreach (var item in snapshot)
        {
            _itemsSource.Add(item);
        }

        // Reselects by name; a name the new snapshot lacks becomes a fresh placeholder or no
        // selection, depending on AllowMissingDimStyle.
        SyncSelectionFromProperty();
    }

    private void OnInternalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by the sync code itself.
        if (_isInternalSelectionChange) return;

        // A null selection from clearing or removal is never written back, so the bound name
        // survives a list reload.
        if (SelectedItem is CadDimStyleItem selected)
        {
            _isInternalSelectionChange = true;
            try
            {
                // SetCurrentValue keeps any binding on the property in place; the flag makes the
                // change callback's sync return early instead of reselecting.
                SetCurrentValue(SelectedDimStyleNameProperty, selected.Name);
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
    }

    private static void OnSelectedDimStyleNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadDimStyleComboBox comboBox)
        {
            comboBox.SyncSelectionFromProperty();
        }
    }

    private void UpdateMissingPolicy()
    {
        // Restores the earlier flag value rather than forcing false, so a caller that already set
        // it keeps it set.
        var oldSync = _isInternalSelectionChange;
        _isInternalSelectionChange = true;
        try
        {
            if (!AllowMissingDimStyle)
            {
                // ToArray snapshots the placeholders so the collection can be changed while
                // looping; with the flag set, selection events raised by the removal are ignored.
                foreach (var missing in _itemsSource.Where(item => item.IsMissing).ToArray())
                    _itemsSource.Remove(missing);
            }
        }
        finally
        {
            _isInternalSelectionChange = oldSync;
        }
        // Runs after the flag is restored so it is not skipped; with the policy off, a name with
        // no real match now ends in no selection.
        SyncSelectionFromProperty();
    }

    private void SyncSelectionFromProperty()
    {
        // Skips syncs started while the control is itself changing the selection or the list.
        if (_isInternalSelectionChange) return;

        var name = SelectedDimStyleName;
        if (string.IsNullOrEmpty(name))
        {
            // Clears the selection; the null selection is not written back, so the empty name
            // stays as is.
            if (SelectedIndex != -1) SetCurrentValue(SelectedIndexProperty, -1);
            return;
        }

        // Matching ignores case: a name "standard" selects the item named "Standard".
        var foundItem = _itemsSource.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (foundItem != null)
        {
            // The flag keeps the item's own spelling from being written back: without it, the
            // "standard" above would be rewritten to "Standard".
            _isInternalSelectionChange = true;
            try
            {
                SetCurrentValue(SelectedItemProperty, foundItem);
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
        else if (AllowMissingDimStyle)
        {
            // A placeholder with the item's default numbers and IsMissing set, placed first; a
            // later sync with the same non-blank name finds it in the search above instead of
            // adding another.
            var missingItem = new CadDimStyleItem(name, 1.0, 2.5, 2.5, false, true);
            _itemsSource.Insert(0, missingItem);

            _isInternalSelectionChange = true;
            try
            {
                SetCurrentValue(SelectedItemProperty, missingItem);
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
        else
        {
            // With no placeholder allowed the selection is cleared, but SelectedDimStyleName keeps
            // the unmatched name, since a null selection is not written back.
            SetCurrentValue(SelectedItemProperty, null);
        }
    }

    /// <summary>
    /// Builds the item template in code: a three-column grid holding an icon, the display name and
    /// the summary, with DetailsText as tooltip on the row and on the name.
    /// </summary>
    private static DataTemplate CreateDefaultItemTemplate()
    {
        // 1. 构造可视化树
        var gridFactory = new FrameworkElementFactory(typeof(DimStyleItemGrid));
        gridFactory.SetValue(MarginProperty, new Thickness(2, 3, 2, 3));
        gridFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

        // 工具提示 — 绑定 DetailsText
        gridFactory.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(CadDimStyleItem.DetailsText)));

        // A. 字标图标
        var iconTextFactory = new FrameworkElementFactory(typeof(TextBlock));
        iconTextFactory.SetValue(TextBlock.TextProperty, "📏");
        iconTextFactory.SetValue(TextBlock.FontSizeProperty, 11.5);
        iconTextFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        iconTextFactory.SetValue(Grid.ColumnProperty, 0);
        gridFactory.AppendChild(iconTextFactory);

        // B. 标注样式名称 — 绑定 DisplayText
        var nameTextFactory = new FrameworkElementFactory(typeof(TextBlock));
        // Named so the trigger's setters below can target this element.
        nameTextFactory.Name = "DimensionStyleName";
        nameTextFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        nameTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
        nameTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        nameTextFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CadDimStyleItem.DisplayText)));
        nameTextFactory.SetBinding(ToolTipProperty, new System.Windows.Data.Binding(nameof(CadDimStyleItem.DetailsText)));
        nameTextFactory.SetValue(Grid.ColumnProperty, 1);
        gridFactory.AppendChild(nameTextFactory);

        // C. 标注样式摘要 — 绑定 SummaryText
        var summaryTextFactory = new FrameworkElementFactory(typeof(TextBlock));
        summaryTextFactory.Name = "DimensionSummary";
        summaryTextFactory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        summaryTextFactory.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
        summaryTextFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(115, 120, 130)));
        summaryTextFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
        summaryTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        summaryTextFactory.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(CadDimStyleItem.SummaryText)));
        summaryTextFactory.SetValue(Grid.ColumnProperty, 2);
        gridFactory.AppendChild(summaryTextFactory);

        var dataTemplate = new DataTemplate
        {
            VisualTree = gridFactory
        };

        // 2. 样式触发器 —— IsMissing 时隐藏摘要并让名称跨列
        var trigger = new DataTrigger
        {
            Binding = new System.Windows.Data.Binding(nameof(CadDimStyleItem.IsMissing)),
            Value = true
        };
        // For a missing style the summary is hidden and the name spans columns 1 and 2, taking the
        // width the summary would use.
        trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "DimensionSummary"));
        trigger.Setters.Add(new Setter(Grid.ColumnSpanProperty, 2, "DimensionStyleName"));

        dataTemplate.Triggers.Add(trigger);

        return dataTemplate;
    }

    // 条目网格：列定义在构造时创建
    private sealed class DimStyleItemGrid : Grid
    {
        /// <summary>
        /// Column definitions cannot be set through a FrameworkElementFactory, so this subclass
        /// adds them itself: a 24-unit icon column, a 120-unit name column whose text is
        /// ellipsis-trimmed, and a star column taking the rest for the summary.
        /// </summary>
        public DimStyleItemGrid()
        {
            ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(24) });
            ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(120) });
            ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
    }
}
