/*
 * Keeps a DWG drawing preview in step with the record selected in the resource editor, and reacts
 * to the editor's property changes and to the panel preview-mode setting. The constructor wires up
 * the editor events, window placement and the first preview. The Closed handler unhooks all of
 * these and retires the preview; its asynchronous disposal is chained into PreviewCloseCompletion.
 * Closing takes two passes: OnClosing cancels any unapproved close and starts ConfirmCloseAsync,
 * which asks the editor and then closes through CloseAfterApproval. While the file manager dialog
 * is open it is tracked, so DialogOwner returns it instead of this window.
 */
using System;
using System.Threading.Tasks;
using Serilog;
using SoldaTor.Client.Services;
using SoldaTor.Client.Utils;
using SoldaTor.Infrastructure.CloudLibraries;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Wpf;

using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;

namespace SoldaTor.Client.Views;

/// <summary>
/// Hosts the public-library catalogs and drawing editor together with a DWG
/// preview of the selected record.
/// </summary>
public partial class PublicLibraryMaintenanceWindow
{
    /// <summary>
    /// Width applied when the window opens on node or edge records, and the width that a
    /// layout-reset request restores.
    /// </summary>
    private const double NodeEdgeDefaultWidth = 1000;
    private readonly ResourceManagerViewModel _editor;
    private readonly DwgPreviewPreferences _previewPreferences;
    private readonly RelayCommand _retryPreview;
    /// <summary>
    /// Last mode loaded or saved successfully; PanelPreviewModeChanged compares against it and
    /// falls back to it when saving fails.
    /// </summary>
    private PanelPreviewDisplayMode _panelPreviewMode;
    /// <summary>
    /// True only inside CloseAfterApproval, so that OnClosing lets that single Close call through.
    /// </summary>
    private bool _closeApproved;
    /// <summary>
    /// True while ConfirmCloseAsync awaits the editor, so repeated close attempts do not start a
    /// second confirmation.
    /// </summary>
    private bool _checkingClose;
    /// <summary>
    /// Created lazily by UpdatePreview and reused across selections; set back to null when retired
    /// after a failure or on close.
    /// </summary>
    private PublicLibraryDrawingPreview? _drawingPreview;
    private PublicLibraryFileManagerWindow? _fileManager;

    /// <summary>
    /// Each RetirePreview joins the previous task with the new disposal through Task.WhenAll, so
    /// this completes only after every retired preview has finished disposing.
    /// </summary>
    internal Task PreviewCloseCompletion { get; private set; } = Task.CompletedTask;

    /// <summary>
    /// While the file manager dialog is open this returns that dialog, so other dialogs get the top
    /// window as owner rather than the window it blocks.
    /// </summary>
    public Window DialogOwner => (Window?)_fileManager ?? this;

    public PublicLibraryMaintenanceWindow(ResourceManagerViewModel editor) : this(editor, new DwgPreviewPreferences(null))
    {
    }

    internal PublicLibraryMaintenanceWindow(ResourceManagerViewModel editor, DwgPreviewPreferences previewPreferences)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        _previewPreferences = previewPreferences;
        _retryPreview = new RelayCommand(UpdatePreview);
        // Checked before any event subscription, so a throw here leaves no handlers attached to
        // the editor.
        if (!editor.HasLoadedCatalog)
            throw new InvalidOperationException("资料读取成功后才能打开维护窗口。");

        DataContext = editor;
        _editor.UseFileManagerDialog = true;
        _editor.ManageFilesRequested += ManageFiles;
        InitializeComponent();

        // Set after InitializeComponent, so it overrides any width the markup assigns.
        if (_editor.SelectedKind is "node" or "edge")
            Width = NodeEdgeDefaultWidth;

