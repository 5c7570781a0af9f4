/*
 * Hosts the resource editor and puts a DWG preview of the selected record into its preview area.
 * View-model property changes update the title and the preview. The preview control is created
 * once on the first intact CAD asset, reused afterwards, cleared when a record has no intact "cad"
 * asset, and disposed when the window closes. Closing has two steps: OnClosing cancels any
 * unapproved close and starts CanCloseAsync, which approves and closes again.
 */
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Wpf;
using SoldaTor.UI.Wpf.Windows;
using Serilog;
using SoldaTor.PublicLibrary.Contracts;
using System;
using System.Windows;
using System.ComponentModel;
using System.Threading.Tasks;

namespace SoldaTor.Client.Views;

public partial class PublicLibraryMaintenanceWindow : LtClientWindow
{
    private readonly ResourceManagerViewModel _editor;
    private bool _closeApproved;
    private bool _checkingClose;
    private PublicLibraryDrawingPreview _drawingPreview;

    public PublicLibraryMaintenanceWindow(ResourceManagerViewModel editor)
    {
        _editor = editor ?? throw new ArgumentNullException(nameof(editor));
        // The window assumes a loaded catalog, so it refuses to open without one.
        if (!editor.HasLoadedCatalog)
            throw new InvalidOperationException("资料读取成功后才能打开维护窗口。");
        DataContext = editor;
        InitializeComponent();
        UpdateTitle();
        SoldaTor.Client.Services.MaintenanceWindowPlacement.Attach(this);
        _editor.PropertyChanged += EditorChanged;
        // On close: unhook the view model, detach the preview from the layout and dispose it. A
        // dispose failure is only logged, so closing still completes.
        Closed += (_, _) =>
        {
            _editor.PropertyChanged -= EditorChanged;
            ResourceManager.PreviewContent = null;
            try { _drawingPreview?.Dispose(); }
            catch (Exception error)
            {
                Log.Error(error, "释放公共库 DWG 预览失败");
            }
        };
        // Shows the preview for whatever is selected when the window opens.
        UpdatePreview();
    }

    private void EditorChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is nameof(ResourceManagerViewModel.SelectedKind)
            or nameof(ResourceManagerViewModel.HasImportPreview))
        {
            UpdateTitle();
        }
        if (args.PropertyName is nameof(ResourceManagerViewModel.SelectedItem)
            or nameof(ResourceManagerViewModel.IsBusy)
            or nameof(ResourceManagerViewModel.ShowEditor))
        {
            UpdatePreview();
        }
    }

    private void UpdateTitle()
    {
        Title = $"{(_editor.HasImportPreview ? "Excel 导入预览" : _editor.WorkspaceTitle)} · {_editor.Source.DisplayName}";
    }

    private void UpdatePreview()
    {
        // Skipped while busy or with the editor hidden; a later IsBusy or ShowEditor change runs
        // it again.
        if (_editor.IsBusy || !_editor.ShowEditor) return;
        ResourceRecord record = _editor.SelectedItem?.Record;
        // The notice is chosen before the asset check. A record without a "cad" asset keeps the
        // "no CAD drawing" text, while one whose asset fails the check gets its problems joined by
        // "；".
        ResourceManager.PreviewNotice = record == null
            ? "选择带 DWG 资产的资料可预览图纸。"
            : "此资料尚未提供 CAD 图纸。";
        if (record == null || !record.Assets.TryGetValue("cad", out ResourceAssetRecord asset) ||
            !asset.IsIntact)
        {
            ResourceManager.PreviewContent = null;
            _drawingPreview?.Clear();
            if (record?.Assets.TryGetValue("cad", out ResourceAssetRecord invalidAsset) == true &&
                !invalidAsset.IsIntact)
            {
                ResourceManager.PreviewNotice =
                    "图纸不可预览：" + string.Join("；", invalidAsset.Problems);
            }
            return;
        }

        try
        {
            // Created lazily and reused for later selections.
            _drawingPreview ??= new PublicLibraryDrawingPreview();
            ResourceManager.PreviewContent = _drawingPreview;
            _drawingPreview.ShowDrawing(record);
        }
        catch (Exception error)
        {
            // On failure the preview is removed and the notice shows the error message.
            Log.Error(error, "打开公共库 DWG 预览失败: {DrawingPath}", record.DrawingPath);
            ResourceManager.PreviewContent = null;
            _drawingPreview?.Clear();
            ResourceManager.PreviewNotice = "图纸预览暂不可用：" + error.Message;
        }
    }

    /// <summary>
    /// Bypasses the CanCloseAsync check by approving first.
    /// </summary>
    public void CloseAfterApproval()
    {
        _closeApproved = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_closeApproved)
        {
            e.Cancel = true;
            // _checkingClose keeps repeated close attempts from starting a second check while one
            // is running.
            if (!_checkingClose) _ = ConfirmCloseAsync();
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
                _closeApproved = true;
                // The close is posted to the dispatcher; with _closeApproved set, OnClosing lets
                // it through.
                Dispatcher.BeginInvoke(new Action(Close));
            }
        }
        finally
        {
            // Reset even on refusal or exception, so the user can try closing again.
            _checkingClose = false;
        }
    }
}
