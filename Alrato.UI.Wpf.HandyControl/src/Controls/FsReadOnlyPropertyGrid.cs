/*
 * Shows every property of the selected object as read-only, copyable text. CreatePropertyItem
 * marks each row read-only and swaps in a TextBox editor whose style key comes from
 * TextEditorStyleKey, which a subclass can override to restyle all rows.
 */
using System.Windows;
using global::HandyControl.Controls;
using System.Windows.Controls;
using System.Windows.Data;
 
namespace Alrato.UI.Wpf.HandyControl.Controls;
 
/// <summary>
/// HandyControl PropertyGrid 只读视图。
/// 覆盖 CreatePropertyItem 强制只读。
/// </summary>
public class FsReadOnlyPropertyGrid : PropertyGrid
{
    /// <summary>文本只读行的编辑器样式键。</summary>
    protected virtual string TextEditorStyleKey => "Alrato.UI.TextBox";
 
    static FsReadOnlyPropertyGrid()
    {
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(FsReadOnlyPropertyGrid), new FrameworkPropertyMetadata(typeof(FsReadOnlyPropertyGrid)));
    }
 
    protected override PropertyItem CreatePropertyItem(System.ComponentModel.PropertyDescriptor propertyDescriptor)
    {
        var item = base.CreatePropertyItem(propertyDescriptor);
        item.IsReadOnly = true;
        item.Editor = new ReadOnlyPropertyEditor(TextEditorStyleKey);
        return item;
    }
 
    /// <summary>
    /// 只读编辑器:显示为 TextBox(IsReadOnly=true + Style)的可复制文本。
    /// </summary>
    private sealed class ReadOnlyPropertyEditor : PropertyEditorBase
    {
        private readonly string _styleKey;
 
        public ReadOnlyPropertyEditor(string styleKey) => _styleKey = styleKey;
 
        public override FrameworkElement CreateElement(PropertyItem propertyItem)
        {
            var text = new System.Windows.Controls.TextBox
            {
                IsReadOnly = true,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center
            };
            // A dynamic resource lookup, so the style follows theme changes, and a missing key
            // just leaves the default TextBox look.
            text.SetResourceReference(FrameworkElement.StyleProperty, _styleKey);
            return text;
        }
 
        public override DependencyProperty GetDependencyProperty()
            => System.Windows.Controls.TextBox.TextProperty;
 
        /// <summary>
        /// The binding is one way, so nothing typed or pasted into the box is written back to the
        /// property.
        /// </summary>
        public override BindingMode GetBindingMode(PropertyItem propertyItem) => BindingMode.OneWay;
    }
}
