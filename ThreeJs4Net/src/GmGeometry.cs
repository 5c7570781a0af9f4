/*
 * Holds the faces and curves of one geometry object together with a coordinate frame, and turns
 * them into one merged GmAttribute on request. getBufferGeometry asks each face, in list order, to
 * generate its data, merges the results and then applies the coord matrix unless coord reports
 * identity.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    // 几何体类 ：实现自身的属性、操作方法和顶点数据生成
    public class GmGeometry
    {
        //gm实例
        public GeometryMaker gm;

        public string id;//几何对象ID
        internal ListEx<GmPath> curves;//曲线数组

        internal List<GmFace> faces;//面数组
        public GmCoord coord;

        /// <summary>
        /// This constructor sets only gm; curves, faces and coord stay null until they are
        /// assigned.
        /// </summary>
        public GmGeometry(GeometryMaker gm) {
            this.gm = gm;
        }

        public GmGeometry(GeometryMaker gm, string id, GmCoord coord)
        {
            this.gm = gm;
            this.id = id;
            this.curves = new ListEx<GmPath>();
            this.faces = new ListEx<GmFace>();
            this.coord = coord;
        }
        public GmAttribute getBufferGeometry()
        {
            GmAttribute attribute = new GmAttribute();

            foreach (GmFace face in this.faces)
            {
                GmAttribute faceAttr = face.generate();
                attribute.merge(faceAttr);
            }

            // The frame matrix is applied once to the merged data rather than to each face
            // separately.
            if (!this.coord.isIdentity)
            {
                attribute.applyMatrix(this.coord.matrix);
            }
            return attribute;
        }
        public GmCsgGeometry getCsgGeometry()
        {
            return null;
        }
    }
}