        // The stored mode is pushed into the view before the change handler is attached, so this
        // assignment is not handled as a user change.
        _panelPreviewMode = _previewPreferences.LoadPanelPreviewMode();
        ResourceManager.PanelPreviewMode = _panelPreviewMode;
        ResourceManager.PanelPreviewModeChanged += PanelPreviewModeChanged;
        UpdateTitle();
        // Persists the preview column width through the getter and setter; the layout-reset event
        // below puts the window back to NodeEdgeDefaultWidth.
        var placement = MaintenanceWindowPlacement.Attach(this, null,
            width => ResourceManager.PreferredPreviewWidth = width,
            () => ResourceManager.PreferredPreviewWidth);
        ResourceManager.AddHandler(ResourceEditorWorkspaceView.LayoutResetRequestedEvent,
            new RoutedEventHandler((_, _) => placement.ResetToDefault(NodeEdgeDefaultWidth)));

        _editor.PropertyChanged += EditorChanged;
        // Detaches the preview content from the view before RetirePreview starts disposing it.
        Closed += (_, _) =>
        {
            _editor.PropertyChanged -= EditorChanged;
            _editor.ManageFilesRequested -= ManageFiles;
            ResourceManager.PanelPreviewModeChanged -= PanelPreviewModeChanged;
            ResourceManager.PreviewRetryCommand = null;
            ResourceManager.PreviewActionsContent = null;
            ResourceManager.PreviewContent = null;
            RetirePreview();
        };
        UpdatePreview();
    }

    private void RetirePreview()
    {
        if (_drawingPreview is null)
            return;

        var preview = _drawingPreview;
        _drawingPreview = null;
        PreviewCloseCompletion = Task.WhenAll(PreviewCloseCompletion, ClosePreviewAsync(preview));
    }

    /// <summary>
    /// Logs failures instead of rethrowing, so the WhenAll chain in PreviewCloseCompletion still
    /// completes and does not fault.
    /// </summary>
    private static async Task ClosePreviewAsync(PublicLibraryDrawingPreview preview)
    {
        try
        {
            await preview.DisposeAsync();
        }
        catch (Exception exception)
        {
            Log.Error(exception, "释放公共库 DWG 预览失败");
        }
    }

    private void EditorChanged(object? sender, PropertyChangedEventArgs args)
    {
        // The title depends on the workspace kind and on whether an Excel import preview is
        // showing.
        if (args.PropertyName is nameof(ResourceManagerViewModel.SelectedKind) or
            nameof(ResourceManagerViewModel.HasImportPreview))
        {
            UpdateTitle();
        }

        if (args.PropertyName is nameof(ResourceManagerViewModel.SelectedItem) or
            nameof(ResourceManagerViewModel.IsBusy) or
            nameof(ResourceManagerViewModel.ShowEditor))
        {
            UpdatePreview();
        }
    }

    private void UpdateTitle()
    {
        var operation = _editor.HasImportPreview ? "Excel 导入预览" : _editor.WorkspaceTitle;
        Title = $"{operation} · {_editor.Source.DisplayName}";
    }

    /// <summary>
    /// A second request only activates the open dialog. ShowDialog blocks until it closes, and the
    /// finally resets the field even if it throws, so DialogOwner falls back to this window before
    /// focus is restored.
    /// </summary>
    private void ManageFiles(object? sender, EventArgs args)
    {
        if (_fileManager is not null)
        {
            _fileManager.Activate();
            return;
        }

        _fileManager = new PublicLibraryFileManagerWindow(_editor)
        {
            Owner = this
        };

        try
        {
            _fileManager.ShowDialog();
        }
        finally
        {
            _fileManager = null;
        }

        OwnedWindowFocus.Restore(this);
    }

    private void PanelPreviewModeChanged(object? sender, EventArgs args)
    {
        var selectedMode = ResourceManager.PanelPreviewMode;
        // Skips a null mode or the already-saved one; this also stops the reassignment in the
        // catch below from saving again if it raises the event.
        if (selectedMode is not { } value || value == _panelPreviewMode)
            return;

        try
        {
            _previewPreferences.SavePanelPreviewMode(value);
        }
        catch
        {
            ResourceManager.PanelPreviewMode = _panelPreviewMode;
            MessageBox.Show(this, "无法保存图纸预览偏好，请重试。", "图纸预览",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _panelPreviewMode = value;
        UpdatePreview();
    }

    /// <summary>
    /// Checks run in order: busy or hidden editor, panel set to AlwaysHide, missing record or "cad"
    /// asset, damaged asset, then the drawing itself. For a missing asset, panels always get the
    /// "no saved DWG" hint, other kinds get a hint only when nothing is selected, and a non-panel
    /// record without DWG gets a blank notice.
    /// </summary>
    private void UpdatePreview()
    {
        // The current preview is left as it is; EditorChanged calls this again once IsBusy or
        // ShowEditor changes.
        if (_editor.IsBusy || !_editor.ShowEditor)
            return;

        var isPrimaryPanel = _editor.SelectedKind == "panel";
        if (isPrimaryPanel && _panelPreviewMode == PanelPreviewDisplayMode.AlwaysHide)
        {
            ClearPreview("");
            return;
        }

        var record = _editor.SelectedItem?.Record;
        if (record is null || !record.Assets.TryGetValue("cad", out var asset))
        {
            var notice = isPrimaryPanel
                ? "尚无已保存的 DWG，可在「图形文件」中添加并保存。"
                : record is null
                    ? "选择带 DWG 资产的资料可预览图纸。"
                    : "";
            ClearPreview(notice);
            return;
        }

        if (!asset.IsIntact)
        {
            ClearPreview($"图纸不可预览：{string.Join("；", asset.Problems)}");
            return;
        }

        try
        {
            _drawingPreview ??= new PublicLibraryDrawingPreview(_previewPreferences);
            // Clears any retry button and notice left by an earlier failure before the drawing is
            // shown.
            ResourceManager.PreviewRetryCommand = null;
            ResourceManager.PreviewNotice = string.Empty;
            // Panels get the full toolbar; other kinds keep it compact.
            _drawingPreview.Toolbar.CompactActions = !isPrimaryPanel;
            ResourceManager.PreviewActionsContent = _drawingPreview.Toolbar;
            ResourceManager.PreviewContent = _drawingPreview;
            _drawingPreview.ShowDrawing(record);
        }
        catch (Exception exception)
        {
            Log.Error(exception, "打开公共库 DWG 预览失败: {DrawingPath}", record.DrawingPath);
            ClearPreview($"图纸预览暂不可用：{exception.GetBaseException().Message}",
                initializationFailed: true);
        }
    }

    /// <summary>
    /// After a failure the preview object is discarded, so the next UpdatePreview builds a fresh
    /// one; otherwise it is only cleared for reuse. A retry command is offered only for failures on
    /// panels.
    /// </summary>
    private void ClearPreview(string notice, bool initializationFailed = false)
    {
        ResourceManager.PreviewNotice = notice;
        ResourceManager.PreviewActionsContent = null;
        ResourceManager.PreviewContent = null;
        ResourceManager.PreviewRetryCommand = initializationFailed && _editor.SelectedKind == "panel"
            ? _retryPreview
            : null;
        if (initializationFailed)
            RetirePreview();
        else
            _drawingPreview?.Clear();
    }

    /// <summary>
    /// Closes the window without asking the editor for confirmation again.
    /// </summary>
    public void CloseAfterApproval()
    {
        // The flag is reset in finally, so any later close goes through confirmation again even if
        // Close throws.
        _closeApproved = true;
        try
        {
            Close();
        }
        finally
        {
            _closeApproved = false;
        }
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Every unapproved close is cancelled; a confirmation starts only if none is already
        // pending.
        if (!_closeApproved)
        {
            e.Cancel = true;
            if (!_checkingClose)
                _ = ConfirmCloseAsync();
            return;
        }

        base.OnClosing(e);
    }

    private async Task ConfirmCloseAsync()
    {
        _checkingClose = true;
        try
        {
            if (await _editor.CanCloseAsync())
            {
                // Owner is captured before closing; if the window really closed (no longer
                // visible), focus is handed back to that owner.
                await Dispatcher.InvokeAsync(() =>
                {
                    var owner = Owner;
                    CloseAfterApproval();
                    if (!IsVisible)
                        OwnedWindowFocus.Restore(owner);
                });
            }
        }
        finally
        {
            _checkingClose = false;
        }
    }
}
