/*
 * Shows a modal, fixed-size prompt centred on the owner window with three buttons, and returns the
 * pressed button's code: 1 to save and close, 2 to discard and close, 0 to keep editing.
 */
using System.Windows;
using System.Windows.Controls;

namespace Alrato.CAD.Kit.Text.Editing.Views;

internal static class TextClosePrompt
{
    internal static int Choose(Window owner)
    {
        var dialog = new Window { Owner = owner, Title = "关闭文字工具", Width = 440, Height = 150, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "当前操作尚未应用，请选择：", Margin = new Thickness(0, 0, 0, 12) });
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Stays 0 if the window is closed without a button click, so closing it counts as keep
        // editing.
        var choice = 0;
        foreach (var option in new[] { (1, "保存并关闭"), (2, "放弃并关闭"), (0, "继续编辑") })
        {
            // Escape is tied to the code-0 button, which leaves the result at 0 in every case.
            var button = new Button { Content = option.Item2, Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0), IsCancel = option.Item1 == 0 };
            // Setting DialogResult closes the modal window, so ShowDialog returns right after a
            // click.
            button.Click += (_, _) => { choice = option.Item1; dialog.DialogResult = true; };
            buttons.Children.Add(button);
        }
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.ShowDialog();
        return choice;
    }
}
