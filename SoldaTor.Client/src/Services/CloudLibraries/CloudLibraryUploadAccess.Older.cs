/*
 * Tracks, for one session, whether uploading is allowed in each library space. RecordSpaces
 * replaces the whole table from a server space list, and RecordFailure writes failure states into
 * it. Get reads a state back only when its session matches the caller's. Message turns a state
 * into the text shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Client.Services.CloudLibraries;

/// <summary>保存界面操作上传资格的会话态，账号/令牌/空间变化或退出后必须重新检查。</summary>
public sealed class CloudLibraryUploadAccess
{
    /// <summary>
    /// Keys are space ids, compared ordinally. The empty key holds a fallback entry for any space
    /// that has no entry of its own.
    /// </summary>
    private Dictionary<string, Check> _checks = new(StringComparer.Ordinal);

    /// <summary>
    /// Without email login or with a blank session, this returns LoginRequired before the table is
    /// read. Otherwise it tries the space's own entry, then the empty key. If the space's own entry
    /// exists but has a different session, the fallback is not tried, and the result is NotChecked.
    /// </summary>
    public CloudLibraryUploadAvailability Get(bool emailLogin, string session, string spaceId)
        => !emailLogin || string.IsNullOrWhiteSpace(session)
            ? CloudLibraryUploadAvailability.LoginRequired
            : (_checks.TryGetValue(spaceId ?? string.Empty, out var c)
              || _checks.TryGetValue(string.Empty, out c))
              && string.Equals(c.Session, session, StringComparison.Ordinal)
            ? c.Availability
            : CloudLibraryUploadAvailability.NotChecked;

    /// <summary>
    /// Rebuilds the table from scratch, so earlier failure entries are dropped. Duplicate space ids
    /// make ToDictionary throw.
    /// </summary>
    public void RecordSpaces(string session, IEnumerable<CloudLibrarySpaceInfo> spaces)
        => _checks = spaces.ToDictionary(space => space.Id,
            space => new Check(session, space.CanPublish
                ? CloudLibraryUploadAvailability.Allowed
                : CloudLibraryUploadAvailability.ServerDisabled),
            StringComparer.Ordinal);

    public void RecordFailure(string session, string? spaceId, int? statusCode)
    {
        var value = statusCode switch
        {
            401 => CloudLibraryUploadAvailability.LoginExpired,
            403 => CloudLibraryUploadAvailability.AccountDenied,
            _ => CloudLibraryUploadAvailability.CheckFailed
        };
        // A null space or a 401 starts from an empty table. Other failures keep only the entries
        // that belong to the same session.
        var next = spaceId is null || statusCode == 401
            ? new Dictionary<string, Check>(StringComparer.Ordinal)
            : _checks.Where(pair => pair.Value.Session == session)
                .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        // A 401 is stored under the empty key, so Get reports LoginExpired for every space in that
        // session. A null space id also lands on the empty key.
        next[statusCode == 401 ? string.Empty : spaceId ?? string.Empty] = new(session, value);
        _checks = next;
    }

    /// <summary>
    /// CheckFailed has no arm of its own and uses the default text.
    /// </summary>
    public static string Message(CloudLibraryUploadAvailability availability) => availability switch
    {
        CloudLibraryUploadAvailability.LoginRequired => "请使用邮箱账号登录后上传。",
        CloudLibraryUploadAvailability.NotChecked => "请点击“检查更新”确认上传状态。",
        CloudLibraryUploadAvailability.Allowed => "服务器已开放上传，提交时会再次校验。",
        CloudLibraryUploadAvailability.ServerDisabled => "服务器暂未开放上传，本机编辑和保存不受影响。",
        CloudLibraryUploadAvailability.AccountDenied => "当前账号无此库接口的访问权限，请联系管理员。",
        CloudLibraryUploadAvailability.LoginExpired => "邮箱登录已失效，请重新登录后检查更新。",
        _ => "暂时无法确认上传状态，请检查网络后点击“检查更新”重试。"
    };

    private sealed class Check(string session, CloudLibraryUploadAvailability availability)
    {
        public string Session { get; } = session;
        public CloudLibraryUploadAvailability Availability { get; } = availability;
    }
}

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
