/*
 * Describes swept and lofted geometry inputs. A path is a list of segments, each holding 2D curves
 * drawn on a datum plane. A 3D profile pairs a work plane with 2D profiles, and each 2D profile
 * has an outer loop and inner loops. Profile3d.ToPlanarSurface3d maps every 2D profile into space
 * through Profile2d.ToProfile3 using the work plane's matrix. Profile2d also splits and trims its
 * loops against boxes and points. Every class clones by calling Copy on a fresh instance, so Copy
 * fills this object and returns it.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.MathLib
{
    //三维路径
    public class Path3d
    {
        public List<Path3dSegment> Segments { get; set; }

        public Path3d()
        {
            Segments = new List<Path3dSegment>();
        }

        /// <summary>
        /// Replaces this path's segment list with a ListExt clone of src's list and returns this,
        /// which lets Clone chain new Path3d().Copy(this).
        /// </summary>
        public Path3d Copy(Path3d src)
        {
            this.Segments = ListExt.Clone<Path3dSegment>(src.Segments);
            return this;
        }

        public Path3d Clone()
        {

            return new Path3d().Copy(this);
        }
    }

    //三维路径片段
    public class Path3dSegment : System.ICloneable
    {
        public List<Curve2d> Curves { get; set; }
        public WorkPlane DatumPlane { get; set; } //在此面上绘制

        public Path3dSegment()
        {
            Curves = new List<Curve2d>();
        }

        /// <summary>
        /// src.DatumPlane must be set, because its Clone is called unconditionally. The curve list
        /// is passed through ListExt.Clone rather than assigned directly.
        /// </summary>
        public Path3dSegment Copy(Path3dSegment src)
        {
            this.DatumPlane = src.DatumPlane.Clone();
            this.Curves = ListExt.Clone<Curve2d>(src.Curves);
            return this;
        }

        public object Clone()
        {
            return new Path3dSegment().Copy(this);
        }
    }

    //三维截面
    public class Profile3d
    {
        public WorkPlane WorkPlane { get; set; }
        public List<Profile2d> Profiles { get; set; }

        public Profile3d()
        {
            Profiles = new List<Profile2d>();
        }

        /// <summary>
        /// Needs WorkPlane to be set. Each 2D profile is mapped into space with the work plane's
        /// TransMat. The surface's plane passes through the work plane's Origin with its ZAxis as
        /// the normal, and both vectors are passed through Clone().
        /// </summary>
        public PlanarSurface3d ToPlanarSurface3d()
        {
            Matrix4 matrix = this.WorkPlane.TransMat;
            List<Profile3> profiles = new List<Profile3>();
            foreach (var profile2d in Profiles)
            {
                Profile3 profile = profile2d.ToProfile3(matrix);
                profiles.Add(profile);
            }

            return new PlanarSurface3d(
                new Plane().SetFromNormalAndCoplanarPoint(this.WorkPlane.ZAxis.Clone(), this.WorkPlane.Origin.Clone()),
                profiles
                );
        }

        public Profile3d Copy(Profile3d src)
        {
            this.WorkPlane = src.WorkPlane.Clone();
            this.Profiles = ListExt.Clone<Profile2d>(src.Profiles);
            return this;
        }

        public Profile3d Clone()
        {
            return new Profile3d().Copy(this);
        }
    }



    //在2d空间某个面上，2d平面环
    public class Profile2d : System.ICloneable
    {
        public Profile2d()
        {
            Outloop = new List<Curve2d>();
            Innerloops = new List<List<Curve2d>>();
        }

        /// <summary>
        /// Converts each outer and inner curve to 3D, then applies matrix to it. Loop order and the
        /// number of inner loops are kept, and Innerloops must not be null here.
        /// </summary>
        public Profile3 ToProfile3(Matrix4 matrix)
        {
            Profile3 profile = new Profile3();
            foreach (Curve2d curve2d in this.Outloop)
            {
                Curve3d curve3d = curve2d.ToCurve3d();
                curve3d.ApplyMatrix4(matrix);
                profile.OuterLoop.Add(curve3d);
            }

            foreach (var curve2ds in this.Innerloops)
            {
                List<Curve3d> curve3ds = new List<Curve3d>();
                foreach (Curve2d curve2d in curve2ds)
                {
                    Curve3d curve3d = curve2d.ToCurve3d();
                    curve3d.ApplyMatrix4(matrix);
                    curve3ds.Add(curve3d);
                }
                profile.InnerLoops.Add(curve3ds);
            }
            return profile;
        }

        /// <summary>
        /// Unlike ToProfile3, no matrix is applied, so curves stay where ToCurve3d puts them. A
        /// null Innerloops gives no holes. The plane uses normal, or the Z axis when it is omitted,
        /// with constant 0, and everything is wrapped as a single profile.
        /// </summary>
        public PlanarSurface3d To3d(Vector3 normal = null)
        {
            List<Curve3d> outloop = new List<Curve3d>();
            foreach (Curve2d tuupleCurve in Outloop)
            {
                outloop.Add(tuupleCurve.ToCurve3d());
            }
            List<List<Curve3d>> innerloop = new List<List<Curve3d>>();
            if (Innerloops != null)
            {
                foreach (List<Curve2d> curveList in Innerloops)
                {
                    List<Curve3d> list = new List<Curve3d>();
                    foreach (Curve2d tuupleCurve in curveList)
                    {
                        list.Add(tuupleCurve.ToCurve3d());
                    }
                    innerloop.Add(list);
                }
            }
            List<Profile3> profiles = new List<Profile3>
            {
                new Profile3
                {
                    OuterLoop = outloop,
                    InnerLoops = innerloop
                }
            };
            if (normal == null)
            {
                normal = Vector3.ZAxis;
            }
            return new PlanarSurface3d(new Plane(normal, 0), profiles);
        }

        public Profile2d Copy(Profile2d src)
        {
            this.Outloop = ListExt.Clone<Curve2d>(src.Outloop);
            // Each inner loop is cloned as its own list, so the result has as many inner loops as
            // src. src.Innerloops must not be null.
            this.Innerloops = src.Innerloops.Select((List<Curve2d> l) => (ListExt.Clone<Curve2d>(l))).ToList();

            return this;
        }

        public object Clone()
        {
            return new Profile2d().Copy(this);
        }

        /// <summary>
        /// 计算截面的包围盒
        /// </summary>
        /// <returns></returns>
        public Box2 GetBoundingBox()
        {
            // Only the outer loop is measured, so inner loops do not change the box.
            var box = Curve2d.CalCurvesBoundBox(Outloop);

            return box;
        }

        //可视方向移动
        public void Translate(Vector2 vec)
        {
            // Both loops are replaced with the lists returned by TranslateCurves rather than
            // edited in place.
            Outloop = Curve2d.TranslateCurves(Outloop, vec);
            var innerlist = new List<List<Curve2d>>();
            foreach (var curves in this.Innerloops)
            {
                var newcurves = Curve2d.TranslateCurves(curves, vec);
                innerlist.Add(newcurves);
            }

            this.Innerloops = innerlist;
        }

        /// <summary>
        /// 通过截面交线，使用polygon件外环打断，产生新的截面
        /// </summary>
        /// <param name="box"></param>
        /// <returns></returns>
        public Profile2d GetNewLineByInterBox(Box2 box)
        {
            // Mutates and returns this. The box outline is intersected with the outer loop, and
            // the loop is split at those points. Only the pieces whose own bounding box lies
            // inside the box are kept, cloned, as the new outer loop.
            var polygon = box.ToPolygon();
            Vector2[] ps = polygon.Points;

            List<Vector2> interPts = Intersect2d.PolygonWithCurves(ps, this.Outloop);
            var outAry = this.BreakOuterLoopByPoints(interPts);
            this.Outloop = ListExt.Clone(outAry.Where((x) => { return box.ContainsBox(x.ComputeBoundingBox()); }).ToList());
            var innerlist = new List<List<Curve2d>>();
            // Each inner loop is trimmed the same way. A loop with no piece inside the box stays
            // as an empty list, so the inner-loop count does not change.
            foreach (var curves in this.Innerloops)
            {
                var ips = Intersect2d.PolygonWithCurves(ps, curves);
                var inneraryall = Curve2d.BreakOutLoopByPoints(curves, ips);
               var innerary = inneraryall.Where((x) => { return box.ContainsBox(x.ComputeBoundingBox()); }).ToList();

                innerlist.Add(ListExt.Clone(innerary));
            }

            this.Innerloops = innerlist;

            return this;
        }

        //打断外轮廓
        public List<Curve2d> BreakOuterLoopByPoints(List<Vector2> ps)
        {
            return Curve2d.BreakOutLoopByPoints(Outloop, ps);
        }

        //打断内轮廓
        public List<List<Curve2d>> BreakInnerLoopByPoints(List<Vector2> ps)
        {
            // Every inner loop is split at the same point set, giving one result list per inner
            // loop in the same order.
            List<List<Curve2d>> all = new List<List<Curve2d>>();
            for (int i = 0; i < Innerloops.Count; i++)
            {
                var newcurves = Curve2d.BreakOutLoopByPoints(Innerloops[i], ps);
                all.Add(newcurves);
            }

            return all;
        }

        //先修剪截面上被幕墙打断的情况
        public List<Curve2d> ApplyClipregion(List<Curve2d> curves, ClipRegion clipRegion)
        {
            // Uses no state of this profile. Each curve's clipped pieces are appended in input
            // order, so one curve may yield zero or several entries.
            var curveList = new List<Curve2d>();
            for (int i = 0; i < curves.Count; i++)
            {                
                var newList = curves[i].ApplyClipregion(clipRegion).ToList();

                curveList.AddRange(newList);
            }

            return curveList;
        }

        public List<Curve2d> Outloop { get; set; } = new List<Curve2d>();
        public List<List<Curve2d>> Innerloops { get; set; } = new List<List<Curve2d>>();
    }
}
