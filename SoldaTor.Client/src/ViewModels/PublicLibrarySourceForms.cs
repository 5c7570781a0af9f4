/*
 * Holds display state for public library sources and their changed entries.
 * PublicLibrarySourceItem derives its sidebar label, hint and download button text from flags its
 * owner sets; only StatusText raises change notification.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.Infrastructure.CloudLibraries;

namespace SoldaTor.Client.ViewModels;

public sealed class PublicLibrarySourceItem : ObservableObject
{
    public CloudLibrarySourceKind SourceKind { get; set; }

    public string LibrarySpaceId { get; set; }

    /// <summary>
    /// Checks run in order: local wins, then a downloaded copy, then readiness or an openable
    /// folder. A cloud source with none of these shows TypeLabel plus the not-downloaded suffix.
    /// </summary>
    public string SidebarTypeLabel =>
        IsLocal
            ? "仅保存在本机"
            : HasDownloadedCopy
                ? "云端副本 · 已下载"
                : IsReady || CanOpenFolder
                    ? TypeLabel
                    : $"{TypeLabel} · 未下载";

    /// <summary>
    /// The final hint is reached only when IsReady is true but there is no downloaded copy on a
    /// non-local source.
    /// </summary>
    public string TypeHint =>
        IsLocal
            ? "独立保存在本机，不自动上传。"
            : HasDownloadedCopy
                ? "已下载到本机；修改需另行上传。"
                : !IsReady
                    ? "下载到本机后可编辑，保存不会自动上传。"
                    : "本机资料状态待检查，保存不会自动上传。";

    /// <summary>
    /// Either IsReady or CanOpenFolder switches the wording to downloading the latest data.
    /// </summary>
    public string DownloadActionLabel => !IsReady && !CanOpenFolder ? "下载资料" : "下载最新资料";

    public string StatusText
    {
        get => _statusText;
        // SetProperty raises PropertyChanged only when the value actually changes.
        set => SetProperty(ref _statusText, value);
    }

    public bool IsReady { get; set; }

    public bool HasDownloadedCopy { get; set; }

    public bool CanRefresh { get; set; }

    public bool CanOpenFolder { get; set; }

    public bool CanInspect { get; set; }

    public bool CanPublish { get; set; }

    public bool HasPendingPublication { get; set; }

    public bool IsCloud => SourceKind == CloudLibrarySourceKind.Cloud;

    public bool IsLocal => SourceKind == CloudLibrarySourceKind.Local;

    public string DisplayName { get; set; } = string.Empty;

    public string TypeLabel { get; set; } = string.Empty;

    public string WorkingCopyPath { get; set; } = string.Empty;

    public string WorkingCopyPathDisplay { get; set; } = string.Empty;

    private string _statusText = string.Empty;

    public string SyncDetail { get; set; } = string.Empty;

    public string VersionSummary { get; set; } = string.Empty;

    public string VersionCheckDetail { get; set; } = string.Empty;

    public string InspectUnavailableReason { get; set; } = string.Empty;
}

public sealed class PublicLibraryChangeItem
{
    public bool IsMissing { get; set; }

    public string Path { get; set; } = string.Empty;

    public string ResourceLabel { get; set; } = string.Empty;

    public string FieldDetails { get; set; } = string.Empty;

    public string KindLabel { get; set; } = string.Empty;
}
