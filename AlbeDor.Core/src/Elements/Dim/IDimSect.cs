/*
 * Section-dimension contract with left and right dimension flags and a read/write section length.
 */
namespace AlbeDor.Core.Elements.Dim
{
    /// <summary>
    /// 剖切标注接口
    /// </summary>
    public interface IDimSect
    {
        bool LeftDim { get; set; }
        bool RightDim { get; set; }
        double SectLenth { get; set; }
    }
}
