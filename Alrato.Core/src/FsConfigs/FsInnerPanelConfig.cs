using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// 二级板布板配置
    /// </summary>
	public sealed class FsInnerPanelConfig : FsConfig
	{
        /// <summary>
        /// Only the roof and wall inner-panel types are accepted. Any other type throws.
        /// </summary>
        public FsInnerPanelConfig(FsConfigType type)
        {
            if (type != FsConfigType.RoofInnerPanelLayout && type != FsConfigType.WallInnerPanelLayout)
            {
                throw new ArgumentException($"不支持的配置类型: {type}，仅支持 RoofInnerPanelLayout 和 WallInnerPanelLayout", nameof(type));
            }
            ConfigType = type;
        }

        /// <summary>
        /// The deserializer uses this constructor, and the ConfigType setter then applies the
        /// stored value over the roof default.
        /// </summary>
        [JsonConstructor]
        public FsInnerPanelConfig()
        {
            ConfigType = FsConfigType.RoofInnerPanelLayout;
        }

        [JsonIgnore]
        public override FsConfigType Type => ConfigType;

        public FsConfigType ConfigType { get; set; }

        /// <summary>
        /// 布局设置
        /// </summary>
		public InnerPanelLayoutSettings LayoutSettings { get; set; }

        /// <summary>
        /// 板材类型配置列表
        /// </summary>
		public List<PanelTypeConfig> Panels { get; set; } = new();

        /// <summary>
        /// CAD颜色映射配置
        /// </summary>
        public CadColorMappingConfig CadColorMapping { get; set; }

        /// <summary>
        /// Builds a config with the minimum width, length and re-layout width at 100, re-layout on,
        /// an empty panel list and an empty colour mapping. The type must pass the constructor
        /// check.
        /// </summary>
        public static FsInnerPanelConfig CreateNew(string projectNo, string projectName, string name, FsConfigType type, DmsUserInfo user)
		{
			return new FsInnerPanelConfig(type)
			{
				ConfigId = Guid.NewGuid().ToString("N"),
				ConfigName = name,
				ProjectNo = projectNo,
				ProjectName = projectName,
				DesignerId = user.UserId,
				DesignerName = user.DisplayName,
				CreatedTime = DateTime.Now,
				ModifiedTime = DateTime.Now,
				LayoutSettings = new InnerPanelLayoutSettings
				{
					MinPanelWidth = 100,
					MinPanelLength = 100,
					ReLayoutRegion = true,
					MinReLayoutWidth = 100
				},
				Panels = new List<PanelTypeConfig>(),
				CadColorMapping = new CadColorMappingConfig()
			};
		}
    }

    /// <summary>
    /// The defaults set in the initializers, 100 for the minimums and true for the two flags, also
    /// apply when the JSON omits those fields.
    /// </summary>
    public class InnerPanelLayoutSettings : ILayoutSettings
    {
		/// <summary>
		/// 最小板材插入屋面墙面梁和柱的长度。
		/// </summary>
		public double MinPanelInsertToBeamAndColumnLength { get; set; }

		/// <summary>
		/// 布局方向
		/// </summary>
		[JsonConverter(typeof(NullableWallPanelLayoutDirectionConverter))]
		public WallPanelLayoutDirection? LayoutDirection { get; set; }

		/// <summary>
		/// 循环布置
		/// </summary>
		public bool CyclicLayout { get; set; }

		/// <summary>
		/// 低檐口外偏移
		/// </summary>
		public double LowCorniceOutOffset { get; set; }

		/// <summary>
		/// 高檐口外偏移
		/// </summary>
		public double HighCorniceOutOffset { get; set; }

		/// <summary>
		/// 山墙外偏移
		/// </summary>
		public double GableOutOffset { get; set; }

		/// <summary>
		/// 灯光板顶部偏移
		/// </summary>
		public double LightingPanelTopOffset { get; set; }

		/// <summary>
		/// 灯光板底部偏移
		/// </summary>
		public double LightingPanelBottomOffset { get; set; }

		/// <summary>
		/// 灯光板真悬挑侧外偏移
		/// </summary>
		public double LightingPanelSideOffset { get; set; }

		/// <summary>
		/// 顶部完成墙外偏移
		/// </summary>
		public double TopOutOffset { get; set; }

		/// <summary>
		/// 底部完成墙外偏移
		/// </summary>
		public double BottomOutOffset { get; set; }

		/// <summary>
		/// 洞口侧完成墙外偏移
		/// </summary>
		public double SideOutOffset { get; set; }

		/// <summary>
		/// 窗开孔顶部偏移
		/// </summary>
		public double WindowOpeningTopOffset { get; set; }

		/// <summary>
		/// 窗开孔底部偏移
		/// </summary>
		public double WindowOpeningBottomOffset { get; set; }

		/// <summary>
		/// 窗开孔侧面偏移
		/// </summary>
		public double WindowOpeningSideOffset { get; set; }

		/// <summary>
		/// 门顶偏移
		/// </summary>
		public double DoorTopOffset { get; set; }

		/// <summary>
		/// 门侧面偏移
		/// </summary>
		public double DoorSideOffset { get; set; }

		/// <summary>
		/// 最小板材宽度
		/// </summary>
		public double MinPanelWidth { get; set; } = 100;

		/// <summary>
		/// 最小板材长度
		/// </summary>
		public double MinPanelLength { get; set; } = 100;

		/// <summary>
		/// 允许特型布置
		/// </summary>
		public bool AllowSpecFilter { get; set; } = true;

		/// <summary>
		/// 重新布置区域
		/// </summary>
		public bool ReLayoutRegion { get; set; } = true;

		/// <summary>
		/// 重新布置的最小宽度
		/// </summary>
		public double MinReLayoutWidth { get; set; } = 100;
    }
}
