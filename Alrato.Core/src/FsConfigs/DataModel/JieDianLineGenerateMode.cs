/*
 * JieDian line generation modes. NotGenerate has value 0, so it is the default.
 */
using System.ComponentModel;

namespace Alrato.Core.FsConfigs.DataModel
{
    public enum JieDianLineGenerateMode
    {
        [Description("不生成")]
        NotGenerate,

        [Description("无数据节点")]
        NoDataNode,

        [Description("正常节点")]
        Normal
    }
}
