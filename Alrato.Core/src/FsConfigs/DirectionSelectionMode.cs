/*
 * Direction choices. PanelLength has value 0, so it is the default.
 */
using System.ComponentModel;

namespace Alrato.Core.FsConfigs
{
    public enum DirectionSelectionMode
    {
        [Description("板长方向")]
        PanelLength,

        [Description("排板方向")]
        LayoutDirect,
    }
}
