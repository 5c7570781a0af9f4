/*
 * Installation positions for JieDian lines, each tagged by a JieDianSystemType attribute with the
 * system types it belongs to. Some are also marked with JieDianLineAutoGenerate, and the
 * Description texts hold their Chinese names. The JieDianSystemType enum below lists those system
 * types. Both enums take implicit values in declaration order, so inserting or reordering members
 * shifts the numbers of the members after the change.
 */
using System.ComponentModel;

namespace Alrato.Core.FsConfigs.DataModel
{
    public enum JieDianLineInstallationPositionType
    {
        #region 墙面
        /// <summary>
        /// Every position from NvErWall to YinJiao is tagged Wall only.
        /// </summary>
        [Description("女儿墙")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        NvErWall,

        [Description("板底")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        BottomEdge,

        [Description("转角")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        ZhuanJiao,

        [Description("门上")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        DoorTop,

        [Description("门下")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        DoorBottom,

        [Description("门侧")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        DoorSide,

        [Description("窗上")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        WindowTop,

        /// <summary>
        /// WindowBottom lacks the JieDianLineAutoGenerate marker that its WithBricks and
        /// WithoutBricks variants carry.
        /// </summary>
        [Description("窗下")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        WindowBottom,

        [Description("窗下有砖墙")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        WindowBottomWithBricks,

        [Description("窗下无砖墙")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        WindowBottomWithoutBricks,

        [Description("窗侧")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        [JieDianLineAutoGenerate]
        WindowSide,

        /// <summary>
        /// YangJiao and YinJiao are wall positions without the JieDianLineAutoGenerate marker.
        /// </summary>
        [Description("阳角")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        YangJiao,

        [Description("阴角")]
        [JieDianSystemType(JieDianSystemType.Wall)]
        YinJiao,
        #endregion

        #region 屋面
        /// <summary>
        /// Among the roof positions, only CorniceLow, Gable, the three RoofOpening values and
        /// PolyOpeningEdge carry JieDianLineAutoGenerate.
        /// </summary>
        [Description("屋脊")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        RidgeOrOverlap,
        [Description("高檐口")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        CorniceHigh,

        [Description("檐口")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        [JieDianLineAutoGenerate]
        CorniceLow,

        [Description("起始山墙")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        GableStart,

        [Description("山墙")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        [JieDianLineAutoGenerate]
        Gable,

        [Description("天沟")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        TianGou,

        [Description("内天沟")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        TianGouInside,

        [Description("外天沟")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        TianGouOutSide,

        [Description("洞口侧")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        [JieDianLineAutoGenerate]
        RoofOpeningSide,

        [Description("洞口上")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        [JieDianLineAutoGenerate]
        RoofOpeningSideTop,

        [Description("洞口下")]
        [JieDianSystemType(JieDianSystemType.Roof)]
        [JieDianLineAutoGenerate]
        RoofOpeningSideBottom,

        [Description("异形洞口边")]
        [JieDianSystemType(JieDianSystemType.Wall, JieDianSystemType.Roof)]
        [JieDianLineAutoGenerate]
        PolyOpeningEdge,
        #endregion
        /// <summary>
        /// 默认位置
        /// </summary>
        [Description("默认位置")]
        [JieDianSystemType(JieDianSystemType.Wall, JieDianSystemType.Roof)]
        Default,
    }

    /// <summary>
    /// System types used as JieDianSystemType attribute arguments above. default(JieDianSystemType)
    /// is Wall, with value 0.
    /// </summary>
    public enum JieDianSystemType
    {
        [Description("墙面")]
        Wall,
        [Description("屋面")]
        Roof,
        [Description("楼面")]
        Floor
    }
}
