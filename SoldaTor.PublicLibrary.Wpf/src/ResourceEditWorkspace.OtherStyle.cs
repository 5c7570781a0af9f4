/*
 * Holds at most one active resource editor and exposes the commands for saving, returning,
 * cancelling, opening a window and stepping between records. BeginAsync closes any current editor,
 * builds and prepares a new one, and only then stores it with the host callbacks and subscribes to
 * its changes. Every command is gated on IsBusy, which combines the workspace's own _busy flag
 * with the editor's busy state. NotifyState re-raises all state properties and command
 * availability after each step. Dispose detaches and disposes the editor and clears the callbacks,
 * which returns the workspace to browsing.
 */
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed class ResourceEditWorkspace : ObservableObject, IDisposable
{
	/// <summary>
	/// Non-null means editing; the workspace owns it, and Dispose unsubscribes and disposes it.
	/// </summary>
	private ResourceManagerViewModel? _editor;
	/// <summary>
	/// Set only while the workspace itself awaits a multi-step operation.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Host callbacks captured by BeginAsync and cleared by Dispose.
	/// </summary>
	private Func<Task>? _refresh;
	private Func<ResourceEditorSource, string?, Task>? _openWindow;
	private Action<string>? _select;

	public ResourceEditWorkspace()
	{
		// Predicates are re-queried only when NotifyState runs, which EditorChanged triggers on
		// any editor property change.
		SaveCommand = new AsyncRelayCommand(SaveAsync, () => !IsBusy && Editor?.CanSave == true);
		ReturnCommand = new AsyncRelayCommand(async () => await TryReturnAsync(), () => !IsBusy);
		CancelChangesCommand = new AsyncRelayCommand(CancelChangesAsync, () => !IsBusy && Editor?.HasUnsavedChanges == true);
		MaintenanceCommand = new AsyncRelayCommand(() => OpenWindowAsync(false), () => !IsBusy);
		SeparateEditorCommand = new AsyncRelayCommand(() => OpenWindowAsync(true), () => !IsBusy && Editor?.SelectedItem is not null);
		// Directions -1 and +1 step through the list of business-valid records.
		PreviousCommand = new AsyncRelayCommand(() => NavigateAsync(-1), () => CanNavigate(-1));
		NextCommand = new AsyncRelayCommand(() => NavigateAsync(1), () => CanNavigate(1));
	}

	public ResourceManagerViewModel? Editor => _editor;
	public bool IsEditing => Editor is not null;
	public bool IsBrowsing => !IsEditing;
	public bool IsBusy => _busy || Editor?.IsBusy == true;
	public bool IsIdle => !IsBusy;
	public IAsyncRelayCommand SaveCommand { get; }
	public IAsyncRelayCommand ReturnCommand { get; }
	public IAsyncRelayCommand CancelChangesCommand { get; }
	public IAsyncRelayCommand MaintenanceCommand { get; }
	public IAsyncRelayCommand SeparateEditorCommand { get; }
	public IAsyncRelayCommand PreviousCommand { get; }
	public IAsyncRelayCommand NextCommand { get; }

	/// <summary>
	/// Returns false with nothing changed when busy or when the current editor refuses to close;
	/// any failure after the new editor is built is rethrown after cleanup.
	/// </summary>
	public async Task<bool> BeginAsync(
		ResourceEditorSource source,
		IResourceEditorDialogs dialogs,
		string kind,
		string? resourceKey,
		Action<string, Exception> log,
		Func<Task> refresh,
		Func<ResourceEditorSource, string?, Task> openWindow,
		bool newPanel = false,
		ResourceStore? store = null,
		Action<string>? select = null)
	{
		// TryReturnAsync disposes the existing editor, so an accepted begin always replaces it.
		if (IsBusy || !await TryReturnAsync())
		{
			return false;
		}

		var editor = new ResourceManagerViewModel(source, dialogs, log, store);
		_busy = true;
		NotifyState();
		try
		{
			// A failed acquire, reload or focus is turned into an exception carrying the editor's
			// message, so the catch below can dispose the half-built editor.
			if (!editor.TryAcquireEditor())
			{
				throw new ResourceContractException(editor.ErrorMessage);
			}

			editor.SelectedKind = kind;
			if (!await editor.ReloadAsync())
			{
				throw new ResourceContractException(editor.ErrorMessage);
			}

			// A null resourceKey is accepted only when adding a new panel.
			if (newPanel)
			{
				await editor.AddPanelAsync();
			}
			else if (resourceKey is null || !await editor.FocusResourceAsync(resourceKey))
			{
				throw new ResourceContractException("当前资料已变化，请重新读取后选择要编辑的资料。");
			}

			// Editor and callbacks are stored only after every preparation step succeeds.
			_refresh = refresh;
			_openWindow = openWindow;
			_select = select;
			_editor = editor;
			editor.PropertyChanged += EditorChanged;
			if (_refresh is not null)
			{
				await _refresh();
			}
			NotifyState();
			return true;
		}
		catch
		{
			// Clears the workspace fields and disposes the new editor before rethrowing.
			Dispose();
			editor.Dispose();
			throw;
		}
		finally
		{
			_busy = false;
			NotifyState();
		}
	}

	public async Task<bool> CanCloseAsync()
	{
		return !IsBusy && (Editor is null || await Editor.CanCloseAsync());
	}

	/// <summary>
	/// Only valid records count. With valid A, B, C and B selected, both directions are allowed;
	/// with C selected, +1 gives 3 and is refused. A selection that is not in the list has index
	/// -1, so +1 reaches the first valid record.
	/// </summary>
	private bool CanNavigate(int direction)
	{
		if (IsBusy || Editor?.SelectedItem is null)
		{
			return false;
		}
		var records = Editor.Items.Where(item => item.Record.IsBusinessValid).ToList();
		var index = records.IndexOf(Editor.SelectedItem) + direction;
		return index >= 0 && index < records.Count;
	}

	private async Task NavigateAsync(int direction)
	{
		if (!CanNavigate(direction))
		{
			return;
		}
		var editor = Editor!;
		var previous = editor.SelectedItem!;
		var records = editor.Items.Where(item => item.Record.IsBusinessValid).ToList();
		await editor.SelectResourceAsync(records[records.IndexOf(previous) + direction]);
		// The host select callback fires only when the selection actually moved.
		if (previous != editor.SelectedItem)
		{
			_select?.Invoke(editor.SelectedItem!.Record.Key.ToString());
		}
		NotifyState();
	}

	public async Task<bool> TryReturnAsync()
	{
		if (!await CanCloseAsync())
		{
			return false;
		}
		Dispose();
		return true;
	}

	/// <summary>
	/// If no draft remains after cancelling, the editor is dropped and the workspace returns to
	/// browsing.
	/// </summary>
	private async Task CancelChangesAsync()
	{
		if (IsBusy || Editor is null)
		{
			return;
		}
		await Editor.CancelDraftAsync();
		if (!Editor.HasDraft)
		{
			Dispose();
		}
		NotifyState();
	}

	private async Task SaveAsync()
	{
		var editor = Editor;
		if (IsBusy || editor is null)
		{
			return;
		}
		_busy = true;
		NotifyState();
		try
		{
			await editor.SaveAsync();
			// Refreshes only when the save left no unsaved changes.
			if (!editor.HasUnsavedChanges && _refresh is not null)
			{
				await _refresh();
			}
		}
		catch (Exception ex)
		{
			// Save or refresh failures are reported through the editor instead of propagating out
			// of the command.
			editor.ReportHostError("属性已保存，重新读取失败，请返回浏览后刷新", ex);
		}
		finally
		{
			_busy = false;
			NotifyState();
		}
	}

	/// <summary>
	/// Source, key, editor and callbacks are captured first, because TryReturnAsync disposes the
	/// editor and clears the fields.
	/// </summary>
	private async Task OpenWindowAsync(bool focused)
	{
		var source = Editor?.Source;
		var key = focused ? Editor?.SelectedItem?.Record.Key.ToString() : null;
		var editor = Editor;
		var open = _openWindow;
		var refresh = _refresh;
		if (source is null || !await TryReturnAsync())
		{
			return;
		}
		_busy = true;
		NotifyState();
		try
		{
			if (open is not null)
			{
				await open(source, key);
			}
			if (refresh is not null)
			{
				await refresh();
			}
		}
		catch (Exception ex)
		{
			// Uses the captured editor, because Editor is null by this point.
			editor?.ReportHostError("重新读取来源失败", ex);
		}
		finally
		{
			_busy = false;
			NotifyState();
		}
	}

	private void EditorChanged(object? sender, PropertyChangedEventArgs args) => NotifyState();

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
	/// Can be repeated; with no editor it only clears the callbacks and re-notifies.
	/// </summary>
	public void Dispose()
	{
		if (_editor is not null)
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
