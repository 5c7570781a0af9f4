/*
 * Shows the editor's confirmation and file-picking prompts in WPF. The owner window comes from the
 * injected delegate at each call; when it returns null, the dialogs centre on the screen and have
 * no owner. ConfirmLeave builds a themed three-button window in code and returns the clicked
 * choice. The delete and import-discard prompts are warning message boxes that default to No. The
 * pickers return the chosen path, or null when dismissed.
 */
using System;
using System.IO;
using System.Windows;

namespace SoldaTor.PublicLibrary.Wpf;

/// <summary>
/// owner is called on every prompt rather than once at construction, so each dialog uses whatever
/// window it returns at that moment.
/// </summary>
public sealed class ResourceEditorDialogs(Func<Window?> owner) : IResourceEditorDialogs
{
    public ResourceLeaveChoice ConfirmLeave()
    {
        // Only a button Click changes this, so closing the window from its title bar returns
        // Cancel.
        var result = ResourceLeaveChoice.Cancel;
        var parent = owner();

        var root = new System.Windows.Controls.Grid();
        // Row 0 takes the remaining height for the message; row 1 sizes to the button footer.
        root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });

        var message = new System.Windows.Controls.DockPanel
        {
            Margin = new Thickness(20, 18, 20, 16)
        };
        var iconBackground = new System.Windows.Controls.Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 251, 230)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 229, 143)),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        var iconText = new System.Windows.Controls.TextBlock
        {
            Text = "!",
            FontWeight = FontWeights.Bold,
            FontSize = 18,
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(250, 140, 22)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0)
        };
        iconBackground.Child = iconText;
        System.Windows.Controls.DockPanel.SetDock(iconBackground, System.Windows.Controls.Dock.Left);
        message.Children.Add(iconBackground);

        var text = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        var line1 = new System.Windows.Controls.TextBlock
        {
            Text = "当前资料尚未保存",
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 4)
        };
        // Dynamic resource references resolve only once the element sits under the dialog, whose
        // theme dictionaries are applied further down; a direct brush assignment would not follow
        // the theme.
        line1.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Lt.TextDark");
        text.Children.Add(line1);
        var line2 = new System.Windows.Controls.TextBlock
        {
            Text = "请选择如何继续；保存失败时会保留当前输入。",
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap
        };
        line2.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Lt.TextMuted");
        text.Children.Add(line2);
        message.Children.Add(text);
        System.Windows.Controls.Grid.SetRow(message, 0);
        root.Children.Add(message);

        var footer = new System.Windows.Controls.Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 12, 16, 12)
        };
        footer.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Lt.CardBg");
        footer.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Lt.CardBorder");
        var buttons = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };
        footer.Child = buttons;

        // Width is fixed at 420 while height follows content between 150 and 220; centring depends
        // on whether an owner exists.
        var dialog = new Window
        {
            Title = "未保存的资料",
            Content = root,
            Width = 420,
            MinHeight = 150,
            MaxHeight = 220,
            SizeToContent = System.Windows.SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = parent is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner
        };
        // Merging the generic styles into the dialog itself lets keys such as Lt.Button resolve
        // even without an owner window.
        dialog.Resources.MergedDictionaries.Add(SoldaTor.UI.Wpf.Theming.LtThemeResources.LoadGeneric());
        // Dark only when the owner resolves Lt.Theme.Variant to the string Dark, in any case; no
        // owner, a missing key or a non-string value gives Light.
        var theme = string.Equals(parent?.TryFindResource("Lt.Theme.Variant") as string, "Dark", StringComparison.OrdinalIgnoreCase)
            ? SoldaTor.UI.Wpf.Theming.LtThemeVariant.Dark
            : SoldaTor.UI.Wpf.Theming.LtThemeVariant.Light;
        new SoldaTor.UI.Wpf.Theming.LtThemeService().Apply(dialog, theme);
        dialog.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Lt.WindowBg");
        dialog.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "Lt.TextDark");
        dialog.SetResourceReference(System.Windows.Controls.Control.FontFamilyProperty, "Lt.FontFamily");
        if (parent is not null) dialog.Owner = parent;
        (string Label, ResourceLeaveChoice Value)[] choices =
        [
            ("保存并继续", ResourceLeaveChoice.Save),
            ("放弃修改", ResourceLeaveChoice.Discard),
            ("取消", ResourceLeaveChoice.Cancel),
        ];
        // Buttons appear in array order in a right-aligned row: Save is the Enter default and
        // bold, and Cancel answers Escape.
        foreach (var entry in choices)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = entry.Label,
                Padding = new Thickness(14, 6, 14, 6),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = entry.Value == ResourceLeaveChoice.Save,
                IsCancel = entry.Value == ResourceLeaveChoice.Cancel
            };
            button.SetResourceReference(System.Windows.Controls.Button.StyleProperty, "Lt.Button");
            if (entry.Value == ResourceLeaveChoice.Save)
            {
                button.FontWeight = FontWeights.SemiBold;
            }
            // Each handler captures its own entry, because foreach variables are per iteration; it
            // records the choice and closes the dialog, which ends ShowDialog below.
            button.Click += (_, _) => { result = entry.Value; dialog.Close(); };
            buttons.Children.Add(button);
        }
        System.Windows.Controls.Grid.SetRow(footer, 1);
        root.Children.Add(footer);

        dialog.ShowDialog();
        return result;
    }

    /// <summary>
    /// True only when Yes is clicked; No is the default button, so pressing Enter straight away
    /// returns false.
    /// </summary>
    public bool ConfirmDelete(string description)
    {
        var parent = owner();
        return parent is null
            ? MessageBox.Show(description, "删除本地资料", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes
            : MessageBox.Show(parent, description, "删除本地资料", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    public bool ConfirmDiscardImport()
    {
        var parent = owner();
        return parent is null
            ? MessageBox.Show("Excel 导入预览尚未应用。继续将放弃本次预览和冲突选择，不会写入导入内容。是否继续？", "离开 Excel 导入预览", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes
            : MessageBox.Show(parent, "Excel 导入预览尚未应用。继续将放弃本次预览和冲突选择，不会写入导入内容。是否继续？", "离开 Excel 导入预览", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The filter allows only the extension of the file name ResourceHosts.FileName gives for host;
    /// for example, a name ending .abc yields host (*.abc)|*.abc. When that name has no extension,
    /// the pattern becomes * and matches any file.
    /// </summary>
    public string? ChooseAsset(string host)
    {
        var extension = Path.GetExtension(SoldaTor.PublicLibrary.Contracts.ResourceHosts.FileName(host));
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = $"选择 {host} 原生资产",
            Filter = $"{host} (*{extension})|*{extension}",
            CheckFileExists = true,
            Multiselect = false
        };
        var parent = owner();
        // ShowDialog returns bool?; only true yields the path, and false or null yield null.
        return (parent is null ? dialog.ShowDialog() : dialog.ShowDialog(parent)) == true
            ? dialog.FileName : null;
    }

    public string? ChooseWorkbook(bool export, string suggestedName)
    {
        // Export uses a save dialog pre-filled with suggestedName that appends .xlsx when the user
        // omits it; import uses an open dialog that requires an existing file.
        Microsoft.Win32.FileDialog dialog = export
            ? new Microsoft.Win32.SaveFileDialog { FileName = suggestedName, DefaultExt = ".xlsx", AddExtension = true }
            : new Microsoft.Win32.OpenFileDialog { CheckFileExists = true, Multiselect = false };
        // Title and filter are set through the shared FileDialog base for both cases.
        dialog.Title = export ? "导出当前来源的属性" : "选择从当前来源导出的 Excel";
        dialog.Filter = "Excel 工作簿 (*.xlsx)|*.xlsx";
        var parent = owner();
        return (parent is null ? dialog.ShowDialog() : dialog.ShowDialog(parent)) == true
            ? dialog.FileName : null;
    }
}
