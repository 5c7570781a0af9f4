/*
 * Reads a DWG file into an LcDocument; the dialog-tip flag defaults to true.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// DWG文件读取接口
    /// </summary>
    public interface IDWGReader
    {
        LcDocument ReadFile(string filePath, bool isShowDialogTip = true);
    }
}
