/*
 * Maps each property entity kind to the Chinese display name used in lane labels and selection
 * summaries.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    /// <summary>
    /// 提供构件特性类型显示名称。
    /// </summary>
    public static class PropertyEntityKindExtensions
    {
        /// <summary>
        /// 获取构件特性类型显示名称。
        /// </summary>
        public static string GetDisplayName(this PropertyEntityKind kind)
        {
            switch (kind)
            {
                case PropertyEntityKind.Panel:
                    return "板材";
                case PropertyEntityKind.DivisionLine:
                    return "节点线";
                case PropertyEntityKind.Opening:
                    return "洞口";
                case PropertyEntityKind.Boundary:
                    return "轮廓线";
                case PropertyEntityKind.SteelMember:
                    return "钢构件";
                case PropertyEntityKind.AxisLine:
                    return "轴线";
                case PropertyEntityKind.OverlapLine:
                    return "搭接线";
                case PropertyEntityKind.ShouBianLine:
                    return "收边线";
                // Kinds without a case fall back to the enum member name, so a new kind still gets
                // a readable label.
                default:
                    return kind.ToString();
            }
        }
    }
}
