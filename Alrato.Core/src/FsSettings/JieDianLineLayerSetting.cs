namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 节点线图层设置
    /// </summary>
    public sealed class JieDianLineLayerSetting
    {
        /// <summary>
        /// 重置为默认设置
        /// </summary>
        public void ResetToDefault()
        {
        }
    }
}
