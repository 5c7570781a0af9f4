/*
 * Builds meshes from named sub-geometries. newGeometry creates a GmGeometry under a name with the
 * current coord and makes it the active one; getBufferGeometry or getSolid later merges the
 * attributes of all or chosen geometries into one GmAttribute. The merged data gets smooth normals
 * and is packed into BufferGeometry objects. LoopMaker, FaceMaker and GmUtility each receive this
 * instance. GmSetting.sameLines is static, so every instance shares it: the constructor gives it a
 * new table and each build sets it to null.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using AlbeDor.MathLib;
using AlbeDor.MathLib.Geometries;

namespace ThreeJs4Net
{
    /// <summary>
    /// 几何生成器
    /// </summary>
    public class GeometryMaker
    {
        /// <summary>
        /// Read through coord and set only by setCoord, so it stays null until setCoord is called.
        /// </summary>
        private GmCoord _coord;

        public Scene scene;
        public GmSetting setting;//参数设置，精度设置
        public LoopMaker loop;
        public FaceMaker face;
        public GmUtility util;

        /// <summary>
        /// Keyed by name, and newGeometry adds entries with Add, so using a name twice throws
        /// ArgumentException.
        /// </summary>
        public readonly Dictionary<string, GmGeometry> geometries;
        /// <summary>
        /// Replaced by every newGeometry call.
        /// </summary>
        internal GmGeometry geometry;

        public GmCoord coord
        {
            get { return _coord; }
        }

        public GeometryMaker(GmDetailLevel level = GmDetailLevel.Low)
        {
            scene = new Scene();
            geometries = new Dictionary<string, GmGeometry>();
            loop = new LoopMaker(this);
            face = new FaceMaker(this);
            util = new GmUtility(this);
            setting = new GmSetting(level);
            // Because the field is static, building another GeometryMaker replaces the table that
            // any earlier instance was using.
            GmSetting.sameLines = new Dictionary<string, ListEx<Vector3>>();
        }

        public Vector3 vec(double x, double y, double z)
        {
            return new Vector3(x, y, z);
        }

        public void setCoord(GmCoord coord)
        {
            _coord = coord;
        }

        /// <summary>
        /// The new geometry receives the coord current at this moment, so setCoord has to be called
        /// before newGeometry for that coord to apply.
        /// </summary>
        public GeometryMaker newGeometry(string name = null)
        {
            // A null name becomes "default", so a second unnamed call hits a duplicate key.
            if (name == null)
            {
                name = "default";
            }
            geometry = new GmGeometry(this, name, coord);
            geometries.Add(name, geometry);
            return this;
        }

        /// <summary>
        /// With no names, every geometry is merged in the dictionary's enumeration order; with
        /// names, only those are merged in the order given, and an unknown name throws
        /// KeyNotFoundException.
        /// </summary>
        public BufferGeometry getBufferGeometry(params string[] names)
        {
            GmAttribute att;
            if (names.Length == 0)
            {
                att = new GmAttribute();
                foreach (var geoName in geometries.Keys)
                {
                    var gmGeo = geometries[geoName];
                    var subAtt = gmGeo.getBufferGeometry();
                    att.merge(subAtt);
                }
            }
            else
            {
                att = new GmAttribute();
                foreach (var geoName in names)
                {
                    var gmGeo = geometries[geoName];
                    var subAtt = gmGeo.getBufferGeometry();
                    att.merge(subAtt);
                }
            }
            att.computeSmoothVertexNormals();

            var geomeryFromGmCoord = new BufferGeometry();
            geomeryFromGmCoord.attributes.Add("position", new Float32BufferAttribute(att.position.ToArray(), 3));
            geomeryFromGmCoord.setIndex(att.index.ToArray());
            // Uses the merged smooth normals when computeSmoothVertexNormals produced any, and
            // otherwise falls back to computeVertexNormals on the packed geometry.
            if (att.normals != null && att.normals.Length > 0)
            {
                geomeryFromGmCoord.attributes.Add("normal", new Float32BufferAttribute(att.normals, 3));
            }
            else
            {
                geomeryFromGmCoord.computeVertexNormals();
            }

            // Clears the shared static table, so a later build on any instance sees null there.
            GmSetting.sameLines = null;
            return geomeryFromGmCoord;
        }


        /// <summary>
        /// Merges the same way as getBufferGeometry, adds an edge geometry built from the merged
        /// line positions and line indices, and returns both in a GmSolid.
        /// </summary>
        public GmSolid getSolid(params string[] names)
        {
            GmAttribute att;
            if (names.Length == 0)
            {
                att = new GmAttribute();
                foreach (var geoName in geometries.Keys)
                {
                    var gmGeo = geometries[geoName];
                    var subAtt = gmGeo.getBufferGeometry();
                    att.merge(subAtt);
                }
            }
            else
            {
                att = new GmAttribute();
                foreach (var geoName in names)
                {
                    var gmGeo = geometries[geoName];
                    var subAtt = gmGeo.getBufferGeometry();
                    att.merge(subAtt);
                }
            }
            att.computeSmoothVertexNormals();

            var solidGeometry = new BufferGeometry();
            solidGeometry.attributes.Add("position", new Float32BufferAttribute(att.position.ToArray(), 3));
            solidGeometry.setIndex(att.index.ToArray());
            if (att.normals != null && att.normals.Length > 0)
            {
                solidGeometry.attributes.Add("normal", new Float32BufferAttribute(att.normals, 3));
            }
            else
            {
                solidGeometry.computeVertexNormals();
            }

            var edgeGeometry = new BufferGeometry();
            edgeGeometry.attributes.Add("position", new Float32BufferAttribute(att.linePoistions.ToArray(), 3));
            edgeGeometry.setIndex(att.lineIndices.ToArray());

            GmSetting.sameLines = null;
            return new GmSolid(solidGeometry, edgeGeometry);
        }
        /// <summary>
        /// 合并多个BufferGeometry
        /// </summary>
        /// <param name="geos"></param>
        /// <returns></returns>
        public BufferGeometry mergeBufferGeometry(params BufferGeometry[] geos)
        {
            return GmUtility.mergeGeometry(geos);
        }

        /// <summary>
        /// 调试方法，渲染一个箭头
        /// </summary>
        /// <param name="point"></param>
        /// <param name="dir"></param>
        public void drawArraw(Vector3 point, Vector3 dir = null)
        {
            // Adds a red sphere of radius 50 at the point and, when dir is given, a yellow arrow
            // of length 1000 along it, both to this instance's scene.
            var sphereGeo = new SphereGeometry(50, 32, 16, 0, 2 * Math.PI, 0, Math.PI);
            var material = new MeshPhongMaterial() { color = new Color((uint)0xff0000) };
            var sphere = new Mesh(sphereGeo, material);
            sphere.position.Copy(point);
            this.scene.Add(sphere);
            if (dir != null)
            {
                var arr = new ArrowHelper(dir, point, 1000, 0xffff00);
                this.scene.Add(arr);
            }
        }
    }
}
