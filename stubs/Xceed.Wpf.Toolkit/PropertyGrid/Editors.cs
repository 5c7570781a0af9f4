// Stand-in for the type editors of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit holds
// (the toolkit is not served): an editor creates its control and binds the control's value
// property to the property item's Value.
using System.Collections;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Editors;

public interface ITypeEditor
{
    FrameworkElement ResolveEditor(PropertyItem propertyItem);
}

public abstract class TypeEditor<T> : ITypeEditor where T : FrameworkElement, new()
{
    protected T Editor { get; set; } = null!;

    protected DependencyProperty ValueProperty { get; set; } = null!;

    public virtual FrameworkElement ResolveEditor(PropertyItem propertyItem)
    {
        Editor = CreateEditor();
        SetValueDependencyProperty();
        SetControlProperties(propertyItem);
        BindingOperations.SetBinding(Editor, ValueProperty, new Binding(nameof(PropertyItem.Value))
        {
            Source = propertyItem,
            Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay,
        });
        return Editor;
    }

    protected virtual T CreateEditor() => new T();

    protected abstract void SetValueDependencyProperty();

    protected virtual void SetControlProperties(PropertyItem propertyItem)
    {
    }
}

/// <summary>Text editor of properties with no more specific editor; read-only rows stay selectable.</summary>
public class TextBoxEditor : TypeEditor<System.Windows.Controls.TextBox>
{
    protected override void SetValueDependencyProperty() => ValueProperty = System.Windows.Controls.TextBox.TextProperty;

    protected override void SetControlProperties(PropertyItem propertyItem) => Editor.IsReadOnly = propertyItem.IsReadOnly;
}

public abstract class ComboBoxEditor : TypeEditor<System.Windows.Controls.ComboBox>
{
    protected override void SetValueDependencyProperty() => ValueProperty = Selector.SelectedItemProperty;

    protected override System.Windows.Controls.ComboBox CreateEditor() => new PropertyGridEditorComboBox();

    protected override void SetControlProperties(PropertyItem propertyItem)
    {
        Editor.ItemsSource = CreateItemsSource(propertyItem);
        Editor.IsEnabled = !propertyItem.IsReadOnly;
    }

    protected abstract IEnumerable? CreateItemsSource(PropertyItem propertyItem);
}
