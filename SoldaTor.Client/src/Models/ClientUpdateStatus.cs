namespace SoldaTor.Client.Models;

/// <summary>Where the client update stands, as shown on the update card.</summary>
public enum ClientUpdateStatus
{
    Unknown,
    Idle,
    Checking,
    UpToDate,
    Available,
    Preparing,
    Ready,
    InProgress,
    Failed
}
