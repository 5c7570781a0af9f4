using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Alrato.Core.StdDot.Qqun.Models;

namespace Alrato.Core.StdDot.Qqun;

/// <summary>
/// Reads the QQ groups of the user whose web login cookie it is given, from the QQ group
/// management page's group list. Nothing is sent anywhere else.
/// </summary>
public sealed class QqMemberClient
{
    private const string GroupListUrl = "https://qun.qq.com/cgi-bin/qun_mgr/get_group_list";

    private string? _cookie;
    private string? _skey;

    /// <summary>Keeps the cookie of a QQ web login; it must hold skey.</summary>
    /// <exception cref="InvalidOperationException">The cookie has no skey.</exception>
    public void Login(string cookie)
    {
        var skey = (cookie ?? string.Empty).Split(';')
            .Select(static part => part.Trim())
            .Where(static part => part.StartsWith("skey=", StringComparison.Ordinal))
            .Select(static part => part.Substring("skey=".Length))
            .FirstOrDefault();
        if (string.IsNullOrEmpty(skey)) throw new InvalidOperationException("QQ 登录 Cookie 缺少 skey。");
        _cookie = cookie;
        _skey = skey;
    }

    /// <summary>The groups the user created, manages or joined, each once.</summary>
    /// <exception cref="InvalidOperationException">Login was not called.</exception>
    /// <exception cref="Exception">The page answered with a non-zero error code.</exception>
    public async Task<List<QunMsg>> GetGroupListAsync()
    {
        if (_cookie is null || _skey is null) throw new InvalidOperationException("请先登录 QQ。");
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, GroupListUrl)
        {
            Content = new FormUrlEncodedContent([new KeyValuePair<string, string>("bkn", GetBkn(_skey).ToString())])
        };
        request.Headers.TryAddWithoutValidation("Cookie", _cookie);
        using var response = await http.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        var root = document.RootElement;
        var errorCode = root.TryGetProperty("ec", out var ec) && ec.ValueKind == JsonValueKind.Number ? ec.GetInt32() : -1;
        if (errorCode != 0) throw new Exception("QQ group list error code " + errorCode);

        var groups = new List<QunMsg>();
        foreach (var listName in new[] { "create", "manage", "join" })
        {
            if (!root.TryGetProperty(listName, out var list) || list.ValueKind != JsonValueKind.Array) continue;
            foreach (var item in list.EnumerateArray())
            {
                var number = item.TryGetProperty("gc", out var gc) ? gc.ToString() : null;
                if (string.IsNullOrEmpty(number) || groups.Any(g => g.Number == number)) continue;
                groups.Add(new QunMsg
                {
                    Number = number!,
                    Name = item.TryGetProperty("gn", out var gn) ? gn.ToString() : string.Empty
                });
            }
        }

        return groups;
    }

    /// <summary>The request token the QQ pages derive from skey.</summary>
    internal static int GetBkn(string skey)
    {
        var hash = 5381;
        foreach (var c in skey)
        {
            hash += (hash << 5) + c;
        }

        return hash & 0x7fffffff;
    }
}
