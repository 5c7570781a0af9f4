/*
 * Code-behind for the text style control. Grid text boxes stay read-only until double-clicked,
 * then take an editable look and go back to read-only when they lose focus. The extract button
 * lists the drawing's existing text styles from TextStyleManager in its own context menu, with one
 * TextStyleMenuItem per style name and ObjectId.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.Common.TextStyleManage.Models;
using SoldaTor.CAD.Common.TextStyleManage.Utils;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using SoldaTor.CAD.Kit.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Linq;

namespace SoldaTor.CAD.Kit.Features.DrawingManage.Controls;

public partial class TextStyleManageControl
{
    public TextStyleManageControl()
    {
        AcadSubWindowUtils.SetTheme(this);
        InitializeComponent();
    }

    private void TextBoxInGridEdit_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.IsReadOnly = false;
            // SetResourceReference keeps the background tied to the theme resource, so it follows
            // a theme change while the box is being edited.
            textBox.SetResourceReference(TextBox.BackgroundProperty, "Lt.InputBackground");
            textBox.Focus();
        }
    }

    private void TextBoxInGridEdit_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            textBox.IsReadOnly = true;
            textBox.Background = Brushes.Transparent;
        }
    }

    private void ButtonTiQu_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        var styles = TextStyleManager.GetExistStyles();
        // When there are no styles, the menu is not opened at all.
        if (styles.Count == 0)
            return;

        var menuItems = styles.Keys
            .Select(key => new TextStyleMenuItem { TextStyleName = key, ObjectId = styles[key] })
            .ToList();

        button.ContextMenu.ItemsSource = menuItems;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Marking right-button up as handled stops WPF from opening the context menu on a right click,
    /// so the menu is reached only through the click handler above.
    /// </summary>
    private void ButtonTiQu_MouseRightButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        e.Handled = true;
    }

    private void ButtonTiQu_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // 防止右键触发其他逻辑
        e.Handled = true;
    }
}
