/*
 * Shares one System.Text.Json options instance across assemblies: camelCase property names, and
 * non-ASCII characters written as they are rather than escaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Alrato.Core
{
    /// <summary>
    /// 全局 JSON 序列化选项（C# 程序集间共享）。
    /// </summary>
    public static class JsonOptions
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }
}
