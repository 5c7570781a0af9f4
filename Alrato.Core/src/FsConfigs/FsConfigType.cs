namespace Alrato.Core.FsConfigs
{
    public enum FsConfigType
    {
        /// <summary>
        /// Numeric values are likely persisted, so existing numbers must not change.
        /// </summary>
        RegionInfo = 1,//区域划分策略    
        DrawingInfo = 2,//出图策略
        MutiNodesParameter = 3,//复杂节点公式参数化
        /// <summary>
        /// Both names share value 3, so parsing or displaying the value may yield either name.
        /// </summary>
        MultiNodesParameter = 3,//复杂节点公式参数化
        RoofOutPanelLayout = 4,//屋面非标准板件控制
        WallOutPanelLayout = 5,//墙面非标准板件控制
        RoofInnerPanelLayout = 6,//屋面内部板件布置控制
        WallInnerPanelLayout = 7,//墙面内部板件布置控制
        JieDianLineRuleMapping = 8,//节点线规则映射表
        FloorDeckingPanelLayout = 9,//楼承板规则关联表格

    }
}
