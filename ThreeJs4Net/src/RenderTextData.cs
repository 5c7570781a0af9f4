/*
 * Text render payload: a six-value transform and an id of a cached text rendering.
 */
namespace ThreeJs4Net
{
    public class RenderTextData: RenderData11
    {
        public double[] Matrix = new double[6];//旋转矩阵
        public int TextRenderCacheId;
    }
}
