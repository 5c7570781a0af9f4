/*
 * Handles leaving the current draft, selecting a record from the list and rebuilding name
 * shortcuts and summaries on disk. TryLeaveAsync is the gate that navigation, add, copy, delete,
 * reload, cancel and close paths await. It returns true when nothing is pending, when the user
 * chooses to discard, or when a save succeeds.
 */
namespace SoldaTor.PublicLibrary.Wpf;

using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using SoldaTor.PublicLibrary.Excel;

public sealed partial class ResourceManagerViewModel
{
    public bool KeepNavigationVisible
    {
        get => _keepNavigationVisible;
        set
        {
            if (SetProperty(ref _keepNavigationVisible, value))
            {
                StateChanged();
                OnPropertyChanged(nameof(ShowSummary));
            }
        }
    }

    public bool ShowSummary => !KeepNavigationVisible && HasDraft;

    public Task<bool> TryLeaveAsync() => TryLeaveAsync(true);

    private async Task<bool> TryLeaveAsync(bool leaveImport)
    {
        // _leaving blocks a second prompt while the first dialog is open.
        if (IsBusy || _leaving) { StatusMessage = "正在处理资料，请完成后再继续。"; return false; }
        // With leaveImport false, an open import preview alone does not trigger a prompt.
        if (!HasUnsavedChanges && (!leaveImport || !HasImportPreview)) return true;
        _leaving = true;
        try
        {
            if (leaveImport && HasImportPreview && !_dialogs.ConfirmDiscardImport()) return false;
            if (!HasUnsavedChanges) return true;
            ResourceLeaveChoice choice = _dialogs.ConfirmLeave();
            if (choice == ResourceLeaveChoice.Discard) return true;
            if (choice != ResourceLeaveChoice.Save) return false;
            // SaveAsync is disabled by the preview state. Park the current comparison around its
            // authoring checks, then restore the user's work if validation blocks the intended act.
            WorkbookImportPreview? import = _import;
            try
            {
                // CanSave is false while a preview exists, so _import is parked for the save and
                // restored in the finally block whatever happens.
                if (import is not null) { _import = null; StateChanged(); }
                if (!CanSave) { StatusMessage = "请先处理当前资料的校验问题，再保存并继续。"; return false; }
                await SaveAsync();
                // Counts as left only if the draft is now clean and RunAsync reported no error.
                return !HasUnsavedChanges && ErrorMessage.Length == 0;
            }
            finally { if (import is not null) { _import = import; StateChanged(); } }
        }
        finally { _leaving = false; }
    }

    public async Task<bool> SelectResourceAsync(ResourceEditorItem? requested)
    {
        // Re-selecting the current item returns true and null returns false, both without
        // navigating.
        if (_rebuilding || requested is null || ReferenceEquals(requested, _selectedItem)) return requested is not null;
        // In the all-kinds workspace the current kind is kept, so the list stays unfiltered.
        string kind = UseTypedWorkspaces ? requested.Record.Key.Kind : SelectedKind;
        return await NavigateAsync(new(kind, Search, requested.Record.Key.Id, requested.Record.Key.Kind),
            requireTarget: true);
    }

    private async Task RefreshPresentationAsync()
    {
        await RunAsync("刷新名称与说明", async () =>
        {
            IReadOnlyList<string> failures = await Task.Run(() =>
            {
                using var session = _store.Open(Source.Id, Source.RootPath);
                return session.RebuildPresentation();
            });
            StatusMessage = failures.Count == 0
                ? "已刷新已保存节点和收边的名称快捷方式与资料摘要。"
                : "部分名称快捷方式或资料摘要未更新：" + string.Join("；", failures);
            // Each failure is also logged as an IOException, so partial rebuilds reach the log.
            foreach (string failure in failures) _log?.Invoke("刷新名称与说明", new IOException(failure));
        });
    }
}
