/*
 * Maps a requested update channel name to a channel label and its release feed address, defaulting
 * to stable.
 */
using System;

namespace SoldaTor.Client.Services;

/// <summary>
/// Resolves the release feed that represents the client's user-selected
/// stability channel.
/// </summary>
internal static class UpdateChannelResolver
{
    internal const string StableReleaseUrl =
        "https://downloads.example/feeds/v3/stable/update.json";
    internal const string PreviewReleaseUrl =
        "https://downloads.example/feeds/v3/preview/update.json";

    internal static UpdateChannelSelection Resolve(string requestedChannel)
    {
        // The name is trimmed and compared ignoring case, so " Preview " selects preview, while
        // null, empty or any other name falls back to stable.
        if (string.Equals(
                requestedChannel?.Trim(),
                "preview",
                StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateChannelSelection("preview", PreviewReleaseUrl);
        }

        return new UpdateChannelSelection("stable", StableReleaseUrl);
    }
}

/// <summary>
/// Immutable pair that Resolve returns.
/// </summary>
internal sealed class UpdateChannelSelection
{
    public UpdateChannelSelection(string channel, string releaseUrl)
    {
        Channel = channel;
        ReleaseUrl = releaseUrl;
    }

    public string Channel { get; }
    public string ReleaseUrl { get; }
}
