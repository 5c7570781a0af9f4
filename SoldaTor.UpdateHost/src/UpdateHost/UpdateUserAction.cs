/*
 * Enumerates the actions a user can choose during an update.
 */
namespace SoldaTor.UpdateHost;

public enum UpdateUserAction
{
    Retry,
    RestartClient,
    Close,
    UseOss,
    OpenDownloadPage
}
