namespace AlbeDor.MathLib
{
   
    /// <summary>
    /// Triangle mesh output: Position and Normals hold three values per vertex, Uvs two per vertex
    /// and may be null, and Indices three per triangle.
    /// </summary>
    public class TrianglateResult
    {
        public double[] Position;
        public int[] Indices;
        public double[] Normals;
        public double[] Uvs;

        /// <summary>
        /// 初始化实体三角化参数
        /// </summary>
        public TrianglateResult()
        {
        }

        /// <summary>
        /// 初始化实体三角化参数
        /// </summary>
        /// <param name="position">实体顶点数据[x, y, z, ...]</param>
        /// <param name="indices">实体顶点索引</param>
        /// <param name="normals">实体顶点的法向量数据[nx, ny, nz, ...]</param>
        /// <param name="uvs">实体顶点纹理坐标数据[u, v, ...]</param>
        public TrianglateResult(double[] position, int[] indices, double[] normals, double[] uvs)
        {
            Position = position;
            Indices = indices;
            Normals = normals;
            Uvs = uvs;
        }
    }
}
