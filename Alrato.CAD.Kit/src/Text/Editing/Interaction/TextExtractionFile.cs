/*
 * Writes text as UTF-8 without a byte order mark. It first writes a uniquely named temporary file
 * in the destination's directory, then replaces or moves it onto the destination, so the
 * destination is never written in place. A leftover temporary file is deleted in finally, and
 * cleanup failures are only logged.
 */
namespace Alrato.CAD.Kit.Text.Editing.Interaction;

internal static class TextExtractionFile
{
    internal static void Write(string path, string content)
    {
        var destination = Path.GetFullPath(path);
        var target = Path.Combine(
            Path.GetDirectoryName(destination)!,
            "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(target, content, new System.Text.UTF8Encoding(false));
            if (File.Exists(destination))
                File.Replace(target, destination, null);
            else
                File.Move(target, destination);
        }
        finally
        {
            if (File.Exists(target))
            {
                try
                {
                    File.Delete(target);
                }
                catch (IOException ex)
                {
                    System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Editing] 临时导出文件清理失败："+ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    System.Diagnostics.Debug.WriteLine("[Alrato.CAD.Kit.Text.Editing] 临时导出文件清理失败："+ex);
                }
            }
        }
    }
}
