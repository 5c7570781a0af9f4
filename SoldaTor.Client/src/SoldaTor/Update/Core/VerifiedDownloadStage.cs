/*
 * Stages a verified download moves through: fetching, checking, then confirmed.
 */
using SoldaTor.Update.Core;

namespace SoldaTor.Update.Core;

public enum VerifiedDownloadStage
{
    Downloading,
    Verifying,
    Verified
}
