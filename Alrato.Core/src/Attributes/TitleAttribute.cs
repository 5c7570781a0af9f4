namespace Alrato.Core.Attributes
{
    /// <summary>
    /// 用于描述程序集、类型或其他程序元素的显示标题和描述的Attribute。
    /// </summary>
    /// <param name="title">显示标题</param>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class TitleAttribute(string title) : Attribute
    {
        /// <summary>
        /// 获取或设置显示标题。
        /// </summary>
        public string Title { get; set; } = title;
        /// <summary>
        /// 获取或设置详细说明。
        /// </summary>
        public string? Description { get; set; }
    }
}
