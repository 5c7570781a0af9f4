/*
 * Lists the panel kinds, numbered from 0 in declaration order.
 */
namespace SoldaTor.Infrastructure.Projects
{
    public enum ProjectPanelKind
    {
        Profiled,         // 压型板
        Sandwich,         // 夹芯板
        SteelBarTrussDeck,// 钢筋桁架板
        Other
    }
}
