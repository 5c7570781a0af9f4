/*
 * Geometry extension helpers. Incline shears points sideways in proportion to their height above a
 * baseline. CreatObject turns a Solid3d into an Object3D that holds a mesh and, when the solid has
 * edges, a line-segments object linked to that mesh.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net
{
    public static class GeometryExt
    {
        /// <summary>
        /// Shears in place: each x gains (y − baseLineY)·tan(angle), with angle in radians, and y
        /// and z stay unchanged; for example, angle π/4 with baseline 0 moves (1, 2) to (3, 2). The
        /// position array is read with a stride of 3, and the same geometry is returned.
        /// </summary>
        public static BufferGeometry Incline(this BufferGeometry geo, double angle, double baseLineY)
        {
            var position = geo.attributes.get("position");
            var posArr = position.array;
            for (int i = 0; i < posArr.Length; i += 3)
            {
                double xOri = posArr[i];
                double yOri = posArr[i + 1];

                double dY = (yOri - baseLineY);
                double offsetX = dY * Math.Tan(angle);

                posArr[i] = xOri + offsetX;
            }
            return geo;
        }

        /// <summary>
        /// Applies the same shear to each point's X and returns the list that was passed in.
        /// </summary>
        public static ListEx<Vector2> Incline(this ListEx<Vector2> points, double angle, double baseLineY)
        {
            for (int i = 0; i < points.Count; i++)
            {
                var vc = points[i];

                double x = vc.X;
                double dy = (vc.Y - baseLineY);
                double offsetX = dy * Math.Tan(angle);

                vc.X = x + offsetX;
            }
            return points;
        }

        public static Object3D CreatObject(Solid3d solid, Material defaultSolidMat, Material defaultEdgeMat = null)
        {
            // When no edge material is given, a black line material (color 0) is created for this
            // call.
            defaultEdgeMat = defaultEdgeMat ?? new LineBasicMaterial() { color = new Color(0) };
            Object3D res = new Object3D();
            var geo = solid.Geometry;
            var bufferGeo = new BufferGeometry();
            bufferGeo.setAttribute("position", new BufferAttribute(geo.Verteics, 3));
            bufferGeo.setIndex(new BufferAttribute(geo.Indics, 1));

            bufferGeo.groups.AddRange(geo.Groups);

            // Positions are shifted by minus Origin so the mesh is local to the solid's origin,
            // and the edges get the same shift so both stay aligned.
            bufferGeo.translateQuick(solid.Origin.Clone().Negate());
            bufferGeo.computeVertexNormals();

            // One material slot is made per geometry group, all holding defaultSolidMat, so every
            // group index has a matching entry.
            var mats = geo.Groups.Select(g => defaultSolidMat).ToArray();
            var mesh = new Mesh(bufferGeo, mats);
            mesh.name = solid.Name;
            mesh.ext.Add("Solid", solid);
            res.Add(mesh);

            if (solid.Edge != null)
            {
                var edgeGeo = solid.Edge;
                var edgeBufferGeo = new BufferGeometry();
                edgeBufferGeo.setAttribute("position", new BufferAttribute(edgeGeo.Verteics, 3));
                edgeBufferGeo.setIndex(new BufferAttribute(edgeGeo.Indics, 1));

                edgeBufferGeo.translateQuick(solid.Origin.Clone().Negate());

                var edgeLines = new LineSegments(edgeBufferGeo, new Material[] { defaultEdgeMat });

                // Mesh and edge lines point at each other under the "Related" key in ext, and both
                // carry the Solid.
                mesh.ext.Add("Related", edgeLines);
                edgeLines.ext.Add("Related", mesh);
                edgeLines.ext.Add("Solid", solid);
                res.Add(edgeLines);
            }
            return res;
        }
    }
}
