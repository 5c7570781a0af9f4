/*
 * Extends the HandyControl property grid with a grid-wide IsReadOnly switch and picks each row's
 * editor. CreatePropertyItem sends plain properties to TypedPropertyEditor and wraps editors named
 * by an EditorAttribute. Both paths then call BindEditorInput, which either locks the control by
 * the row's own read-only flag or ties it to IsReadOnly.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using global::HandyControl.Controls;
 
namespace Alrato.UI.Wpf.HandyControl.Controls;
 
public class FsPropertyGrid : PropertyGrid
{
    /// <summary>
    /// Editors bind to this one way, so toggling it locks or unlocks rows already on screen.
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(
            nameof(IsReadOnly),
            typeof(bool),
            typeof(FsPropertyGrid),
            new PropertyMetadata(false));
 
    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }
 
    static FsPropertyGrid()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FsPropertyGrid),
            new FrameworkPropertyMetadata(typeof(FsPropertyGrid)));
    }
 
    protected override PropertyItem CreatePropertyItem(PropertyDescriptor descriptor)
    {
        var item = base.CreatePropertyItem(descriptor);
        item.PropertyDescriptor = descriptor;
        // A property naming its own editor keeps the base grid's choice; the wrapper only adds the
        // read-only binding.
        if (descriptor.Attributes[typeof(EditorAttribute)] is EditorAttribute editor
            && !string.IsNullOrEmpty(editor.EditorTypeName))
        {
            item.Editor = new CustomEditor(this, item.Editor);
            return item;
        }
        item.Editor = new Editors.TypedPropertyEditor(this, descriptor, item);
        return item;
    }
 
    internal void BindEditorInput(FrameworkElement element, PropertyItem item, bool textReadOnly = false)
    {
        // Text boxes lock through TextBox.IsReadOnly so their text stays selectable; other
        // controls are disabled through IsEnabled.
        var property = textReadOnly ? System.Windows.Controls.TextBox.IsReadOnlyProperty : UIElement.IsEnabledProperty;
        // A read-only row is fixed once, and textReadOnly doubles as the value, giving either
        // TextBox.IsReadOnly true or IsEnabled false.
        if (item.IsReadOnly)
        {
            element.SetValue(property, textReadOnly);
            return;
        }
        // Otherwise the control follows the grid, inverted for IsEnabled: grid IsReadOnly true
        // gives IsEnabled false.
        element.SetBinding(property, new Binding(nameof(IsReadOnly))
        {
            Source = this,
            Mode = BindingMode.OneWay,
            Converter = textReadOnly ? null : InverseBooleanConverter.Instance
        });
    }
 
    private sealed class InverseBooleanConverter : IValueConverter
    {
        internal static readonly InverseBooleanConverter Instance = new();
        /// <summary>
        /// Anything other than boolean true, null included, becomes true.
        /// </summary>
        public object Convert(object value, Type type, object parameter, CultureInfo culture) =>
            !(value is bool boolean && boolean);
        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) =>
            Binding.DoNothing;
    }
 
    private sealed class CustomEditor : PropertyEditorBase
    {
        private readonly FsPropertyGrid _owner;
        private readonly PropertyEditorBase _inner;
 
        internal CustomEditor(FsPropertyGrid owner, PropertyEditorBase inner)
        {
            _owner = owner;
            _inner = inner;
        }
 
        /// <summary>
        /// Builds the inner editor's control, then applies the read-only binding to it.
        /// </summary>
        public override FrameworkElement CreateElement(PropertyItem item)
        {
            var element = _inner.CreateElement(item);
            _owner.BindEditorInput(element, item);
            return element;
        }
 
        public override DependencyProperty GetDependencyProperty() => _inner.GetDependencyProperty();
 
        public override void CreateBinding(PropertyItem item, DependencyObject element) =>
            _inner.CreateBinding(item, element);
    }
}
