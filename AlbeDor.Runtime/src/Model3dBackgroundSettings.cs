using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public class Model3dBackgroundSettings
    {
        // 背景类型
        public BackgroundType BgType { get; set; }

        /// <summary>
        /// 贴图所在的目录下文件夹 Sky
        /// </summary>
        public string SkyDirectoryPath { get; set; } = "Sky";
        /// <summary>
        /// 天空贴图： cloudy_puresky_4k.hdr
        /// </summary>
        public string SkyHdrName { get; set; } = "cloudy_puresky_4k.hdr";

        // 默认04: 2236962 (0x222222, 深灰/近黑)
        public uint BackgroundColor { get; set; } = 0x222222; // 背景色
    }
}
