/*
 * Tracks which host files a draft will attach or drop, builds the rows and guidance text the view
 * shows for them, and runs the copy, delete and locate-file commands on the selected record. Host
 * files are keyed by host name, such as "cad". Asset edits live in three pieces of shared state:
 * _assetDraft holds the representation entries, _assetSources maps a host to the chosen source
 * path, and _removedHosts names hosts that the original had and this draft drops. Attaching or
 * removing a file updates that state, rebuilds AssetRows and calls DraftChanged so the candidate
 * and validation are rebuilt. OperationsStateChanged, reached from StateChanged, re-raises every
 * derived property and command state declared here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using SoldaTor.PublicLibrary.Contracts;
using SoldaTor.PublicLibrary.Core;
using SoldaTor.PublicLibrary.Excel;

namespace SoldaTor.PublicLibrary.Wpf;

public sealed partial class ResourceManagerViewModel
{
    /// <summary>
    /// Row picked in the asset list. RefreshAssetRows replaces the rows and then tries to reselect
    /// a row with the same host.
    /// </summary>
    private ResourceAssetEditor? _selectedAsset;
    /// <summary>
    /// When true, the inline node CAD guidance is hidden and the file summary with
    /// ManageFilesCommand is offered instead.
    /// </summary>
    private bool _useFileManagerDialog;

    public ResourceAssetEditor? SelectedAsset
    {
        get => _selectedAsset;
        set => SetProperty(ref _selectedAsset, value);
    }

    // ——— Relationship maintenance state and business commands ———

    public IAsyncRelayCommand AddNodeCommand { get; private set; } = null!;
    public IAsyncRelayCommand AddEdgeCommand { get; private set; } = null!;
    public IAsyncRelayCommand AttachCadDrawingCommand { get; private set; } = null!;
    public IAsyncRelayCommand CopyCommand { get; private set; } = null!;
    public IAsyncRelayCommand CopySetCommand { get; private set; } = null!;
    public IAsyncRelayCommand DeleteCommand { get; private set; } = null!;
    public IRelayCommand LocateFileCommand { get; private set; } = null!;

    /// <summary>
    /// Needs a locate callback from the constructor and a draft whose original is a node or an
    /// edge, so panels never show it.
    /// </summary>
    public bool ShowFileLocation =>
        _locateFile is not null && (IsNodeDraft || IsEdgeDraft);
    public bool UseFileManagerDialog
    {
        get => _useFileManagerDialog;
        set
        {
            // ShowFileSummary, ShowNodeCadDrawingGuidance and ManageFilesCommand all read this
            // flag, so they are refreshed only when the value actually changes.
            if (SetProperty(ref _useFileManagerDialog, value))
            {
                OperationsStateChanged();
            }
        }
    }
    public bool ShowFileSummary =>
        UseFileManagerDialog && HasDraft && (IsNodeDraft || IsEdgeDraft);

    /// <summary>
    /// The "cad" row of AssetRows. It is null when there is no draft, because the rows are then
    /// empty.
    /// </summary>
    public ResourceAssetEditor? CadFile =>
        AssetRows.FirstOrDefault(row => row.Host == "cad");
    /// <summary>
    /// A pending change (a chosen or removed cad file) is checked first and wins over a broken
    /// saved file. The result is empty when the saved drawing is intact and untouched.
    /// </summary>
    public string CadFileState =>
        _assetSources.ContainsKey("cad") || _removedHosts.Contains("cad")
            ? "待保存"
            : UnavailableCadDrawing is not null
                ? "文件不可用"
                : string.Empty;
    public event EventHandler? ManageFilesRequested;
    public IRelayCommand ManageFilesCommand { get; private set; } = null!;

    /// <summary>
    /// Only edges list their referencing nodes, read from the in-memory catalog. A new draft has no
    /// _selectedItem and gets the not-yet-saved text.
    /// </summary>
    public string ReferenceSummary =>
        _selectedItem is null
            ? "尚未保存，没有库内引用。"
            : _selectedItem.Record.Resource is EdgeResource
                ? "引用本收边的节点：" + ReferenceNames()
                : "库内关联在属性摘要中查看；这里不扫描图纸或项目实例。";

    /// <summary>
    /// Follows the same Source.IsCloud split that disables DeleteCommand for cloud sources.
    /// </summary>
    public string DeleteGuidance => Source.IsCloud
        ? "云端副本暂不支持删除整项资料；已登记的宿主资产可移除并随完整资料上传。"
        : "删除前检查库内引用；图纸和项目中的既有快照不会被更改。";

    /// <summary>
    /// Counts the extra copies that CopySetCommand queued. For example, 2 related edges give a note
    /// that 2 linked edges will be created on save.
    /// </summary>
    public string CopyGuidance => _relatedCopies.Count == 0
        ? string.Empty
        : $"保存时将同时建立 {_relatedCopies.Count} 项关联收边；所有副本均未附加宿主资产。";

    /// <summary>
    /// The saved "cad" asset of the selected record, but only when it fails IsIntact. New drafts
    /// (no selection) and intact files give null.
    /// </summary>
    private ResourceAssetRecord? UnavailableCadDrawing =>
        _selectedItem is not null &&
        _selectedItem.Record.Assets.TryGetValue("cad", out var reference) &&
        !reference.IsIntact ? reference : null;
    /// <summary>
    /// Shown only for node drafts in inline mode, and only when a file is pending, the draft has no
    /// "cad" entry (including after a removal), or the saved file is broken. A healthy, untouched
    /// drawing hides it.
    /// </summary>
    public bool ShowNodeCadDrawingGuidance =>
        !UseFileManagerDialog && IsNodeDraft && _assetDraft is not null &&
        (_assetSources.ContainsKey("cad") ||
        !_assetDraft.Representations.ContainsKey("cad") ||
        UnavailableCadDrawing is not null);
    /// <summary>
    /// Same precedence as CadFileState: chosen, then removed, then absent, then broken.
    /// </summary>
    public string NodeCadDrawingHeading =>
        _assetSources.ContainsKey("cad")
            ? "已选择 CAD 图纸，尚未保存"
            : _removedHosts.Contains("cad")
                ? "已移除 CAD 图纸，尚未保存"
                : UnavailableCadDrawing is null
                    ? "尚未添加 CAD 图纸"
                    : "CAD 图纸文件不可用";
    /// <summary>
    /// The broken case joins the asset's problem texts with a full-width semicolon before the
    /// reselect hint, and shows only the chosen file's name, not its path.
    /// </summary>
    public string NodeCadDrawingGuidance =>
        _assetSources.TryGetValue("cad", out string? cadPath)
            ? "已选择 " + Path.GetFileName(cadPath) +
                "。保存资料后更新图纸预览，并请在 CAD 中验证插入。"
            : _removedHosts.Contains("cad")
                ? "保存资料后移除图纸；节点资料仍会保留。"
                : UnavailableCadDrawing is { } relationship
                    ? string.Join("；", relationship.Problems) +
                            "请重新选择已整理的节点 DWG。"
                    : "节点资料可以先保存。需要在 CAD 中使用时，请选择含单个节点提取框的 DWG，或在 CAD 中使用“保存详图到公共库”。";
    /// <summary>
    /// The first-time label appears only when no file is pending and the saved one is not broken. A
    /// removed-but-not-reselected drawing also gets it.
    /// </summary>
    public string NodeCadDrawingAction =>
        !_assetSources.ContainsKey("cad") &&
        UnavailableCadDrawing is null
            ? "选择 DWG"
            : "重新选择 DWG";

    /// <summary>
    /// A field diff between _original and _assetDraft catches HostVersion edits and new
    /// representation entries. Chosen or removed files count even when the diff is empty. Both
    /// drafts must exist.
    /// </summary>
    private bool HasAssetChanges => _assetDraft is not null && _original is not null &&
        (ResourceFieldDiff.Compare(_original, _assetDraft).Count != 0 ||
         _assetSources.Count != 0 || _removedHosts.Count != 0);

    /// <summary>
    /// Requires a saved selection (_isNew false), so copy, delete and locate never act on an
    /// unsaved draft.
    /// </summary>
    private bool CanOperateSelected => IsReady && !HasImportPreview && _selectedItem is not null && !_isNew;
    private bool CanEditAssets => IsReady && HasDraft && !HasImportPreview;

    /// <summary>
    /// Called only from ReferenceSummary after it has checked _selectedItem. Each node shows its
    /// Code, or its Name when Code is null, and the list becomes a single "none" word when empty.
    /// </summary>
    private string ReferenceNames()
    {
        IReadOnlyList<ResourceRecord> referencingNodes = ResourceOperations.ReferencingNodes(_selectedItem!.Record, _catalog.Resources);
        return referencingNodes.Count == 0
            ? "无"
            : string.Join("、", referencingNodes.Select(record => record.Resource.Code ?? record.Resource.Name));
    }

    /// <summary>
    /// Predicates are evaluated only when OperationsStateChanged calls NotifyCanExecuteChanged, so
    /// any new state a predicate reads must also trigger StateChanged.
    /// </summary>
    private void InitializeOperations()
    {
        AddNodeCommand = new AsyncRelayCommand(() => AddDefinitionAsync("node"),
            () => IsReady && !HasImportPreview);
        AddEdgeCommand = new AsyncRelayCommand(() => AddDefinitionAsync("edge"),
            () => IsReady && !HasImportPreview);
        AttachCadDrawingCommand = new AsyncRelayCommand(() => AttachAssetAsync("cad"),
            () => CanEditAssets && IsNodeDraft);
        // Copy requires a business-valid record. CopySet also requires a node, because it copies
        // the node's related edges along with it.
        CopyCommand = new AsyncRelayCommand(() => CopySelectedAsync(includeRelated: false),
            () => CanOperateSelected && _selectedItem!.Record.IsBusinessValid);
        CopySetCommand = new AsyncRelayCommand(() => CopySelectedAsync(includeRelated: true),
            () => CanOperateSelected && _selectedItem!.Record.Resource is NodeResource &&
                _selectedItem!.Record.IsBusinessValid);
        DeleteCommand = new AsyncRelayCommand(DeleteSelectedAsync, () => CanOperateSelected && !Source.IsCloud);
        // LocateFile repeats these checks itself, since executing a RelayCommand does not consult
        // CanExecute.
        LocateFileCommand = new RelayCommand(LocateFile, () => CanOperateSelected && ShowFileLocation);
        ManageFilesCommand = new RelayCommand(
            () => ManageFilesRequested?.Invoke(this, EventArgs.Empty),
            () => ShowFileSummary && CanEditAssets);
    }

    /// <summary>
    /// Failures from the host's locate callback are logged with the record's metadata path and
    /// shown as ErrorMessage. They are not rethrown.
    /// </summary>
    private void LocateFile()
    {
        if (!CanOperateSelected || !ShowFileLocation ||
            _locateFile is null || _selectedItem is null) return;
        ResourceRecord record = _selectedItem.Record;
        ErrorMessage = string.Empty;
        try { _locateFile(record); }
        catch (Exception ex)
        {
            _log?.Invoke("定位资料文件：" + record.MetadataPath, ex);
            ErrorMessage = "无法定位文件：" + ex.Message;
        }
    }

    /// <summary>
    /// Empties all per-draft asset state. SelectedAsset is cleared before the rows so the view does
    /// not keep a row that is about to vanish.
    /// </summary>
    private void ClearOperationsDraft()
    {
        _assetDraft = null;
        _assetSources.Clear();
        _removedHosts.Clear();
        _relatedCopies.Clear();
        SelectedAsset = null;
        AssetRows.Clear();
    }

    /// <summary>
    /// Works on a clone, so attaching or removing files never changes the catalog's record before
    /// save. Related copies are kept for SaveAsync and offered as edge choices in BeginDraft.
    /// </summary>
    private void ResetOperationsDraft(LibraryResource resource, IReadOnlyList<LibraryResource>? related)
    {
        ClearOperationsDraft();
        _assetDraft = ResourceJson.Clone(resource);
        if (related is not null) _relatedCopies.AddRange(related);
        RefreshAssetRows();
    }

    /// <summary>
    /// Builds one row for each host in ResourceHosts.All, including hosts without a representation.
    /// The previous selection is restored by host; it defaults to "cad", falling back to the first
    /// row.
    /// </summary>
    private void RefreshAssetRows()
    {
        string selectedHost = SelectedAsset?.Host ?? "cad";
        AssetRows.Clear();
        if (_assetDraft is null) return;
        foreach (string host in ResourceHosts.All)
        {
            _assetDraft.Representations.TryGetValue(host, out ResourceRepresentation? representation);
            ResourceAssetRecord? savedAsset = null;
            // Checks the saved catalog record, not the draft, because only saved files have an
            // integrity result.
            bool savedUnavailable = _selectedItem is not null &&
                _selectedItem.Record.Assets.TryGetValue(host, out savedAsset) && !savedAsset.IsIntact;
            // A row is flagged unavailable only while the draft still has the entry, no
            // replacement file is chosen and the saved file is broken. Choosing a new file clears
            // the flag.
            bool isUnavailable = representation is not null && !_assetSources.ContainsKey(host) && savedUnavailable;
            // State text precedence: removed, then no entry, then new file chosen, then saved file
            // broken (its problems joined), then saved.
            string state = _removedHosts.Contains(host) ? "已移除文件，保存资料后生效。"
                : representation is null ? "尚未添加文件，可先填写资料。"
                : _assetSources.ContainsKey(host) ? "已选新文件，保存资料后生效。"
                : savedUnavailable ? string.Join("；", savedAsset!.Problems)
                : "文件已保存。";
            // The closures capture this row's host and the representation found at build time.
            // Attach and remove therefore rebuild all rows rather than patching one.
            AssetRows.Add(new ResourceAssetEditor(
                host,
                representation,
                state,
                () => AttachAssetAsync(host),
                () => RemoveAsset(host),
                () => CanEditAssets,
                () => CanEditAssets && representation is not null,
                version =>
                {
                    // Writes the version into the current draft entry: blank input clears it and
                    // other input is trimmed. DraftChanged then lets HasAssetChanges see it
                    // through the field diff.
                    if (!CanEditAssets || _assetDraft is null ||
                        !_assetDraft.Representations.TryGetValue(host, out var row)) return;
                    row.HostVersion = string.IsNullOrWhiteSpace(version) ? null : version.Trim();
                    DraftChanged();
                },
                isUnavailable,
                _assetSources.ContainsKey(host) || _removedHosts.Contains(host)));
        }
        SelectedAsset = AssetRows.FirstOrDefault(row => row.Host == selectedHost) ?? AssetRows.FirstOrDefault();
    }

    /// <summary>
    /// Picks a file, checks its extension and hashes it on a worker thread, then records the entry
    /// in the draft. A cancelled dialog returns null and changes nothing. Any exception becomes
    /// RunAsync's error message.
    /// </summary>
    private async Task AttachAssetAsync(string host)
    {
        if (!CanEditAssets) return;
        string? path = _dialogs.ChooseAsset(host);
        if (path is null) return;
        await RunAsync("准备文件", async () =>
        {
            // Reject a file with another extension before it becomes a draft; do not copy it merely
            // to discover that its host semantics are wrong.
            string hash = await Task.Run(() =>
            {
                // Compares the chosen file's extension with that of the host's canonical file
                // name, ignoring case.
                if (!string.Equals(Path.GetExtension(path),
                        Path.GetExtension(ResourceHosts.FileName(host)), StringComparison.OrdinalIgnoreCase))
                    throw new ResourceContractException("请选择对应宿主的原生文件。");
                return ResourceStore.FileHash(path);
            });
            // _assetDraft is set whenever HasDraft is true, through BeginDraft. An entry is
            // created when the host had none.
            if (!_assetDraft!.Representations.TryGetValue(host, out var row))
                _assetDraft.Representations[host] = row = new();
            // The stored name is always the host's canonical name, whatever the chosen file was
            // called. The hash is what SaveAsync re-checks before writing.
            row.FileName = ResourceHosts.FileName(host);
            row.Sha256 = hash;
            // Choosing a file after removing one cancels the removal, so a host is never in both
            // _assetSources and _removedHosts.
            _assetSources[host] = path;
            _removedHosts.Remove(host);
            RefreshAssetRows();
            DraftChanged();
        });
    }

    private void RemoveAsset(string host)
    {
        if (!CanEditAssets || _assetDraft is null) return;
        _assetDraft.Representations.Remove(host);
        _assetSources.Remove(host);
        // Only hosts present in the original are marked removed. Dropping a file attached earlier
        // in this draft simply forgets it.
        if (_original?.Representations.ContainsKey(host) == true) _removedHosts.Add(host);
        RefreshAssetRows(); DraftChanged();
    }

    /// <summary>
    /// Leaves the current draft first, which may prompt or save. The first copy becomes a new
    /// unsaved draft and the rest become _relatedCopies, saved alongside it. Errors go through
    /// ReportHostError.
    /// </summary>
    private async Task CopySelectedAsync(bool includeRelated)
    {
        if (!CanOperateSelected || !await TryLeaveAsync()) return;
        try
        {
            IReadOnlyList<LibraryResource> copies = ResourceOperations.CopyDefinitions(
                _selectedItem!.Record, _catalog.Resources, includeRelated);
            // Clearing the selection makes the copy a detached draft, so CanOperateSelected turns
            // false and copy, delete and locate are disabled for it.
            _selectedItem = null; OnPropertyChanged(nameof(SelectedItem));
            BeginDraft(copies[0], null, true, [.. copies.Skip(1)]);
            IsMaintenanceMode = false;
        }
        catch (Exception ex) { ReportHostError("复制业务定义", ex); }
    }

    /// <summary>
    /// Refuses while any node still references the record and lists those nodes. The confirmation
    /// text shows the identity, source root and asset count.
    /// </summary>
    private async Task DeleteSelectedAsync()
    {
        if (!CanOperateSelected || Source.IsCloud || !await TryLeaveAsync()) return;
        ResourceRecord record = _selectedItem!.Record;

        IReadOnlyList<ResourceRecord> referencingNodes = ResourceOperations.ReferencingNodes(record, _catalog.Resources);
        if (referencingNodes.Count != 0)
        {
            ErrorMessage = "收边仍被节点引用，请先调整关联：" +
                string.Join("、", referencingNodes.Select(item => item.Resource.Code ?? item.Resource.Name)) + "。";
            return;
        }
        if (!_dialogs.ConfirmDelete($"删除 {record.Resource.Code} {record.Resource.Name}？\n身份：{record.Key.Id}\n来源：{Source.RootPath}\n包括业务定义和 {record.Assets.Count} 个宿主资产。"))
            return;
        await RunAsync("删除资料", async () =>
        {
            ResourceSaveResult saved = await Task.Run(() =>
                ResourceOperations.Delete(_store, Source.Id, Source.RootPath, [record]));
            // The record is dropped from the in-memory catalog before the refresh. Passing null
            // kind and id then selects the first remaining item.
            _catalog.Resources.Remove(record);
            await RefreshAfterWriteAsync(saved, null, null, "本地资料已删除。");
        });
    }

    /// <summary>
    /// Raises every property and command in this file and lets each asset row re-evaluate through
    /// NotifyState.
    /// </summary>
    private void OperationsStateChanged()
    {
        OnPropertyChanged(nameof(ReferenceSummary));
        OnPropertyChanged(nameof(DeleteGuidance));
        OnPropertyChanged(nameof(CopyGuidance));
        OnPropertyChanged(nameof(ShowNodeCadDrawingGuidance));
        OnPropertyChanged(nameof(NodeCadDrawingHeading));
        OnPropertyChanged(nameof(NodeCadDrawingGuidance));
        OnPropertyChanged(nameof(NodeCadDrawingAction));
        OnPropertyChanged(nameof(ShowFileLocation));
        LocateFileCommand?.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(ShowFileSummary));
        OnPropertyChanged(nameof(CadFile));
        OnPropertyChanged(nameof(CadFileState));
        ManageFilesCommand?.NotifyCanExecuteChanged();
        AddNodeCommand?.NotifyCanExecuteChanged();
        AddEdgeCommand?.NotifyCanExecuteChanged();
        AttachCadDrawingCommand?.NotifyCanExecuteChanged();
        CopyCommand?.NotifyCanExecuteChanged();
        CopySetCommand?.NotifyCanExecuteChanged();
        DeleteCommand?.NotifyCanExecuteChanged();
        foreach (ResourceAssetEditor asset in AssetRows) asset.NotifyState();
    }
}
