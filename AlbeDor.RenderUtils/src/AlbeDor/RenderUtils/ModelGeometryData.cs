/*
 * Holds indexed triangle-mesh data: flat xyz positions, a triangle index list, and extra index
 * groups that tag top, bottom, inner, outer and curve faces. Add merges another mesh by appending
 * its data and shifting its indices past the existing vertices. GetBufferGeometry hands only
 * Position and Index to a ThreeJs4Net BufferGeometry. Add leaves Uvs, FaceUvs, Repeat and Edge
 * untouched.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    public class ModelGeometryData
    {
        public ListEx<double> Position { get; set; }
        public ListEx<int> Index { get; set; }//顶点索引
        public ListEx<double> Uvs { get; set; }  // UV坐标数组
        public ListEx<int> FaceUvs { get; set; }    //每个面对应的三个uv索引
        public Vector2 Repeat { get; set; } // 纹理重复次数

        public ListEx<Vector3> TopPoints { get; set; }    //顶面(最上面的面)轮廓点集
        public ListEx<Vector3> BottomPoints { get; set; } //底面(最下面的面)轮廓点集
        public ListEx<int> HoleIndices { get; set; } //孔洞索引
        public ModelGeometryData Edge { get; set; } //用于生成边缘线的几何体数据

        //面索引
        public ListEx<int> TopFaceIndex { get; set; }
        public ListEx<int> BottomFaceIndex { get; set; }
        public ListEx<int> InnerFaceIndex { get; set; }
        public ListEx<int> OuterFaceIndex { get; set; }
        public ListEx<int> curveFaceIndex { get; set; }


        /// <summary>
        /// Needs every list property it touches to be non-null on both objects; geoData itself is
        /// not changed.
        /// </summary>
        public ModelGeometryData Add(ModelGeometryData geoData)
        {
            // Position stores three doubles per vertex, so this is the vertex count; with 12
            // doubles it is 4, and an incoming index 0 becomes 4.
            var offset = Position.Length / 3;

            Position.AddRange(geoData.Position);
            Index.AddRange(geoData.Index.Select(i => i + offset));

            // TopPoints and BottomPoints hold coordinates, not indices, so they are copied without
            // the offset.
            TopPoints.AddRange(geoData.TopPoints);
            TopFaceIndex.AddRange(geoData.TopFaceIndex.Select(i => i + offset));

            BottomPoints.AddRange(geoData.BottomPoints);
            BottomFaceIndex.AddRange(geoData.BottomFaceIndex.Select(i => i + offset));

            HoleIndices.AddRange(geoData.HoleIndices.Select(h => h + offset));
            InnerFaceIndex.AddRange(geoData.InnerFaceIndex.Select(i => i + offset));
            OuterFaceIndex.AddRange(geoData.OuterFaceIndex.Select(i => i + offset));
            curveFaceIndex.AddRange(geoData.curveFaceIndex.Select(i => i + offset));

            // Returning this allows chained merges such as a.Add(b).Add(c).
            return this;
        }

        public BufferGeometry GetBufferGeometry()
        {
            // Item size 3 reads Position as consecutive x, y, z triples.
            var geometry = new BufferGeometry() { attributes = { position = new BufferAttribute(Position.ToArray(), 3, false) } };
            geometry.setIndex(Index.ToArray(), false);
            return geometry;
        }

    }
}
