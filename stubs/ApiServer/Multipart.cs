// Stand-in of the client's API server (not the real server): reads one file field out of a
// multipart/form-data body (the avatar upload).
using System.Text;
using System.Text.RegularExpressions;

namespace ApiServer;

internal static class Multipart
{
    public static (string FileName, byte[] Data) ReadFile(byte[] body, string? contentType, string fieldName)
    {
        var boundaryMatch = Regex.Match(contentType ?? "", "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
        if (!boundaryMatch.Success) throw new ApiError(400, "上传内容不是 multipart/form-data。");
        // Latin-1 maps each byte to one char, so string positions are byte positions.
        var latin1 = Encoding.GetEncoding(28591);
        string text = latin1.GetString(body);
        string delimiter = "--" + boundaryMatch.Groups[1].Value;

        foreach (var part in text.Split(new[] { delimiter }, StringSplitOptions.None))
        {
            int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0) continue;
            string headers = part.Substring(0, headerEnd);
            var name = Regex.Match(headers, "name=\"?([^\";\r\n]+)\"?", RegexOptions.IgnoreCase);
            if (!name.Success || name.Groups[1].Value != fieldName) continue;
            var file = Regex.Match(headers, "filename=\"?([^\";\r\n]*)\"?", RegexOptions.IgnoreCase);
            string content = part.Substring(headerEnd + 4);
            if (content.EndsWith("\r\n", StringComparison.Ordinal)) content = content.Substring(0, content.Length - 2);
            string fileName = file.Success ? Encoding.UTF8.GetString(latin1.GetBytes(file.Groups[1].Value)) : fieldName;
            return (fileName, latin1.GetBytes(content));
        }
        throw new ApiError(400, "上传内容缺少字段：" + fieldName);
    }
}
