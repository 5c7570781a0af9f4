/*
 * Contract for a drawable object: id, bounding box, selection state, by-block rendering flags and
 * a settable container reference.
 */
namespace AlbeDor.MathLib
{
    /// <summary>
    /// 渲染对象
    /// </summary>
    public interface IRenderObject 
    {
        long Id { get; }
        /// <summary>
        /// 包围盒
        /// </summary>
        Box2 BoundingBox { get;  }
        bool IsSelected { get; }
        IRenderObject ContainerRef { get; set; }
        RenderByBlockEnum ByBlockState { get; }
    }
}
