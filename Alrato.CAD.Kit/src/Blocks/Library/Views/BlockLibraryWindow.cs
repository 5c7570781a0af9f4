/*
 * Hosts a code-built WPF window for browsing, searching and previewing DWG resources and folders,
 * where all lasting state lives in the injected BlockLibraryDraft and the window only mirrors it.
 * Navigation, search, refresh and root changes all go through LoadAsync, which runs a catalog
 * browse or search on the thread pool and hands the result to the draft with a revision number.
 * ShowScan then rebuilds the category filter, and ShowPage slices the visible entries into pages
 * of cards and starts a sequential thumbnail read for that page. A shared _updating flag mutes
 * selection handlers while controls are filled from code, and the separate scan and thumbnail
 * cancellation sources let newer work cancel older work. The window closes through Finish, which
 * records the chosen Action for the caller to read afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Alrato.CAD.Kit.Blocks.Library.Models;
using Alrato.CAD.Kit.Blocks.Library.Services;
using Alrato.CAD.Kit.Blocks.Library.ViewModels;

namespace Alrato.CAD.Kit.Blocks.Library.Views;

internal sealed class BlockLibraryWindow : Window
{
    /// <summary>
    /// Number of cards per page; ShowPage derives the page count from it.
    /// </summary>
    private const int PageSize = 48;

    private readonly BlockLibraryDraft _draft;
    private readonly BlockLibraryThumbnails _thumbnails;
    private readonly Action<BlockLibraryPreferences> _save;
    /// <summary>
    /// Scanner shared by every browse and search this window starts; the constructor argument is
    /// passed as given.
    /// </summary>
    private readonly BlockLibraryCatalog _catalog = new(20000);
    private readonly TextBox _path = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly TextBox _query = new() { MinWidth = 140, Margin = new Thickness(4), MaxLength = 256 };
    private readonly ComboBox _scope = new() { Width = 155, Margin = new Thickness(4) };
    private readonly ComboBox _category = new() { Width = 135, Margin = new Thickness(4) };
    private readonly ListBox _roots = new() { Margin = new Thickness(4), MinHeight = 100 };
    private readonly ListBox _files = new() { Margin = new Thickness(4), SelectionMode = SelectionMode.Single };
    private readonly ComboBox _kind = new() { Margin = new Thickness(4) };
    private readonly ComboBox _blocks = new() { Margin = new Thickness(4), IsEditable = false };
    private readonly Image _preview = new() { Height = 185, Stretch = Stretch.Uniform, Margin = new Thickness(4) };
    private readonly TextBlock _previewMessage = Text("");
    private readonly TextBox _details = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 105, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4) };
    private readonly TextBox _diagnostics = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 78, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(4) };
    private readonly TextBlock _status = Text("");
    private readonly TextBlock _pageText = Text("");
    private readonly Button _insert;
    private readonly Button _readBlocks;
    private readonly Button _open;
    private readonly Button _locate;
    private readonly Button _containing;
    private readonly Button _copy;
    private readonly Button _back;
    private readonly Button _forward;
    private readonly Button _previousPage;
    private readonly Button _nextPage;
    /// <summary>
    /// Cancels the running browse/search; LoadAsync clears it in finally only while it still holds
    /// that load's own source.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Cancels the current page's thumbnail batch, so each new page or load stops the previous
    /// batch.
    /// </summary>
    private CancellationTokenSource? _thumbnailCancellation;
    /// <summary>
    /// Set while controls are filled from code, so their SelectionChanged handlers do not write
    /// back into the draft or start loads.
    /// </summary>
    private bool _updating;
    /// <summary>
    /// Set on Closed so async continuations that finish later stop touching the UI and the draft.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Zero-based page index, kept in range by ShowPage and copied back to the draft.
    /// </summary>
    private int _page;

    /// <summary>
    /// Filled only by Finish just before Close; a window closed any other way leaves it at its
    /// default value.
    /// </summary>
    internal BlockLibraryWindowAction Action { get; private set; }

    internal BlockLibraryWindow(BlockLibraryDraft draft, BlockLibraryThumbnails thumbnails, Action<BlockLibraryPreferences> save)
    {
        _draft = draft;
        _thumbnails = thumbnails;
        _save = save;
        _page = draft.Page;
        Title = "本地图块资源中心";
        Width = 1240;
        Height = 800;
        MinWidth = 980;
        MinHeight = 660;
        // Caps the size at the work area, and also clamps the minimums so they never exceed the
        // caps on small screens.
        MaxWidth = SystemParameters.WorkArea.Width;
        MaxHeight = SystemParameters.WorkArea.Height;
        Width = Math.Min(Width, MaxWidth);
        MinWidth = Math.Min(MinWidth, MaxWidth);
        Height = Math.Min(Height, MaxHeight);
        MinHeight = Math.Min(MinHeight, MaxHeight);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = SystemColors.WindowBrush;
        var host = new DockPanel { Margin = new Thickness(10), Background = SystemColors.WindowBrush };
        // The DockPanel fills its remaining space with the last child, so header and footer are
        // docked first and the main grid is added last.
        Content = host;

        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        host.Children.Add(header);
        header.Children.Add(Text("本地 DWG 资源 · 浏览、搜索与预览只读；插入前核对来源、比例、同名冲突和执行摘要。"));
        var navigation = new DockPanel();
        header.Children.Add(navigation);
        _back = Button("后退", () => Navigate(_draft.Back), navigation);
        _forward = Button("前进", () => Navigate(_draft.Forward), navigation);
        Button("上一级", () => Navigate(_draft.Up), navigation);
        // Refresh repeats a search when a query is active, otherwise re-browses, and clears cached
        // thumbnails first.
        Button("刷新", () => LoadAsync(_draft.Query.Length > 0, refreshThumbnailCache: true), navigation);
        var goButton = Button("转到目录", () => Navigate(() => _draft.Navigate(_path.Text, remember: true)), navigation);
        DockPanel.SetDock(goButton, Dock.Right);
        // _path is added after the right-docked button so it becomes the last child and stretches
        // across the free width.
        navigation.Children.Add(_path);
        _path.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Navigate(() => _draft.Navigate(_path.Text, true)); } };

        var search = new DockPanel();
        header.Children.Add(search);
        _scope.ItemsSource = new[] { "当前目录", "当前目录及子目录", "全部资源目录" };
        // The combo's index maps straight onto the BlockLibrarySearchScope value, so the item
        // order must match that enum.
        _scope.SelectedIndex = (int)draft.Scope;
        search.Children.Add(_scope);
        Button("搜索", () => LoadAsync(true), search);
        Button("清除搜索", () => LoadAsync(false), search);
        // Stop cancels both the scan and the thumbnail batch; only an in-progress draft load is
        // cancelled in the draft, otherwise only preview reading was stopped.
        Button("停止", () =>
        {
            _scanCancellation?.Cancel();
            _thumbnailCancellation?.Cancel();
            if (_draft.Busy) { _draft.CancelLoad(); _draft.Message = "已停止搜索，请重新浏览或搜索。"; }
            else _draft.Message = "已停止预览读取，刷新可重试。";
            UpdateSelection();
        }, search);
        var categoryButton = _category;
        DockPanel.SetDock(categoryButton, Dock.Right);
        search.Children.Add(categoryButton);
        _query.ToolTip = "按文件名、分类及路径搜索；空格表示同时满足，支持 * 和 ?；不解释正则表达式。";
        // Added last so the query box takes the space left between the scope, buttons and the
        // right-docked category box.
        search.Children.Add(_query);
        _query.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; _ = LoadAsync(true); } };
        _scope.SelectionChanged += (_, _) =>
        {
            if (_updating) return;
            _draft.Scope = (BlockLibrarySearchScope)_scope.SelectedIndex;
            // A scope change reruns only an active search; plain browsing does not depend on
            // scope.
            if (_draft.Query.Length > 0) _ = LoadAsync(true);
        };
        _category.SelectionChanged += (_, _) =>
        {
            if (!_updating)
            {
                // A null SelectedItem yields a null category, the same value the "all categories"
                // choice carries.
                _draft.Category = (_category.SelectedItem as BlockLibraryCategoryChoice)?.Value;
                // The filtered list can be shorter, so paging restarts at the first page.
                _page = 0;
                ShowPage();
            }
        };

        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        host.Children.Add(footer);
        footer.Children.Add(new Expander { Header = "扫描诊断（不可访问路径、跳过项与上限）", Content = _diagnostics, IsExpanded = false });
        var bottom = new DockPanel();
        footer.Children.Add(bottom);
        var close = Button("关闭", () => Close(), bottom);
        close.IsCancel = true;
        DockPanel.SetDock(close, Dock.Right);
        _insert = Button("插入选定资源…", () => Finish(BlockLibraryWindowAction.Import), bottom);
        DockPanel.SetDock(_insert, Dock.Right);
        // Added last so the status text fills the space to the left of the right-docked buttons.
        bottom.Children.Add(_status);

        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(285) });
        host.Children.Add(main);

        var left = new DockPanel { Margin = new Thickness(0, 8, 4, 0) };
        Grid.SetColumn(left, 0);
        main.Children.Add(left);
        var sourceHeader = new StackPanel();
        DockPanel.SetDock(sourceHeader, Dock.Top);
        left.Children.Add(sourceHeader);
        sourceHeader.Children.Add(Text("资源目录（拖入文件夹也可添加）"));
        var sourceButtons = new WrapPanel();
        sourceHeader.Children.Add(sourceButtons);
        Button("添加…", () => FileAction(() => { var folder = LibraryFolderPicker.Choose(this); if (folder is not null) AddRoot(folder); }), sourceButtons);
        Button("添加当前", () => FileAction(() => AddRoot(_draft.Directory)), sourceButtons);
        Button("移除", RemoveRoot, sourceButtons);
        Button("上移", () => MoveRoot(-1), sourceButtons);
        Button("下移", () => MoveRoot(1), sourceButtons);
        // Saving also sets AllowAutomaticSave on the draft; any failure from the save callback
        // becomes a status message through FileAction.
        Button("保存目录设置", () => FileAction(() => { _save(_draft.Preferences); _draft.AllowAutomaticSave = true; _draft.Message = "目录设置已保存。"; Update(); }), sourceHeader);
        // Roots are plain strings, so "." displays the item itself.
        _roots.DisplayMemberPath = ".";
        _roots.ToolTip = "选中目录后浏览；移除仅删除列表记录。";
        left.Children.Add(_roots);
        // RebindRoots raises _updating, so rebinding the list does not trigger navigation.
        _roots.SelectionChanged += (_, _) => { if (!_updating && _roots.SelectedItem is string path) Navigate(() => _draft.Navigate(path, true)); };

        var middle = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        Grid.SetColumn(middle, 1);
        main.Children.Add(middle);
        var pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        DockPanel.SetDock(pager, Dock.Bottom);
        middle.Children.Add(pager);
        // Out-of-range values are clamped by ShowPage, and the buttons are disabled at either end.
        _previousPage = Button("上一页", () => { _page--; ShowPage(); }, pager);
        pager.Children.Add(_pageText);
        _nextPage = Button("下一页", () => { _page++; ShowPage(); }, pager);
        _files.ItemTemplate = CardTemplate();
        var itemsPanel = new FrameworkElementFactory(typeof(WrapPanel));
        _files.ItemsPanel = new ItemsPanelTemplate(itemsPanel);
        ScrollViewer.SetHorizontalScrollBarVisibility(_files, ScrollBarVisibility.Disabled);
        middle.Children.Add(_files);
        // The draft's selection follows the card list; a null selection clears it.
        _files.SelectionChanged += (_, _) => { if (!_updating) { _draft.Select((_files.SelectedItem as BlockLibraryRow)?.Path); UpdateSelection(); } };
        _files.MouseDoubleClick += (_, e) =>
        {
            // IsItemHit makes sure the click landed on a card, so double-clicking empty space or a
            // scrollbar does not act on an older selection.
            if (e.ChangedButton == MouseButton.Left && _files.SelectedItem is BlockLibraryRow row && IsItemHit(e.OriginalSource))
            { e.Handled = true; if (row.Entry.IsDirectory) Navigate(() => _draft.Navigate(row.Path, true)); else Finish(BlockLibraryWindowAction.Import); }
        };
        _files.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter && _files.SelectedItem is BlockLibraryRow row)
            { e.Handled = true; if (row.Entry.IsDirectory) Navigate(() => _draft.Navigate(row.Path, true)); else Finish(BlockLibraryWindowAction.Import); }
        };

        var right = new StackPanel { Margin = new Thickness(6, 8, 0, 0) };
        var scroll = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(scroll, 2);
        main.Children.Add(scroll);
        right.Children.Add(Text("选定资源"));
        right.Children.Add(_preview);
        right.Children.Add(_previewMessage);
        // Both bindings read from the DataContext set in UpdateSelection, the selected
        // BlockLibraryRow.
        _preview.SetBinding(Image.SourceProperty, new Binding("Image"));
        _previewMessage.SetBinding(TextBlock.TextProperty, new Binding("PreviewState"));
        Button("放大预览", Zoom, right);
        right.Children.Add(_details);
        right.Children.Add(Text("预览来自同名配图或已保存 DWG；可能过期，也不代表命名块的实际外观。"));
        _kind.ItemsSource = new[] { "模型空间整体", "命名块" };
        // Index 1 means named-block mode, matching the two items in the list above.
        _kind.SelectedIndex = draft.NamedBlock ? 1 : 0;
        right.Children.Add(_kind);
        _readBlocks = Button("读取命名块目录", () => Finish(BlockLibraryWindowAction.ReadBlocks), right);
        right.Children.Add(_blocks);
        _kind.SelectionChanged += (_, _) => { if (!_updating) { _draft.NamedBlock = _kind.SelectedIndex == 1; Update(); } };
        // A null block selection is stored as an empty string.
        _blocks.SelectionChanged += (_, _) => { if (!_updating) { _draft.SelectedBlock = _blocks.SelectedItem as string ?? ""; Update(); } };
        _open = Button("在 CAD 中只读打开", () => Finish(BlockLibraryWindowAction.OpenReadOnly), right);
        // A selected folder is opened itself; for a file its parent folder is used.
        _containing = Button("转到所在文件夹", () => { if (_draft.Selected is { } s) { string folder = s.IsDirectory ? s.Path : Path.GetDirectoryName(s.Path)!; Navigate(() => _draft.Navigate(folder, true)); } }, right);
        _locate = Button("在资源管理器中定位", Locate, right);
        // Any exception from the clipboard call becomes a status message through FileAction.
        _copy = Button("复制完整路径", () => FileAction(() => { if (_draft.Selected is { } entry) Clipboard.SetText(entry.Path); }), right);
        right.Children.Add(Text("默认保留同名双方；动态、注释性、代理等内容按导入服务规则拒绝。单位不自动换算，比例和旋转在插入时指定。"));

        AllowDrop = true;
        Drop += (_, e) => FileAction(() =>
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            // Only dropped paths that are existing directories are added as roots; dropped files
            // are ignored.
            foreach (string path in (string[])e.Data.GetData(DataFormats.FileDrop)!) if (Directory.Exists(path)) _draft.AddRoot(path);
            RebindRoots(); Navigate(() => _draft.Navigate(_draft.Directory, remember: true)); e.Handled = true;
        });
        RebindRoots();
        _path.Text = draft.Directory;
        _query.Text = draft.Query;
        Loaded += (_, _) =>
        {
            // On first show, a missing scan is loaded when there is a directory or query to
            // restore; otherwise the scan already in the draft is shown.
            if (_draft.Scan is null && (_draft.Directory.Length > 0 || _draft.Query.Length > 0)) _ = LoadAsync(_draft.Query.Length > 0);
            else ShowScan();
        };
        // Closing cancels both kinds of background work, and an in-progress draft load, so nothing
        // completes against a closed window.
        Closed += (_, _) => { _closed = true; _scanCancellation?.Cancel(); _thumbnailCancellation?.Cancel(); if (_draft.Busy) _draft.CancelLoad(); };
        Update();
    }

    /// <summary>
    /// Cancels any running scan before changing directory, syncs the path box, clears the query
    /// box, and starts a plain browse of the new directory.
    /// </summary>
    private void Navigate(Action navigation) => FileAction(() => { _scanCancellation?.Cancel(); navigation(); _path.Text = _draft.Directory; _query.Text = ""; _ = LoadAsync(false); });
    private void AddRoot(string path)
    {
        // Missing or inaccessible folders throw, and callers route this through FileAction so it
        // appears as a status message.
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("资源目录不存在或不可访问：" + path);
        _draft.AddRoot(path); RebindRoots(); _path.Text = _draft.Directory; _ = LoadAsync(false);
    }
    private void RemoveRoot()
    {
        if (_roots.SelectedItem is not string root) return;
        // Removes only the list entry; an active all-libraries search is rerun because its results
        // depend on the roots, otherwise only the buttons and status refresh.
        _draft.Roots.Remove(root); RebindRoots(); _draft.Message = "已从资源目录列表移除，文件仍保留。"; if (!ReloadGlobalSearch()) Update();
    }
    private void MoveRoot(int offset)
    {
        if (_roots.SelectedItem is not string root) return;
        // Example: roots [A, B, C] with B selected and offset -1 gives from = 1 and to = 0, then
        // remove and insert yield [B, A, C] and B stays selected.
        int from = _draft.Roots.IndexOf(root), to = from + offset;
        // Moving past either end does nothing.
        if (to < 0 || to >= _draft.Roots.Count) return;
        _draft.Roots.RemoveAt(from); _draft.Roots.Insert(to, root); RebindRoots(root);
        ReloadGlobalSearch();
    }
    /// <summary>
    /// Returns true only when it started a new search, which happens only for a non-empty query
    /// over all libraries.
    /// </summary>
    private bool ReloadGlobalSearch()
    {
        if (_draft.Scope != BlockLibrarySearchScope.AllLibraries || _draft.Query.Length == 0) return false;
        _ = LoadAsync(true); return true;
    }
    private void RebindRoots(string? selected = null)
    {
        // Binds a copy of the roots, so later edits to the draft list need another RebindRoots to
        // show.
        _updating = true; _roots.ItemsSource = _draft.Roots.ToArray(); _roots.SelectedItem = selected; _updating = false;
    }
    private async Task LoadAsync(bool search, bool refreshThumbnailCache = false)
    {
        // A new load stops the previous scan and any running thumbnail batch before it starts.
        _scanCancellation?.Cancel(); _thumbnailCancellation?.Cancel();
        if (refreshThumbnailCache) _thumbnails.Clear();
        // The source is disposed when this call ends, and it is also published in the field so
        // Stop, Navigate or a later load can cancel it.
        using var cancellation = _scanCancellation = new CancellationTokenSource();
        // The revision is passed back to CompleteLoad so the draft can refuse a result; a refused
        // result is never shown.
        int revision = _draft.BeginLoad();
        // Directory and roots are copied before the await, so later changes in the UI do not
        // affect this scan.
        string path = _draft.Directory; string[] roots = _draft.Roots.ToArray();
        // Browsing clears the stored query; searching takes the trimmed text from the box and
        // writes it back.
        _draft.Query = search ? _query.Text.Trim() : "";
        _query.Text = _draft.Query;
        string query = _draft.Query;
        BlockLibrarySearchScope scope = _draft.Scope;
        _draft.Message = "正在扫描，可停止或切换目录…";
        // The old cards are cleared right away, so nothing stale can be selected while scanning.
        _files.ItemsSource = null; UpdateSelection(); Update();
        try
        {
            // An empty query always falls back to browsing the current directory, even when a
            // search was requested.
            var result = await Task.Run(() => search && query.Length > 0 ? _catalog.Search(roots, path, query, scope, cancellation.Token) : _catalog.Browse(path, cancellation.Token));
            if (_closed || !_draft.CompleteLoad(revision, result)) return;
            // Truncation is reported before emptiness: a truncated empty result still shows the
            // "narrow the search" message.
            _draft.Message = result.Truncated ? "结果不完整，请缩小搜索范围。" : result.Entries.Count == 0 ? "未找到资源；请同时查看扫描诊断。" : "扫描完成。";
            _page = 0; ShowScan();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged; whoever cancelled has already set its own message or
            // started a new load.
            Debug.WriteLine($"[Alrato.CAD.Kit.Library] scan cancelled revision={revision}");
        }
        catch (Exception exception)
        {
            Debug.WriteLine("[Alrato.CAD.Kit.Library] scan failed " + exception);
            // A failure is stored as an empty, non-truncated scan whose only diagnostic is the
            // exception message, unless the draft refuses it for this revision.
            if (!_closed && _draft.CompleteLoad(revision, new BlockLibraryScan(Array.Empty<BlockLibraryEntry>(), new[] { exception.Message }, false)))
            {
                _draft.Message = "扫描失败：" + exception.Message; ShowScan();
            }
        }
        finally
        {
            // Clears the field only if no newer load has replaced it.
            if (_scanCancellation == cancellation) _scanCancellation = null;
        }
    }
    private void ShowScan()
    {
        _updating = true;
        // Category names are made distinct and sorted without regard to case, so "Door" and "door"
        // give one choice, keeping the first spelling met.
        string[] categories = _draft.Scan?.Entries
            .Where(entry => !entry.IsDirectory && entry.Category.Length > 0)
            .Select(entry => entry.Category)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToArray() ?? Array.Empty<string>();
        // Choice order: "all" with a null value, then "uncategorised" with an empty value only
        // when some file has no category, then one entry per category.
        var choices = new[] { new BlockLibraryCategoryChoice(null, "全部分类") }
            .Concat(_draft.Scan?.Entries.Any(entry => !entry.IsDirectory && entry.Category.Length == 0) == true
                ? new[] { new BlockLibraryCategoryChoice("", "未分类") }
                : Array.Empty<BlockLibraryCategoryChoice>())
            .Concat(categories.Select(category => new BlockLibraryCategoryChoice(category, $"分类：{category}")))
            .ToArray();
        // The previous category is kept when it still exists, compared without case; null matches
        // the "all" choice, and anything else falls back to it.
        BlockLibraryCategoryChoice selected = choices.FirstOrDefault(choice => string.Equals(choice.Value, _draft.Category, StringComparison.OrdinalIgnoreCase)) ?? choices[0];
        _category.DisplayMemberPath = nameof(BlockLibraryCategoryChoice.Text);
        _category.ItemsSource = choices;
        _category.SelectedItem = selected;
        // Writes the chosen value back, so a category missing from the new scan resets the filter
        // to all.
        _draft.Category = selected.Value;
        _updating = false;
        _diagnostics.Text = string.Join("\n", _draft.Scan?.Diagnostics ?? Array.Empty<string>());
        ShowPage();
    }
    private void ShowPage()
    {
        var all = _draft.VisibleEntries.ToArray();
        // Ceiling division with at least one page: 100 entries give (100 + 47) / 48 = 3 pages, and
        // 0 entries give 1 page showing "1 / 1".
        int pages = Math.Max(1, (all.Length + PageSize - 1) / PageSize);
        // Clamps the index into 0..pages-1, so a stale page such as 5 becomes 2 when only 3 pages
        // remain.
        _page = Math.Max(0, Math.Min(_page, pages - 1));
        _draft.Page = _page;
        var rows = all.Skip(_page * PageSize).Take(PageSize).Select(entry => new BlockLibraryRow(entry)).ToArray();
        string? selectedPath = _draft.Selected?.Path;
        // The previous selection is restored only when its path is on this page.
        _updating = true; _files.ItemsSource = rows; _files.SelectedItem = rows.SingleOrDefault(row => row.Path == selectedPath); _updating = false;
        // Selection is re-synced to what the page shows, so an entry on another page is deselected
        // in the draft.
        _draft.Select((_files.SelectedItem as BlockLibraryRow)?.Path);
        _pageText.Text = $"{_page + 1} / {pages} 页 · {all.Length} 项";
        _previousPage.IsEnabled = _page > 0; _nextPage.IsEnabled = _page < pages - 1;
        UpdateSelection();
        // Started without awaiting; each new page cancels the previous batch inside
        // ReadThumbnailsAsync.
        _ = ReadThumbnailsAsync(rows);
        Update();
    }
    private async Task ReadThumbnailsAsync(BlockLibraryRow[] rows)
    {
        _thumbnailCancellation?.Cancel();
        // Same pattern as LoadAsync: the batch owns this source, disposes it at the end, and the
        // field is cleared only if no newer batch took over.
        using var cancellation = _thumbnailCancellation = new CancellationTokenSource();
        try
        {
            // Thumbnails are read one at a time on the thread pool, folders skipped, and each
            // result is applied before the next read starts.
            foreach (BlockLibraryRow row in rows.Where(row => !row.Entry.IsDirectory))
            {
                var result = await Task.Run(() => _thumbnails.Read(row.Path, cancellation.Token));
                // Stops without writing once the window is closed or this batch was cancelled, so
                // a superseded page is not updated.
                if (_closed || cancellation.IsCancellationRequested) return;
                row.Image = result.Image; row.PreviewState = result.Message;
            }
        }
        catch (OperationCanceledException)
        {
            Debug.WriteLine("[Alrato.CAD.Kit.Library] preview batch cancelled");
        }
        catch (Exception exception)
        {
            Debug.WriteLine("[Alrato.CAD.Kit.Library] preview batch failed " + exception);
            // A failure is shown only when this batch is still current.
            if (!_closed && !cancellation.IsCancellationRequested)
            {
                _draft.Message = "预览读取失败：" + exception.Message;
                Update();
            }
        }
        finally
        {
            if (_thumbnailCancellation == cancellation) _thumbnailCancellation = null;
        }
    }
    private void UpdateSelection()
    {
        var row = _files.SelectedItem as BlockLibraryRow;
        // The preview image and message bind to the selected row, or show nothing when none is
        // selected.
        _preview.DataContext = row; _previewMessage.DataContext = row;
        var selected = _draft.Selected;
        // Files add size and modification time, e.g. Length 12345 is shown with N0 as "12,345" in
        // cultures using comma grouping, and stored UTC ticks are converted to local time; source
        // units are appended when the draft has them.
        _details.Text = selected is null
            ? "请选择一个 DWG 或文件夹。"
            : selected.Path + (selected.IsDirectory ? "" : $"\n{selected.Length:N0} 字节 · {new DateTime(selected.LastWriteUtcTicks, DateTimeKind.Utc).ToLocalTime():yyyy-MM-dd HH:mm}") + (_draft.SourceUnits.Length == 0 ? "" : "\n源单位：" + _draft.SourceUnits);
        // Block list, block choice and mode combo are refilled from the draft under _updating, so
        // their handlers do not write the values back.
        _updating = true; _blocks.ItemsSource = _draft.BlockNames; _blocks.SelectedItem = _draft.SelectedBlock; _kind.SelectedIndex = _draft.NamedBlock ? 1 : 0; _updating = false;
        Update();
    }
    private void Update()
    {
        // Read-blocks and open need an idle draft and a selected file; folders and no selection do
        // not qualify.
        bool file = !_draft.Busy && _draft.Selected?.IsDirectory == false;
        _insert.IsEnabled = _draft.CanImport;
        _readBlocks.IsEnabled = file; _open.IsEnabled = file;
        _locate.IsEnabled = !_draft.Busy && _draft.Selected is not null;
        _copy.IsEnabled = _locate.IsEnabled;
        _containing.IsEnabled = _locate.IsEnabled;
        // The block list is usable only in named-block mode once names have been read for a
        // selected file.
        _blocks.IsEnabled = file && _draft.NamedBlock && _draft.BlockNames.Count > 0;
        _back.IsEnabled = _draft.CanBack; _forward.IsEnabled = _draft.CanForward;
        // A draft message takes priority; otherwise the hint depends on whether any directory is
        // set.
        _status.Text = _draft.Message.Length > 0 ? _draft.Message : _draft.Directory.Length == 0 ? "添加资源目录以开始浏览。" : "选择资源后插入。";
        if (_draft.Scan?.Diagnostics.Count > 0) _status.Text += " 扫描有跳过/读取失败项，请展开诊断。";
    }
    private void Finish(BlockLibraryWindowAction action)
    {
        // Folders, an empty selection or a running load never close the window.
        if (_draft.Busy || _draft.Selected is null || _draft.Selected.IsDirectory) return;
        // Insert also needs the draft's CanImport; otherwise the window stays open with a hint
        // about reading and choosing a block.
        if (action == BlockLibraryWindowAction.Import && !_draft.CanImport)
        {
            _draft.Message = "命名块模式需要先读取目录并选择一个块。";
            Update();
            return;
        }
        // The action is stored before Close, so the caller sees it once the window has closed.
        Action = action;
        Close();
    }
    private void Locate() => FileAction(() =>
    {
        if (_draft.Selected is not { } entry) return;
        // The entry is checked against disk first, because the list can be stale; the exception
        // becomes a status message through FileAction.
        if (entry.IsDirectory ? !Directory.Exists(entry.Path) : !File.Exists(entry.Path))
            throw new FileNotFoundException("资源已不存在，请刷新。", entry.Path);
        // Explorer's /select switch opens the parent folder with the item highlighted; the path is
        // quoted so spaces survive.
        Process.Start(new ProcessStartInfo("explorer.exe", $@"/select,""{entry.Path}""") { UseShellExecute = true });
    });
    private void Zoom()
    {
        // Zooming needs a thumbnail already loaded for the selected card; otherwise it does
        // nothing.
        if ((_files.SelectedItem as BlockLibraryRow)?.Image is not { } image) return;
        new Window { Owner = this, Title = "资源已保存的预览", Width = 720, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new Image { Source = image, Stretch = Stretch.Uniform, Margin = new Thickness(12) } }.ShowDialog();
    }
    /// <summary>
    /// Runs a UI action and turns any exception into a logged "not completed" status message
    /// instead of letting it escape the event handler.
    /// </summary>
    private void FileAction(Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            Debug.WriteLine("[Alrato.CAD.Kit.Library] action failed " + exception);
            _draft.Message = "未完成：" + exception.Message;
            Update();
        }
    }
    private static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Creates a button, wires the click, and adds it to the parent right away, so the call order
    /// sets the order within a panel.
    /// </summary>
    private static Button Button(string text, Action action, Panel parent)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(4), MinHeight = 28 };
        button.Click += (_, _) => action();
        parent.Children.Add(button);
        return button;
    }
    /// <summary>
    /// Builds the card shown for each row: a fixed-width stack with the thumbnail, name and
    /// category, and the full path as tooltip.
    /// </summary>
    private static DataTemplate CardTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(FrameworkElement.WidthProperty, 148.0);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
        var image = new FrameworkElementFactory(typeof(Image));
        image.SetValue(FrameworkElement.HeightProperty, 88.0);
        image.SetValue(Image.StretchProperty, Stretch.Uniform);
        image.SetBinding(Image.SourceProperty, new Binding("Image"));
        panel.AppendChild(image);
        // Fixed heights keep cards the same size in the WrapPanel, and long text is cut with an
        // ellipsis.
        Cell("Name", 38); Cell("Category", 22);
        panel.SetBinding(FrameworkElement.ToolTipProperty, new Binding("Path"));
        return new DataTemplate { VisualTree = panel };
        void Cell(string property, double height)
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(property));
            text.SetValue(FrameworkElement.HeightProperty, height);
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
            text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            panel.AppendChild(text);
        }
    }
    /// <summary>
    /// Walks up the visual tree from the clicked element and reports whether it lies inside a
    /// ListBoxItem.
    /// </summary>
    private static bool IsItemHit(object source)
    {
        for (DependencyObject? current = source as DependencyObject; current is not null; current = VisualTreeHelper.GetParent(current))
            if (current is ListBoxItem) return true;
        return false;
    }
}
