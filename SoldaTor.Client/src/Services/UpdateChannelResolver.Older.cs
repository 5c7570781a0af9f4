/*
 * Maps a requested update channel name to a channel label and its release feed address, defaulting
 * to stable.
 */
using System;

namespace SoldaTor.Client.Services;

internal static class UpdateChannelResolver
{
    internal const string StableReleaseUrl =
        "https://updates.example/feeds/v2/stable/update.json";

    internal const string PreviewReleaseUrl =
        "https://updates.example/feeds/v2/preview/update.json";

    internal static UpdateChannelSelection Resolve(string? requestedChannel)
    {
        // Case and surrounding whitespace are ignored, so " Preview " selects preview, while null,
        // empty or any other text falls back to stable.
        if (string.Equals(requestedChannel?.Trim(), "preview", StringComparison.OrdinalIgnoreCase))
        {
            return new UpdateChannelSelection("preview", PreviewReleaseUrl);
        }

        return new UpdateChannelSelection("stable", StableReleaseUrl);
    }
}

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
