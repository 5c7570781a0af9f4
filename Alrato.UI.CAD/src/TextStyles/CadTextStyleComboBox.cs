/*
 * A WPF ComboBox lists text-style snapshots from an ICadTextStyleSnapshotProvider and keeps its
 * selection in step with the bindable SelectedTextStyleName string. Items enter the private
 * collection through RefreshTextStyles, which runs on Load or on demand, and
 * SyncSelectionFromProperty then selects the item whose name matches case-insensitively. A user's
 * pick flows back through OnInternalSelectionChanged into the name property. The shared
 * _isInternalSelectionChange flag stops these two directions from retriggering each other. When
 * AllowMissingTextStyle is true, a bound name that matches no item is shown as an inserted
 * placeholder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace Alrato.UI.CAD.TextStyles;

/// <summary>
/// CAD 文字样式专用下拉菜单。
/// 只读取文字样式表，不读取宗地、权利等值，也不创建文字样式对象。
/// </summary>
public class CadTextStyleComboBox : ComboBox {
    /// <summary>
    /// The collection is assigned to ItemsSource once and is then only changed in place (Clear,
    /// Add, Insert, Remove), so the items binding never has to be reset.
    /// </summary>
    private readonly ObservableCollection<CadTextStyleItem> _itemsSource = [ ];
    /// <summary>
    /// This flag is true while the control itself writes SelectedItem or SelectedTextStyleName;
    /// both sync paths return early while it is set.
    /// </summary>
    private bool _isInternalSelectionChange;

    static CadTextStyleComboBox() {
        // Pointing the default style key at ComboBox makes the control use the normal ComboBox
        // theme template.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(CadTextStyleComboBox),
            new FrameworkPropertyMetadata(typeof(ComboBox)));
    }

    public CadTextStyleComboBox() {
        ItemsSource = _itemsSource;
        // Keyboard type-ahead matches on Name, so the "[未加载] " prefix in DisplayText does not get
        // in the way of searching.
        TextSearch.SetTextPath(this, nameof(CadTextStyleItem.Name));
        ItemTemplate = CreateDefaultItemTemplate();

        Loaded += OnLoaded;
        SelectionChanged += OnInternalSelectionChanged;
    }

    /// <summary>
    /// 绑定此属性可将选中的样式名称回传到 ViewModel。
    /// 采用外部名称解耦值，避免 ComboBox 耦合对象。
    /// </summary>
    public static readonly DependencyProperty SelectedTextStyleNameProperty =
        DependencyProperty.Register(
            nameof(SelectedTextStyleName),
            typeof(string),
            typeof(CadTextStyleComboBox),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedTextStyleNameChanged));

    /// <summary>
    /// 绑定的样式如果不在当前列表中（如旧配置），
    /// 是否以“[未加载] 样式名”临时项显示。
    /// </summary>
    public static readonly DependencyProperty AllowMissingTextStyleProperty =
        DependencyProperty.Register(
            nameof(AllowMissingTextStyle),
            typeof(bool),
            typeof(CadTextStyleComboBox),
            new PropertyMetadata(true, OnAllowMissingTextStyleChanged));

    /// <summary>
    /// 自定义下拉列表内容来源。
    /// </summary>
    public static readonly DependencyProperty SnapshotProviderProperty =
        DependencyProperty.Register(
            nameof(SnapshotProvider),
            typeof(ICadTextStyleSnapshotProvider),
            typeof(CadTextStyleComboBox),
            new PropertyMetadata(CadTextStyleSnapshotProvider.Default));

    public string SelectedTextStyleName {
        get => (string)GetValue(SelectedTextStyleNameProperty);
        set => SetValue(SelectedTextStyleNameProperty, value);
    }

    public bool AllowMissingTextStyle {
        get => (bool)GetValue(AllowMissingTextStyleProperty);
        set => SetValue(AllowMissingTextStyleProperty, value);
    }

    public ICadTextStyleSnapshotProvider SnapshotProvider {
        get => (ICadTextStyleSnapshotProvider)GetValue(SnapshotProviderProperty);
        set => SetValue(SnapshotProviderProperty, value);
    }

    private void OnLoaded(object sender, RoutedEventArgs e) {
        // 仅在列表为空或只有未加载项时自动刷新。
        if (_itemsSource.All(item => item.IsMissing)) {
            RefreshTextStyles();
        }
    }

    /// <summary>
    /// 从 CAD 重新读取文字样式并刷新列表。
    /// </summary>
    public void RefreshTextStyles() {
        // Exceptions from the provider are not caught here. Because Clear runs only after
        // GetTextStyles returns, a failed read leaves the old list in place.
        var provider = SnapshotProvider ?? CadTextStyleSnapshotProvider.Default;
        var styles = provider.GetTextStyles();

        // 替换列表内容
        _itemsSource.Clear();
        // Clear also drops any placeholders; the sync below inserts a new one if the bound name is
        // still absent.
        foreach (var style in styles) {
            _itemsSource.Add(style);
        }

        // 按绑定的样式名称重新同步选中项。
        SyncSelectionFromProperty();
    }

    private void OnInternalSelectionChanged(object sender, SelectionChangedEventArgs e) {
        if (_isInternalSelectionChange) return;
        // A null selection leaves the bound name unchanged, so clearing the box does not clear the
        // ViewModel value.
        var current = SelectedItem as CadTextStyleItem;
        if (current != null) {
            // The guard makes the name-changed callback's SyncSelectionFromProperty return at once
            // instead of reselecting. SetCurrentValue keeps any two-way binding intact.
            _isInternalSelectionChange = true;
            try {
                SetCurrentValue(SelectedTextStyleNameProperty, current.Name);
            }
            finally {
                _isInternalSelectionChange = false;
            }
        }
    }

    private static void OnSelectedTextStyleNameChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e) {
        if (d is CadTextStyleComboBox combo) {
            combo.SyncSelectionFromProperty();
        }
    }

    private static void OnAllowMissingTextStyleChanged(DependencyObject d,
        DependencyPropertyChangedEventArgs e) {
        ((CadTextStyleComboBox)d).UpdateMissingPolicy();
    }

    private void UpdateMissingPolicy() {
        // The previous value is restored rather than reset to false, so an outer guard stays in
        // effect.
        var oldFlag = _isInternalSelectionChange;
        _isInternalSelectionChange = true;
        try {
            if (!AllowMissingTextStyle) {
                // ToArray takes a snapshot first, because removing items while enumerating the
                // collection itself would throw.
                foreach (var item in _itemsSource.Where(x => x.IsMissing).ToArray())
                    _itemsSource.Remove(item);
            }
        }
        finally {
            _isInternalSelectionChange = oldFlag;
        }

        // With the flag cleared, a bound name that has just lost its placeholder now takes the
        // else branch and the selection is cleared.
        SyncSelectionFromProperty();
    }

    private void SyncSelectionFromProperty() {
        if (_isInternalSelectionChange) return;

        var name = SelectedTextStyleName;

        if (string.IsNullOrEmpty(name)) {
            // An empty name clears the selection, but any placeholders stay in the list.
            if (SelectedIndex != -1) SetCurrentValue(Selector.SelectedIndexProperty, -1);
            return;
        }

        // For example, a bound value of "standard" selects the item "Standard". The guarded
        // SelectionChanged is ignored, so the bound value stays "standard". Existing placeholders
        // are searched too, so the same missing name is reused rather than inserted twice.
        var item = _itemsSource.FirstOrDefault(x =>
            x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        if (item != null) {
            _isInternalSelectionChange = true;
            try {
                SetCurrentValue(Selector.SelectedItemProperty, item);
            }
            finally {
                _isInternalSelectionChange = false;
            }
        }
        else if (AllowMissingTextStyle) {
            // Placeholders added for earlier names stay in the list until a refresh, or until
            // AllowMissingTextStyle is turned off.
            var missing = new CadTextStyleItem(name, "（未加载样式）", "", isMissing: true);
            // 添加到前列，确保可以在下拉列表中看到
            _itemsSource.Insert(0, missing);
            _isInternalSelectionChange = true;
            try {
                SetCurrentValue(Selector.SelectedItemProperty, missing);
            }
            finally {
                _isInternalSelectionChange = false;
            }
        }
        else {
            // This runs without the guard, but OnInternalSelectionChanged ignores a null item, so
            // the bound name is kept.
            SetCurrentValue(Selector.SelectedItemProperty, null);
        }
    }

    private static DataTemplate CreateDefaultItemTemplate() {
        var grid = new FrameworkElementFactory(typeof(TextStyleItemGrid));
        grid.SetValue(MarginProperty, new Thickness(2, 3, 2, 3));
        grid.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        // The same DetailsText tooltip is bound on the grid and on each text block, so hovering
        // anywhere in the row shows it.
        grid.SetBinding(ToolTipProperty, new Binding(nameof(CadTextStyleItem.DetailsText)));

        // 样式名称
        var name = new FrameworkElementFactory(typeof(TextBlock));
        // The trigger setters below target these element names, so renaming one breaks the
        // missing-style layout.
        name.Name = "TextStyleName";
        name.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        name.SetValue(TextBlock.FontWeightProperty, FontWeights.Medium);
        name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadTextStyleItem.DisplayText)));
        name.SetBinding(ToolTipProperty, new Binding(nameof(CadTextStyleItem.DetailsText)));
        name.SetValue(Grid.ColumnProperty, 0);
        grid.AppendChild(name);

        // 字体显示
        var font = new FrameworkElementFactory(typeof(TextBlock));
        font.Name = "FontSummary";
        font.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        font.SetValue(TextBlock.ForegroundProperty,
            new SolidColorBrush(Color.FromRgb(100, 105, 115)));
        font.SetValue(TextBlock.FontSizeProperty, 11.5d);
        font.SetValue(MarginProperty, new Thickness(4, 0, 4, 0));
        font.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        font.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadTextStyleItem.FontSummary)));
        font.SetBinding(ToolTipProperty, new Binding(nameof(CadTextStyleItem.DetailsText)));
        font.SetValue(Grid.ColumnProperty, 1);
        grid.AppendChild(font);

        // 示例文字
        var sample = new FrameworkElementFactory(typeof(TextBlock));
        sample.Name = "FontSample";
        sample.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        sample.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
        sample.SetValue(TextBlock.ForegroundProperty,
            new SolidColorBrush(Color.FromRgb(40, 60, 100)));
        sample.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        // The sample is a fixed string, the same for every row, and no font is set from the
        // style's files.
        sample.SetValue(TextBlock.TextProperty, "Aa 123 结构标注");
        sample.SetValue(Grid.ColumnProperty, 2);
        grid.AppendChild(sample);

        var template = new DataTemplate { VisualTree = grid };

        // 未加载样式隐藏字体预览
        var missingTrigger = new DataTrigger {
            Binding = new Binding(nameof(CadTextStyleItem.IsMissing)),
            Value = true
        };
        // For placeholders the font columns collapse and the name spans all three columns, so
        // "[未加载] name" is not cut off at 95 pixels.
        missingTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "FontSummary"));
        missingTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "FontSample"));
        missingTrigger.Setters.Add(new Setter(Grid.ColumnSpanProperty, 3, "TextStyleName"));

        template.Triggers.Add(missingTrigger);
        return template;
    }

    // 条目网格：列定义在构造时创建
    private sealed class TextStyleItemGrid : Grid {
        public TextStyleItemGrid() {
            // The fixed widths of 95 and 110 hold the name and font summary, and the star column
            // gives the sample the rest of the row.
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
    }
}
