/*
 * Contract with a single read-only property that gives an LcDocument as input.
 */
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 插件管理器最外层元素接口
    /// </summary>
    public interface IRawInput
    {
        LcDocument InputInterface { get; }
    }
}
