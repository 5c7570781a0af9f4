/*
 * Manages at most one ResourceManagerViewModel editing session and exposes commands for saving,
 * leaving, discarding, opening windows and stepping between records. BeginAsync first ends any
 * current session through TryReturnAsync, then builds and prepares a new editor, and stores it
 * with the host callbacks only once every step has succeeded. Dispose undoes all of that. The
 * _busy flag together with the editor's own IsBusy gates every command. NotifyState re-raises the
 * state properties and every command's CanExecute each time the flag or the editor changes,
 * including on each editor PropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class ResourceEditWorkspace : ObservableObject, IDisposable
{
    private ResourceManagerViewModel? _editor;
    private bool _busy;
    /// <summary>
    /// Host callbacks that BeginAsync stores and Dispose clears; null means the host gave none.
    /// </summary>
    private Func<Task>? _refresh;
    private Func<ResourceEditorSource, string?, Task>? _openWindow;
    private Action<string?>? _select;

    /// <summary>
    /// CanExecute is re-queried only when NotifyState runs, so any new state these lambdas read
    /// must be followed by a NotifyState call.
    /// </summary>
    public ResourceEditWorkspace()
    {
        SaveCommand = new AsyncRelayCommand(
            SaveAsync, () => !IsBusy && (Editor?.CanSave ?? false));
        ReturnCommand = new AsyncRelayCommand(
            async () => await TryReturnAsync(), () => !IsBusy);
        CancelChangesCommand = new AsyncRelayCommand(
            CancelChangesAsync, () => !IsBusy && (Editor?.HasUnsavedChanges ?? false));
        MaintenanceCommand = new AsyncRelayCommand(
            () => OpenWindowAsync(false), () => !IsBusy);
        SeparateEditorCommand = new AsyncRelayCommand(
            () => OpenWindowAsync(true), () => !IsBusy && Editor?.SelectedItem != null);
        PreviousCommand = new AsyncRelayCommand(
            () => NavigateAsync(-1), () => CanNavigate(-1));
        NextCommand = new AsyncRelayCommand(
            () => NavigateAsync(1), () => CanNavigate(1));
    }

    public ResourceManagerViewModel? Editor => _editor;
    public bool IsEditing => Editor != null;
    public bool IsBrowsing => !IsEditing;
    public bool IsBusy => _busy || (Editor?.IsBusy ?? false);
    public bool IsIdle => !IsBusy;

    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand ReturnCommand { get; }
    public IAsyncRelayCommand CancelChangesCommand { get; }
    public IAsyncRelayCommand MaintenanceCommand { get; }
    public IAsyncRelayCommand SeparateEditorCommand { get; }
    public IAsyncRelayCommand PreviousCommand { get; }
    public IAsyncRelayCommand NextCommand { get; }

    public async Task<bool> BeginAsync(
        ResourceEditorSource source, IResourceEditorDialogs dialogs, string? kind,
        string? resourceKey, Action<string, Exception>? log, Func<Task>? refresh,
        Func<ResourceEditorSource, string?, Task>? openWindow,
        bool newPanel = false, ResourceStore? store = null,
        Action<string?>? select = null)
    {
        // If the current session cannot close, nothing new is opened and false is returned; when
        // there is no session, TryReturnAsync simply succeeds.
        if (IsBusy || !await TryReturnAsync()) return false;
        var editor = new ResourceManagerViewModel(source, dialogs, log, store);
        _busy = true;
        NotifyState();
        try
        {
            if (!editor.TryAcquireEditor())
            {
                throw new ResourceContractException(editor.ErrorMessage);
            }
            editor.SelectedKind = kind;
            if (!await editor.ReloadAsync())
            {
                throw new ResourceContractException(editor.ErrorMessage);
            }
            // A new panel skips focusing. Otherwise a null key, or a key that FocusResourceAsync
            // no longer finds, fails with a message asking the user to reload.
            if (newPanel)
            {
                await editor.AddPanelAsync();
            }
            else if (resourceKey == null ||
                !await editor.FocusResourceAsync(resourceKey))
            {
                throw new ResourceContractException(
                    "当前资料已变化，请重新读取后选择要编辑的资料。");
            }
            // Fields are assigned only after setup has succeeded, so a failed start leaves no
            // half-attached session behind.
            _refresh = refresh;
            _openWindow = openWindow;
            _select = select;
            _editor = editor;
            editor.PropertyChanged += EditorChanged;
            if (_refresh != null) await _refresh();
            NotifyState();
            return true;
        }
        catch
        {
            // Dispose drops whatever was stored; the local editor is disposed directly because it
            // may not have been stored yet.
            Dispose();
            editor.Dispose();
            throw;
        }
        finally
        {
            // This runs on success too, clearing the flag after the session is in place.
            _busy = false;
            NotifyState();
        }
    }

    public async Task<bool> CanCloseAsync() =>
        !IsBusy && (Editor == null || await Editor.CanCloseAsync());

    /// <summary>
    /// Only records with IsBusinessValid count. With valid A, B, C and B selected, -1 gives index 0
    /// and is allowed; with C selected, +1 gives 3 and is refused. A selection outside that list
    /// gives IndexOf -1, so +1 lands on index 0.
    /// </summary>
    private bool CanNavigate(int direction)
    {
        if (IsBusy || Editor?.SelectedItem == null) return false;
        var resources = Editor.Items.Where(item => item.Record.IsBusinessValid)
            .ToList();
        int index = resources.IndexOf(Editor.SelectedItem) + direction;
        return index >= 0 && index < resources.Count;
    }

    private async Task NavigateAsync(int direction)
    {
        if (!CanNavigate(direction)) return;
        var editor = Editor!;
        var previous = editor.SelectedItem!;
        // The list is rebuilt here rather than reused from CanNavigate, because Items may have
        // changed since then.
        var resources = editor.Items.Where(item => item.Record.IsBusinessValid)
            .ToList();
        await editor.SelectResourceAsync(
            resources[resources.IndexOf(previous) + direction]);
        // SelectResourceAsync may leave the selection as it was, so the host is told the new key
        // only when the selected object actually differs.
        if (!ReferenceEquals(previous, editor.SelectedItem))
        {
            _select?.Invoke(editor.SelectedItem!.Record.Key.ToString());
        }
        NotifyState();
    }

    public async Task<bool> TryReturnAsync()
    {
        if (!await CanCloseAsync()) return false;
        Dispose();
        return true;
    }

    private async Task CancelChangesAsync()
    {
        if (IsBusy || Editor == null) return;
        await Editor.CancelDraftAsync();
        // If cancelling left no draft, the session ends; a draft that remains keeps it open.
        if (!Editor.HasDraft) Dispose();
        NotifyState();
    }

    private async Task SaveAsync()
    {
        var editor = Editor;
        if (IsBusy || editor == null) return;
        _busy = true;
        NotifyState();
        try
        {
            await editor.SaveAsync();
            // Refresh runs only when the save left no unsaved changes. Any exception, from the
            // save or the refresh, goes to ReportHostError and is not thrown.
            if (!editor.HasUnsavedChanges && _refresh != null)
                await _refresh();
        }
        catch (Exception ex)
        {
            editor.ReportHostError("属性已保存，重新读取失败，请返回浏览后刷新", ex);
        }
        finally
        {
            _busy = false;
            NotifyState();
        }
    }

    /// <summary>
    /// Source, key, editor and callbacks are captured before TryReturnAsync, because closing the
    /// session disposes the editor and clears the fields. With no session, source is null and
    /// nothing happens. Only a focused call passes the selected record's key.
    /// </summary>
    private async Task OpenWindowAsync(bool focused)
    {
        var source = Editor?.Source;
        string? key = focused ? Editor?.SelectedItem?.Record.Key.ToString() : null;
        var owner = Editor;
        var openWindow = _openWindow;
        var refresh = _refresh;
        if (source != null && !await TryReturnAsync()) return;
        if (source != null)
        {
            _busy = true;
            NotifyState();
            try
            {
                if (openWindow != null) await openWindow(source, key);
                if (refresh != null) await refresh();
            }
            catch (Exception ex)
            {
                // Failures are reported through the captured editor instead of being thrown.
                owner?.ReportHostError("重新读取来源失败", ex);
            }
            finally
            {
                _busy = false;
                NotifyState();
            }
        }
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs args) =>
        NotifyState();

    private void NotifyState()
    {
        OnPropertyChanged(nameof(Editor));
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(IsBrowsing));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(IsIdle));
        SaveCommand.NotifyCanExecuteChanged();
        ReturnCommand.NotifyCanExecuteChanged();
        CancelChangesCommand.NotifyCanExecuteChanged();
        MaintenanceCommand.NotifyCanExecuteChanged();
        SeparateEditorCommand.NotifyCanExecuteChanged();
        PreviousCommand.NotifyCanExecuteChanged();
        NextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The handler is removed before the editor is disposed, so later notifications from it no
    /// longer reach here. With no session, this only clears the callbacks and notifies.
    /// </summary>
    public void Dispose()
    {
        if (_editor != null)
        {
            _editor.PropertyChanged -= EditorChanged;
            _editor.Dispose();
            _editor = null;
        }
        _refresh = null;
        _openWindow = null;
        _select = null;
        NotifyState();
    }
}
