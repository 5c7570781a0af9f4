/*
 * Shows the modal prompts and file pickers that the resource editor requests through
 * IResourceEditorDialogs, each parented to whatever window the owner callback returns at the
 * moment of the call. When that callback yields null, the message boxes and pickers open
 * unparented and the custom leave prompt centers on screen instead of on its owner. Every method
 * blocks until the user answers, then turns the answer into a plain value: an enum choice, a bool,
 * or a path that is null when nothing was chosen.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class ResourceEditorDialogs : IResourceEditorDialogs
{
    /// <summary>
    /// Invoked on every call rather than once, so each prompt attaches to the window current when
    /// it opens.
    /// </summary>
    private readonly Func<Window?> _owner;
    public ResourceEditorDialogs(Func<Window?> owner) => _owner = owner;

    public ResourceLeaveChoice ConfirmLeave()
    {
        // Stays Cancel unless a button click overwrites it, so closing the window from its title
        // bar also reports Cancel.
        var result = ResourceLeaveChoice.Cancel;
        var panel = new StackPanel { Margin = new Thickness(20), MaxWidth = 480 };
        panel.Children.Add(new TextBlock
        {
            Text = "当前资料尚未保存。请选择如何继续；保存失败时会保留当前输入。",
            TextWrapping = TextWrapping.Wrap
        });
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0)
        };
        panel.Children.Add(buttons);
        var owner = _owner();
        var dialog = new Window
        {
            Title = "未保存的资料",
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        if (owner is not null) dialog.Owner = owner;
        foreach (var entry in new[]
        {
            ("保存并继续", ResourceLeaveChoice.Save),
            ("放弃修改", ResourceLeaveChoice.Discard),
            ("取消", ResourceLeaveChoice.Cancel)
        })
        {
            var button = new Button
            {
                Content = entry.Item1,
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(6, 0, 0, 0),
                IsCancel = entry.Item2 == ResourceLeaveChoice.Cancel
            };
            button.Click += (_, _) =>
            {
                // Each lambda captures its own loop entry, so every button records its own choice
                // before closing the dialog.
                result = entry.Item2;
                dialog.Close();
            };
            buttons.Children.Add(button);
        }
        dialog.ShowDialog();
        return result;
    }

    public bool ConfirmDelete(string description)
    {
        var owner = _owner();
        // No is the default result, so the prompt does not start out on the answer that deletes.
        return (owner is null
            ? MessageBox.Show(description, "删除本地资料", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(owner, description, "删除本地资料", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No)) == MessageBoxResult.Yes;
    }

    public bool ConfirmDiscardImport()
    {
        var owner = _owner();
        const string message = "Excel 导入预览尚未应用。继续将放弃本次预览和冲突选择，"
                             + "不会写入导入内容。是否继续？";
        return (owner is null
            ? MessageBox.Show(message, "离开 Excel 导入预览", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No)
            : MessageBox.Show(owner, message, "离开 Excel 导入预览", MessageBoxButton.YesNo,
                MessageBoxImage.Warning, MessageBoxResult.No)) == MessageBoxResult.Yes;
    }

    public string? ChooseAsset(string host)
    {
        // The filter uses the extension of the file name that ResourceHosts.FileName maps the host
        // to; a host whose file is x.abc gets the filter *.abc.
        var extension = Path.GetExtension(Contracts.ResourceHosts.FileName(host));
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择 " + host + " 原生资产",
            Filter = host + " (*" + extension + ")|*" + extension,
            CheckFileExists = true,
            Multiselect = false
        };
        var owner = _owner();
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true
            ? dialog.FileName
            : null;
    }

    public string? ChooseWorkbook(bool export, string suggestedName)
    {
        // Export uses a save picker that appends .xlsx when it is missing; import uses an open
        // picker that requires an existing file.
        Microsoft.Win32.FileDialog dialog = export
            ? new Microsoft.Win32.SaveFileDialog { FileName = suggestedName,
                DefaultExt = ".xlsx", AddExtension = true }
            : new Microsoft.Win32.OpenFileDialog { CheckFileExists = true, Multiselect = false };
        dialog.Title = export ? "导出当前来源的属性" : "选择从当前来源导出的 Excel";
        dialog.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
        var owner = _owner();
        // ShowDialog returns a nullable bool, so only an explicit true yields the path and any
        // dismissal gives null.
        return (owner is null ? dialog.ShowDialog() : dialog.ShowDialog(owner)) == true
            ? dialog.FileName
            : null;
    }
}
