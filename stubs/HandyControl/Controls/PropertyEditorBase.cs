// Stand-in for HandyControl.Controls.PropertyEditorBase (HandyControl is not served): builds the
// element that edits one property and binds it to the property of the owning object.
using System.Windows;
using System.Windows.Data;

namespace HandyControl.Controls;

public abstract class PropertyEditorBase
{
    public abstract FrameworkElement CreateElement(PropertyItem propertyItem);

    /// <summary>The element property bound to the edited property.</summary>
    public abstract DependencyProperty GetDependencyProperty();

    /// <summary>Binds GetDependencyProperty() of the element to the property of the owning object.</summary>
    public virtual void CreateBinding(PropertyItem propertyItem, DependencyObject element) =>
        BindingOperations.SetBinding(element, GetDependencyProperty(), new Binding(propertyItem.PropertyName)
        {
            Source = propertyItem.Value,
            Mode = GetBindingMode(propertyItem),
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });

    /// <summary>One way for a read-only row, else two way.</summary>
    public virtual BindingMode GetBindingMode(PropertyItem propertyItem) =>
        propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
}
