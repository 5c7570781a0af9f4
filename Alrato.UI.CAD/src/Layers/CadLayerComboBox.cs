/*
 * A WPF combo box that lists CAD layers and keeps a selected layer name in step with the selected
 * item. Layers come from an ICadLayerSnapshotProvider on first load and each time the drop-down
 * opens. SyncLayers rebuilds the private item list, and SyncSelectionWithName then picks the item
 * whose name matches without regard to case. When the name matches no layer and AllowMissingLayer
 * is true, a placeholder item is added so the name stays visible and selected. The flag
 * _isInternalSelectionChange is shared by these paths and stops selection changes made by the
 * control itself from being written back into SelectedLayerName or synced again.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Alrato.UI.CAD.Values;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Alrato.UI.CAD.Layers;

public class CadLayerComboBox : ComboBox
{
    /// <summary>
    /// Re-entrancy guard: while it is true, SelectionChanged does not write SelectedLayerName and
    /// name changes do not trigger a resync, so the two properties cannot keep feeding each other.
    /// </summary>
    private bool _isInternalSelectionChange;
    /// <summary>
    /// The constructor assigns this list as ItemsSource, and every refresh, placeholder and removal
    /// edits it in place, so replacing ItemsSource from outside would stop those edits from
    /// showing.
    /// </summary>
    private readonly ObservableCollection<CadLayerItem> _itemsSource = new();

    // ==========================================
    // 依赖属性 (Dependency Properties)
    // ==========================================
    
    public static readonly DependencyProperty SelectedLayerNameProperty = DependencyProperty.Register(
        nameof(SelectedLayerName), typeof(string), typeof(CadLayerComboBox), 
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedLayerNameChanged));

    /// <summary>
    /// Defaults to true; changing it either way reruns UpdateMissingPolicy, so placeholders are
    /// dropped or re-created for the current name.
    /// </summary>
    public static readonly DependencyProperty AllowMissingLayerProperty = DependencyProperty.Register(
        nameof(AllowMissingLayer), typeof(bool), typeof(CadLayerComboBox), 
        new PropertyMetadata(true, (d, _) => ((CadLayerComboBox)d).UpdateMissingPolicy()));

    /// <summary>
    /// When unset, the shared CadLayerSnapshotProvider.Default is used; RefreshLayers also falls
    /// back to it if the value is set to null.
    /// </summary>
    public static readonly DependencyProperty SnapshotProviderProperty = DependencyProperty.Register(
        nameof(SnapshotProvider), typeof(ICadLayerSnapshotProvider), typeof(CadLayerComboBox), 
        new PropertyMetadata(CadLayerSnapshotProvider.Default));

    static CadLayerComboBox()
    {
        // Reuses the stock ComboBox style, so this subclass looks like a plain combo box without
        // its own theme entry.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(CadLayerComboBox), 
            new FrameworkPropertyMetadata(typeof(ComboBox)));
    }

    public CadLayerComboBox()
    {
        ItemsSource = _itemsSource;
        // Lets keyboard type-ahead match items by their Name property.
        TextSearch.SetTextPath(this, nameof(CadLayerItem.Name));
        ItemTemplate = CreateDefaultItemTemplate();
        
        // Layers are first loaded on Loaded, and selections the user makes reach SelectedLayerName
        // through SelectionChanged.
        Loaded += OnLoaded;
        SelectionChanged += OnInternalSelectionChanged;
    }

    // ==========================================
    // 公开属性 (Properties)
    // ==========================================
    
    public string SelectedLayerName
    {
        get => (string)GetValue(SelectedLayerNameProperty);
        set => SetValue(SelectedLayerNameProperty, value);
    }

    public bool AllowMissingLayer
    {
        get => (bool)GetValue(AllowMissingLayerProperty);
        set => SetValue(AllowMissingLayerProperty, value);
    }

    public ICadLayerSnapshotProvider SnapshotProvider
    {
        get => (ICadLayerSnapshotProvider)GetValue(SnapshotProviderProperty);
        set => SetValue(SnapshotProviderProperty, value);
    }

    // ==========================================
    // 核心工作流 (Refresh & Sync)
    // ==========================================
    
    public void RefreshLayers()
    {
        var provider = SnapshotProvider ?? CadLayerSnapshotProvider.Default;
        // No token is passed, so the provider reads whichever drawing is active; any exception it
        // throws reaches the caller, including the drop-down opening path.
        var snapshotLayers = provider.GetLayersSnapshot();
        // The current name is passed so the rebuilt list selects it again, or adds a placeholder
        // for it.
        SyncLayers(snapshotLayers, SelectedLayerName);
    }

    protected override void OnDropDownOpened(System.EventArgs e)
    {
        base.OnDropDownOpened(e);
        // Reloading on every opening keeps the list in step with layers added, removed or changed
        // in the drawing since the last load.
        RefreshLayers();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // All returns true on an empty list, so the first load always refreshes; a list holding
        // only placeholders, for example from a name bound before loading, also triggers a
        // refresh.
        if (_itemsSource.All(item => item.IsMissing))
        {
            RefreshLayers();
        }
    }

    private static void OnSelectedLayerNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only outside changes are handled; a name written by OnInternalSelectionChanged arrives
        // with the flag set and is ignored, which breaks the name-to-item-to-name loop.
        if (d is CadLayerComboBox control && !control._isInternalSelectionChange)
        {
            control._isInternalSelectionChange = true;
            try
            {
                control.SyncSelectionWithName((string?)e.NewValue);
            }
            finally
            {
                control._isInternalSelectionChange = false;
            }
        }
    }

    private void UpdateMissingPolicy()
    {
        // The old flag value is saved and restored rather than cleared, so this can run inside
        // another guarded sync without ending its guard early.
        bool previous = _isInternalSelectionChange;
        _isInternalSelectionChange = true;
        try
        {
            if (!AllowMissingLayer)
            {
                // ToArray takes the matches first because removing from the collection while
                // enumerating it would throw.
                var missingItems = _itemsSource.Where(item => item.IsMissing).ToArray();
                foreach (var missing in missingItems)
                    _itemsSource.Remove(missing);
            }
            // With placeholders gone, the name may match nothing and the selection becomes null,
            // but the guard leaves SelectedLayerName unchanged; when the policy is turned back on,
            // this call adds a placeholder again.
            SyncSelectionWithName(SelectedLayerName);
        }
        finally
        {
            _isInternalSelectionChange = previous;
        }
    }

    private void OnInternalSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInternalSelectionChange) return;

        // A null selection leaves SelectedLayerName as it was; only a real item writes its name
        // back.
        if (SelectedItem is CadLayerItem selectedItem)
        {
            _isInternalSelectionChange = true;
            try
            {
                // 使用 SetCurrentValue 防止覆盖外部绑定,确保双向绑定安全
                SetCurrentValue(SelectedLayerNameProperty, selectedItem.Name);
            }
            finally
            {
                _isInternalSelectionChange = false;
            }
        }
    }

    private void SyncLayers(IEnumerable<CadLayerItem> layers, string? targetLayerName)
    {
        _isInternalSelectionChange = true;
        try
        {
            // Clearing drops the current selection and raises SelectionChanged, which the guard
            // set above keeps from blanking SelectedLayerName.
            _itemsSource.Clear();

            string targetName = targetLayerName ?? string.Empty;
            bool found = false;

            foreach (var layer in layers)
            {
                _itemsSource.Add(layer);
                // Case-insensitive, so a target of "wall" counts as found when the drawing has
                // "WALL".
                if (string.Equals(layer.Name, targetName, System.StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                }
            }

            // The placeholder is added here, after the real layers, so SyncSelectionWithName below
            // finds it instead of adding a second one; blank names get no placeholder.
            if (!found && !string.IsNullOrWhiteSpace(targetName) && AllowMissingLayer)
            {
                var missingItem = CadLayerItem.CreateMissing(targetName);
                _itemsSource.Add(missingItem);
            }

            SyncSelectionWithName(targetName);
        }
        finally
        {
            _isInternalSelectionChange = false;
        }
    }

    private void SyncSelectionWithName(string? targetName)
    {
        // Null, empty or whitespace-only names clear the selection.
        if (string.IsNullOrWhiteSpace(targetName))
        {
            // SetCurrentValue keeps any binding on SelectedItem instead of replacing it with a
            // local value.
            SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, null);
            return;
        }

        // The first case-insensitive match wins; for example, a target of "Wall" among items "0"
        // and "WALL" selects "WALL", while SelectedLayerName keeps "Wall".
        var selected = _itemsSource.FirstOrDefault(
            l => string.Equals(l.Name, targetName, System.StringComparison.OrdinalIgnoreCase));

        if (selected != null)
        {
            SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, selected);
        }
        else if (AllowMissingLayer)
        {
            // Reached when a name set from outside is not in the list; the placeholder is appended
            // so it can be selected like a real layer.
            var missingItem = CadLayerItem.CreateMissing(targetName);
            _itemsSource.Add(missingItem);
            SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, missingItem);
        }
        else
        {
            SetCurrentValue(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, null);
        }
    }

    // ==========================================
    // UI 模板构建器 (Layer Template)
    // ==========================================
    
    private static DataTemplate CreateDefaultItemTemplate()
    {
        // Builds the item template in code as a DockPanel whose tooltip and automation name show
        // the full details text.
        var root = new FrameworkElementFactory(typeof(DockPanel));
        root.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(CadLayerItem.DetailsText)));
        root.SetBinding(System.Windows.Automation.AutomationProperties.NameProperty, new Binding(nameof(CadLayerItem.DetailsText)));

        // Color Indicator
        var colorIndicator = new FrameworkElementFactory(typeof(Border));
        // The name lets the trigger below target this swatch.
        colorIndicator.Name = "LayerColor";
        colorIndicator.SetValue(FrameworkElement.WidthProperty, 12.0);
        colorIndicator.SetValue(FrameworkElement.HeightProperty, 12.0);
        colorIndicator.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        colorIndicator.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        colorIndicator.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        colorIndicator.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(80, 128, 128, 128)));
        colorIndicator.SetBinding(Border.BackgroundProperty, new Binding(nameof(CadLayerItem.DisplayBrush)));
        colorIndicator.SetValue(DockPanel.DockProperty, Dock.Left);
        root.AppendChild(colorIndicator);

        // Status Text
        var statusText = new FrameworkElementFactory(typeof(TextBlock));
        statusText.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadLayerItem.StatusSummary)));
        // A resource reference, so the muted colour follows theme changes at run time.
        statusText.SetResourceReference(TextBlock.ForegroundProperty, "Alrato.UI.TextMuted");
        statusText.SetValue(TextBlock.FontSizeProperty, 11.0);
        statusText.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
        statusText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Docked right and added before the name, so the name, as the last DockPanel child, fills
        // the width that is left and trims with an ellipsis.
        statusText.SetValue(DockPanel.DockProperty, Dock.Right);
        root.AppendChild(statusText);

        // Layer Name
        var nameText = new FrameworkElementFactory(typeof(TextBlock));
        nameText.SetBinding(TextBlock.TextProperty, new Binding(nameof(CadLayerItem.Name)));
        nameText.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        nameText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        root.AppendChild(nameText);

        var template = new DataTemplate { VisualTree = root };
        
        var missingTrigger = new DataTrigger
        {
            Binding = new Binding(nameof(CadLayerItem.IsMissing)),
            Value = true
        };
        // Hides the colour swatch for placeholder items, which have no layer colour from the
        // drawing.
        missingTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed, "LayerColor"));
        
        template.Triggers.Add(missingTrigger);
        return template;
    }
}
