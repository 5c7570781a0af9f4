namespace AlbeDor.Core
{
    /// <summary>
    /// 参数分组
    /// </summary>
    public enum ParameterGroupEnum
    {
        /// <summary>
        /// 标识数据
        /// </summary>
        PG_IDENTITY_DATA = -1000000,
        /// <summary>
        /// 尺寸标注
        /// </summary>
        PG_GEOMETRY = -1000001,
        /// <summary>
        /// 约束条件
        /// </summary>
        PG_CONSTRAINTS = -1000002,
        /// <summary>
        /// 分页
        /// </summary>
        PG_PHASING = -1000003,
        /// <summary>
        /// 机械
        /// </summary>
        PG_MECHANICAL = -1000004,
        /// <summary>
        /// 结构性
        /// </summary>
        PG_STRUCTURAL = -1000005,
        /// <summary>
        /// 电气
        /// </summary>
        PG_ELECTRICAL = -1000006,
        /// <summary>
        /// 材料与装饰
        /// </summary>
        PG_MATERIALS = -1000007,
        /// <summary>
        /// 构造
        /// </summary>
        PG_CONSTRUCTION = -1000008,
        /// <summary>
        /// 建筑电气
        /// </summary>
        PG_AELECTRICAL = -1000009,
        /// <summary>
        /// 消防
        /// </summary>
        PG_FIRE_PROTECTION = -1000010,
        /// <summary>
        /// 绿建
        /// </summary>
        PG_GREEN_BUILDING = -1000011,
        /// <summary>
        /// 一般
        /// </summary>
        PG_GENERAL = -1000012,
        /// <summary>
        /// IFC
        /// </summary>
        PG_IFC = -1000013,
        /// <summary>
        /// 图纸标题
        /// </summary>
        PG_TITLE = -1000014,
        /// <summary>
        /// 可见性
        /// </summary>
        PG_VISIBILITY = -1000015,
        /// <summary>
        /// 钢筋系统层
        /// </summary>
        PG_REBAR_SYSTEM_LAYERS = -1000016,
        /// <summary>
        /// 线段和配件
        /// </summary>
        PG_SEGMENTS_FITTINGS = -1000017,
        /// <summary>
        /// 能量分析
        /// </summary>
        PG_ENERGY_ANALYSIS = -1000018,
        /// <summary>
        /// 分析模型
        /// </summary>
        PG_ANALYTICAL_MODEL = -1000019,
    }
}
