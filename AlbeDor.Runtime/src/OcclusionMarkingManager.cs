/*
 * Recomputes the visible 2D outlines of component instances that share occlusion markings. The
 * constructor hooks the model space's before and after occlusion change events. For each marking
 * on a changed instance, the before handler collects the component instances that the marking
 * covers, appends that set to the shared Instances list and triggers a debouncer. The debouncer
 * callback runs ExecFusion on the collected sets and clears the list while holding a lock on it.
 * ExecFusion lifts each instance's 2D curves onto their planes as triangles, covers faces across
 * all instances of a set, and writes the remaining outlines back into each instance's shapes.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class OcclusionMarkingManager : IDisposable
    {
        public DocumentRuntime DocRt;
        public LcDocument Document => DocRt.Document;
        /// <summary>
        /// Holds pending sets of instances to refit, one inner list per occlusion marking. The
        /// debouncer callback clears this same list, so access goes through a lock on it.
        /// </summary>
        public List<List<IComponentInstance>> Instances = new List<List<IComponentInstance>>();
        public OcclusionMarkingManager(DocumentRuntime docRt)
        {
            this.DocRt = docRt;

            Document.ModelSpace.OnOcclusionInstanceChangeBefore += OnInstanceChangeBefore;
            Document.ModelSpace.OnOcclusionInstanceChangeAfter += OnInstanceChangeAfter;
        }
        /// <summary>
        /// Casts element to IComponentInstance, so any other element type throws. Elements whose
        /// parent is not an ElementSpace are ignored.
        /// </summary>
        private void OnInstanceChangeBefore(LcElement element)
        {
            lock (Instances)
            {
                ElementSpace space = null;
                OcclusionMarkingCollection fus = new OcclusionMarkingCollection();
                var ids = ((IComponentInstance)element).OcclusionMarkingIds;
                if (element.Parent is ElementSpace es)
                {
                    space = es;
                    fus = es.OcclusionMarkings;
                }
                else
                    return;
                var eles = space.Elements;

                foreach (var id in ids)
                {
                    // Ids that match no marking in the space are skipped.
                    var fu = fus.FirstOrDefault(x => x.Id == id);
                    if (fu != null)
                    {
                        var fuEles = eles.Where(x => fu.OcclusionInstances.Contains(x.Id));


                        // Component instances are gathered in two ways and merged into one set:
                        // IComponentInstance children of listed groups (one level deep only), and
                        // listed elements that are themselves IComponentInstance.
                        if (fuEles != null)
                        {
                            //处理组的情况，将组中的元素也加进去
                            var selEles = fuEles
                                   .Where(x => x is LcGroup)
                                   .Cast<LcGroup>()
                                   .ToList().SelectMany(x => x.Elements.Where(a => a is IComponentInstance)).Cast<IComponentInstance>().ToList();
                            var selEles2 = fuEles
                                   .Where(x => x is IComponentInstance)
                                   .Cast<IComponentInstance>()
                                   .ToList();

                            var all = new List<IComponentInstance>();
                            all.AddRange(selEles);
                            all.AddRange(selEles2);
                            Instances.Add(all);
                        }
                    }
                }
                // Triggers once per change even when several sets were added. Sets still waiting
                // in the list are carried along.
                if (Instances.Count > 0)
                {
                    debouncer.Trigger(Instances);
                }
            }
        }
        /// <summary>
        /// Takes no lock and re-triggers only if sets are still pending.
        /// </summary>
        private void OnInstanceChangeAfter()
        {
            if (Instances.Count > 0)
            {
                debouncer.Trigger(Instances);
            }
        }
        /// <summary>
        /// A field initializer cannot use instance members, so the callback receives the Instances
        /// list as its argument, locks that same list object and calls the static ExecFusion.
        /// </summary>
        private Debouncer<List<List<IComponentInstance>>> debouncer = new Debouncer<List<List<IComponentInstance>>>(instances =>
        {
            lock (instances)
            {
                // Distinct compares the inner lists by reference, so it drops only the same list
                // added twice, not two lists with equal members.
                var distinct = instances.Distinct().ToList();
                ExecFusion(distinct);
                instances.Clear();
            }
        }, 1000);
        /// <summary>
        /// Detaches both handlers and disposes the debouncer. Until this runs, the model space's
        /// events keep this manager reachable and its handlers running.
        /// </summary>
        public void Dispose()
        {
            Document.ModelSpace.OnOcclusionInstanceChangeBefore -= OnInstanceChangeBefore;
            Document.ModelSpace.OnOcclusionInstanceChangeAfter -= OnInstanceChangeAfter;
            debouncer.Dispose();
        }
        /// <summary>
        ///  应用遮挡标记
        /// </summary>
        /// <param name="oldFu"></param>
        /// <param name="newFu"></param>
        /// <param name="selEles"></param>
        public static void ExecF(LcOcclusionMarking oldFu, LcOcclusionMarking newFu, List<IComponentInstance> selEles)
        {
            // Appends newFu's id to each selected instance, creating the id list on first use.
            // When an instance's Host is a component instance, the last id in the host's list is
            // overwritten with oldFu's id, so that list must already hold at least one id; the
            // host is then refitted too. A host shared by several items is added once per item.
            var currents = new List<IComponentInstance>();
            foreach (var item in selEles)
            {
                if (item.OcclusionMarkingIds == null)
                {
                    item.OcclusionMarkingIds = new List<long>();
                }
                item.OcclusionMarkingIds.Add(newFu.Id);

                if ((item as LcElement).Host != null)
                {
                    var host = (item as LcElement).Host as IComponentInstance;
                    if (host != null)
                    {
                        var idx = host.OcclusionMarkingIds;
                        idx[idx.Count - 1] = oldFu.Id;
                        currents.Add(host);
                    }
                }
            }
            // Selected instances and their hosts are fitted as two separate sets, so faces in one
            // set are never covered against faces in the other.
            ExecFusion(new List<List<IComponentInstance>>(1) { selEles });
            ExecFusion(new List<List<IComponentInstance>>(1) { currents });

        }
        /// <summary>
        /// Handles each set on its own. For every instance it turns the plane-tagged curve ranges
        /// of its shapes into 3D triangles and covers them against the triangles of all instances
        /// in the same set. It then rebuilds the instance's shapes from what remains and flags
        /// every instance with DirtyType.View.
        /// </summary>
        public static void ExecFusion(List<List<IComponentInstance>> collection)
        {
            foreach (var selEles in collection)
            {
                //获取当前组件的shape
                List<(IComponentInstance, Curve2dGroupCollection)> shapes = selEles.Select(x => (x, x.GetShapesToDraw())).ToList();
                List<(List<Polygon>, IComponentInstance)> allPolygon = new List<(List<Polygon>, IComponentInstance)>();

                //获取所有图块中的所有三角面
                for (int j = 0; j < shapes.Count; j++)
                {
                    var shapess = shapes[j];
                    var ins = shapess.Item1;

                    var ppl = new List<Polygon>();
                    foreach (var item in shapess.Item2)
                    {
                        var curves = item.Curve2ds.ToList();
                        var planes = item.Planes;
                        if (planes != null)
                        {
                            foreach (var planePacket in planes)
                            {
                                // Item2 is the start index and Item3 the count into this group's
                                // Curve2ds, so each plane owns a contiguous run of curves. Groups
                                // without Planes contribute nothing.
                                var fm = curves.GetRange(planePacket.Item2, planePacket.Item3);
                                // Half-length of the vertical line through each vertex; kept non-zero
                                // so the line is well defined for planes through the origin.
                                var ext = Math.Abs(planePacket.Item1.Constant) * 2 + 1;
                                // For a plane constant of 5, ext is 11, so each vertex's line runs
                                // from z=11 down to z=-11.
                                foreach (var cv in fm)
                                {
                                    var points3d = cv.GetPoints(1, 1).ToListEx();
                                    // Each sampled curve is triangulated on its own as an outline
                                    // without holes. The result is a set of index triples into
                                    // points3d.
                                    var triangles = ShapeUtils.triangulateShape(points3d, new ListEx<ListEx<Vector2>>());

                                    for (int i = 0; i < triangles.Count; i++)
                                    {
                                        var indexes = triangles[i];

                                        // Triangles that do not come back as exactly three indices
                                        // are skipped.
                                        if (indexes.Count == 3)
                                        {
                                            // 此处根据 z = kx+cy 反解出 Z
                                            Line3d line1 = new Line3d(points3d[indexes[0]].ToVector3(ext), points3d[indexes[0]].ToVector3(-ext));
                                            var ptbz = planePacket.Item1.IntersectLine(line1);

                                            Line3d line2 = new Line3d(points3d[indexes[1]].ToVector3(ext), points3d[indexes[1]].ToVector3(-ext));
                                            var ptbz1 = planePacket.Item1.IntersectLine(line2);

                                            Line3d line3 = new Line3d(points3d[indexes[2]].ToVector3(ext), points3d[indexes[2]].ToVector3(-ext));
                                            var ptbz2 = planePacket.Item1.IntersectLine(line3);

                                            // A triangle is kept only when the plane intersection
                                            // gives a point for all three vertical lines.
                                            if (ptbz != null && ptbz1 != null && ptbz2 != null)
                                            {
                                                var polygon = new Polygon(new List<Vector3>() { ptbz, ptbz1, ptbz2 }.ToListEx(), new List<Vector3>() { ptbz, ptbz1, ptbz2 }.Select(x => new Vector23D(x.ToVector2())).ToListEx());
                                                polygon.Plane = planePacket.Item1;
                                                // The instance tag picks each face's result group
                                                // after covering. The curve range, compared by
                                                // reference, rebuilds one Curve2dGroup per original
                                                // plane run.
                                                polygon.Ext["instance"] = ins;
                                                polygon.Ext["curve"] = fm;


                                                ppl.Add(polygon);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    allPolygon.Add((ppl, ins));
                }

                // 合并平面并分组
                var faces = Projection.CoverFaces(allPolygon.SelectMany(x => x.Item1).ToList(), new WorkPlane())
                    .GroupBy(x => x.Ext["instance"]).ToList();

                //处理每个图块应用盖面的结果
                for (int i = 0; i < selEles.Count; i++)
                {
                    // The collection returned here is cleared and refilled in place below, whether
                    // or not any faces survived.
                    var shape = selEles[i].GetShapesToDraw();

                    // Finds the face group whose members carry this instance, comparing the stored
                    // object by reference.
                    var group = faces.FirstOrDefault(x => x.ToList().FirstOrDefault(y => y.Ext["instance"] == selEles[i]) != null);
                    if (group != null)
                    {
                        Curve2dGroupCollection newcrvs2dGrpCollection = new Curve2dGroupCollection();
                        //原来的线图分组从,Polygon属性中恢复
                        var gr = group.GroupBy(x => x.Ext["curve"]).ToList();
                        // Faces are regrouped by the curve range they came from, and each range
                        // becomes one new Curve2dGroup.
                        for (int j = 0; j < gr.Count; j++)
                        {
                            //用于构建单个组的group
                            var uu = new Curve2dGroup();

                            // GroupPlanes splits a range's faces into lists. Each list is unioned
                            // and written out as one plane entry.
                            List<List<Polygon>> newPolygonss = gr[j].ToList().ToListEx().GroupPlanes();
                            uu.Curve2ds = new ListEx<Curve2d>();
                            uu.Planes = new List<(Plane, int, int)>();

                            for (int k = 0; k < newPolygonss.Count; k++)
                            {
                                var newPolygons = Projection.UnionCoplanarFaces(newPolygonss[k].ToList().ToListEx(), new WorkPlane());

                                int count = uu.Curve2ds.Count();
                                foreach (var item in newPolygons)
                                {
                                    //重新将Polygon转换为多段线
                                    var curves = item.ToPolyLine();
                                    uu.Curve2ds.AddRange(curves);
                                }

                                // The new Planes entry mirrors the input layout: the start index
                                // and count of the curves just added, with the plane taken from
                                // the first unioned polygon. For example, 4 curves followed by 3
                                // curves give (plane, 0, 4) and (plane, 4, 3).
                                int count2 = uu.Curve2ds.Count();
                                (Plane, int, int) k5 = (newPolygons.FirstOrDefault().Plane, count, count2 - count);
                                uu.Planes.Add(k5);

                            }
                            newcrvs2dGrpCollection.Add(uu);
                        }
                        shape.Clear();
                        shape.AddRange(newcrvs2dGrpCollection);
                    }
                    else
                    {
                        // An instance with no remaining faces ends up with empty shapes and draws
                        // nothing.
                        shape.Clear();
                    }
                    (selEles[i] as LcElement).DirtyType = DirtyType.View;
                }
            }
        }

    }
}
