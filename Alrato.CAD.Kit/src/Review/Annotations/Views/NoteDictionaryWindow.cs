/*
 * Shows a modal picker for note phrases and returns the chosen text, or null if the window closes
 * without a choice. Load fills the shared data map through NoteDictionary.Load; choosing a
 * category fills the list, and choosing a list item copies it into the editable preview. Using an
 * entry returns whatever the preview holds. Saving appends the preview text to a custom file in
 * the user directory and reloads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Alrato.CAD.Kit.Review.Annotations.Calculation;

namespace Alrato.CAD.Kit.Review.Annotations.Views;

/// <summary>批注词库窗口。</summary>
internal static class NoteDictionaryWindow
{
    internal static string Choose(Window owner, string directory, string defaults)
    {
        var categories = new ComboBox { Margin = new Thickness(0, 0, 0, 7) };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var bar = new WrapPanel();
        DockPanel.SetDock(bar, Dock.Bottom);
        var preview = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(8, 0, 0, 0)
        };
        var list = new ListBox();
        var window = new Window
        {
            Owner = owner, Title = "批注词库", Width = 650, Height = 460, MinWidth = 440, MinHeight = 300,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };
        var dock = new DockPanel { Margin = new Thickness(10) };
        window.Content = dock;
        // The bar is added before the other docked children so it sits lowest, and the grid is
        // added last so it fills the remaining space.
        dock.Children.Add(bar);
        DockPanel.SetDock(categories, Dock.Top);
        dock.Children.Add(categories);
        DockPanel.SetDock(error, Dock.Bottom);
        dock.Children.Add(error);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        dock.Children.Add(grid);
        grid.Children.Add(list); Grid.SetColumn(preview, 1); grid.Children.Add(preview);
        string? chosen = null; IReadOnlyDictionary<string, IReadOnlyList<string>> data = new Dictionary<string, IReadOnlyList<string>>();
        void Load()
        {
            // If loading fails, data and the category list keep their previous contents.
            try
            {
                data = NoteDictionary.Load(directory, defaults);
                categories.ItemsSource = data.Keys.ToArray();
                // Selecting the first category raises SelectionChanged, which fills the list from
                // the new data.
                categories.SelectedIndex = data.Count > 0 ? 0 : -1;
                error.Text = data.Count == 0 ? "词库为空，可在右侧编写并保存自定义词条。" : "";
            }
            catch (Exception ex) { error.Text = "词库读取失败：" + ex.Message; }
        }
        void Button(string label, Action action)
        {
            var button = new Button { Content = label, Margin = new Thickness(4), Padding = new Thickness(8, 5, 8, 5) };
            // An exception from any action is shown in the error text instead of escaping the
            // click handler.
            button.Click += (_, _) => { try { action(); } catch (Exception ex) { error.Text = ex.Message; } };
            bar.Children.Add(button);
        }
        // Setting DialogResult closes the window so ShowDialog returns; chosen includes any edits
        // made in the preview.
        Button("使用词条", () => { chosen = preview.Text; window.DialogResult = true; });
        Button("保存为自定义词条", () =>
        {
            if (string.IsNullOrWhiteSpace(preview.Text)) throw new ArgumentException("词条不能为空。");
            var file = Path.Combine(directory, "100~自定义.txt");
            // Trailing line breaks are trimmed and one blank line is added, so entries stay
            // separated: existing "a\r\n" plus new text "b" gives "a\n\nb\n".
            var existing = File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8).TrimEnd('\r', '\n') + "\n\n" : "";
            // The text goes to a uniquely named temporary file that then replaces or becomes the
            // target, and finally removes the temporary file if it is left over.
            var temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, existing + preview.Text.Replace("\r\n", "\n").TrimEnd('\n') + "\n", new UTF8Encoding(false));
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            Load();
        });
        Button("打开用户词库目录", () => Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true }));
        Button("重新加载", Load);
        categories.SelectionChanged += (_, _) =>
            list.ItemsSource = categories.SelectedItem is string name ? data[name] : System.Array.Empty<string>();
        list.SelectionChanged += (_, _) => { if (list.SelectedItem is string value) preview.Text = value; };
        list.MouseDoubleClick += (_, _) =>
        {
            if (list.SelectedItem is string)
            { chosen = preview.Text; window.DialogResult = true; }
        };
        Load();
        window.ShowDialog();
        return chosen;
    }
}
