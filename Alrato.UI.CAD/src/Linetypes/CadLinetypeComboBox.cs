/*
 * Shows the active drawing's linetypes in a combo box whose selection outside code reads and sets
 * as a name, SelectedLinetypeName. Items come from an ICadLinetypeSnapshotProvider into a private
 * observable collection, either on first load or on RefreshLinetypes, and the name is then matched
 * to an item, ignoring case. A name with no match either gets a placeholder item at the top or
 * clears the selection, depending on AllowMissingLinetype. User picks write the item's name back,
 * and one flag shared by both directions keeps each update from echoing into the other.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alrato.UI.CAD.Linetypes;

/// <summary>
/// CAD 线型下拉框。按名称匹配 SelectedItem，线型数据来自当前图纸快照。
/// </summary>
public class CadLinetypeComboBox : ComboBox
{
    /// <summary>
    /// Set while either direction is writing. The SelectionChanged handler and
    /// SyncSelectionFromProperty each check it and skip the change the other just made, instead of
    /// re-entering matching.
    /// </summary>
    private bool _isInternalSelectionChange;

    /// <summary>
    /// Two-way by default, so a plain binding receives user picks. Every change re-runs matching
    /// through OnSelectedLinetypeNameChanged.
    /// </summary>
    public static readonly DependencyProperty SelectedLinetypeNameProperty =
        DependencyProperty.Register(
            nameof(SelectedLinetypeName), typeof(string), typeof(CadLinetypeComboBox),
            new FrameworkPropertyMetadata(
                defaultValue: string.Empty,
                flags: FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                propertyChangedCallback: OnSelectedLinetypeNameChanged));

    public static readonly DependencyProperty AllowMissingLinetypeProperty =
        DependencyProperty.Register(
            nameof(AllowMissingLinetype), typeof(bool), typeof(CadLinetypeComboBox),
            new PropertyMetadata(true, static (d, _) => ((CadLinetypeComboBox)d).UpdateMissingPolicy()));

    public static readonly DependencyProperty SnapshotProviderProperty =
        DependencyProperty.Register(
            nameof(SnapshotProvider), typeof(ICadLinetypeSnapshotProvider), typeof(CadLinetypeComboBox),
            new PropertyMetadata(CadLinetypeSnapshotProvider.Default));

    static CadLinetypeComboBox() =>
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(CadLinetypeComboBox),
            new FrameworkPropertyMetadata(typeof(ComboBox)));


    // 强类型集合作为数据源
    private readonly ObservableCollection<CadLinetypeItem> _itemsSource = new();

    public CadLinetypeComboBox()
    {
        ItemsSource = _itemsSource;

        // 键入搜索按线型名称匹配
        TextSearch.SetTextPath(this, nameof(CadLinetypeItem.Name));

        // 挂载默认条目模板
        ItemTemplate = CreateDefaultItemTemplate();

        // 绑定 Loaded 和选择变更事件
        Loaded += OnLoaded;
        SelectionChanged += OnInternalSelectionChanged;
    }

    public string SelectedLinetypeName
    {
        get => (string)GetValue(SelectedLinetypeNameProperty);
        set => SetValue(SelectedLinetypeNameProperty, value);
    }

    public bool AllowMissingLinetype
    {
        get => (bool)GetValue(AllowMissingLinetypeProperty);
        set => SetValue(AllowMissingLinetypeProperty, value);
    }

    public ICadLinetypeSnapshotProvider SnapshotProvider
    {
        get => (ICadLinetypeSnapshotProvider)GetValue(SnapshotProviderProperty);
        set => SetValue(SnapshotProviderProperty, value);
    }

    /// <summary>
    /// All() is true for an empty collection, so the first Loaded fetches. It also fetches when
    /// only placeholders exist, but not once real items are present, so a later Loaded keeps the
    /// list until RefreshLinetypes is called.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 仅在数据源为空或只有占位项时才拉取
        if (_itemsSource.All(item => item.IsMissing))
        {
            RefreshLinetypes();
        }
    }

    public void RefreshLinetypes()
    {
        var provider = SnapshotProvider ?? CadLinetypeSnapshotProvider.Default;
        // If the provider throws, the exception leaves before Clear, so the current items and
        // selection stay unchanged.
        var items = provider.GetLinetypes();

        // Clear drops placeholders too and empties the selection. That SelectionChanged carries no
        // item, so SelectedLinetypeName survives and is matched again below.
        _itemsSource.Clear();
        foreach (var item in items)
        {
            _itemsSource.Add(item);
        }

        SyncSelectionFromProperty();
    }

    private void OnInternalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInternalSelectionChange) return;

        // A null selection writes nothing, so the stored name is kept when the list is cleared or
        // the selected item is removed.
        if (SelectedItem is CadLinetypeItem selectedItem)
        {
            // SetCurrentValue leaves any binding on the property in place, and the flag makes its
            // callback skip re-matching.
            _isInternalSelectionChange = true;
            try
            {
                // 回写 SelectedLinetypeName（需求：SelectedItem → SelectedLinetypeName 回写）
                SetCurrentValue(SelectedLinetypeNameProperty, selectedItem.Name);
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
    }

    private static void OnSelectedLinetypeNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadLinetypeComboBox box)
        {
            box.SyncSelectionFromProperty();
        }
    }

    /// <summary>
    /// When placeholders are disallowed, every one is removed. They are copied out with ToArray
    /// first, because the collection cannot change while Where enumerates it. Re-matching
    /// afterwards clears the selection if the name has no real item, or inserts a fresh placeholder
    /// once placeholders are allowed again.
    /// </summary>
    private void UpdateMissingPolicy()
    {
        // 切换 AllowMissingLinetype 时同步刷新已有的占位残余
        bool cache = _isInternalSelectionChange;
        _isInternalSelectionChange = true;
        try
        {
            if (!AllowMissingLinetype)
            {
                foreach (var item in _itemsSource.Where(item => item.IsMissing).ToArray())
                {
                    _itemsSource.Remove(item);
                }
            }
        }
        finally
        {
            // Restores the earlier value rather than false, so a call made during a sync leaves
            // that sync's guard in place.
            _isInternalSelectionChange = cache;
        }

        SyncSelectionFromProperty();
    }

    /// <summary>
    /// An empty name deselects. Otherwise the first item whose name matches, ignoring case, wins,
    /// placeholders included, so repeating a missing name reuses its placeholder. Example: "dashed"
    /// selects the DASHED item, while the property keeps the lower-case spelling until the user
    /// picks again.
    /// </summary>
    private void SyncSelectionFromProperty()
    {
        // 内部同步进行中时不更新 SelectedItem
        if (_isInternalSelectionChange) return;

        string name = SelectedLinetypeName;
        if (string.IsNullOrEmpty(name))
        {
            if (SelectedIndex != -1) SetCurrentValue(SelectedIndexProperty, -1);
            return;
        }

        // 按名称匹配（忽略大小写）
        var matched = _itemsSource.FirstOrDefault(x =>
            x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (matched != null)
        {
            _isInternalSelectionChange = true;
            try
            {
                SetCurrentValue(SelectedItemProperty, matched);
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
        else
        {
            // The placeholder carries the requested name, so leaving it selected keeps that name.
            // Its IsMissing flag drives the template trigger that hides the swatch and the
            // description.
            if (AllowMissingLinetype)
            {
                // 生成临时占位
                var missing = new CadLinetypeItem(name, "（未在图纸加载）", null, isMissing: true);
                _itemsSource.Insert(0, missing); // 插在最顶上保证常显

                _isInternalSelectionChange = true;
                try
                {
                    SetCurrentValue(SelectedItemProperty, missing);
                }
                finally
                {
                    _isInternalSelectionChange = false;
                }
            }
            else
            {
                // Only the selection is cleared. SelectedLinetypeName stays, so a later refresh
                // that brings the linetype in will select it.
                SetCurrentValue(SelectedItemProperty, null);
            }
        }
    }

    // 模板创建方法：样本、名称和说明分列展示
    private static DataTemplate CreateDefaultItemTemplate()
    {
        // The Name values set on child factories below are the TargetName values used by the
        // missing-item trigger's setters.
        var gridFactory = new FrameworkElementFactory(typeof(LinetypeItemGrid));
        gridFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        gridFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        gridFactory.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(CadLinetypeItem.DetailsText)));

        // 1. 线型矢量样本卡片
        var swatchFactory = new FrameworkElementFactory(typeof(CadLinetypeSwatch));
        swatchFactory.Name = "PatternSample";
        swatchFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        swatchFactory.SetBinding(CadLinetypeSwatch.PatternSegmentsProperty, new Binding(nameof(CadLinetypeItem.PatternSegments)));
        swatchFactory.SetBinding(CadLinetypeSwatch.IsContinuousProperty, new Binding(nameof(CadLinetypeItem.IsContinuous)));
        swatchFactory.SetBinding(CadLinetypeSwatch.LinetypeNameProperty, new Binding(nameof(CadLinetypeItem.Name)));
        swatchFactory.SetValue(Grid.ColumnProperty, 0);
        gridFactory.AppendChild(swatchFactory);

        // 2. 线型显示名称
        var nameText = new FrameworkElementFactory(typeof(TextBlock));
        nameText.Name = "LinetypeName";
        nameText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        nameText.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
        nameText.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        nameText.SetValue(FrameworkElement.MaxWidthProperty, 120d);
        nameText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        nameText.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadLinetypeItem.DisplayText)));
        nameText.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(CadLinetypeItem.DetailsText)));
        nameText.SetValue(Grid.ColumnProperty, 1);
        gridFactory.AppendChild(nameText);

        // 3. 线型说明
        var descText = new FrameworkElementFactory(typeof(TextBlock));
        descText.Name = "LinetypeDescription";
        descText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        descText.SetValue(TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(128, 132, 142)));
        descText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        descText.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadLinetypeItem.Description)));
        descText.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(CadLinetypeItem.DetailsText)));
        descText.SetValue(Grid.ColumnProperty, 2);
        gridFactory.AppendChild(descText);

        var template = new DataTemplate { VisualTree = gridFactory };

        // 丢失/未加载占位：样本隐藏，说明折叠，名称占满整行
        var missingTrigger = new DataTrigger
        {
            Binding = new Binding(nameof(CadLinetypeItem.IsMissing)),
            Value = true
        };
        // The swatch is Hidden rather than Collapsed, while the name moves to column 0 and spans
        // all three columns, so placeholder text starts at the row's left side.
        missingTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Hidden, "PatternSample"));
        missingTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "LinetypeDescription"));
        missingTrigger.Setters.Add(new Setter(Grid.ColumnProperty, 0, "LinetypeName"));
        missingTrigger.Setters.Add(new Setter(Grid.ColumnSpanProperty, 3, "LinetypeName"));
        missingTrigger.Setters.Add(new Setter(FrameworkElement.MaxWidthProperty, double.PositiveInfinity, "LinetypeName"));

        template.Triggers.Add(missingTrigger);

        return template;
    }

    // 条目网格：列定义在构造时创建
    private sealed class LinetypeItemGrid : Grid
    {
        /// <summary>
        /// Columns are defined here because a FrameworkElementFactory can set properties and append
        /// children but cannot fill ColumnDefinitions. The fixed 60 px first column lines swatches
        /// up across rows, names size to their content, and the description takes the rest.
        /// </summary>
        public LinetypeItemGrid()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
    }
}
