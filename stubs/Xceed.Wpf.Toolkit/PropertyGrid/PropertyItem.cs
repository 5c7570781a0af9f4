// Stand-in for the property items of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds
// (the toolkit is not served): one row of the property grid, holding the property's value (bound
// two way to the property of the selected object) and the editor element shown beside its name.
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid;

/// <summary>A node of the property tree: the grid or a property item.</summary>
public interface IPropertyContainer
{
}

/// <summary>How a descriptor reaches the object that owns the property value.</summary>
public sealed class DescriptorDefinition
{
    internal DescriptorDefinition(PropertyDescriptor descriptor) => PropertyDescriptor = descriptor;

    public PropertyDescriptor PropertyDescriptor { get; }

    /// <summary>The owner the descriptor reports for an ICustomTypeDescriptor, else the instance itself.</summary>
    public object? GetValueInstance(object? instance) =>
        instance is ICustomTypeDescriptor custom ? custom.GetPropertyOwner(PropertyDescriptor) ?? instance : instance;
}

public abstract class PropertyItemBase : Control, IPropertyContainer
{
    public static readonly DependencyProperty EditorProperty =
        DependencyProperty.Register(nameof(Editor), typeof(FrameworkElement), typeof(PropertyItemBase),
            new PropertyMetadata(null, (d, _) => ((PropertyItemBase)d).UpdateLayoutRow()));

    public static readonly DependencyProperty DisplayNameProperty =
        DependencyProperty.Register(nameof(DisplayName), typeof(string), typeof(PropertyItemBase),
            new PropertyMetadata(string.Empty, (d, _) => ((PropertyItemBase)d).UpdateLayoutRow()));

    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(nameof(IsReadOnly), typeof(bool), typeof(PropertyItemBase), new PropertyMetadata(false));

    private readonly ContentPresenter _row = new();

    protected PropertyItemBase()
    {
        AddVisualChild(_row);
    }

    public FrameworkElement? Editor
    {
        get => (FrameworkElement?)GetValue(EditorProperty);
        set => SetValue(EditorProperty, value);
    }

    public string DisplayName
    {
        get => (string)GetValue(DisplayNameProperty);
        set => SetValue(DisplayNameProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>The grid or item this item belongs to.</summary>
    public IPropertyContainer? ParentNode { get; internal set; }

    /// <summary>Width of the name column.</summary>
    internal double NameWidth { get; set; } = 150;

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _row;

    protected override Size MeasureOverride(Size constraint)
    {
        _row.Measure(constraint);
        return _row.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _row.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    /// <summary>Name on the left, editor filling the rest.</summary>
    private void UpdateLayoutRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        var name = new TextBlock { Text = DisplayName, Width = NameWidth, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        DockPanel.SetDock(name, Dock.Left);
        row.Children.Add(name);
        if (Editor is { } editor)
        {
            if (editor.Parent is Panel oldPanel) oldPanel.Children.Remove(editor);
            row.Children.Add(editor);
        }
        _row.Content = row;
    }
}

public class CustomPropertyItem : PropertyItemBase
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(object), typeof(CustomPropertyItem),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public object? Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }
}

public class PropertyItem : CustomPropertyItem
{
    /// <summary>Set by an editor whose input is invalid, so the grid can mark the row.</summary>
    public static readonly DependencyProperty IsInvalidProperty =
        DependencyProperty.Register(nameof(IsInvalid), typeof(bool), typeof(PropertyItem), new PropertyMetadata(false));

    internal PropertyItem(PropertyDescriptor descriptor, object instance, IPropertyContainer parent, bool readOnly)
    {
        PropertyDescriptor = descriptor;
        DescriptorDefinition = new DescriptorDefinition(descriptor);
        Instance = instance;
        ParentNode = parent;
        DisplayName = descriptor.DisplayName;
        IsReadOnly = readOnly || descriptor.IsReadOnly;
        SetBinding(ValueProperty, new Binding(descriptor.Name)
        {
            Source = DescriptorDefinition.GetValueInstance(instance),
            Mode = IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            ValidatesOnExceptions = true,
            ValidatesOnDataErrors = true,
        });
    }

    public bool IsInvalid
    {
        get => (bool)GetValue(IsInvalidProperty);
        set => SetValue(IsInvalidProperty, value);
    }

    public PropertyDescriptor PropertyDescriptor { get; }

    public DescriptorDefinition DescriptorDefinition { get; }

    public string PropertyName => PropertyDescriptor.Name;

    public Type PropertyType => PropertyDescriptor.PropertyType;

    /// <summary>The selected object the property belongs to.</summary>
    public object Instance { get; }

    /// <summary>The first validation error of the value binding, if any.</summary>
    public ValidationResult ValidateSourceValue()
    {
        GetBindingExpression(ValueProperty)?.ValidateWithoutUpdate();
        var error = Validation.GetErrors(this).FirstOrDefault();
        return error is null ? ValidationResult.ValidResult : new ValidationResult(false, error.ErrorContent);
    }
}
