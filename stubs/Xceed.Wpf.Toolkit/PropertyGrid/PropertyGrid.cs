// Stand-in for the PropertyGrid of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds
// (the toolkit is not served): one PropertyItem per browsable property of SelectedObject, in
// category order when IsCategorized. Each item gets the editor its [Editor] attribute names, else
// one chosen from the property type; PreparePropertyItem may replace it. No search box or summary.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Alrato.UI.Wpf.Toolkit.PropertyGrid.Attributes;
using Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid;

public class PropertyItemEventArgs : RoutedEventArgs
{
    public PropertyItemEventArgs(RoutedEvent routedEvent, object source, PropertyItemBase propertyItem, object item)
        : base(routedEvent, source)
    {
        PropertyItem = propertyItem;
        Item = item;
    }

    public PropertyItemBase PropertyItem { get; }

    public object Item { get; }
}

public delegate void PropertyItemEventHandler(object sender, PropertyItemEventArgs e);

public class PropertyGrid : Control, IPropertyContainer
{
    public static readonly DependencyProperty SelectedObjectProperty =
        DependencyProperty.Register(nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, _) => ((PropertyGrid)d).UpdateItems()));

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(PropertyGrid),
            new PropertyMetadata(false, (d, _) => ((PropertyGrid)d).UpdateItems()));

    public static readonly DependencyProperty IsCategorizedProperty =
        DependencyProperty.Register(nameof(IsCategorized), typeof(bool), typeof(PropertyGrid),
            new PropertyMetadata(true, (d, _) => ((PropertyGrid)d).UpdateItems()));

    public static readonly DependencyProperty NameColumnWidthProperty =
        DependencyProperty.Register(nameof(NameColumnWidth), typeof(double), typeof(PropertyGrid),
            new PropertyMetadata(150d, (d, _) => ((PropertyGrid)d).UpdateItems()));

    /// <summary>Carried for the callers; the stand-in draws no search box.</summary>
    public static readonly DependencyProperty ShowSearchBoxProperty =
        DependencyProperty.Register(nameof(ShowSearchBox), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(true));

    /// <summary>Carried for the callers; the stand-in draws no summary.</summary>
    public static readonly DependencyProperty ShowSummaryProperty =
        DependencyProperty.Register(nameof(ShowSummary), typeof(bool), typeof(PropertyGrid), new PropertyMetadata(true));

    public static readonly RoutedEvent PreparePropertyItemEvent =
        EventManager.RegisterRoutedEvent(nameof(PreparePropertyItem), RoutingStrategy.Bubble,
            typeof(PropertyItemEventHandler), typeof(PropertyGrid));

    private readonly StackPanel _items = new();
    private readonly ScrollViewer _scroller;

    public PropertyGrid()
    {
        _scroller = new ScrollViewer { Content = _items, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AddVisualChild(_scroller);
    }

    public object? SelectedObject
    {
        get => GetValue(SelectedObjectProperty);
        set => SetValue(SelectedObjectProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public bool IsCategorized
    {
        get => (bool)GetValue(IsCategorizedProperty);
        set => SetValue(IsCategorizedProperty, value);
    }

    public double NameColumnWidth
    {
        get => (double)GetValue(NameColumnWidthProperty);
        set => SetValue(NameColumnWidthProperty, value);
    }

    public bool ShowSearchBox
    {
        get => (bool)GetValue(ShowSearchBoxProperty);
        set => SetValue(ShowSearchBoxProperty, value);
    }

    public bool ShowSummary
    {
        get => (bool)GetValue(ShowSummaryProperty);
        set => SetValue(ShowSummaryProperty, value);
    }

    public event PropertyItemEventHandler PreparePropertyItem
    {
        add => AddHandler(PreparePropertyItemEvent, value);
        remove => RemoveHandler(PreparePropertyItemEvent, value);
    }

    /// <summary>
    /// Pushes every item's pending value to its property; false when any item is invalid or its
    /// property refused the value.
    /// </summary>
    public bool TryCommitCurrentEdits()
    {
        bool valid = true;
        foreach (var item in _items.Children.OfType<PropertyItem>())
        {
            var expression = item.GetBindingExpression(CustomPropertyItem.ValueProperty);
            if (expression?.IsDirty == true) expression.UpdateSource();
            valid &= !item.IsInvalid && item.ValidateSourceValue().IsValid;
        }
        return valid;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _scroller;

    protected override Size MeasureOverride(Size constraint)
    {
        _scroller.Measure(constraint);
        return _scroller.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _scroller.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    private void UpdateItems()
    {
        _items.Children.Clear();
        if (SelectedObject is not { } selected) return;
        var properties = TypeDescriptor.GetProperties(selected).Cast<PropertyDescriptor>()
            .Where(descriptor => descriptor.IsBrowsable).ToList();
        if (IsCategorized)
        {
            // Categories named by [CategoryOrder] come first in that order, then the rest by name.
            var order = TypeDescriptor.GetAttributes(selected).OfType<CategoryOrderAttribute>()
                .ToDictionary(attribute => attribute.Name, attribute => attribute.Order);
            foreach (var category in properties.GroupBy(descriptor => descriptor.Category ?? string.Empty)
                         .OrderBy(group => order.TryGetValue(group.Key, out int index) ? index : int.MaxValue)
                         .ThenBy(group => group.Key))
            {
                _items.Children.Add(new TextBlock { Text = category.Key, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 2) });
                // Properties marked [PropertyOrder] keep that order; the rest follow as declared.
                foreach (var descriptor in category.OrderBy(descriptor =>
                             descriptor.Attributes[typeof(PropertyOrderAttribute)] is PropertyOrderAttribute attribute ? attribute.Order : int.MaxValue))
                    AddItem(descriptor, selected);
            }
        }
        else
        {
            foreach (var descriptor in properties.OrderBy(descriptor => descriptor.DisplayName)) AddItem(descriptor, selected);
        }
    }

    private void AddItem(PropertyDescriptor descriptor, object selected)
    {
        var item = new PropertyItem(descriptor, selected, this, IsReadOnly) { NameWidth = NameColumnWidth };
        item.Editor = CreateDefaultEditor(item).ResolveEditor(item);
        _items.Children.Add(item);
        RaiseEvent(new PropertyItemEventArgs(PreparePropertyItemEvent, this, item, selected));
    }

    private static ITypeEditor CreateDefaultEditor(PropertyItem item)
    {
        if (item.PropertyDescriptor.Attributes[typeof(EditorAttribute)] is EditorAttribute attribute
            && Type.GetType(attribute.EditorTypeName) is { } editorType
            && typeof(ITypeEditor).IsAssignableFrom(editorType))
            return (ITypeEditor)Activator.CreateInstance(editorType);
        var type = Nullable.GetUnderlyingType(item.PropertyType) ?? item.PropertyType;
        if (type == typeof(bool)) return new CheckBoxEditor();
        if (type == typeof(Color)) return new ColorPickerEditor();
        if (type.IsEnum)
            return type.IsDefined(typeof(FlagsAttribute), false) ? new EnumCheckComboBoxEditor() : new EnumComboBoxEditor();
        return new TextBoxEditor();
    }
}
