/*
 * Tracks, per login session, whether each cloud library space may accept uploads, and turns that
 * state into user-facing text. RecordSpaces replaces all state with the results of a space
 * listing. RecordFailure records a failed check for one space, or for every space under the empty
 * key on a 401 or a missing space id. Get answers only for the session that recorded a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Client.Services.CloudLibraries;

/// <summary>Per-login-session, conservative client display state. The server must allow publishing.</summary>
public enum CloudLibraryUploadAvailability
{
    LoginRequired,
    NotChecked,
    Allowed,
    ServerDisabled,
    AccountDenied,
    LoginExpired,
    CheckFailed
}

public sealed class CloudLibraryUploadAccess
{
    /// <summary>
    /// Keyed by space id, compared ordinally; the empty-string key holds a result that applies to
    /// spaces without their own entry.
    /// </summary>
    private Dictionary<string, Check> _checks =
        new(StringComparer.Ordinal);

    public CloudLibraryUploadAvailability Get(bool emailLogin, string session, string spaceId)
    {
        if (!emailLogin || string.IsNullOrWhiteSpace(session)) return CloudLibraryUploadAvailability.LoginRequired;
        // Falls back to the empty key only when the space has no entry; a space entry from another
        // session yields NotChecked without trying the fallback.
        if ((_checks.TryGetValue(spaceId ?? string.Empty, out var check)
             || _checks.TryGetValue(string.Empty, out check))
            && string.Equals(check.Session, session, StringComparison.Ordinal))
        {
            return check.Availability;
        }
        return CloudLibraryUploadAvailability.NotChecked;
    }

    /// <summary>
    /// Discards every earlier result, including other sessions'; duplicate space ids make
    /// ToDictionary throw.
    /// </summary>
    public void RecordSpaces(string session, IEnumerable<CloudLibrarySpaceInfo> spaces) =>
        _checks = spaces.ToDictionary(
            space => space.Id,
            space => new Check(session,
                space.CanPublish ? CloudLibraryUploadAvailability.Allowed
                    : CloudLibraryUploadAvailability.ServerDisabled),
            StringComparer.Ordinal);

    public void RecordFailure(string session, string? spaceId, int? statusCode)
    {
        // 401 maps to LoginExpired, 403 to AccountDenied, and anything else, including a null
        // code, to CheckFailed.
        var availability = statusCode == 401
            ? CloudLibraryUploadAvailability.LoginExpired
            : statusCode == 403
                ? CloudLibraryUploadAvailability.AccountDenied
                : CloudLibraryUploadAvailability.CheckFailed;
        // A 401 or a null space id starts from an empty map. Otherwise only this session's entries
        // survive, so a 403 on space "a" keeps the session's results for other spaces.
        var next = spaceId is null || statusCode == 401
            ? new Dictionary<string, Check>(StringComparer.Ordinal)
            : _checks.Where(pair => pair.Value.Session == session)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        next[statusCode == 401 ? string.Empty : spaceId ?? string.Empty] = new Check(session, availability);
        _checks = next;
    }

    /// <summary>
    /// CheckFailed and any unlisted value share the last message.
    /// </summary>
    public static string Message(CloudLibraryUploadAvailability availability) => availability switch
    {
        CloudLibraryUploadAvailability.LoginRequired => "使用邮箱账号登录后可上传。",
        CloudLibraryUploadAvailability.NotChecked => "点击“检查云端库”确认上传资格。",
        CloudLibraryUploadAvailability.Allowed => "服务器已开放上传，提交时会再次校验。",
        CloudLibraryUploadAvailability.ServerDisabled => "服务器暂未开放上传，可在本机编辑和保存。",
        CloudLibraryUploadAvailability.AccountDenied => "当前账号无权访问云端库，请联系管理员。",
        CloudLibraryUploadAvailability.LoginExpired => "邮箱登录已失效。请重新登录，再点击“检查云端库”。",
        _ => "暂时无法确认上传资格。请检查网络后再次点击“检查云端库”。"
    };

    private sealed class Check
    {
        public Check(string session, CloudLibraryUploadAvailability availability)
        {
            Session = session;
            Availability = availability;
        }
        public string Session { get; }
        public CloudLibraryUploadAvailability Availability { get; }
    }
}
