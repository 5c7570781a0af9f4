/*
 * Wall panel layout directions. Horizontal, with value 0, is the default enum value.
 */
using System.ComponentModel;

namespace Alrato.Core.FsConfigs
{
    public enum WallPanelLayoutDirection
    {
        [Description("横排")]
        Horizontal,

        [Description("竖排")]
        Vertical,

        [Description("自定义")]
        Custom,
    }
}
