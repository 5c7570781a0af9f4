using System;
using System.Threading;
using SoldaTor.Infrastructure.Config;
using Serilog;

namespace SoldaTor.Client.Utils;

/// <summary>
/// The local login credential (QQ group or internal trial) of this session. A running client
/// rewrites it every minute so it stays within its three-minute age; it is removed on logout and
/// on exit.
/// </summary>
public static class LoginCredentialManager
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(1);
    private static readonly object Gate = new();
    private static Timer? _refreshTimer;

    public static bool SaveInternalTrialState() => LocalLoginCredentialStore.SaveInternalTrialState();

    public static bool SaveQQState(string? groupNumber, string? groupName) =>
        LocalLoginCredentialStore.SaveQQState(groupNumber, groupName);

    /// <summary>
    /// Starts rewriting the active local credential; false when there is none (it is missing,
    /// failed or already older than three minutes).
    /// </summary>
    public static bool StartInternalTrialRefresh()
    {
        if (!LocalLoginCredentialStore.TryGetActiveLocalCredential(out _)) return false;
        lock (Gate)
        {
            _refreshTimer ??= new Timer(_ => RefreshOnce(), null, RefreshInterval, RefreshInterval);
        }

        return true;
    }

    /// <summary>Stops the refresh and deletes the local credential.</summary>
    public static void Clear()
    {
        StopRefresh();
        LocalLoginCredentialStore.Clear();
    }

    private static void RefreshOnce()
    {
        try
        {
            // Only a credential that is still active is kept alive; an expired or removed one
            // ends the refresh.
            if (!LocalLoginCredentialStore.TryGetActiveLocalCredential(out var credential)
                || !LocalLoginCredentialStore.Refresh(credential))
            {
                StopRefresh();
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "刷新本地登录凭证失败");
        }
    }

    private static void StopRefresh()
    {
        lock (Gate)
        {
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }
    }
}
