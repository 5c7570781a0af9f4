/*
 * Holds one prompt: status and detail text, an optional phase, a tone, and flags for retry (with
 * its label), restarting the client and opening the download page, plus an optional log path.
 */
using SoldaTor.UpdateHost.Services;

namespace SoldaTor.UpdateHost;

public sealed class UpdatePrompt
{
    public string Status { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public UpdatePhase? Phase { get; set; }

    public UpdatePromptTone Tone { get; set; }

    public bool AllowRetry { get; set; }

    public string RetryText { get; set; } = "重试";

    public bool AllowRestartClient { get; set; }

    public bool AllowOpenDownloadPage { get; set; }

    public string? LogPath { get; set; }
}
