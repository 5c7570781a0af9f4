// Stand-in for HandyControl.Controls.PropertyGrid (HandyControl is not served): lists the browsable
// properties of SelectedObject, one PropertyItem per property, each showing the element its editor
// creates. No search box, sorting or category headers.
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace HandyControl.Controls;

public class PropertyGrid : ItemsControl
{
    public static readonly DependencyProperty SelectedObjectProperty =
        DependencyProperty.Register(
            nameof(SelectedObject), typeof(object), typeof(PropertyGrid),
            new PropertyMetadata(null, (d, _) => ((PropertyGrid)d).UpdateItems()));

    public object? SelectedObject
    {
        get => GetValue(SelectedObjectProperty);
        set => SetValue(SelectedObjectProperty, value);
    }

    /// <summary>
    /// A row for the property: read-only when the descriptor is, edited by the descriptor's
    /// [Editor] when that names a PropertyEditorBase, else by a text box.
    /// </summary>
    protected virtual PropertyItem CreatePropertyItem(PropertyDescriptor propertyDescriptor)
    {
        var editorType = propertyDescriptor.Attributes[typeof(EditorAttribute)] is EditorAttribute editor
            && !string.IsNullOrEmpty(editor.EditorTypeName)
            ? System.Type.GetType(editor.EditorTypeName)
            : null;
        return new PropertyItem
        {
            PropertyDescriptor = propertyDescriptor,
            PropertyName = propertyDescriptor.Name,
            DisplayName = propertyDescriptor.DisplayName,
            Value = SelectedObject,
            IsReadOnly = propertyDescriptor.IsReadOnly,
            Editor = editorType is not null && typeof(PropertyEditorBase).IsAssignableFrom(editorType)
                ? (PropertyEditorBase)System.Activator.CreateInstance(editorType)
                : new PlainTextPropertyEditor(),
        };
    }

    private void UpdateItems()
    {
        Items.Clear();
        if (SelectedObject is null) return;
        foreach (var descriptor in TypeDescriptor.GetProperties(SelectedObject)
                     .Cast<PropertyDescriptor>().Where(descriptor => descriptor.IsBrowsable))
        {
            var item = CreatePropertyItem(descriptor);
            item.InitElement();
            Items.Add(item);
        }
    }

    private sealed class PlainTextPropertyEditor : PropertyEditorBase
    {
        public override FrameworkElement CreateElement(PropertyItem propertyItem) =>
            new System.Windows.Controls.TextBox { IsReadOnly = propertyItem.IsReadOnly };

        public override DependencyProperty GetDependencyProperty() => System.Windows.Controls.TextBox.TextProperty;
    }
}
