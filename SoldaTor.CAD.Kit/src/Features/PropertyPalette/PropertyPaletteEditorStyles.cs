/*
 * Builds a resource dictionary that holds only three control styles, copied by key from the shared
 * Controls.xaml theme dictionary. The palette's own layout can then use those styles without
 * merging the whole theme.
 */
using System;
using System.Windows;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>
    /// 特性面板自有布局使用的 Lt 控件样式资源。
    /// </summary>
    public sealed class PropertyPaletteEditorStyles : ResourceDictionary
    {
        /// <summary>
        /// 初始化特性面板样式资源。
        /// </summary>
        public PropertyPaletteEditorStyles()
        {
            var parent = new ResourceDictionary
            {
                Source = new Uri(
                    "/SoldaTor.UI.Wpf;component/Themes/Controls.xaml",
                    UriKind.Relative),
            };

            foreach (var key in new object[]
            {
                "Lt.ComboBox",
                "Lt.Button",
                "Lt.CheckBox",
            })
            {
                Add(key, parent[key]);
            }
        }
    }
}
