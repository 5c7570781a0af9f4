/*
 * Loads the catalog from the source, filters it into Items, opens a selected or new record as a
 * draft, turns edits into a candidate resource with validation and a change list, and writes
 * drafts and Excel imports back. BeginDraft starts a draft: it clones the record into _original,
 * resets the asset state, builds field editors from ResourceFields and runs DraftChanged once.
 * Each edit calls DraftChanged, which rebuilds the candidate with BuildCandidate, the same method
 * SaveAsync uses. After a write, RefreshAfterWriteAsync merges the returned records into the
 * catalog, reselects the draft's record and then reads the catalog from disk again.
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
    public async Task<bool> ReloadAsync()
    {
        if (!IsIdle || HasImportPreview || !await TryLeaveAsync()) return false;
        // Kind and id are taken after leaving, so the reload reselects the same record when it
        // still exists.
        string? identity = _original?.Id;
        string? kind = _original?.Kind;
        return await RunAsync("读取本机资料", async () =>
        {
            await LoadCatalogAsync(kind, identity);
        });
    }

    private async Task LoadCatalogAsync(string? kind = null, string? id = null)
    {
        // Reads on a worker thread. HasLoadedCatalog is set only after a successful read.
        _catalog = await Task.Run(ReadCatalog);
        _hasLoadedCatalog = true;
        SelectCatalogResource(kind, id);
    }

    /// <summary>
    /// Opens a fresh store session for each read and disposes it.
    /// </summary>
    private ResourceCatalog ReadCatalog()
    {
        using var session = _store.Open(Source.Id, Source.RootPath);
        return session.Read();
    }

    /// <summary>
    /// Clears every draft field, then refilters and selects. If the remembered record exists but is
    /// filtered out, it switches to that kind with an empty search first. Otherwise the first item
    /// is selected, or there is no draft when the list is empty.
    /// </summary>
    private void SelectCatalogResource(string? kind, string? id)
    {
        RefreshDiagnostics();
        _selectedItem = null;
        _original = null; _fingerprint = null; _isNew = false;
        SavedSummary = null;
        ClearOperationsDraft();
        FieldGroups.Clear();
        UpdateFieldGroupColumns();
        ListFields.Clear(); DraftChanges.Clear(); ValidationMessage = string.Empty;
        Filter(selectFirst: false);
        if (kind is not null && id is not null &&
            _catalog.Resources.Any(record => record.Key.Kind == kind && record.Key.Id == id) &&
            !Items.Any(item => item.Record.Key.Kind == kind && item.Record.Key.Id == id))
        {
            _selectedKind = kind; _search = string.Empty;
            OnPropertyChanged(nameof(SelectedKind));
            OnPropertyChanged(nameof(Search));
            Filter(selectFirst: false);
        }
        ResourceEditorItem? previous = Items.FirstOrDefault(item => item.Record.Key.Kind == kind && item.Record.Key.Id == id);
        ResourceEditorItem? selected = previous ?? Items.FirstOrDefault();
        // StateChanged runs once at the end rather than after each step.
        if (selected is not null) { _selectedItem = selected; BeginDraft(selected.Record.Resource, selected.Record.Fingerprint, false); }
        StateChanged(); OnPropertyChanged(nameof(SelectedItem));
    }

    private void Filter(bool selectFirst = true)
    {
        // Guards against the list control writing SelectedItem while Items is cleared and
        // refilled.
        _rebuilding = true;
        try
        {
            Items.Clear();
            // Keeps records of the current kind (any kind when it is empty) whose Code, Name or
            // SearchText contains the search, ignoring case. They are sorted by kind, then Code,
            // then Name.
            foreach (var record in _catalog.Resources.Where(record =>
                (SelectedKind.Length == 0 || record.Key.Kind == SelectedKind) &&
                (Search.Length == 0 || (record.Resource.Code ?? string.Empty)
                    .IndexOf(Search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    record.Resource.Name.IndexOf(Search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    SearchText(record.Resource).IndexOf(Search, StringComparison.OrdinalIgnoreCase) >= 0))
                .OrderBy(record => record.Key.Kind, StringComparer.Ordinal)
                .ThenBy(record => record.Resource.Code)
                .ThenBy(record => record.Resource.Name))
            {
                // Reuses the selected item's instance so the reference checks and Items.Contains
                // elsewhere still find it.
                Items.Add(ReferenceEquals(record, _selectedItem?.Record) ? _selectedItem! : new(record));
            }
        }
        finally { _rebuilding = false; }
        // Auto-selects only in maintenance or typed mode, never over unsaved edits, and only when
        // the selection is missing or filtered out.
        if (selectFirst && (IsMaintenanceMode || UseTypedWorkspaces) && !HasUnsavedChanges &&
            (_selectedItem is null || !Items.Contains(_selectedItem)))
        {
            _selectedItem = Items.FirstOrDefault();
            if (_selectedItem is null) ClearDraft();
            else BeginDraft(_selectedItem.Record.Resource, _selectedItem.Record.Fingerprint, false);
        }
        OnPropertyChanged(nameof(SelectedItem));
        OnPropertyChanged(nameof(FilterSummary));
        OnPropertyChanged(nameof(HasNoItems));
        OnPropertyChanged(nameof(HasHiddenSelection));
        ClearFilterCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// For example, a node with ProductSystem "A" and SystemType "B" gives "A B" followed by the
    /// node kind word, so typing the kind word also matches.
    /// </summary>
    private static string SearchText(LibraryResource resource) => resource switch
    {
        NodeResource node => $"{node.Data.ProductSystem} {node.Data.SystemType} 节点",
        EdgeResource edge => $"{edge.Data.ProductSystem} {edge.Data.Category} 收边",
        PanelResource panel => $"{panel.Data.PanelType} {panel.Data.PanelKind} {panel.Data.InstallationPosition} 板材",
        _ => resource.Kind,
    };

    private void ClearFilter()
    {
        // Typed mode keeps the current kind and clears only the search.
        if (!UseTypedWorkspaces) _selectedKind = string.Empty;
        _search = string.Empty;
        OnPropertyChanged(nameof(SelectedKind)); OnPropertyChanged(nameof(Search));
        Filter();
    }

    /// <summary>
    /// Record and asset problems become errors tied to their record, which lets
    /// LocateProblemCommand open them. Structural errors and warnings carry no record.
    /// </summary>
    private void RefreshDiagnostics()
    {
        CatalogErrors.Clear(); CatalogWarnings.Clear();
        foreach (string error in _catalog.StructuralErrors) CatalogErrors.Add(new(error, null));
        foreach (var record in _catalog.Resources)
            foreach (string problem in record.Problems.Concat(record.AssetProblems))
                CatalogErrors.Add(new(problem, record));
        foreach (string warning in _catalog.Warnings) CatalogWarnings.Add(new(warning, null));
    }

    private async Task LocateProblemAsync(ResourceEditorProblem? problem)
    {
        ResourceRecord? record = problem?.Record;
        if (record is null)
            return;

        // The empty search makes sure the located record is visible after navigation.
        await NavigateAsync(new EditorLocation(record.Key.Kind, string.Empty, record.Key.Id), requireTarget: true);
    }

    private void BeginDraft(
        LibraryResource resource,
        string? fingerprint,
        bool isNew,
        IReadOnlyList<LibraryResource>? related = null)
    {
        // The clone keeps edits from ever touching the catalog's record object.
        _original = ResourceJson.Clone(resource);
        _fingerprint = fingerprint; _isNew = isNew;
        ResetOperationsDraft(resource, related);
        // Only saved records get a summary, built against the whole catalog.
        SavedSummary = isNew ? null : new(resource, _catalog.Resources);
        FieldGroups.Clear(); ListFields.Clear();
        var values = ResourceFieldDiff.Values(_original);
        var fields = ResourceFields.ForKind(resource.Kind);
        string[] panelGroups =
        [
            "基本信息",
            "板材分类",
            "尺寸与截面",
            "材质与表面",
            "外板参数",
            "芯材参数",
            "内板参数",
        ];

        // Panel groups follow the fixed list, and a group missing from it gets -1 and sorts first.
        // Other kinds use key 0, so the stable sort keeps groups in order of first appearance.
        foreach (var group in fields
            .Where(field => !field.IsList)
            .GroupBy(field => field.Group)
            .OrderBy(group => resource is PanelResource
                ? Array.IndexOf(panelGroups, group.Key)
                : 0))
        {
            FieldGroups.Add(new(
                group.Key,
                group.Select(field => new ResourceEditorField(field, values[field.Path], DraftChanged))));
        }
        UpdateFieldGroupColumns();

        // Choices are valid saved edges plus the unsaved related copies, so a copied node can
        // reference the edges copied with it.
        var edgeChoices = _catalog.Resources
            .Where(record => record.Key.Kind == "edge" && record.IsBusinessValid)
            .Select(record => record.Resource)
            .Concat(_relatedCopies)
            .OrderBy(edge => edge.Code).Select(edge =>
                new EditorChoice(edge.Id, string.Join(" · ", new[] { edge.Code, edge.Name }
                    .Where(text => !string.IsNullOrWhiteSpace(text)))))
            .ToList();
        foreach (var field in fields.Where(field => field.IsList))
        {
            ListFields.Add(new(field, values[field.Path], edgeChoices, DraftChanged));
        }

        var session = new ResourcePropertySession(resource.Kind, FieldGroups);
        PropertySession = session;
        ErrorMessage = string.Empty;
        DraftChanged(); // Builds the same candidate that Save will use.
    }

    public Task AddPanelAsync() => AddDefinitionAsync("panel");

    /// <summary>
    /// Leaves the draft first. In typed mode a different kind switches the workspace after saving
    /// the current location.
    /// </summary>
    public async Task AddDefinitionAsync(string kind)
    {
        if (!IsReady || HasImportPreview || !await TryLeaveAsync()) return;
        if (UseTypedWorkspaces && kind != SelectedKind)
        {
            _locations[SelectedKind] = CurrentLocation();
            _selectedKind = kind; _search = string.Empty;
            OnPropertyChanged(nameof(SelectedKind));
            OnPropertyChanged(nameof(Search));
            Filter(selectFirst: false);
        }
        _selectedItem = null; OnPropertyChanged(nameof(SelectedItem));
        BeginDraft(ResourceOperations.NewDefinition(kind, _catalog.Resources), null, true);
        IsMaintenanceMode = false;
    }

    public async Task CancelDraftAsync()
    {
        if (!IsIdle || !await TryLeaveAsync()) return;
        ResetDraft();
        // With no selection to reopen, the editor falls back to maintenance mode.
        if (!HasDraft) IsMaintenanceMode = true;
    }

    private void ResetDraft()
    {
        if (_selectedItem is not null)
            BeginDraft(_selectedItem.Record.Resource, _selectedItem.Record.Fingerprint, false);
        else ClearDraft();
    }

    private void ClearDraft()
    {
        _original = null; _fingerprint = null; _isNew = false;
        SavedSummary = null;
        ClearOperationsDraft();
        FieldGroups.Clear();
        UpdateFieldGroupColumns();
        ListFields.Clear();
        DraftChanges.Clear();
        ValidationMessage = string.Empty;
        PropertySession = null;
        StateChanged();
    }

    private void UpdateFieldGroupColumns()
    {
        // Groups with these labels go to the left column and all others to the right.
        string[] left = ["基本信息", "板材分类", "尺寸与截面"];
        FieldGroupColumns = [
            FieldGroups.Where(group => left.Contains(group.Label)).ToList(),
            FieldGroups.Where(group => !left.Contains(group.Label)).ToList()];
        OnPropertyChanged(nameof(FieldGroupColumns));
    }

    /// <summary>
    /// Only changed fields are parsed. A parse failure raises ResourceContractException, which
    /// DraftChanged turns into a validation message. The asset draft's representations replace the
    /// candidate's, so file changes appear in the diff.
    /// </summary>
    public LibraryResource BuildCandidate()
    {
        if (_original is null) throw new ResourceContractException("请先选择资料。");
        Dictionary<string, System.Text.Json.JsonElement> changes = ScalarFields
            .Where(field => field.IsChanged)
            .ToDictionary(field => field.Definition.Path, field => field.Definition.ParseText(field.Text),
                StringComparer.Ordinal);
        foreach (var list in ListFields.Where(field => field.IsChanged))
            changes[list.Definition.Path] = list.ToJson();
        LibraryResource candidate = ResourceFieldDiff.Apply(_original, changes);
        if (_assetDraft is not null)
            candidate.Representations = ResourceJson.Clone(_assetDraft).Representations;
        return candidate;
    }

    private void DraftChanged()
    {
        // Each check below overwrites ValidationMessage, so a missing-edge message replaces a
        // duplicate-code one.
        DraftChanges.Clear(); ValidationMessage = string.Empty;
        if (_original is not null)
        {
            try
            {
                LibraryResource candidate = BuildCandidate();
                // A Code duplicates another record of the same kind only when the ids differ.
                // Comparison ignores case, and an empty Code is never checked.
                if (!string.IsNullOrEmpty(candidate.Code) &&
                    _catalog.Resources.Any(record => record.Key.Kind == candidate.Kind &&
                        record.Key.Id != candidate.Id &&
                        string.Equals(record.Resource.Code, candidate.Code, StringComparison.OrdinalIgnoreCase)))
                    ValidationMessage = "当前来源已有相同编号，请使用不同编号。";
                // Each referenced edge must be a valid saved edge or one of the related copies.
                if (candidate is NodeResource node && node.Data.EdgeIds.Any(edgeId =>
                        !_catalog.Resources.Any(record => record.Key.Kind == "edge" &&
                            record.Key.Id == edgeId && record.IsBusinessValid) &&
                        !_relatedCopies.Any(edge => edge.Id == edgeId)))
                    ValidationMessage = "关联收边缺失或不可用，请重新选择当前来源的收边。";
                foreach (var change in ResourceFieldDiff.Compare(_original, candidate))
                {
                    DraftChanges.Add(new(candidate.Name,
                        ResourceEditorLabels.Field(candidate.Kind, change.Path),
                        ResourceEditorLabels.Display(change.Path, change.Before),
                        ResourceEditorLabels.Display(change.Path, change.After)));
                }
            }
            catch (ResourceContractException ex) { ValidationMessage = ex.Message; }
        }
        StateChanged();
    }

    public async Task SaveAsync()
    {
        // SaveAsync returns without doing anything when CanSave is false.
        if (!CanSave) return;
        await RunAsync("保存属性", async () =>
        {
            LibraryResource candidate = BuildCandidate();
            string? expected = _fingerprint;
            ResourceSaveResult saved = await Task.Run(() =>
            {
                // Each chosen file is hashed again. If it changed after it was attached, the save
                // fails before any write.
                foreach (KeyValuePair<string, string> asset in _assetSources)
                    if (ResourceStore.FileHash(asset.Value) != candidate.Representations[asset.Key].Sha256)
                        throw new ResourceChangedException($"所选资产在保存前已经变化，请重新附加：{asset.Key}。");
                // The related copies go first, with no expected fingerprint or assets. The draft
                // comes last, with its fingerprint, chosen sources and removed hosts.
                return _store.Save(Source.Id, Source.RootPath,
                    _relatedCopies.Select(resource => new ResourceSaveRequest(resource, null, null, null, null, null)).Append(
                        new(candidate, expected, null, null, _assetSources, _removedHosts)), null, null);
            });
            // For local sources the completion text is shown beside the draft state.
            await RefreshAfterWriteAsync(saved, candidate.Kind, candidate.Id,
                Source.IsCloud ? "属性已保存到本机，尚未上传。" : "属性已保存。",
                showCompletionInDraftState: !Source.IsCloud);
        });
    }

    private async Task RefreshAfterWriteAsync(
        IReadOnlyList<ResourceRecord> saved,
        string? kind,
        string? id,
        string message,
        bool showCompletionInDraftState = false)
    {
        // A ResourceSaveResult carries the warnings already aggregated. Plain record lists, as
        // returned by imports, are gathered per record. Duplicates are dropped.
        List<string> warnings = (saved is ResourceSaveResult result
            ? result.PresentationWarnings
            : saved.SelectMany(record => record.PresentationWarnings))
            .Distinct().ToList();
        if (warnings.Count != 0) message += " 部分名称快捷方式或资料摘要未更新，可手动刷新重试。";
        foreach (string warning in warnings)
            _log?.Invoke("名称快捷方式或资料摘要未更新", new IOException(warning));
        SetStatusMessage(
            message,
            showCompletionInDraftState && warnings.Count == 0);
        try
        {
            foreach (ResourceRecord record in saved)
            {
                // Records are merged by key: replaced in place when known, appended otherwise.
                int index = _catalog.Resources.FindIndex(item => item.Key.Equals(record.Key));
                if (index < 0) _catalog.Resources.Add(record);
                else _catalog.Resources[index] = record;
            }
            ResourcesSaved?.Invoke(this, EventArgs.Empty);
            // The merged catalog is shown at once; the disk read that follows replaces it.
            SelectCatalogResource(kind, id);
            await LoadCatalogAsync(kind, id);
        }
        catch (Exception ex)
        {
            // The write already succeeded, so only the refresh failure is reported.
            ReportHostError("资料已写入，但重新读取失败。请稍后重新读取来源，无需重复保存或导入", ex);
        }
    }

    public async Task ExportAsync()
    {
        if (!IsReady || HasImportPreview) return;
        // Export reflects saved data only, so pending edits must be saved or cancelled first.
        if (HasUnsavedChanges)
        {
            StatusMessage = "请先保存或取消当前属性修改，再导出已保存资料。";
            return;
        }
        string? path = _dialogs.ChooseWorkbook(export: true, "公共库属性.xlsx");
        if (path is null) return;
        await RunAsync("导出 Excel", async () =>
        {
            int exportedCount = 0;
            await Task.Run(() =>
            {
                // Reject any existing target reparse point rather than silently replacing the link object.
                LibraryProductIsolation.ValidateWritableDirectory(
                    Path.GetDirectoryName(Path.GetFullPath(path))!, LibraryProductIsolation.ReadFsHoluLibraryRoots());
                if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                    throw new ResourceContractException("导出目标不能是文件链接，请选择普通 Excel 文件。");
                // Exports a freshly read catalog rather than the in-memory one, and refuses it
                // when it is invalid.
                ResourceCatalog exportCatalog = ReadCatalog();
                if (!exportCatalog.IsValid)
                    throw new ResourceContractException("请先修正来源中的资料错误再导出。" +
                        string.Join("；", exportCatalog.Errors));
                _workbook.Export(Source.Id, exportCatalog.Resources, path);
                exportedCount = exportCatalog.Resources.Count;
            });
            StatusMessage = $"已导出当前来源的 {exportedCount} 项资料。修改后可在此处导入预览。";
        });
    }

    public async Task PreviewImportAsync()
    {
        if (!IsReady || HasImportPreview) return;
        string? path = _dialogs.ChooseWorkbook(export: false, "");
        if (path is null) return;

        await ReadImportPreviewAsync(path);
    }

    /// <summary>
    /// New items get an extra change row. Each conflict row calls StateChanged when it is resolved,
    /// so ImportSummary and CanApplyImport follow the choices.
    /// </summary>
    private async Task ReadImportPreviewAsync(string path)
    {
        await RunAsync("预览 Excel 导入",
            async () =>
            {
                WorkbookImportPreview preview = await Task.Run(() =>
                    _workbook.Preview(Source.Id, Source.RootPath, path));
                // The path is kept so ApplyImportAsync can build the preview again.
                _import = preview; _importWorkbookPath = path;
                ImportChanges.Clear(); ImportConflicts.Clear();
                foreach (WorkbookImportItem item in preview.Items)
                {
                    string label = $"{ResourceEditorLabels.Kind(item.Resource.Kind)} · {item.Resource.Code ?? item.Resource.Name}";
                    if (item.IsNew) ImportChanges.Add(new(label, "新增板材", "", item.Resource.Name));
                    foreach (ResourceFieldChange change in item.Changes)
                        ImportChanges.Add(new(label, ResourceEditorLabels.Field(item.Resource.Kind, change.Path),
                            ResourceEditorLabels.Display(change.Path, change.Before),
                            ResourceEditorLabels.Display(change.Path, change.After)));
                    foreach (WorkbookImportConflict conflict in item.Conflicts)
                        ImportConflicts.Add(new(label, ResourceEditorLabels.Field(item.Resource.Kind, conflict.Field.Path), conflict, StateChanged));
                }
                StateChanged();
            });
    }

    public async Task ApplyImportAsync()
    {
        if (!CanApplyImport) return;
        bool hadDraft = HasUnsavedChanges;
        // With leaveImport false, the preview survives the leave prompt.
        if (!await TryLeaveAsync(leaveImport: false)) return;
        // A dialog runs a nested dispatcher frame. If the user saved the draft during that frame,
        // read and compare the current base and Excel again.
        if (hadDraft && !HasUnsavedChanges && _importWorkbookPath is not null)
        {
            await ReadImportPreviewAsync(_importWorkbookPath);
            if (ErrorMessage.Length == 0)
                StatusMessage = "草稿已保存，Excel 变化已重新比较；请复核后再次确认导入。";
            return;
        }
        await RunAsync("应用 Excel 导入", async () =>
        {
            // Kind and id are captured before the write so the same draft is reselected
            // afterwards.
            WorkbookImportPreview preview = _import!;
            string? kind = _original?.Kind;
            string? id = _original?.Id;
            IReadOnlyList<ResourceRecord> saved = await Task.Run(() => _workbook.Apply(preview));
            // The preview is closed before the refresh so the editor returns to browsing.
            _import = null; ImportChanges.Clear(); ImportConflicts.Clear();
            await RefreshAfterWriteAsync(saved, kind, id,
                $"Excel 导入完成：已处理 {preview.Items.Count(item => !item.IsNew)} 项现有资料，新增 {preview.Items.Count(item => item.IsNew)} 项板材。" +
                (Source.IsCloud ? "修改保存在本机，尚未上传。" : string.Empty));
        });
    }

    private void CloseImport()
    {
        // Does nothing while busy, so a running step keeps its preview.
        if (!IsIdle) return;
        _import = null;
        ImportChanges.Clear();
        ImportConflicts.Clear();
        StateChanged();
    }
}
