using System.IO;
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.EditorInput;
using Alrato.CAD.Kit.Review.Annotations.Calculation;
using Alrato.CAD.Kit.Review.Annotations.Interaction;
using Alrato.CAD.Kit.Review.Annotations.Models;
using Alrato.CAD.Kit.Review.Annotations.Services;
using Alrato.UI.CAD.Theming;
using Alrato.UI.Wpf.Theming;

namespace Alrato.CAD.Kit.Review.Annotations.Views;

/// <summary>
/// The modeless review panel of one drawing: the note list, the text of the next or selected note
/// and the note actions. Drawing work goes through the session queue (FsCadNoteRun), picks run
/// as user interactions with the panel hidden. A note picked in the drawing (pickfirst) wins over
/// the list selection.
/// </summary>
internal sealed class NoteWindow : Window
{
    private const string PreferenceFile = "preference.json";

    private readonly NoteManagerOptions _options;
    private readonly NoteService _service = new();
    private readonly NoteTextGrips _grips;
    private readonly ListBox _list = new() { MinHeight = 220, Margin = new Thickness(0, 4, 0, 4) };
    private readonly ComboBox _kind = new() { Margin = new Thickness(0, 4, 0, 4) };
    private readonly TextBox _text = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, Margin = new Thickness(0, 4, 0, 4) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private IReadOnlyList<NoteEntry> _entries = [];
    private bool _busy;

    internal NoteWindow(NoteSession session, NoteManagerOptions options)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        Title = options.Title;
        Width = 360;
        Height = 620;
        ShowInTaskbar = false;
        Resources.MergedDictionaries.Add(ThemeResources.LoadGeneric());
        new ThemeService().Apply(this, CadThemeBridge.ReadCurrentVariant());

        _kind.ItemsSource = Enum.GetValues(typeof(NoteKind)).Cast<NoteKind>().Select(NoteKinds.Name).ToArray();
        var preference = ReadPreference();
        _kind.SelectedIndex = (int)preference.Kind;
        _text.Text = preference.Template;
        _list.DisplayMemberPath = nameof(NoteEntry.Summary);
        _list.SelectionChanged += (_, _) => { if (_list.SelectedItem is NoteEntry entry) _text.Text = entry.Draft.Text; };

