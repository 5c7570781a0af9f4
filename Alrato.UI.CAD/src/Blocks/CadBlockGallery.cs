/*
 * Shows the block definitions of the active AutoCAD drawing as a wrapping grid of thumbnail cards,
 * with a live text filter, a refresh button and a count. The control builds its whole visual tree
 * in code once, in the constructor, and hosts it as its single visual child. Items enter through
 * RefreshBlocks, SetBlockNames or SetItems into _allItems, and ApplyFilter then copies the matches
 * into _filteredItems, which is what the ListBox displays. The SelectedBlockName property and the
 * ListBox selection are kept in step in both directions, and _isInternalSelectionChange stops each
 * side from echoing back. Double-clicking raises BlockActivated with the selected name.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Alrato.UI.CAD.Blocks
{
    /// <summary>
    /// Renders through the visual-child overrides below rather than through a ControlTemplate, so
    /// its content is the code-built tree held in _content.
    /// </summary>
    public class CadBlockGallery : Control
    {
        public static readonly DependencyProperty SelectedBlockNameProperty;

        static CadBlockGallery()
        {
            // Defaults to an empty string and binds two-way by default, so a bound source receives
            // names picked in the list. Every value change goes through
            // OnSelectedBlockNameChanged.
            SelectedBlockNameProperty = DependencyProperty.Register(
                nameof(SelectedBlockName),
                typeof(string),
                typeof(CadBlockGallery),
                new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedBlockNameChanged));
            // Points implicit style lookup at this type's own key; the visible content still comes
            // from BuildVisualTree.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(CadBlockGallery), new FrameworkPropertyMetadata(typeof(CadBlockGallery)));
        }

        /// <summary>
        /// Root of the built tree and the control's only visual child.
        /// </summary>
        private readonly UIElement _content;
        /// <summary>
        /// The full unfiltered set that ApplyFilter reads from; exposed read-only through Items.
        /// </summary>
        private readonly ObservableCollection<CadBlockGalleryItem> _allItems = new();
        /// <summary>
        /// The ListBox's ItemsSource; it is cleared and refilled on every ApplyFilter call, never
        /// edited piecemeal.
        /// </summary>
        private readonly ObservableCollection<CadBlockGalleryItem> _filteredItems = new();
        /// <summary>
        /// Set while one side of the selection sync writes to the other, so the resulting callback
        /// or event returns early instead of looping.
        /// </summary>
        private bool _isInternalSelectionChange;
        /// <summary>
        /// Assigned in BuildVisualTree, which the constructor runs before anything can read it.
        /// </summary>
        private ListBox _listBox = null!;
        private TextBox _searchBox = null!;
        private TextBlock _countText = null!;

        /// <summary>
        /// When true, the first Loaded event with an empty list scans the drawing.
        /// </summary>
        public bool AutoRefresh { get; set; } = true;

        public CadBlockGallery()
        {
            // AddVisualChild registers the tree with WPF; VisualChildrenCount and GetVisualChild
            // must report the same element for it to render.
            _content = BuildVisualTree();
            AddVisualChild(_content);
            Loaded += (_, _) =>
            {
                // The Count check means items supplied through SetItems or SetBlockNames before
                // loading are not replaced. A drawing with no eligible blocks leaves the list
                // empty, so every later Loaded scans again.
                if (AutoRefresh && _allItems.Count == 0)
                    RefreshBlocks();
            };
        }

        public string SelectedBlockName
        {
            get => (string)GetValue(SelectedBlockNameProperty);
            set => SetValue(SelectedBlockNameProperty, value);
        }

        // ──────────── 视觉树构建 ────────────

        private UIElement BuildVisualTree()
        {
            // The toolbar is docked to the top and the ListBox, added last, fills the remaining
            // space.
            DockPanel root = new DockPanel();

            // 顶部工具栏 + 搜索
            Grid toolbar = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8)
            };
            // Column 1 is star-sized so the search box absorbs spare width, while the label,
            // button and count keep their natural sizes.
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock searchLabel = new TextBlock
            {
                Text = "过滤:",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 115, 125)),
                FontSize = 12,
                Margin = new Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(searchLabel, 0);
            toolbar.Children.Add(searchLabel);

            _searchBox = new TextBox
            {
                VerticalContentAlignment = VerticalAlignment.Center,
                MinHeight = 28,
                ToolTip = "输入图块名称进行实时过滤",
                Margin = new Thickness(0, 0, 8, 0)
            };
            // Each text change re-runs ApplyFilter over the whole of _allItems.
            _searchBox.TextChanged += (_, _) => ApplyFilter();
            Grid.SetColumn(_searchBox, 1);
            toolbar.Children.Add(_searchBox);

            Button refreshBtn = new Button
            {
                Content = "刷新画廊",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(0, 0, 8, 0)
            };
            // A RefreshAction, when set, fully replaces the built-in scan; that callback is then
            // responsible for supplying items, for example through SetItems.
            refreshBtn.Click += (_, _) =>
            {
                // 如果外部提供了刷新回调，优先使用
                if (RefreshAction != null)
                    RefreshAction();
                else
                    RefreshBlocks();
            };
            Grid.SetColumn(refreshBtn, 2);
            toolbar.Children.Add(refreshBtn);

            // The initial text is replaced by the filtered-count wording as soon as ApplyFilter
            // first runs.
            _countText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(110, 115, 125)),
                FontSize = 12,
                Text = "已加载 0 个图块"
            };
            Grid.SetColumn(_countText, 3);
            toolbar.Children.Add(_countText);

            DockPanel.SetDock(toolbar, Dock.Top);
            root.Children.Add(toolbar);

            // 图块列表区
            _listBox = new ListBox
            {
                ItemsSource = _filteredItems,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(225, 228, 234)),
                BorderThickness = new Thickness(1)
            };
            // With horizontal scrolling disabled the panel is measured against the visible width,
            // so the WrapPanel wraps cards into rows instead of laying out one endless line.
            ScrollViewer.SetHorizontalScrollBarVisibility(_listBox, ScrollBarVisibility.Disabled);
            ScrollViewer.SetVerticalScrollBarVisibility(_listBox, ScrollBarVisibility.Auto);

            // 使用 WrapPanel 实现自动换行布局
            FrameworkElementFactory wrapPanelFactory = new FrameworkElementFactory(typeof(WrapPanel));
            wrapPanelFactory.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal);
            _listBox.ItemsPanel = new ItemsPanelTemplate(wrapPanelFactory);

            // 卡片模板
            _listBox.ItemContainerStyle = CreateItemContainerStyle();
            _listBox.ItemTemplate = CreateCardTemplate();

            // A selection change pushes the chosen name into SelectedBlockName; a double-click
            // activates the selected block.
            _listBox.SelectionChanged += OnListBoxSelectionChanged;
            _listBox.MouseDoubleClick += OnListBoxMouseDoubleClick;

            root.Children.Add(_listBox);

            return root;
        }

        /// <summary>
        /// Replaces the default ListBoxItem chrome with a rounded Border named ItemBorder, so the
        /// triggers below can target it by name. Brushes and opacity are looked up as dynamic
        /// resources, so they follow the application's resource dictionaries at runtime.
        /// </summary>
        private static Style CreateItemContainerStyle()
        {
            Style style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
            style.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("Alrato.UI.TextDark")));
            style.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(0)));
            style.Setters.Add(new Setter(PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(MarginProperty, new Thickness(2)));
            // Removes the default dashed focus rectangle; keyboard focus is shown instead by the
            // focus trigger's border brush.
            style.Setters.Add(new Setter(FocusVisualStyleProperty, null));

            ControlTemplate template = new ControlTemplate(typeof(ListBoxItem));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "ItemBorder";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, Brushes.Transparent);
            border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
            border.SetValue(Border.PaddingProperty, new Thickness(2));

            // Presents the card produced by CreateCardTemplate.
            FrameworkElementFactory contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            border.AppendChild(contentPresenter);

            template.VisualTree = border;

            // MouseOver 触发器
            MultiTrigger hoverTrigger = new MultiTrigger();
            // Hover applies only to unselected, enabled items, so it never paints over the
            // selected background.
            hoverTrigger.Conditions.Add(new Condition(ListBoxItem.IsEnabledProperty, true));
            hoverTrigger.Conditions.Add(new Condition(ListBoxItem.IsSelectedProperty, false));
            hoverTrigger.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
            hoverTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Alrato.UI.ControlBackgroundHover"), "ItemBorder"));
            template.Triggers.Add(hoverTrigger);

            // Selected 触发器
            Trigger selectedTrigger = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true
            };
            // Selection is shown by both an accent border and a pressed background.
            selectedTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Alrato.UI.AccentBrush"), "ItemBorder"));
            selectedTrigger.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Alrato.UI.ControlBackgroundPressed"), "ItemBorder"));
            template.Triggers.Add(selectedTrigger);

            // Keyboard focus 触发器
            Trigger focusTrigger = new Trigger
            {
                Property = UIElement.IsKeyboardFocusedProperty,
                Value = true
            };
            // Added after the selected trigger, so when an item is both selected and focused this
            // border brush takes precedence over the accent brush.
            focusTrigger.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Alrato.UI.ControlFocusBrush"), "ItemBorder"));
            template.Triggers.Add(focusTrigger);

            // Disabled 触发器
            Trigger disabledTrigger = new Trigger
            {
                Property = UIElement.IsEnabledProperty,
                Value = false
            };
            disabledTrigger.Setters.Add(new Setter(OpacityProperty, new DynamicResourceExtension("Alrato.UI.State.DisabledOpacity")));
            template.Triggers.Add(disabledTrigger);

            style.Setters.Add(new Setter(TemplateProperty, template));

            return style;
        }

        protected override int VisualChildrenCount => 1;
        /// <summary>
        /// The index is ignored because there is exactly one child.
        /// </summary>
        protected override Visual GetVisualChild(int index) => _content;

        protected override Size MeasureOverride(Size constraint)
        {
            // Measures the content against the full constraint and reports its desired size as the
            // control's own.
            _content.Measure(constraint);
            return _content.DesiredSize;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            // The content always fills the whole arranged area.
            _content.Arrange(new Rect(arrangeBounds));
            return arrangeBounds;
        }

        // ──────────── 图块扫描 ────────────

        public void RefreshBlocks()
        {
            // Clearing first means that with no open document, or on a failure, the list ends up
            // empty or partial, and the filter and count still update below.
            _allItems.Clear();

            // MdiActiveDocument is null when no drawing is open.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null && doc.Database != null)
            {
                try
                {
                    // A read-only pass: every object is opened ForRead and the transaction is
                    // committed once the loop ends.
                    using (Transaction trans = doc.Database.TransactionManager.StartTransaction())
                    {
                        BlockTable bt = (BlockTable)trans.GetObject(doc.Database.BlockTableId, OpenMode.ForRead);
                        foreach (ObjectId id in bt)
                        {
                            BlockTableRecord btr = (BlockTableRecord)trans.GetObject(id, OpenMode.ForRead);
                            // Layout records (model and paper space) are not insertable blocks.
                            if (btr.IsLayout)
                                continue;

                            string name = btr.Name;
                            if (string.IsNullOrWhiteSpace(name))
                                continue;
                            // Anonymous records and any name beginning with an asterisk are
                            // skipped, so only named user blocks appear.
                            if (btr.IsAnonymous || name.StartsWith("*", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // A 64 by 64 icon is fetched for each block as it is read; a null
                            // result makes the card show its placeholder text.
                            ImageSource? thumb = CadBlockIconExtractor.Default.GetBlockIcon(name, 64, 64);
                            _allItems.Add(new CadBlockGalleryItem(name, thumb));
                        }
                        trans.Commit();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the scan early but is only logged; blocks added before it
                    // stay in the list.
                    Debug.WriteLine($"[CadBlockGallery] 读取图块列表失败: {ex.Message}");
                }
            }

            ApplyFilter();
        }

        /// <summary>
        /// Receives each item and the trimmed keyword, which may be empty. When set it decides
        /// every match on its own, including the empty-keyword case, in place of the default
        /// substring test.
        /// </summary>
        public Func<CadBlockGalleryItem, string, bool>? FilterPredicate { get; set; }

        /// <summary>
        /// 刷新回调。由外部提供该回调来驱动加载流程，
        /// 设置此属性后点击刷新按钮时优先于同步 RefreshBlocks()。
        /// </summary>
        public Action? RefreshAction { get; set; }

        /// <summary>
        /// Unlike RefreshBlocks this accepts any non-blank name, including duplicates and asterisk
        /// names, and fetches a 64 by 64 icon for each one. A null sequence throws.
        /// </summary>
        public void SetBlockNames(IEnumerable<string> blockNames)
        {
            if (blockNames == null)
                throw new ArgumentNullException(nameof(blockNames));

            _allItems.Clear();
            foreach (string name in blockNames)
            {
                if (string.IsNullOrWhiteSpace(name))
                    continue;
                ImageSource? thumb = CadBlockIconExtractor.Default.GetBlockIcon(name, 64, 64);
                _allItems.Add(new CadBlockGalleryItem(name, thumb));
            }
            ApplyFilter();
        }

        /// <summary>
        /// Null entries are skipped; the items are kept as given, with no icons fetched.
        /// </summary>
        public void SetItems(IEnumerable<CadBlockGalleryItem> items)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));

            _allItems.Clear();
            foreach (CadBlockGalleryItem item in items)
            {
                if (item != null)
                    _allItems.Add(item);
            }
            ApplyFilter();
        }

        /// <summary>
        /// Returns the live collection, so later refreshes show through a reference taken earlier.
        /// </summary>
        public IReadOnlyList<CadBlockGalleryItem> Items => _allItems;

        private void ApplyFilter()
        {
            // For example, typing " door " gives the keyword "door", which matches "DOOR_01"
            // because the default test is a case-insensitive substring search.
            string keyword = _searchBox?.Text?.Trim() ?? string.Empty;
            _filteredItems.Clear();
            foreach (CadBlockGalleryItem item in _allItems)
            {
                bool matches;
                if (FilterPredicate != null)
                    matches = FilterPredicate(item, keyword);
                else
                    matches = string.IsNullOrEmpty(keyword) ||
                              item.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
                if (matches)
                    _filteredItems.Add(item);
            }

            // The count reflects the filtered items, not the full set.
            if (_countText != null)
                _countText.Text = $"共 {_filteredItems.Count} 个图块";

            // If the selected block has been filtered out, the ListBox selection is cleared but
            // SelectedBlockName keeps its value, so clearing the filter selects it again.
            SyncSelectionFromProperty();
        }

        // ──────────── 事件处理 ────────────

        private void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores the change events caused by SyncSelectionFromProperty setting the selection
            // itself.
            if (_isInternalSelectionChange)
                return;

            CadBlockGalleryItem? item = _listBox.SelectedItem as CadBlockGalleryItem;
            // A null selection, from a deselect or an item being filtered out, leaves
            // SelectedBlockName unchanged.
            if (item != null)
            {
                _isInternalSelectionChange = true;
                try
                {
                    // SetCurrentValue changes the value without replacing an existing binding. The
                    // flag makes the property callback skip re-syncing the list, but
                    // SelectedBlockChanged is still raised.
                    SetCurrentValue(SelectedBlockNameProperty, item.Name);
                }
                finally
                {
                    _isInternalSelectionChange = false;
                }
            }
        }

        private void OnListBoxMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Uses the current selection rather than the card under the pointer, so a double-click
            // anywhere in the list activates whatever item is selected, if any.
            CadBlockGalleryItem? item = _listBox.SelectedItem as CadBlockGalleryItem;
            if (item != null)
                BlockActivated?.Invoke(this, item.Name);
        }

        /// <summary>
        /// Carries the activated block's name.
        /// </summary>
        public event EventHandler<string>? BlockActivated;
        /// <summary>
        /// Raised after every SelectedBlockName change, whether it comes from a click in the list
        /// or from outside.
        /// </summary>
        public event EventHandler? SelectedBlockChanged;

        private static void OnSelectedBlockNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CadBlockGallery gallery)
            {
                // Resyncs first, so handlers of SelectedBlockChanged see the list already showing
                // the new name.
                gallery.SyncSelectionFromProperty();
                gallery.SelectedBlockChanged?.Invoke(gallery, EventArgs.Empty);
            }
        }

        private void SyncSelectionFromProperty()
        {
            // Returns if the list has not been built yet, or if the change came from the list's
            // own selection handler.
            if (_isInternalSelectionChange || _listBox == null)
                return;

            string? name = SelectedBlockName;
            if (string.IsNullOrEmpty(name))
            {
                // An empty name clears the list selection.
                _listBox.SelectedIndex = -1;
                return;
            }

            // Searches only the visible, filtered items, matching case-insensitively; if names
            // differ only in case, the first one wins.
            CadBlockGalleryItem? found = _filteredItems.FirstOrDefault(x =>
                x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                _isInternalSelectionChange = true;
                try
                {
                    _listBox.SelectedItem = found;
                }
                finally
                {
                    _isInternalSelectionChange = false;
                }
            }
            else
            {
                // Unguarded, but the resulting SelectionChanged carries a null item, which the
                // handler ignores.
                _listBox.SelectedItem = null;
            }
        }

        // ──────────── DataTemplate ────────────

        private static DataTemplate CreateCardTemplate()
        {
            // Fixed card size. With the 4 margin, ItemBorder's 2 padding and 1 border, and the
            // container's 2 margin, each card takes 118 pixels across, so about 600 pixels of list
            // width fits five cards per row.
            FrameworkElementFactory borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(WidthProperty, 100.0);
            borderFactory.SetValue(HeightProperty, 96.0);
            borderFactory.SetValue(MarginProperty, new Thickness(4));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            borderFactory.SetValue(Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(225, 228, 234)));
            borderFactory.SetValue(Border.BackgroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 251, 253)));
            borderFactory.SetValue(Border.PaddingProperty, new Thickness(6));

            FrameworkElementFactory stackPanelFactory = new FrameworkElementFactory(typeof(StackPanel));
            stackPanelFactory.SetValue(StackPanel.VerticalAlignmentProperty, VerticalAlignment.Center);

            // 预览区域
            FrameworkElementFactory thumbBorder = new FrameworkElementFactory(typeof(Border));
            // The 54 box with its 1-pixel border leaves 52 inside, enough for the 50 by 50 image.
            thumbBorder.SetValue(WidthProperty, 54.0);
            thumbBorder.SetValue(HeightProperty, 54.0);
            thumbBorder.SetValue(Border.BackgroundProperty, Brushes.White);
            thumbBorder.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            thumbBorder.SetValue(Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(235, 238, 242)));
            thumbBorder.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            thumbBorder.SetValue(MarginProperty, new Thickness(0, 0, 0, 4));

            FrameworkElementFactory imageFactory = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
            imageFactory.SetValue(WidthProperty, 50.0);
            imageFactory.SetValue(HeightProperty, 50.0);
            imageFactory.SetValue(System.Windows.Controls.Image.StretchProperty, Stretch.Uniform);
            // Binds to Thumbnail, which raises PropertyChanged, so an icon assigned later replaces
            // the placeholder in place.
            imageFactory.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding("Thumbnail"));

            // A Grid overlays the image and the placeholder in the same cell.
            FrameworkElementFactory gridFactory = new FrameworkElementFactory(typeof(Grid));
            gridFactory.AppendChild(imageFactory);

            // 无图标占位
            FrameworkElementFactory noIconText = new FrameworkElementFactory(typeof(TextBlock));
            noIconText.SetValue(TextBlock.TextProperty, "无图标");
            noIconText.SetValue(TextBlock.FontSizeProperty, 11.0);
            noIconText.SetValue(TextBlock.ForegroundProperty, Brushes.DimGray);
            noIconText.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            noIconText.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            // The placeholder is collapsed by default and shown only while Thumbnail is null.
            Style noIconStyle = new Style(typeof(TextBlock));
            noIconStyle.Setters.Add(new Setter(VisibilityProperty, System.Windows.Visibility.Collapsed));
            DataTrigger dataTrigger = new DataTrigger
            {
                Binding = new System.Windows.Data.Binding("Thumbnail"),
                Value = null
            };
            dataTrigger.Setters.Add(new Setter(VisibilityProperty, System.Windows.Visibility.Visible));
            noIconStyle.Triggers.Add(dataTrigger);
            noIconText.SetValue(StyleProperty, noIconStyle);

            gridFactory.AppendChild(noIconText);
            thumbBorder.AppendChild(gridFactory);
            stackPanelFactory.AppendChild(thumbBorder);

            // 图块名称
            FrameworkElementFactory nameText = new FrameworkElementFactory(typeof(TextBlock));
            nameText.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            nameText.SetValue(TextBlock.FontSizeProperty, 11.0);
            nameText.SetValue(TextBlock.ForegroundProperty, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 45, 55)));
            nameText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            // 88 is the card's 100 width less 6 padding on each side; longer names are trimmed
            // with an ellipsis, and the full name is shown in the tooltip.
            nameText.SetValue(MaxWidthProperty, 88.0);
            nameText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
            nameText.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Name"));

            stackPanelFactory.AppendChild(nameText);
            borderFactory.AppendChild(stackPanelFactory);

            DataTemplate template = new DataTemplate
            {
                VisualTree = borderFactory
            };

            return template;
        }
    }

    /// <summary>
    /// Name is fixed at construction, while Thumbnail and IsLoading can only be set inside this
    /// assembly and notify bound views when they change.
    /// </summary>
    public sealed class CadBlockGalleryItem : System.ComponentModel.INotifyPropertyChanged
    {
        private System.Windows.Media.ImageSource? _thumbnail;
        private bool _isLoading;

        public string Name { get; }

        public System.Windows.Media.ImageSource? Thumbnail
        {
            get => _thumbnail;
            internal set => SetField(ref _thumbnail, value);
        }

        public bool IsLoading
        {
            get => _isLoading;
            internal set => SetField(ref _isLoading, value);
        }

        public CadBlockGalleryItem(string name, System.Windows.Media.ImageSource? initialThumbnail = null)
        {
            Name = name;
            _thumbnail = initialThumbnail;
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when the new value differs under the type's default equality
        /// comparer; CallerMemberName fills in the calling property's name.
        /// </summary>
        private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
        {
            if (!System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
            }
        }
    }
}
