/*
 * Models a prism or truncated pyramid with a regular polygon cross-section along the Z axis, and
 * turns it into faces, a mesh and outline edges. Every size setter routes through SetSize, which
 * drops the cached topology when any value changes. CreateTopoModel builds and caches the vertex
 * rings and the planar faces: the Side wall quads first, then the top and bottom caps unless the
 * prism is open-ended. CreateMesh relies on that face order for its material groups and on the
 * stored rings for its edge lines.
 */
using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    //棱柱体
    public class Prism3d : Solid3d
    {
        double height;
        int side;
        bool openEnded;
        bool isInnerCircle; //是否内部边缘对齐
        double topRadius;
        double bottomRadius;

        /// <summary>
        /// Filled by CreateTopoModel with the Side wall faces, followed by the top and bottom caps
        /// when the prism is closed.
        /// </summary>
        public Surface3d[] Surfaces;

        private TopoFaceModel topoFaceModel;
        /// <summary>
        /// Each setter calls SetSize with only one value changed, so the cache rule in SetSize
        /// applies to every property.
        /// </summary>
        public int Side 
        { 
            set 
            {
                SetSize(value, topRadius, bottomRadius, height, isInnerCircle, openEnded);
            }
            get
            {
                return this.side;
            }
        }
        public double TopRadius 
        { 
            set 
            {
                SetSize(side, value, bottomRadius, height, isInnerCircle, openEnded);
            }
            get
            {
                return this.topRadius;
            }
        }
        public double BottomRadius 
        {
            set 
            {
                SetSize(side, topRadius, value, height, isInnerCircle, openEnded);
            }
            get
            {
                return this.bottomRadius;
            }
        }
        public double Height 
        {
            set 
            {
                SetSize(side, topRadius, bottomRadius, value, isInnerCircle, openEnded);
            }
            get
            {
                return this.height;
            }
        }
        public bool IsInnerCircle 
        {
            set 
            {
                SetSize(side, topRadius, bottomRadius, height, value, openEnded);
            }
            get
            {
                return this.isInnerCircle;
            }
        }
        public bool OpenEnded 
        {
            set 
            {
                SetSize(side, topRadius, bottomRadius, height, isInnerCircle, value);
            }
            get
            {
                return this.openEnded;
            }
        }


        public Prism3d(int side = 3,double topRadius = 10,double bottomRadius = 10,double height = 10, bool openEnded = false, bool isInnerCircle = false)
        {
            SetSize(side, topRadius, bottomRadius, height, isInnerCircle, openEnded);
        }

        public Prism3d SetSize(int side, double topRadius, double bottomRadius, double height, bool isInnerCircle, bool openEnded)
        {
            // sides 为几何体分段数，越大物体越圆滑
            if (topoFaceModel != null) {
                if (this.side != side || this.topRadius != topRadius ||
                    this.bottomRadius != bottomRadius ||
                    this.height != height ||
                    this.openEnded != openEnded ||
                    this.isInnerCircle != isInnerCircle)
                {
                    topoFaceModel = null;
                }
            }

            // Fewer than three sides is raised to three, so Side is at least 3. Radii and height
            // are stored as given.
            this.side = side < 3 ? 3 : side;
            this.topRadius = topRadius;
            this.bottomRadius = bottomRadius;
            this.height = height; 
            this.openEnded = openEnded;
            this.isInnerCircle = isInnerCircle;
            return this;
        }

        /// <summary>
        /// Vertex rings filled by CreateTopoModel. Indexing up to [side] requires GetPoints to
        /// return Side+1 points per ring, with the last one closing the polygon.
        /// </summary>
        List<Vector3> topVertexs;
        List<Vector3> bottomVertexs;

        public override TopoFaceModel CreateTopoModel()
        {
            // A cached model is returned as is, and Surfaces and the rings stay as they were from
            // the build that made it.
            if (topoFaceModel != null)
            {
                return topoFaceModel;
            }

            this.topVertexs = new List<Vector3>();
            this.bottomVertexs = new List<Vector3>();

            // When isInnerCircle is set, the vertices lie on a circle of the given radius.
            // Otherwise the radius is divided by cos(π/Side), so the polygon's edge midpoints
            // touch that radius. With radius 10, Side 4 puts the vertices at about 14.14 and Side
            // 3 puts them at 20.
            if (isInnerCircle)
            {
                this.topVertexs = new Arc3d(new Vector3(0, 0, height), topRadius,0, 2 * Math.PI).GetPoints(Side);
                this.bottomVertexs = new Arc3d(new Vector3(), bottomRadius, 0, 2 * Math.PI).GetPoints(Side);
            }
            else
            {
                this.topVertexs = new Arc3d(new Vector3(0, 0, height), topRadius / Math.Cos(Math.PI /Side), 0, 2 * Math.PI).GetPoints(Side);
                this.bottomVertexs = new Arc3d(new Vector3(), bottomRadius / Math.Cos(Math.PI / Side), 0, 2 * Math.PI).GetPoints(Side);
            }
            
            
            List<Curve3d> topLine = new List<Curve3d>();
            List<Curve3d> bottomLine = new List<Curve3d>();
            List<Surface3d> surfaces = new List<Surface3d>();

            for (int ei = 0; ei < side; ei++)
            {
                
                topLine.Add(new Line3d(topVertexs[ei].Clone(), topVertexs[ei+ 1].Clone()));
                bottomLine.Add(new Line3d(bottomVertexs[ei].Clone(), bottomVertexs[ei + 1].Clone()));

                // The wall outline runs along the bottom edge, up the next vertical, back along
                // the top edge and down again, forming a closed quad.
                List<Curve3d> sides = new List<Curve3d>();
                sides.Add( new Line3d(bottomVertexs[ei].Clone(), bottomVertexs[ei+1].Clone()));
                sides.Add(new Line3d(bottomVertexs[ei + 1].Clone(), topVertexs[ei + 1].Clone()));
                sides.Add(new Line3d(topVertexs[ei + 1].Clone(), topVertexs[ei].Clone()));
                sides.Add(new Line3d(topVertexs[ei].Clone(), bottomVertexs[ei].Clone()));
                // Edge direction along the top ring. Crossing Z with it gives a horizontal vector
                // perpendicular to the wall, which is negated and used as the wall plane's normal.
                var sideSurfaceOrigin = topVertexs[ei + 1].Clone().Sub(topVertexs[ei]);

                var sidesPlanarSurface = new PlanarSurface3d(
                       new Plane(new Vector3(0,0,1).Cross(sideSurfaceOrigin).Normalize().Negate(), 0),
                       sides
                       );
                
                surfaces.Add(sidesPlanarSurface);
            }
            
            // Caps are appended after all the walls, so in Surfaces they sit at indices Side and
            // Side+1.
            if (!openEnded)
            {
                PlanarSurface3d topPlanarSurface = new PlanarSurface3d(
                        new Plane(new Vector3(0, 0, 1), 0),
                        topLine);

                PlanarSurface3d bottomPlanarSurface = new PlanarSurface3d(
                    new Plane(new Vector3(0, 0, -1), 0),
                    bottomLine);

                surfaces.Add(topPlanarSurface);
                surfaces.Add(bottomPlanarSurface);

            }

            this.Surfaces = surfaces.ToArray();

            topoFaceModel = new TopoFaceModel() { Surfaces = this.Surfaces.ToListEx() };

            return topoFaceModel;
        }

        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            base.CreateMesh(lod);
            int indicsLen = Geometry.Indics.Length;

            //可以设置每个面的材质组 -1为跳过，0材质1材质2材质...最多支持三种材质
            if (!openEnded)
            {
                // Side and Side+1 address the groups of the top and bottom caps, matching their
                // positions in Surfaces.
                Geometry.Groups[Side].MaterialIndex = 1;
                Geometry.Groups[Side + 1].MaterialIndex = 2;
            }

            Edge = new GeometryData();
            List<Vector3> verts = new List<Vector3>();
            ListEx<int> indics = new ListEx<int>();
            // Edges are built only once CreateTopoModel has filled the rings.
            if (topVertexs != null && bottomVertexs != null)
            {
                for (int ei = 0; ei < side; ei++)
                {
                    //侧面轮廓
                    var off = verts.Count;
                    verts.Add(topVertexs[ei]);
                    verts.Add(bottomVertexs[ei]);
                    indics.Push(new[] { off, off + 1 });
                    indics.Push(new[] { off, off + 2 });
                    indics.Push(new[] { off + 1, off + 3 });
                }

                // The closing pair supplies the targets of the last step's ring edges. With Side 3
                // this gives 8 vertices and 9 edge segments.
                verts.Add(topVertexs[side]);
                verts.Add(bottomVertexs[side]);
                Edge.Verteics = GeoUtil.GenerateVertexArr(verts);
                Edge.Indics = indics.ToArray();
            }


            return this;
        }
    }

}
