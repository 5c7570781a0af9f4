using System;
using System.Collections.Generic;
using System.Threading;

namespace AlbeDor.MathLib.Csg
{
    /// <summary>
    /// A solid held as the list of its boundary polygons.
    /// </summary>
    public class CsgSolid
    {
        private static int s_tag;

        public List<CsgPolygon> Polygons { get; } = new List<CsgPolygon>();

        public static CsgSolid FromPolygons(List<CsgPolygon> polygons)
        {
            var solid = new CsgSolid();
            solid.Polygons.AddRange(polygons);
            return solid;
        }

        /// <summary>
        /// A new tag on each call, starting at 1, unique across threads.
        /// </summary>
        public static int GetTag()
        {
            return Interlocked.Increment(ref s_tag);
        }
    }

    /// <summary>
    /// A planar convex polygon with its plane (from its first three vertices).
    /// </summary>
    public class CsgPolygon
    {
        public List<CsgVertex> Vertices { get; }
        public CsgPlane Plane { get; }

        public CsgPolygon(CsgVertex[] vertices)
        {
            Vertices = new List<CsgVertex>(vertices);
            Plane = CsgPlane.FromPoints(vertices[0].Pos, vertices[1].Pos, vertices[2].Pos);
        }
    }

    /// <summary>
    /// The plane Normal·p = W.
    /// </summary>
    public class CsgPlane
    {
        public CsgVec3 Normal { get; }
        public double W { get; }

        public CsgPlane(CsgVec3 normal, double w)
        {
            Normal = normal;
            W = w;
        }

        /// <summary>
        /// Normal by the right hand from a to b to c.
        /// </summary>
        public static CsgPlane FromPoints(CsgVec3 a, CsgVec3 b, CsgVec3 c)
        {
            double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
            double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
            double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
            double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
            if (len > 0)
            {
                nx /= len;
                ny /= len;
                nz /= len;
            }
            var normal = new CsgVec3 { X = nx, Y = ny, Z = nz };
            return new CsgPlane(normal, nx * a.X + ny * a.Y + nz * a.Z);
        }
    }

    /// <summary>
    /// A polygon corner: position and texture coordinate.
    /// </summary>
    public class CsgVertex
    {
        public CsgVec3 Pos { get; }
        public Vector2D Tex { get; }

        public CsgVertex(CsgVec3 pos, Vector2D tex)
        {
            Pos = pos;
            Tex = tex;
        }

        /// <summary>
        /// Same position within 1e-9 on each axis.
        /// </summary>
        public static bool EQ(CsgVertex a, CsgVertex b)
        {
            return Math.Abs(a.Pos.X - b.Pos.X) < 1e-9 && Math.Abs(a.Pos.Y - b.Pos.Y) < 1e-9 && Math.Abs(a.Pos.Z - b.Pos.Z) < 1e-9;
        }
    }

    public struct CsgVec3
    {
        public double X;
        public double Y;
        public double Z;
    }

    public struct Vector2D
    {
        public double X;
        public double Y;
    }
}
