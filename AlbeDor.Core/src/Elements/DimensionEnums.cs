/*
 * Enumerations for the reference type of 3D dimensions and for dimension shape, both numbered
 * explicitly.
 */
namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 三维标注参照类型
    /// </summary>
    public enum Dim3RefType
    {
        None = 0,
        WorkPlane = 1,
        CurvePlane = 2,
        SolidPlane = 3,
    }

    /// <summary>
    /// 标注形状
    /// </summary>
    public enum DimensionShape
    {
        Linear = 0,
        Angular = 1,
        Radial = 2,
        ArcLength = 3,
        Spot = 4,
        Diameter = 5,
        /// <summary>
        /// Unknown is 6, not 0, so a default DimensionShape is Linear.
        /// </summary>
        Unknown = 6,
    }
}