        var root = new DockPanel { Margin = new Thickness(10) };
        var actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Bottom);
        Add(actions, "新建", w => w.CreateAsync());
        Add(actions, "修改", w => w.EditAsync());
        Add(actions, "重画", w => w.RedrawAsync());
        Add(actions, "移文字", w => w.MoveTextAsync());
        Add(actions, "上一条", w => w.NavigateAsync(-1));
        Add(actions, "定位", w => w.NavigateAsync(0));
        Add(actions, "下一条", w => w.NavigateAsync(1));
        Add(actions, "图片", w => w.ImagesFromSelectionAsync());
        Add(actions, "手写", w => w.InkFromSelectionAsync());
        Add(actions, "常用语", w => w.DictionaryAsync());
        Add(actions, "高亮", w => w.HighlightAsync());
        Add(actions, "导出", w => w.ExportAsync());
        Add(actions, "刷新", w => w.ReloadAsync(null));
        root.Children.Add(actions);
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(new TextBlock { Text = "批注类型" });
        top.Children.Add(_kind);
        top.Children.Add(new TextBlock { Text = "批注文字" });
        top.Children.Add(_text);
        top.Children.Add(_status);
        root.Children.Add(top);
        root.Children.Add(_list);
        Content = root;

        Session.Window = this;
        Session.ActiveChanged += active => Dispatcher.BeginInvoke(new Action(() => IsEnabled = active));
        Session.Closed += () => Dispatcher.BeginInvoke(new Action(Close));
        Session.SourceChanged += _ => Dispatcher.BeginInvoke(new Action(() => ReadyAction(w => w.ReloadAsync(null))));
        _grips = new NoteTextGrips(this);
        Loaded += (_, _) => ReadyAction(w => w.ReloadAsync(null));
        Closed += (_, _) =>
        {
            _grips.Dispose();
            Session.Dispose();
        };
    }

    internal NoteSession Session { get; }

    /// <summary>Runs an action once the panel is loaded; failures end up in the status line.</summary>
    internal void ReadyAction(Func<NoteWindow, Task> action)
    {
        if (action is null) throw new ArgumentNullException(nameof(action));
        if (IsLoaded) _ = RunAsync(action);
        else
        {
            RoutedEventHandler? handler = null;
            handler = (_, _) => { Loaded -= handler; _ = RunAsync(action); };
            Loaded += handler;
        }
    }

    internal async Task CreateAsync()
    {
        var kind = (NoteKind)Math.Max(0, _kind.SelectedIndex);
        var preference = ReadPreference();
        var draft = NoteDraft.Empty(kind, preference.Options with { Color = NoteKinds.DefaultColor(kind) }) with { Text = _text.Text };
        if (kind == NoteKind.Image) draft = draft with { Attachments = NoteImageEditor.Edit(this, []) };
        var document = Session.Document;
        NoteDraft? captured = kind == NoteKind.Ink
            ? await Session.Post(ct => NoteInkEditor.Capture(document, this, draft, ct, () => Session.IsCurrent))
            : await Session.Post(ct => NoteCapture.Capture(document, draft, ct, () => Session.IsCurrent), true);
        if (captured is null) { Report("已取消，未创建批注。"); return; }
        var handle = await Session.Post(ct => _service.Create(document.Database, document.Database.CurrentSpaceId, captured, ct));
        await ReloadAsync(handle);
        Report("已创建批注 " + handle + "。");
    }

    internal async Task EditAsync()
    {
        var entry = await TargetAsync();
        var replacement = entry.Draft with { Text = _text.Text };
        if (entry.Draft.Kind == NoteKind.Image) replacement = replacement with { Attachments = NoteImageEditor.Edit(this, entry.Draft.Attachments) };
        await ApplyAsync(entry, replacement, "已修改批注 ");
    }

    internal async Task RedrawAsync()
    {
        var entry = await TargetAsync();
        var document = Session.Document;
        var captured = await Session.Post(ct => NoteCapture.Capture(document, entry.Draft, ct, () => Session.IsCurrent), true);
        if (captured is null) { Report("已取消，批注保持原样。"); return; }
        await ApplyAsync(entry, captured, "已重画批注 ");
    }

    internal async Task MoveTextAsync() => await MoveHandleTextAsync((await TargetAsync()).Handle);

    internal async Task MoveHandleTextAsync(string handle)
    {
        var document = Session.Document;
        var entry = await Session.Post(ct => _service.Read(document.Database, handle));
        var placed = await Session.Post(ct => NoteCapture.PlaceText(document, entry.Draft, ct, () => Session.IsCurrent), true);
        if (placed is null) { Report("已取消，文字位置保持。"); return; }
        await ApplyAsync(entry, placed, "已移动批注文字 ");
    }

    /// <summary>0 locates the list's current note, 1 the next, -1 the previous.</summary>
    internal async Task NavigateAsync(int step)
    {
        var current = (_list.SelectedItem as NoteEntry)?.Handle;
        await ReloadAsync(current);
        var next = NoteNavigation.Next(_entries.Select(entry => entry.Handle), current, step);
        var entry = _entries.FirstOrDefault(item => item.Handle == next);
        if (entry is null) { Report("当前图纸没有批注。"); return; }
        _list.SelectedItem = entry;
        await Session.Post(ct => { NoteNavigator.Locate(Session.Document, entry); return true; });
        Report("已定位批注 " + entry.Handle + "。");
    }

    internal async Task ImagesFromSelectionAsync()
    {
        var entry = await TargetAsync();
        var attachments = NoteImageEditor.Edit(this, entry.Draft.Attachments);
        await ApplyAsync(entry, entry.Draft with { Attachments = attachments }, "已更新图片，批注 ");
    }

    internal async Task InkFromSelectionAsync()
    {
        var entry = await TargetAsync();
        var document = Session.Document;
        var ink = await Session.Post(ct => NoteInkEditor.Capture(document, this, entry.Draft, ct, () => Session.IsCurrent));
        if (ink is null) { Report("已取消，笔迹保持。"); return; }
        await ApplyAsync(entry, ink, "已更新笔迹，批注 ");
    }

    internal async Task ExportAsync()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Excel 工作簿 (*.xlsx)|*.xlsx", FileName = "审图批注.xlsx" };
        if (dialog.ShowDialog(this) != true) return;
        var path = dialog.FileName;
        await Session.Post(ct => { NoteReportExporter.Export(Session.Document, path, null, ct); return true; });
        Report("已导出：" + path);
    }

    internal Task DictionaryAsync()
    {
        var chosen = NoteDictionaryWindow.Choose(this, Path.Combine(_options.UserDirectory, "Dictionary"),
            _options.DefaultDictionaryDirectory ?? string.Empty);
        if (chosen is not null) _text.Text = chosen;
        return Task.CompletedTask;
    }

    internal async Task HighlightAsync()
    {
        var on = await Session.Post(ct => NoteDisplayMode.Toggle(Session.Document.Database));
        Report(on ? "批注已高亮。" : "已取消批注高亮。");
    }

    internal async Task ReloadAsync(string? select)
    {
        var database = Session.Document.Database;
        var (entries, diagnostics) = await Session.Post(ct =>
        {
            var list = _service.Read(database, out var messages, ct);
            return (list, messages);
        });
        _entries = entries;
        _list.ItemsSource = entries;
        _list.SelectedItem = entries.FirstOrDefault(entry => entry.Handle == select);
        Report(diagnostics.Count == 0 ? $"共 {entries.Count} 条批注。" : string.Join("\n", diagnostics));
    }

    private async Task ApplyAsync(NoteEntry entry, NoteDraft replacement, string done)
    {
        if (!entry.Editable) throw new InvalidOperationException("该批注只读：" + entry.Diagnostic);
        await Session.Post(ct => { _service.Apply(Session.Document.Database, entry, replacement, ct); return true; });
        await ReloadAsync(entry.Handle);
        Report(done + entry.Handle + "。");
    }

    /// <summary>The single note picked in the drawing, else the one selected in the list.</summary>
    private async Task<NoteEntry> TargetAsync()
    {
        var document = Session.Document;
        var handle = await Session.Post(ct =>
        {
            var implied = document.Editor.SelectImplied();
            return implied.Status == PromptStatus.OK && implied.Value is { Count: 1 } set
                ? set.GetObjectIds()[0].Handle.ToString() : null;
        });
        handle ??= (_list.SelectedItem as NoteEntry)?.Handle
            ?? throw new InvalidOperationException("请先在列表或图中选择一条批注。");
        return await Session.Post(ct => _service.Read(document.Database, handle));
    }

    private NotePreference ReadPreference()
    {
        try
        {
            var stored = NotePreferenceStore.Read(Path.Combine(_options.UserDirectory, PreferenceFile));
            if (stored is not null) return stored;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            Report("批注默认设置无法读取，使用内置默认：" + ex.Message);
        }
        return new NotePreference(NoteKind.Text, new NoteOptions("审图批注", "Standard", 2.5, 5, 5), "");
    }

    private void Add(Panel panel, string text, Func<NoteWindow, Task> action)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 4, 6, 0), Padding = new Thickness(8, 2, 8, 2) };
        button.Click += (_, _) => ReadyAction(action);
        panel.Children.Add(button);
    }

    private async Task RunAsync(Func<NoteWindow, Task> action)
    {
        if (_busy) { Report("上一项批注操作尚未结束。"); return; }
        _busy = true;
        try { await action(this); }
        catch (OperationCanceledException ex) { Report(ex.Message); }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Note] " + ex);
            Report("未完成：" + ex.Message);
        }
        finally { _busy = false; }
    }

    private void Report(string message) => _status.Text = message;
}
