/*
 * View-model row describing one library source, either cloud-backed or local-only, for a sidebar
 * and detail panel. Most fields are plain settable properties with no change notification; only
 * StatusText raises PropertyChanged. SidebarTypeLabel, TypeHint and DownloadActionLabel are
 * computed on every read from SourceKind and the boolean flags, so they reflect the flags at the
 * moment the binding reads them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.Infrastructure.CloudLibraries;

namespace SoldaTor.Client.ViewModels;

public sealed class PublicLibrarySourceItem : ObservableObject
{
    public string DisplayName { get; set; } = string.Empty;
    public CloudLibrarySourceKind SourceKind { get; set; }
    public string LibrarySpaceId { get; set; }
    public string TypeLabel { get; set; } = string.Empty;
    public string WorkingCopyPath { get; set; } = string.Empty;
    public string WorkingCopyPathDisplay { get; set; } = string.Empty;

    private string _statusText = string.Empty;
    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    /// <summary>
    /// Checked in order: local wins, then a downloaded copy, then ready or openable. For example, a
    /// cloud source with all flags false shows TypeLabel with a "not downloaded" suffix, while the
    /// same source with only CanOpenFolder true shows TypeLabel alone.
    /// </summary>
    public string SidebarTypeLabel => IsLocal
        ? "仅保存在本机"
        : HasDownloadedCopy
            ? "云端副本 · 已下载"
            : IsReady || CanOpenFolder
                ? TypeLabel
                : $"{TypeLabel} · 未下载";

    /// <summary>
    /// Uses the same precedence as SidebarTypeLabel, except that CanOpenFolder has no effect here;
    /// only IsReady selects the third text.
    /// </summary>
    public string TypeHint => IsLocal
        ? "独立保存在本机，不自动上传。"
        : HasDownloadedCopy
            ? "已下载到本机；修改需另行上传。"
            : IsReady
                ? "本机资料状态待检查，保存不会自动上传。"
                : "下载到本机后可编辑，保存不会自动上传。";

    /// <summary>
    /// Either IsReady or CanOpenFolder switches the wording to "download latest".
    /// </summary>
    public string DownloadActionLabel => IsReady || CanOpenFolder ? "下载最新资料" : "下载资料";

    public string SyncDetail { get; set; } = string.Empty;
    public string VersionSummary { get; set; } = string.Empty;
    public string VersionCheckDetail { get; set; } = string.Empty;
    public bool IsReady { get; set; }
    public bool HasDownloadedCopy { get; set; }
    public bool CanRefresh { get; set; }
    public bool CanOpenFolder { get; set; }
    public bool CanInspect { get; set; }
    public bool CanPublish { get; set; }
    public bool HasPendingPublication { get; set; }
    /// <summary>
    /// IsCloud and IsLocal are both false for any SourceKind value other than these two.
    /// </summary>
    public bool IsCloud => SourceKind == CloudLibrarySourceKind.Cloud;
    public bool IsLocal => SourceKind == CloudLibrarySourceKind.Local;
}
