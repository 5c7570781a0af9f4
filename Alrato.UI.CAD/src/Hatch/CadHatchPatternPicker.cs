/*
 * A WPF control that builds its own UI in code: a search box and a filtered pattern list on one
 * side, and a preview swatch with scale and angle sliders on the other. Patterns are read from the
 * provider into a full snapshot. ApplyFilter copies the matching entries into the observable
 * collection that the list displays, then re-resolves the selection from SelectedPatternName.
 * Three places hold the selection: SelectedPatternName, SelectedPattern and the list's
 * SelectedItem. They are kept in step, and _isInternalSelectionChange stops the updates from
 * feeding back into each other. Below 500 px of width the preview panel moves under the list, and
 * a double-click in the list raises the bubbling PatternSelected event.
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

namespace Alrato.UI.CAD.Hatch;

/// <summary>
/// CAD 填充（Hatch）图案选择/预览组件。
/// 使用双列布局展示可过滤的图案列表与预览参数面板，并对接 ICadHatchPatternProvider。
/// </summary>
public class CadHatchPatternPicker : ContentControl
{
    /// <summary>
    /// Binds two-way by default. Each change re-resolves the pattern by a case-insensitive name
    /// lookup over all loaded patterns, not only the filtered ones.
    /// </summary>
    public static readonly DependencyProperty SelectedPatternNameProperty =
        DependencyProperty.Register(
            nameof(SelectedPatternName), typeof(string), typeof(CadHatchPatternPicker),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedPatternNameChanged));

    /// <summary>
    /// When a pattern is assigned from outside, the handler also writes its name and list
    /// selection. A null value is stored but leaves the name and the list selection as they were.
    /// </summary>
    public static readonly DependencyProperty SelectedPatternProperty =
        DependencyProperty.Register(
            nameof(SelectedPattern), typeof(CadHatchPatternItem), typeof(CadHatchPatternPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedPatternChanged));

    /// <summary>
    /// Feeds the large swatch, the scale slider and the scale label. The default is 1.0, and no
    /// coercion is applied here.
    /// </summary>
    public static readonly DependencyProperty PatternScaleProperty =
        DependencyProperty.Register(
            nameof(PatternScale), typeof(double), typeof(CadHatchPatternPicker),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Feeds the swatch, the angle slider (0–360) and the label, which shows the value with a
    /// degree sign.
    /// </summary>
    public static readonly DependencyProperty PatternAngleProperty =
        DependencyProperty.Register(
            nameof(PatternAngle), typeof(double), typeof(CadHatchPatternPicker),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    /// <summary>
    /// Not two-way by default; the search box binding sets TwoWay explicitly. Every change reruns
    /// ApplyFilter.
    /// </summary>
    public static readonly DependencyProperty FilterTextProperty =
        DependencyProperty.Register(
            nameof(FilterText), typeof(string), typeof(CadHatchPatternPicker),
            new FrameworkPropertyMetadata(string.Empty, OnFilterTextChanged));

    /// <summary>
    /// Defaults to the shared CadHatchPatternProvider.Default. Assigning a new provider reloads the
    /// full pattern snapshot and refilters.
    /// </summary>
    public static readonly DependencyProperty SnapshotProviderProperty =
        DependencyProperty.Register(
            nameof(SnapshotProvider), typeof(ICadHatchPatternProvider), typeof(CadHatchPatternPicker),
            new PropertyMetadata(CadHatchPatternProvider.Default, OnSnapshotProviderChanged));

    /// <summary>
    /// Bubbling event raised on double-click. Its old value is always null and its new value is the
    /// current SelectedPattern.
    /// </summary>
    public static readonly RoutedEvent PatternSelectedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(PatternSelected), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<CadHatchPatternItem>), typeof(CadHatchPatternPicker));

    public event RoutedPropertyChangedEventHandler<CadHatchPatternItem> PatternSelected
    {
        add => AddHandler(PatternSelectedEvent, value);
        remove => RemoveHandler(PatternSelectedEvent, value);
    }

    /// <summary>
    /// Points the default style key at ContentControl, so the control picks up ContentControl's
    /// theme style and needs no style of its own.
    /// </summary>
    static CadHatchPatternPicker()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CadHatchPatternPicker), new FrameworkPropertyMetadata(typeof(ContentControl)));
    }

    /// <summary>
    /// ItemsSource of the list. It is cleared and refilled in place, so the ListBox keeps the same
    /// collection instance.
    /// </summary>
    private readonly ObservableCollection<CadHatchPatternItem> _filteredPatterns = new();
    /// <summary>
    /// Unfiltered snapshot from the provider; name lookups search this list so that patterns hidden
    /// by the filter can still be selected.
    /// </summary>
    private List<CadHatchPatternItem> _allPatterns = new();
    /// <summary>
    /// Set while code changes the selection itself, so the DP callbacks and SelectionChanged ignore
    /// the events they trigger. For example, SyncSelectionFromName setting SelectedItem raises
    /// SelectionChanged, which then returns at once.
    /// </summary>
    private bool _isInternalSelectionChange = false;
    /// <summary>
    /// These control references are assigned in BuildPickerUi during construction.
    /// </summary>
    private TextBox? _searchBox;
    private ListBox? _patternListBox;
    private CadHatchSwatch? _largeSwatch;
    private Slider? _scaleSlider;
    private Slider? _angleSlider;

    public CadHatchPatternPicker()
    {
        // The visual tree is built here and placed in Content, so the list and sliders exist
        // before any template is applied or patterns are loaded.
        BuildPickerUi();
        Loaded += OnLoaded;
    }

    public string SelectedPatternName
    {
        get => (string)GetValue(SelectedPatternNameProperty);
        set => SetValue(SelectedPatternNameProperty, value);
    }

    public CadHatchPatternItem? SelectedPattern
    {
        get => (CadHatchPatternItem?)GetValue(SelectedPatternProperty);
        set => SetValue(SelectedPatternProperty, value);
    }

    public double PatternScale
    {
        get => (double)GetValue(PatternScaleProperty);
        set => SetValue(PatternScaleProperty, value);
    }

    public double PatternAngle
    {
        get => (double)GetValue(PatternAngleProperty);
        set => SetValue(PatternAngleProperty, value);
    }

    public string FilterText
    {
        get => (string)GetValue(FilterTextProperty);
        set => SetValue(FilterTextProperty, value);
    }

    public ICadHatchPatternProvider SnapshotProvider
    {
        get => (ICadHatchPatternProvider)GetValue(SnapshotProviderProperty);
        set => SetValue(SnapshotProviderProperty, value);
    }

    public ObservableCollection<CadHatchPatternItem> FilteredPatterns => _filteredPatterns;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // Each template application reloads the pattern snapshot from the provider.
        RefreshPatterns();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Skips reloading when OnApplyTemplate or a provider change has already filled the
        // snapshot. A provider that returns no patterns is queried again on every Loaded.
        if (_allPatterns.Count == 0)
        {
            RefreshPatterns();
        }
    }

    public void RefreshPatterns()
    {
        // A null SnapshotProvider falls back to the default provider. ToList takes a copy so that
        // later filtering does not query the provider again.
        var provider = SnapshotProvider ?? CadHatchPatternProvider.Default;
        _allPatterns = provider.GetHatchPatterns().ToList();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // The null-conditional covers a null FilterText; surrounding whitespace is ignored.
        var filter = FilterText?.Trim();
        // Clearing can make the ListBox raise SelectionChanged with nothing selected. That handler
        // ignores null selections, so SelectedPattern and the name survive the refill.
        _filteredPatterns.Clear();

        IEnumerable<CadHatchPatternItem> filtered = _allPatterns;
        // An empty or all-whitespace filter shows every pattern. Otherwise a pattern matches if
        // its Name or Description contains the filter as a case-insensitive substring: "ans"
        // matches a name such as "ANSI31".
        if (!string.IsNullOrEmpty(filter))
        {
            filtered = filtered.Where(p => 
                p.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.Description.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        foreach (var p in filtered)
        {
            _filteredPatterns.Add(p);
        }

        // The refill may have dropped the list's selected item, so the selection is derived again
        // from the stored name.
        SyncSelectionFromName();
    }

    private static void OnFilterTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadHatchPatternPicker picker)
        {
            picker.ApplyFilter();
        }
    }

    private static void OnSnapshotProviderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadHatchPatternPicker picker)
        {
            picker.RefreshPatterns();
        }
    }

    private static void OnSelectedPatternNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CadHatchPatternPicker picker)
        {
            picker.SyncSelectionFromName();
        }
    }

    private static void OnSelectedPatternChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Returns when the change came from this control's own sync code, which already updates
        // the name and the list.
        if (d is CadHatchPatternPicker picker && !picker._isInternalSelectionChange)
        {
            if (e.NewValue is CadHatchPatternItem newPattern)
            {
                picker._isInternalSelectionChange = true;
                try
                {
                    // SetCurrentValue changes the value without replacing any binding on
                    // SelectedPatternName with a local value.
                    picker.SetCurrentValue(SelectedPatternNameProperty, newPattern.Name);
                    // Only assigns when the list differs, which avoids a redundant
                    // SelectionChanged.
                    if (picker._patternListBox != null && !Equals(picker._patternListBox.SelectedItem, newPattern))
                    {
                        picker._patternListBox.SelectedItem = newPattern;
                    }
                }
                finally
                {
                    picker._isInternalSelectionChange = false;
                }
            }
        }
    }

    private void SyncSelectionFromName()
    {
        // Returns inside an internal change, so name writes made by OnSelectedPatternChanged or
        // OnListBoxSelectionChanged do not loop back here.
        if (_isInternalSelectionChange) return;
        
        // Searches the full snapshot; the first case-insensitive match wins. An unknown name
        // yields null, which clears both SelectedPattern and the list selection below.
        var match = _allPatterns.FirstOrDefault(p => p.Name.Equals(SelectedPatternName, StringComparison.OrdinalIgnoreCase));

        _isInternalSelectionChange = true;
        try
        {
            SetCurrentValue(SelectedPatternProperty, match);
            if (_patternListBox != null)
            {
                _patternListBox.SelectedItem = match;
                // Scrolls only when the match is currently shown by the filter.
                if (match != null && _filteredPatterns.Contains(match))
                    _patternListBox.ScrollIntoView(match);
            }
        }
        finally
        {
            _isInternalSelectionChange = false;
        }
    }

    private void BuildPickerUi()
    {
        var rootGrid = new Grid();
        // 左右双列：左侧列表（列1），右侧大型滑块与预览栏（列2）
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
        rootGrid.RowDefinitions.Add(new RowDefinition());
        rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });

        // 1. 左侧：图案过滤器 + ListBox
        var leftPanel = new DockPanel { Margin = new Thickness(0, 0, 8, 0) };

        var searchBorder = new Border
        {
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 110, 120, 135)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Margin = new Thickness(0, 0, 0, 6)
        };
        // The search box docks at the top; the ListBox, added last, fills the rest of the
        // DockPanel.
        DockPanel.SetDock(searchBorder, Dock.Top);

        _searchBox = new TextBox
        {
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 4, 6, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Two-way with a PropertyChanged trigger, so each keystroke updates FilterText and
        // refilters immediately.
        _searchBox.SetBinding(TextBox.TextProperty, new Binding(nameof(FilterText))
        {
            Source = this,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        searchBorder.Child = _searchBox;
        leftPanel.Children.Add(searchBorder);

        _patternListBox = new ListBox
        {
            ItemsSource = _filteredPatterns,
            ItemTemplate = CreateListBoxTemplate(),
            BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 120, 130, 145)),
            BorderThickness = new Thickness(1)
        };
        
        // The container style is a dynamic resource, so it follows theme changes. If the key
        // cannot be found, the default ListBoxItem style applies.
        _patternListBox.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "Alrato.UI.ListBoxItem");
        _patternListBox.SelectionChanged += OnListBoxSelectionChanged;
        _patternListBox.MouseDoubleClick += OnListBoxMouseDoubleClick;

        // 阻止该 ListBox 申请自动滚动
        _patternListBox.RequestBringIntoView += (_, e) => e.Handled = true;

        leftPanel.Children.Add(_patternListBox);

        Grid.SetColumn(leftPanel, 0);
        rootGrid.Children.Add(leftPanel);

        // 2. 右侧：预览与参数控制面板
        var rightPanel = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10)
        };
        // Card background and border come from dynamic resource keys.
        rightPanel.SetResourceReference(Border.BackgroundProperty, "Alrato.UI.CardBg");
        rightPanel.SetResourceReference(Border.BorderBrushProperty, "Alrato.UI.CardBorder");

        var controlStack = new StackPanel();

        var titleLabel = new TextBlock
        {
            Text = "图案样片与参数",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        titleLabel.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.TextDark");
        controlStack.Children.Add(titleLabel);

        _largeSwatch = new CadHatchSwatch
        {
            Width = 180,
            Height = 100,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12)
        };
        // All three bindings point at this control, so the preview redraws live as the selection,
        // scale or angle changes.
        _largeSwatch.SetBinding(CadHatchSwatch.PatternItemProperty, new Binding(nameof(SelectedPattern)) { Source = this });
        _largeSwatch.SetBinding(CadHatchSwatch.PatternScaleProperty, new Binding(nameof(PatternScale)) { Source = this });
        _largeSwatch.SetBinding(CadHatchSwatch.PatternAngleProperty, new Binding(nameof(PatternAngle)) { Source = this });
        controlStack.Children.Add(_largeSwatch);

        var infoStack = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        var nameLabel = new TextBlock
        {
            FontWeight = FontWeights.Bold,
            FontSize = 13
        };
        nameLabel.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.TextDark");
        // FallbackValue is shown when the path cannot resolve, for example when SelectedPattern is
        // null.
        nameLabel.SetBinding(TextBlock.TextProperty, new Binding("SelectedPattern.Name") 
        { 
            Source = this,
            FallbackValue = "(未选择图案)"
        });
        infoStack.Children.Add(nameLabel);

        var descLabel = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0)
        };
        descLabel.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.TextMuted");
        descLabel.SetBinding(TextBlock.TextProperty, new Binding("SelectedPattern.Description") 
        { 
            Source = this,
            FallbackValue = string.Empty
        });
        infoStack.Children.Add(descLabel);
        controlStack.Children.Add(infoStack);

        var scaleLabel = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 2)
        };
        scaleLabel.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.TextDark");
        // Example: a scale of 1.5 is shown as "图案比例 (Scale): 1.50x".
        scaleLabel.SetBinding(TextBlock.TextProperty, new Binding("PatternScale") 
        { 
            Source = this, 
            StringFormat = "图案比例 (Scale): {0:F2}x" 
        });
        controlStack.Children.Add(scaleLabel);

        // The slider spans 0.1–10 in steps of 0.1; IsSnapToTickEnabled is false, so values between
        // ticks are kept.
        _scaleSlider = new Slider
        {
            Minimum = 0.1,
            Maximum = 10.0,
            SmallChange = 0.1,
            LargeChange = 1.0,
            TickFrequency = 1.0,
            IsSnapToTickEnabled = false
        };
        _scaleSlider.SetBinding(RangeBase.ValueProperty, new Binding(nameof(PatternScale))
        {
            Source = this,
            Mode = BindingMode.TwoWay
        });
        controlStack.Children.Add(_scaleSlider);

        var angleLabel = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 2)
        };
        angleLabel.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.TextDark");
        // F0 rounds for display only: 37.6 is shown as 38°.
        angleLabel.SetBinding(TextBlock.TextProperty, new Binding("PatternAngle") 
        { 
            Source = this, 
            StringFormat = "图案角度 (Angle): {0:F0}°" 
        });
        controlStack.Children.Add(angleLabel);

        // Spans a full turn, with ticks every 45 degrees.
        _angleSlider = new Slider
        {
            Minimum = 0.0,
            Maximum = 360.0,
            SmallChange = 5.0,
            LargeChange = 45.0,
            TickFrequency = 45.0
        };
        _angleSlider.SetBinding(RangeBase.ValueProperty, new Binding(nameof(PatternAngle))
        {
            Source = this,
            Mode = BindingMode.TwoWay
        });
        controlStack.Children.Add(_angleSlider);

        rightPanel.Child = controlStack;
        Grid.SetColumn(rightPanel, 1);
        rootGrid.Children.Add(rightPanel);

        // 响应控件宽度变化（宽度小于 500px 时自动切换为上下排版）
        bool? compactLayout = null;
        // compactLayout starts as null, so the first SizeChanged always applies a layout. After
        // that, only crossing the 500 px threshold changes anything. Example: a width of 420 gives
        // compact mode (column 1 zero width, row 1 at 1.4*, right panel at column 0, row 1); 620
        // restores the side-by-side layout.
        rootGrid.SizeChanged += (_, e) =>
        {
            bool isCompact = e.NewSize.Width < 500;
            if (compactLayout == isCompact) return;
            compactLayout = isCompact;

            rootGrid.ColumnDefinitions[1].Width = isCompact
                ? new GridLength(0)
                : new GridLength(1.0, GridUnitType.Star);

            rootGrid.RowDefinitions[1].Height = isCompact
                ? new GridLength(1.4, GridUnitType.Star)
                : new GridLength(0);

            Grid.SetColumn(rightPanel, isCompact ? 0 : 1);
            Grid.SetRow(rightPanel, isCompact ? 1 : 0);

            // The 8 px gap moves from the right of the list to below it in compact mode.
            leftPanel.Margin = isCompact
                ? new Thickness(0, 0, 0, 8)
                : new Thickness(0, 0, 8, 0);
        };

        Content = rootGrid;
    }

    private static DataTemplate CreateListBoxTemplate()
    {
        // FrameworkElementFactory can set only dependency properties and child elements, not
        // column definitions. That is why the root is a Grid subclass that defines its columns
        // itself.
        var factory = new FrameworkElementFactory(typeof(PatternItemGrid));
        factory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));

        var swatchFactory = new FrameworkElementFactory(typeof(CadHatchSwatch));
        // The 50 px swatch plus its 6 px right margin fits the 58 px first column of
        // PatternItemGrid.
        swatchFactory.SetValue(FrameworkElement.WidthProperty, 50.0);
        swatchFactory.SetValue(FrameworkElement.HeightProperty, 22.0);
        swatchFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        // An empty Binding passes the item itself to the swatch.
        swatchFactory.SetBinding(CadHatchSwatch.PatternItemProperty, new Binding());
        swatchFactory.SetValue(Grid.ColumnProperty, 0);
        factory.AppendChild(swatchFactory);

        var textStack = new FrameworkElementFactory(typeof(StackPanel));
        textStack.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        textStack.SetValue(Grid.ColumnProperty, 1);

        var nameTb = new FrameworkElementFactory(typeof(TextBlock));
        nameTb.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        nameTb.SetBinding(TextBlock.TextProperty, new Binding("Name"));
        textStack.AppendChild(nameTb);

        var descTb = new FrameworkElementFactory(typeof(TextBlock));
        descTb.SetValue(TextBlock.FontSizeProperty, 11.0);
        descTb.SetValue(UIElement.OpacityProperty, 0.72);
        // Long descriptions are cut with an ellipsis instead of wrapping, so every row keeps the
        // same height.
        descTb.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        descTb.SetBinding(TextBlock.TextProperty, new Binding("Description"));
        textStack.AppendChild(descTb);

        factory.AppendChild(textStack);

        return new DataTemplate { VisualTree = factory };
    }

    private void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by this control's own sync code.
        if (_isInternalSelectionChange) return;

        // A null selection, such as after the list is cleared during filtering, changes nothing.
        if (_patternListBox?.SelectedItem is CadHatchPatternItem selected)
        {
            _isInternalSelectionChange = true;
            try
            {
                // Pattern first, then name. The name change reaches SyncSelectionFromName, which
                // returns because of the flag.
                SetCurrentValue(SelectedPatternProperty, selected);
                SetCurrentValue(SelectedPatternNameProperty, selected.Name);
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
    }

    private void OnListBoxMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Uses SelectedPattern rather than the clicked item, so a double-click anywhere in the
        // list raises the event for the current selection.
        if (SelectedPattern != null)
        {
            RaiseEvent(new RoutedPropertyChangedEventArgs<CadHatchPatternItem>(null, SelectedPattern, PatternSelectedEvent));
        }
    }

    // 条目网格：列定义在构造时创建
    private sealed class PatternItemGrid : Grid
    {
        /// <summary>
        /// Fixed 58 px column for the swatch, and a star column for the name and description.
        /// </summary>
        public PatternItemGrid()
        {
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
    }
}
