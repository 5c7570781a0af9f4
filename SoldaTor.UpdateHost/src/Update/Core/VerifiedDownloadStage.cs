namespace SoldaTor.Update.Core;

/// <summary>
/// Declared in progression order; Starting comes before Downloading, Verified follows Verifying.
/// </summary>
public enum VerifiedDownloadStage
{
    Starting,
    Downloading,
    Verifying,
    Verified
}
