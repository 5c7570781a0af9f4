/*
 * Plain settings for the palette: the names and GUID for the palette set and panel, the docking
 * side, and the texts shown for empty, unsupported and multiple selections.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>
    /// 特性面板选项。
    /// </summary>
    public sealed class PropertyPaletteOptions
    {
        public string PanelName { get; set; } = "Alrato-Properties";

        public string PaletteGuid { get; set; } = "97B99687-1233-4012-B095-479CE078299C";

        public string PaletteSetName { get; set; } = "Fs特性面板";

        /// <summary>
        /// False by default, which docks the palette on the left.
        /// </summary>
        public bool DockRight { get; set; }

        public PropertyPaletteTextOptions Text { get; set; } = new PropertyPaletteTextOptions();
    }

    /// <summary>
    /// 特性面板文本选项。
    /// </summary>
    public sealed class PropertyPaletteTextOptions
    {
        public string EmptySelectionMessage { get; set; } = "请选择一个可显示特性的对象";

        public string UnsupportedSelectionMessage { get; set; } = "所选对象没有可显示的特性";

        public string MultiSelectionEntityName { get; set; } = "对象";

        /// <summary>
        /// For example, 5 entities with the default entity name give the summary 已选择 5 个对象.
        /// </summary>
        public string GetMultiSelectionSummary(int entityCount)
        {
            return $"已选择 {entityCount} 个{MultiSelectionEntityName}";
        }
    }
}
