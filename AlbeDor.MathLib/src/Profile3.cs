/*
 * Describes one planar region boundary: an outer loop plus any number of inner loops, each loop
 * being a list of curves. Translate, RotateRoundAxis and ApplyMatrix4 pass the same in-place
 * operation to every curve, outer loop first and then each hole. Equals compares loop counts and
 * then compares curves position by position, while Clone builds a new profile and fills it through
 * Copy. The vertex getters collect loop points through Curve3d.GetCurvePsWithoutSimpleP.
 */
using AlbeDor.MathLib;

namespace AlbeDor.MathLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Both loop fields are public and start as empty lists rather than null, so a new profile can
    /// be iterated or compared at once.
    /// </summary>
    public class Profile3 : ICloneable
    {
        /// <summary>
        /// Outer Loop List
        /// </summary>
        public List<Curve3d> OuterLoop = new List<Curve3d>();

        /// <summary>
        /// Inner Loops
        /// </summary>
        public List<List<Curve3d>> InnerLoops = new List<List<Curve3d>>();

        /// <summary>
        /// translate
        /// </summary>
        /// <param name="offset"></param>
        public void Translate(Vector3 offset)
        {
            // Curves are moved in place; the profile keeps the same curve objects.
            foreach (var curve in OuterLoop)
            {
                curve.Translate(offset);
            }
            foreach (var innerLoop in InnerLoops)
            {
                foreach (var curve in innerLoop)
                {
                    curve.Translate(offset);
                }
            }
        }

        /// <summary>
        /// rotate round axis
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="axis"></param>
        /// <param name="angle"></param>
        public void RotateRoundAxis(Vector3 origin, Vector3 axis, double angle)
        {
            // Each curve turns about the axis through origin, with angle passed unchanged to the
            // curve.
            foreach (var curve in OuterLoop)
            {
                curve.RotateRoundAxis(origin, axis, angle);
            }
            foreach (var innerLoop in InnerLoops)
            {
                foreach (var curve in innerLoop)
                {
                    curve.RotateRoundAxis(origin, axis, angle);
                }
            }
        }

        /// <summary>
        /// Comparison depends on order: the same curves listed from a different starting edge, or
        /// holes in another order, compare unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool isEqual = true;
            Profile3 profile = obj as Profile3;
            if (profile == null) return false;

            if (OuterLoop.Count() != profile.OuterLoop.Count())
            {
                return false;
            }

            if (InnerLoops.Count() != profile.InnerLoops.Count())
            {
                return false;
            }

            for (int i = 0; i < this.OuterLoop.Count(); i++)
            {
                isEqual &= this.OuterLoop[i].Equals(profile.OuterLoop[i]);
            }

            for (int i = 0; i < this.InnerLoops.Count; i++)
            {
                // Returns at once if the curve counts differ; otherwise mismatches build up in
                // isEqual.
                if (this.InnerLoops[i].Count != profile.InnerLoops[i].Count) return false;
                for (int j = 0; j < this.InnerLoops[i].Count(); j++)
                {
                    isEqual &= this.InnerLoops[i][j].Equals(profile.InnerLoops[i][j]);
                }
            }
            return isEqual;
        }

        /// <summary>
        /// 深拷贝
        /// </summary>
        /// <param name="profile3"></param>
        /// <returns></returns>
        public Profile3 Copy(Profile3 profile3)
        {
            // This profile's loops are replaced, not merged, with lists produced by Clone() on the
            // source's lists; returning this lets Clone use the result directly.
            this.OuterLoop = profile3.OuterLoop.Clone();
            this.InnerLoops = profile3.InnerLoops.Select(l => l.Clone()).ToList();
            return this;
        }

        /// <summary>
        /// 拷贝
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // The ICloneable signature returns object, so callers cast the result back to
            // Profile3.
            var profile3 = new Profile3();
            profile3.Copy(this);
            return profile3;
        }

        /// <summary>
        /// 得到外轮廓环的点集
        /// </summary>
        /// <returns></returns>
        public List<Vector3> GetOutLoopVertexes()
        {
            // Points come only from the outer loop; holes are read through GetInnerLoopVertexes.
            return Curve3d.GetCurvePsWithoutSimpleP(OuterLoop);
        }

        /// <summary>
        /// 获取内轮廓环的点集
        /// </summary>
        /// <returns></returns>
        public List<Vector3> GetInnerLoopVertexes()
        {
            // Points of all holes go into one flat list, so the boundary between one hole and the
            // next is lost.
            var vertexes = new List<Vector3>();
            foreach (var innerLoop in InnerLoops)
            {
                var vertex = Curve3d.GetCurvePsWithoutSimpleP(innerLoop);
                vertexes.AddRange(vertex);
            }
            return vertexes;
        }

        public void ApplyMatrix4(Matrix4 matrix)
        {
            // The matrix is applied to every curve in place, in the same outer-then-inner order as
            // Translate.
            foreach (var curve in OuterLoop)
            {
                curve.ApplyMatrix4(matrix);
            }
            foreach (var innerLoop in InnerLoops)
            {
                foreach (var curve in innerLoop)
                {
                    curve.ApplyMatrix4(matrix);
                }
            }
        }
    }
}
