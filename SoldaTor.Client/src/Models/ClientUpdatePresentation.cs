/*
 * Immutable snapshot of the client update state for display. It carries a status, version strings,
 * busy flags, optional download progress and an issue. Derived flags decide which actions to
 * offer: installing needs a ready version with no check or apply running, and reviewing needs an
 * available update with no busy work.
 */
using SoldaTor.Update.Core;

namespace SoldaTor.Client.Models;

public readonly struct ClientUpdatePresentation
{
    public ClientUpdatePresentation(
        ClientUpdateStatus status,
        string? latestVersion,
        string? readyVersion,
        bool isChecking,
        bool isApplying = false,
        string? changelogUrl = null,
        bool mandatory = false,
        VerifiedDownloadProgress? download = null,
        ClientUpdateIssue? issue = null)
    {
        Status = status;
        LatestVersion = latestVersion;
        ReadyVersion = readyVersion;
        IsChecking = isChecking;
        IsApplying = isApplying;
        ChangelogUrl = changelogUrl;
        Mandatory = mandatory;
        Download = download;
        Issue = issue;
    }

    public ClientUpdateStatus Status { get; }

    public string? LatestVersion { get; }

    public string? ReadyVersion { get; }

    /// <summary>
    /// Also true while Status is Checking, so a prepared version stays visible during a new check;
    /// any other status, such as Preparing, makes this false even when ReadyVersion is set.
    /// </summary>
    public bool IsReady => ReadyVersion is not null
        && Status is ClientUpdateStatus.Checking or ClientUpdateStatus.Ready;

    public bool IsChecking { get; }

    public bool IsPreparing => Status == ClientUpdateStatus.Preparing;

    public bool IsApplying { get; }

    /// <summary>
    /// Busy comes only from the two flags, not from Status, so a Preparing status by itself does
    /// not count as busy.
    /// </summary>
    public bool IsBusy => IsChecking || IsApplying;

    public bool IsAvailable => Status == ClientUpdateStatus.Available;

    public bool CanInstall => IsReady && !IsBusy;

    public bool CanReview => IsAvailable && !IsBusy;

    public string? ChangelogUrl { get; }

    public bool Mandatory { get; }

    public VerifiedDownloadProgress? Download { get; }

    public ClientUpdateIssue? Issue { get; }
}
