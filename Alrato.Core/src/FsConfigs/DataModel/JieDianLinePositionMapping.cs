using System.Reflection;

namespace Alrato.Core.FsConfigs.DataModel
{
    /// <summary>
    /// 绘制数据对象与节点线生成方式之间的映射关系。
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true)]
    public class JieDianLinePositionMapping
    {
        /// <summary>
        /// 安装位置类型（决定节点线的类型）。
        /// </summary>
        public JieDianLineInstallationPositionType InstallationPositionType { get; set; }

        /// <summary>
        /// 节点ID
        /// </summary>
        public string JieDianId { get; set; }

        /// <summary>
        /// 节点名称
        /// </summary>
        public string JieDianName { get; set; }

        /// <summary>
        /// 生成方式。
        /// </summary>
        public JieDianLineGenerateMode GenerateMode { get; set; }

        /// <summary>
        /// 按规则自动创建时，偏移量，单位米。
        /// </summary>
        public double Indent { get; set; }

        /// <summary>
        /// CAD色号（0~256），默认为256（ByLayer）
        /// 0=ByBlock，1~255为标准色板，256=ByLayer
        /// </summary>
        public int CadColorIndex { get; set; } = 256;
    }
}
