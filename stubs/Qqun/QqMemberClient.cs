// Stand-in for the QQ group library the client's QQ login uses (Alrato.Core.StdDot.Qqun, not in the tree). QQ's
// sign-in and group pages are an outside sign-in service, which is not rebuilt: this client keeps the web login
// cookie it is given and knows no group of the user, so the client's QQ group check stays closed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Alrato.Core.StdDot.Qqun.Models;

namespace Alrato.Core.StdDot.Qqun;

public sealed class QqMemberClient
{
    private string? _cookie;

    /// <summary>Keeps the cookie of a QQ web login; it must hold skey.</summary>
    /// <exception cref="InvalidOperationException">The cookie has no skey.</exception>
    public void Login(string cookie)
    {
        if (!(cookie ?? string.Empty).Split(';').Any(part => part.Trim().StartsWith("skey=", StringComparison.Ordinal)))
            throw new InvalidOperationException("QQ 登录 Cookie 缺少 skey。");
        _cookie = cookie;
    }

    /// <summary>The user's QQ groups: none are known here.</summary>
    /// <exception cref="InvalidOperationException">Login was not called.</exception>
    public Task<List<QunMsg>> GetGroupListAsync()
    {
        if (_cookie is null) throw new InvalidOperationException("请先登录 QQ。");
        return Task.FromResult(new List<QunMsg>());
    }
}
