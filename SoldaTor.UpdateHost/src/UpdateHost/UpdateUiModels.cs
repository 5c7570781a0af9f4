/*
 * Declares the user actions an update prompt offers and its tones.
 */
namespace SoldaTor.UpdateHost;

public enum UpdateUserAction
{
    Retry,
    RestartClient,
    Close,
    OpenDownloadPage,
}

public enum UpdatePromptTone
{
    Error,
    Warning,
    Normal
}
