/*
 * Ways to select a boundary, each with a Description text. Outline, with value 0, is the default.
 */
using System.ComponentModel;

namespace Alrato.Core.FsConfigs
{
    public enum BoundarySelectionMode
    {
        [Description("轮廓线")]
        Outline,

        [Description("边线")]
        EdgeLines,

        [Description("Tekla 图块（暂不支持）")]
        TeklaBlock,

        [Description("拾取内部点（暂不支持）")]
        InternalPoint,
    }
}
