/*
 * Runs a modal editor over a note's image attachments and returns the edited list. The editor
 * works on a draft: it copies each attachment's bytes into rows, and the caller's array is never
 * changed. Adding, pasting, deleting, compressing or renaming a row sets a dirty flag. When that
 * flag is set, closing the window asks the user whether to save, discard or keep editing. Only
 * Save fills the result. Any other close returns null, even though the declared return type is not
 * nullable.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Alrato.CAD.Kit.Review.Annotations.Models;

namespace Alrato.CAD.Kit.Review.Annotations.Views;

/// <summary>
/// Builds the attachment editor window in code and holds the shared decode helper.
/// </summary>
internal static class NoteImageEditor
{
    /// <summary>
    /// Width in pixels used to decode images for the preview pane.
    /// </summary>
    private const int PreviewWidth = 2400;
    /// <summary>
    /// Width in pixels used to decode an image before it is re-encoded by the compress button.
    /// </summary>
    private const int CompressedWidth = 2048;
    private const int JpegQuality = 85;

    /// <summary>
    /// Shows the dialog modally and returns copies of the saved attachments. It returns null when
    /// the window closes without Save.
    /// </summary>
    internal static NoteAttachment[] Edit(Window owner, NoteAttachment[] original)
    {
        // Each row gets its own byte array, so draft edits never reach the original attachments.
        var rows = new ObservableCollection<ImageRow>(original.Select(a => new ImageRow(a with { Bytes = a.Bytes.ToArray() })));
        var dirty = false;
        var allowClose = false;
        // A row that raises any property change marks the draft dirty; the bound name and
        // description boxes raise one on each keystroke.
        void Track(ImageRow row) => row.PropertyChanged += (_, __) => dirty = true;
        foreach (var row in rows) Track(row);
        // Rows added later are tracked here; a removal only needs to set dirty.
        rows.CollectionChanged += (_, args) =>
        {
            dirty = true;
            if (args.NewItems != null) foreach (ImageRow row in args.NewItems) Track(row);
        };
        NoteAttachment[]? saved = null;
        var window = new Window { Owner = owner, Title = "图片批注附件", Width = 900, Height = 630, MinWidth = 640, MinHeight = 420, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var root = new DockPanel { Margin = new Thickness(8) };
        window.Content = root;
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(error, Dock.Bottom);
        root.Children.Add(error);
        var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        content.ColumnDefinitions.Add(new ColumnDefinition());
        root.Children.Add(content);
        var left = new DockPanel { Margin = new Thickness(0, 0, 8, 0) };
        content.Children.Add(left);
        var details = new StackPanel();
        DockPanel.SetDock(details, Dock.Bottom);
        left.Children.Add(details);
        // The list shows each row's Name. ImageRow raises PropertyChanged for Name, so the entry
        // updates while the user types.
        var list = new ListBox { ItemsSource = rows, DisplayMemberPath = nameof(ImageRow.Name) };
        left.Children.Add(list);
        details.Children.Add(new TextBlock { Text = "图片名称" });
        var name = new TextBox { Margin = new Thickness(0, 4, 0, 8) };
        details.Children.Add(name);
        details.Children.Add(new TextBlock { Text = "说明" });
        var description = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        details.Children.Add(description);
        // Both bindings resolve against details.DataContext, which Refresh sets to the selected
        // row.
        name.SetBinding(TextBox.TextProperty, new Binding(nameof(ImageRow.Name)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        description.SetBinding(TextBox.TextProperty, new Binding(nameof(ImageRow.Description)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        var preview = new DockPanel();
        Grid.SetColumn(preview, 1);
        content.Children.Add(preview);
        var zoom = new Slider { Minimum = .1, Maximum = 5, Value = 1, Margin = new Thickness(4) };
        DockPanel.SetDock(zoom, Dock.Bottom);
        preview.Children.Add(zoom);
        var image = new Image { Stretch = Stretch.Uniform, RenderTransformOrigin = new Point(.5, .5) };
        var scroll = new ScrollViewer { Content = image, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        preview.Children.Add(scroll);
        // A LayoutTransform is used so the ScrollViewer sees the scaled size and can scroll a
        // zoomed image.
        zoom.ValueChanged += (_, __) => image.LayoutTransform = new ScaleTransform(zoom.Value, zoom.Value);
        void Button(Panel parent, string label, Action action)
        {
            var b = new Button { Content = label, Margin = new Thickness(3), Padding = new Thickness(9, 5, 9, 5) };
            // Exceptions from any button action are shown in the bottom text instead of escaping
            // the click handler.
            b.Click += (_, __) => { try { action(); } catch (Exception e) { error.Text = e.Message; } };
            parent.Children.Add(b);
        }
        // Syncs the details, preview and size summary with the selection, and resets zoom to 1.
        // With no selection it clears them.
        void Refresh()
        {
            var row = list.SelectedItem as ImageRow;
            if (row == null) { image.Source = null; details.DataContext = null; return; }
            details.DataContext = row;
            image.Source = Decode(row.Value.Bytes, PreviewWidth);
            zoom.Value = 1;
            // LongLength avoids int overflow when summing. For example, three 1,048,576-byte
            // images give 3.00 MiB.
            var total = rows.Sum(r => r.Value.Bytes.LongLength);
            error.Text = $"当前 {row.Value.Bytes.Length / 1024.0:F1} KiB；共 {rows.Count} 张，预计 {total / (1024.0 * 1024):F2} MiB。原图嵌入 DWG，不依赖原文件路径。";
        }
        void AddImage(NoteAttachment attachment)
        {
            // The limit is 134,217,728 bytes.
            if (attachment.Bytes.Length > 128 * 1024 * 1024) throw new ArgumentException("图片超过 128 MiB，请先缩小。");
            // Decoding at width 1 is a cheap check that the bytes form a readable image. It throws
            // before the row is added.
            _ = Decode(attachment.Bytes, 1);
            var row = new ImageRow(attachment);
            rows.Add(row);
            list.SelectedItem = row;
        }
        void Save()
        {
            // Saving requires at least one row, and every row needs a non-blank name.
            if (rows.Count == 0 || rows.Any(r => string.IsNullOrWhiteSpace(r.Name))) throw new ArgumentException("至少需要一张有名称的图片。");
            saved = rows.Select(r => r.Value with { Bytes = r.Value.Bytes.ToArray() }).ToArray();
            allowClose = true;
            // Setting allowClose first lets the Closing handler pass. Setting DialogResult then
            // ends ShowDialog.
            window.DialogResult = true;
        }
        Button(actions, "添加图片", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "图片 (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp", Multiselect = true };
            if (dialog.ShowDialog(window) != true) return;
            // ToArray checks and reads every chosen file first. If one file is too large or cannot
            // be decoded, nothing from the batch is added.
            var attachments = dialog.FileNames.Select(path =>
            {
                var info = new FileInfo(path);
                if (info.Length > 128 * 1024 * 1024) throw new ArgumentException("图片超过 128 MiB，请先缩小。");
                // Any extension other than .png or .bmp is labelled JPEG, including .jpg and
                // .jpeg.
                var mime = Path.GetExtension(path).ToLowerInvariant() switch { ".png" => "image/png", ".bmp" => "image/bmp", _ => "image/jpeg" };
                var bytes = File.ReadAllBytes(path);
                _ = Decode(bytes, 1);
                return new NoteAttachment(Path.GetFileNameWithoutExtension(path), "", mime, bytes);
            }).ToArray();
            foreach (var attachment in attachments) AddImage(attachment);
        });
        Button(actions, "粘贴图片", () =>
        {
            // The clipboard bitmap is re-encoded as PNG, so pasted images have no lossy step.
            var source = Clipboard.GetImage() ?? throw new InvalidOperationException("剪贴板中没有图片。");
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            AddImage(new NoteAttachment("粘贴图片", "", "image/png", ms.ToArray()));
        });
        Button(actions, "删除当前", () =>
        {
            if (list.SelectedItem is ImageRow row) rows.Remove(row);
            // After a removal the first remaining row is selected. Refresh then clears the panes
            // if nothing is left.
            if (rows.Count > 0) list.SelectedIndex = 0;
            Refresh();
        });
        Button(actions, "压缩当前图片", () =>
        {
            if (list.SelectedItem is not ImageRow row) return;
            var bitmap = Decode(row.Value.Bytes, CompressedWidth);
            // PNG stays PNG; JPEG and BMP sources become JPEG at quality 85.
            BitmapEncoder encoder = row.Value.MediaType == "image/png" ? new PngBitmapEncoder() : new JpegBitmapEncoder { QualityLevel = JpegQuality };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var ms = new MemoryStream();
            encoder.Save(ms);
            var old = row.Value.Bytes.Length;
            var compressed = ms.ToArray();
            // The result is kept only if it is smaller. For example, 3000 KiB becoming 800 KiB
            // replaces the row, while 500 KiB becoming 520 KiB leaves it unchanged.
            if (compressed.Length >= old) { error.Text = "压缩没有减小体积，保留原图。"; return; }
            // Replace raises property changes, so the draft becomes dirty and the list label
            // refreshes.
            row.Replace(row.Value with { MediaType = encoder is PngBitmapEncoder ? "image/png" : "image/jpeg", Bytes = compressed });
            Refresh();
            error.Text = $"已在草稿中压缩：{old / 1024.0:F1} → {compressed.Length / 1024.0:F1} KiB。取消窗口仍保留 DWG 原附件。";
        });
        Button(actions, "图片另存", () =>
        {
            if (list.SelectedItem is not ImageRow row) return;
            // The extension comes from the stored media type, and anything not PNG or BMP is saved
            // as .jpg.
            var extension = row.Value.MediaType == "image/png" ? ".png" : row.Value.MediaType == "image/bmp" ? ".bmp" : ".jpg";
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = row.Name + extension, Filter = "图片|*" + extension, DefaultExt = extension, OverwritePrompt = true };
            if (dialog.ShowDialog(window) == true) File.WriteAllBytes(dialog.FileName, row.Value.Bytes);
        });
        Button(footer, "保存附件", Save);
        Button(footer, "取消", () => window.Close());
        window.Closing += (_, args) =>
        {
            // Closes from Save, or with no changes, go through without a prompt.
            if (allowClose || !dirty) return;
            var decision = NoteCloseChoice.Ask(window, true);
            if (decision == NoteCloseDecision.Continue) args.Cancel = true;
            else if (decision == NoteCloseDecision.Save) { args.Cancel = true; window.Dispatcher.BeginInvoke(() => { try { Save(); } catch (Exception e) { error.Text = e.Message; } }); }
        };
        window.PreviewKeyDown += (_, args) =>
        {
            // Escape goes through Close, so unsaved changes still trigger the prompt.
            if (args.Key == System.Windows.Input.Key.Escape) { args.Handled = true; window.Close(); }
        };
        // Refresh throws if the selected bytes cannot be decoded; the message is shown instead.
        list.SelectionChanged += (_, __) => { try { Refresh(); } catch (Exception e) { error.Text = e.Message; } };
        // This runs after the SelectionChanged subscription, so the first row is shown as soon as
        // the window opens.
        if (rows.Count > 0) list.SelectedIndex = 0;
        window.ShowDialog();
        return saved!;
    }

    /// <summary>
    /// Wraps one attachment for binding. Each edit to Name or Description replaces Value with a new
    /// record copy and raises PropertyChanged. The Bytes array is carried over by reference, not
    /// copied.
    /// </summary>
    private sealed class ImageRow : INotifyPropertyChanged
    {
        internal NoteAttachment Value { get; private set; }
        internal ImageRow(NoteAttachment value) => Value = value;
        public string Name { get => Value.Name; set { Value = Value with { Name = value }; PropertyChanged?.Invoke(this, new(nameof(Name))); } }
        public string Description { get => Value.Description; set { Value = Value with { Description = value }; PropertyChanged?.Invoke(this, new(nameof(Description))); } }
        internal void Replace(NoteAttachment value) { Value = value; PropertyChanged?.Invoke(this, new(nameof(Name))); PropertyChanged?.Invoke(this, new(nameof(Description))); }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Decodes image bytes, scaled to the given pixel width, into a frozen bitmap.
    /// </summary>
    private static BitmapImage Decode(byte[] data, int width)
    {
        using var ms = new MemoryStream(data, false);
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole stream during EndInit. This lets the using block dispose the
        // stream before the bitmap is used.
        img.CacheOption = BitmapCacheOption.OnLoad;
        img.DecodePixelWidth = width;
        img.StreamSource = ms;
        img.EndInit();
        // Freezing makes the bitmap read-only.
        img.Freeze();
        return img;
    }
}
