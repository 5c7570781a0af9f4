/*
 * Keeps a bindable pattern name and the combo box's selected item in step over a private
 * collection of CadHatchPatternItem snapshots filled from a provider. A name set from outside is
 * matched case-insensitively against the list, and a pick in the drop-down is written back to the
 * name with SetCurrentValue so a two-way binding stays attached. When the name has no match, the
 * control either clears the selection or inserts and selects a placeholder flagged IsMissing,
 * depending on AllowMissingPattern. Both directions share the _isInternalSelectionChange flag so
 * that one side's update does not loop back into the other. Rows are drawn by a template built in
 * code, whose preview swatch follows PatternScale and PatternAngle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Alrato.UI.CAD.Hatch
{
    /// <summary>
    /// CAD 图案填充选择下拉框：绑定名称字符串，可生成 <see cref="CadHatchPatternItem"/> 快照列表。
    /// </summary>
    /// <remarks>
    /// 当属性 <see cref="AllowMissingPattern"/> 为 false 时，若当前名称不存在于当前列表中，
    /// 会清空当前选中项；为 true 时会插入一个“未加载”占位项并选中。
    /// </remarks>
    public class CadHatchComboBox : ComboBox
    {
        /// <summary>
        /// Set while this control itself writes SelectedItem or SelectedPatternName;
        /// OnInternalSelectionChanged and SyncSelectionFromProperty both return early while it is
        /// true, which stops the property callback and the SelectionChanged event from feeding each
        /// other.
        /// </summary>
        private bool _isInternalSelectionChange;

        /// <summary>
        /// 当前已选图案名称的依赖属性。
        /// </summary>
        public static readonly DependencyProperty SelectedPatternNameProperty =
            DependencyProperty.Register(
                nameof(SelectedPatternName),
                typeof(string),
                typeof(CadHatchComboBox),
                new FrameworkPropertyMetadata(
                    string.Empty,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedPatternNameChanged));

        /// <summary>
        /// 图案比例缩放的依赖属性，用于右侧预览缩略图渲染。
        /// </summary>
        public static readonly DependencyProperty PatternScaleProperty =
            DependencyProperty.Register(
                nameof(PatternScale),
                typeof(double),
                typeof(CadHatchComboBox),
                new FrameworkPropertyMetadata(
                    1.0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// 图案旋转角度（单位：度）依赖属性，用于右侧预览缩略图渲染。
        /// </summary>
        public static readonly DependencyProperty PatternAngleProperty =
            DependencyProperty.Register(
                nameof(PatternAngle),
                typeof(double),
                typeof(CadHatchComboBox),
                new FrameworkPropertyMetadata(
                    0.0,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// 是否允许设置为不在当前列表中的图案名称依赖属性。
        /// </summary>
        public static readonly DependencyProperty AllowMissingPatternProperty =
            DependencyProperty.Register(
                nameof(AllowMissingPattern),
                typeof(bool),
                typeof(CadHatchComboBox),
                new PropertyMetadata(true, OnAllowMissingPolicyChanged));

        /// <summary>
        /// 自定义图案源依赖属性。
        /// </summary>
        public static readonly DependencyProperty SnapshotProviderProperty =
            DependencyProperty.Register(
                nameof(SnapshotProvider),
                typeof(ICadHatchPatternProvider),
                typeof(CadHatchComboBox),
                new PropertyMetadata(CadHatchPatternProvider.Default));

        static CadHatchComboBox()
        {
            // Pointing the default style key at ComboBox makes the control use the theme's
            // ComboBox style and template, so no style keyed to this subclass is needed.
            DefaultStyleKeyProperty.OverrideMetadata(
                typeof(CadHatchComboBox),
                new FrameworkPropertyMetadata(typeof(ComboBox)));
        }

        /// <summary>
        /// Every method here reads and edits this collection rather than ItemsSource, so the two
        /// must stay the same object for selection syncing and placeholders to work.
        /// </summary>
        private readonly ObservableCollection<CadHatchPatternItem> _itemsSource =
            new ObservableCollection<CadHatchPatternItem>();

        /// <summary>
        /// 初始化图案填充下拉框实例，并配置默认的图案名称列表模板。
        /// </summary>
        public CadHatchComboBox()
        {
            ItemsSource = _itemsSource;
            // Keyboard text search in the combo box matches on each item's Name rather than its
            // ToString text.
            TextSearch.SetTextPath(this, nameof(CadHatchPatternItem.Name));
            ItemTemplate = CreateDefaultItemTemplate();

            // Loading waits for the Loaded event instead of running in the constructor, where
            // SnapshotProvider still holds its default value.
            Loaded += OnLoaded;
            SelectionChanged += OnInternalSelectionChanged;
        }

        /// <summary>
        /// 获取或设置当前选中的图案名称。
        /// </summary>
        public string SelectedPatternName
        {
            get => (string)GetValue(SelectedPatternNameProperty);
            set => SetValue(SelectedPatternNameProperty, value);
        }

        /// <summary>
        /// 获取或设置比例（用于预览缩略图渲染）。
        /// </summary>
        public double PatternScale
        {
            get => (double)GetValue(PatternScaleProperty);
            set => SetValue(PatternScaleProperty, value);
        }

        /// <summary>
        /// 获取或设置角度（单位：度，用于预览缩略图渲染）。
        /// </summary>
        public double PatternAngle
        {
            get => (double)GetValue(PatternAngleProperty);
            set => SetValue(PatternAngleProperty, value);
        }

        /// <summary>
        /// 获取或设置是否允许设置列表中不存在的图案名称。
        /// </summary>
        public bool AllowMissingPattern
        {
            get => (bool)GetValue(AllowMissingPatternProperty);
            set => SetValue(AllowMissingPatternProperty, value);
        }

        /// <summary>
        /// 获取或设置自定义图案异步或同步源 Provider。
        /// </summary>
        public ICadHatchPatternProvider SnapshotProvider
        {
            get => (ICadHatchPatternProvider)GetValue(SnapshotProviderProperty);
            set => SetValue(SnapshotProviderProperty, value);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // All returns true on an empty list, so the first load always runs. It also runs when
            // the list holds only placeholders, for example when a name was bound before loading
            // and produced one IsMissing item. A list that already holds real patterns is not
            // reloaded on later Loaded events.
            if (_itemsSource.All(item => item.IsMissing))
            {
                RefreshPatterns();
            }
        }

        /// <summary>
        /// 刷新当前下拉框的填充图案快照列表。
        /// </summary>
        public void RefreshPatterns()
        {
            // A null SnapshotProvider falls back to the shared default provider.
            var provider = SnapshotProvider ?? CadHatchPatternProvider.Default;
            var patterns = provider.GetHatchPatterns();

            // Clearing also drops placeholders and nulls SelectedItem. The name is not lost,
            // because the handler ignores a null selection and SelectedPatternName is re-applied
            // below.
            _itemsSource.Clear();
            foreach (var pattern in patterns)
            {
                _itemsSource.Add(pattern);
            }

            // Re-applies the current name to the new list, which may select a real item, add a
            // fresh placeholder or clear the selection.
            SyncSelectionFromProperty();
        }

        private void OnInternalSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made by SyncSelectionFromProperty or UpdateMissingPolicy arrive
            // here with the flag set and are ignored.
            if (_isInternalSelectionChange) return;

            // A selection cleared to null is not written back, so SelectedPatternName keeps its
            // last value when the list is cleared or a name has no match.
            if (SelectedItem is CadHatchPatternItem item)
            {
                // With the flag set, the OnSelectedPatternNameChanged call triggered by the write
                // below returns early from SyncSelectionFromProperty, since the item is already
                // selected.
                _isInternalSelectionChange = true;
                try
                {
                    // SetCurrentValue leaves any binding on SelectedPatternName in place, and the
                    // two-way binding carries the new name to its source.
                    SetCurrentValue(SelectedPatternNameProperty, item.Name);
                }
                finally
                {
                    _isInternalSelectionChange = false;
                }
            }
        }

        private static void OnSelectedPatternNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadHatchComboBox combo)
            {
                // Runs on every name change, whether from a binding or from
                // OnInternalSelectionChanged; the latter case is skipped through the flag.
                combo.SyncSelectionFromProperty();
            }
        }

        private static void OnAllowMissingPolicyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadHatchComboBox combo)
            {
                combo.UpdateMissingPolicy();
            }
        }

        private void UpdateMissingPolicy()
        {
            // The previous flag value is restored rather than cleared, so a call made inside
            // another guarded update keeps that update's guard.
            var previous = _isInternalSelectionChange;
            _isInternalSelectionChange = true;
            try
            {
                // When placeholders are allowed, nothing is removed here; the sync below may then
                // add one for an unmatched name.
                if (!AllowMissingPattern)
                {
                    // ToArray copies the matches first, because removing from an
                    // ObservableCollection while enumerating it throws. Removing a selected
                    // placeholder clears SelectedItem, and the set flag keeps that change from
                    // reaching the handler.
                    foreach (var item in _itemsSource.Where(item => item.IsMissing).ToArray())
                        _itemsSource.Remove(item);
                }
            }
            finally
            {
                _isInternalSelectionChange = previous;
            }
            // Runs after the flag is restored, since SyncSelectionFromProperty does nothing while
            // it is set. With placeholders now banned, an unmatched name ends with no selection.
            SyncSelectionFromProperty();
        }

        private void SyncSelectionFromProperty()
        {
            if (_isInternalSelectionChange) return;

            string name = SelectedPatternName;
            // A null or empty name means no selection, shown as index -1.
            if (string.IsNullOrEmpty(name))
            {
                if (SelectedIndex != -1) SetCurrentValue(SelectedIndexProperty, -1);
                return;
            }

            // Matching ignores case, so 'Brick' and 'BRICK' select the same item, and the first
            // match in list order wins.
            var exist = _itemsSource.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exist != null)
            {
                _isInternalSelectionChange = true;
                try
                {
                    SetCurrentValue(SelectedItemProperty, exist);
                }
                finally
                {
                    _isInternalSelectionChange = false;
                }
            }
            else if (AllowMissingPattern)
            {
                // The placeholder carries the unmatched name, a fixed not-loaded description, the
                // Predefined type, a null fourth argument and IsMissing set, which the item
                // template reacts to. Each unmatched name inserts another placeholder at the top,
                // and earlier ones stay until RefreshPatterns runs or AllowMissingPattern becomes
                // false.
                var missingItem = new CadHatchPatternItem(name, "（未加载图案）", CadHatchPatternType.Predefined, null, isMissing: true);
                _itemsSource.Insert(0, missingItem);
                // The flag stops the selection change from being written back as a name, which
                // would be the same name anyway.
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
                // This runs without the flag. The resulting SelectionChanged sees a null
                // SelectedItem and writes nothing, so the unmatched name stays in
                // SelectedPatternName while no row is shown.
                SetCurrentValue(SelectedItemProperty, null);
            }
        }

        private static DataTemplate CreateDefaultItemTemplate()
        {
            // The template is built with FrameworkElementFactory so the control needs no XAML
            // resource; HatchItemGrid supplies the three columns.
            var grid = new FrameworkElementFactory(typeof(HatchItemGrid));
            grid.SetValue(MarginProperty, new Thickness(2, 2, 2, 2));
            grid.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            // The tooltip for the whole row shows the item's DetailsText.
            grid.SetBinding(ToolTipProperty, new Binding(nameof(CadHatchPatternItem.DetailsText)));

            var swatch = new FrameworkElementFactory(typeof(CadHatchSwatch));
            // The names HatchSample, HatchName and HatchDescription are the TargetName values used
            // by the IsMissing trigger below, so renaming an element means renaming its setters
            // too.
            swatch.Name = "HatchSample";
            swatch.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
            // An empty Binding passes the whole CadHatchPatternItem to the swatch.
            swatch.SetBinding(CadHatchSwatch.PatternItemProperty, new Binding());
            // Scale and angle come from the nearest enclosing CadHatchComboBox rather than from
            // the item, so changing the control's PatternScale or PatternAngle redraws every row's
            // preview.
            swatch.SetBinding(
                CadHatchSwatch.PatternScaleProperty,
                new Binding(nameof(PatternScale))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(CadHatchComboBox), 1)
                });
            swatch.SetBinding(
                CadHatchSwatch.PatternAngleProperty,
                new Binding(nameof(PatternAngle))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(CadHatchComboBox), 1)
                });
            swatch.SetValue(Grid.ColumnProperty, 0);
            grid.AppendChild(swatch);

            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.Name = "HatchName";
            name.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            name.SetValue(FontWeightProperty, FontWeights.Medium);
            name.SetValue(MarginProperty, new Thickness(0, 0, 6, 0));
            // The name is capped at 90 units and trimmed with an ellipsis so that it fits inside
            // the 95-wide middle column.
            name.SetValue(MaxWidthProperty, 90.0);
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            name.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadHatchPatternItem.Name)));
            name.SetBinding(ToolTipProperty, new Binding(nameof(CadHatchPatternItem.DetailsText)));
            name.SetValue(Grid.ColumnProperty, 1);
            grid.AppendChild(name);

            var description = new FrameworkElementFactory(typeof(TextBlock));
            description.Name = "HatchDescription";
            description.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // The description text uses a fixed grey brush that does not follow the theme
            // foreground.
            description.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(128, 132, 142)));
            description.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            description.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadHatchPatternItem.Description)));
            description.SetBinding(ToolTipProperty, new Binding(nameof(CadHatchPatternItem.Description)));
            description.SetValue(Grid.ColumnProperty, 2);
            grid.AppendChild(description);

            var dataTemplate = new DataTemplate
            {
                VisualTree = grid
            };

            // For placeholder items the trigger hides the swatch and the description, moves the
            // name to column 0 spanning all three columns, lifts its width cap and adds a
            // not-loaded prefix, so a missing 'Brick' shows as a single full-width label.
            var missingTrigger = new DataTrigger
            {
                Binding = new Binding(nameof(CadHatchPatternItem.IsMissing)),
                Value = true
            };

            missingTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "HatchSample"));
            missingTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "HatchDescription"));
            missingTrigger.Setters.Add(new Setter(Grid.ColumnProperty, 0, "HatchName"));
            missingTrigger.Setters.Add(new Setter(Grid.ColumnSpanProperty, 3, "HatchName"));
            missingTrigger.Setters.Add(new Setter(MaxWidthProperty, double.PositiveInfinity, "HatchName"));
            // A Binding used as a Setter value is applied as a binding, so the prefixed text still
            // follows the item's Name through StringFormat.
            missingTrigger.Setters.Add(new Setter(TextBlock.TextProperty,
                new Binding(nameof(CadHatchPatternItem.Name)) { StringFormat = "[未加载] {0}" }, "HatchName"));

            dataTemplate.Triggers.Add(missingTrigger);

            return dataTemplate;
        }

        // 条目网格：列定义在构造时创建
        private sealed class HatchItemGrid : Grid
        {
            /// <summary>
            /// FrameworkElementFactory can only set dependency properties and append children, so
            /// the column definitions that the template's Grid.Column values rely on are created in
            /// this constructor.
            /// </summary>
            public HatchItemGrid()
            {
                // The columns are 62 wide for the swatch, 95 for the name, and the rest of the row
                // for the description.
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });
                ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
        }
    }
}
