namespace SoldaTor.Update.Core;

/// <summary>
/// Declared in progression order; Verified follows Verifying.
/// </summary>
public enum VerifiedDownloadStage
{
    Downloading,
    Verifying,
    Verified
}
