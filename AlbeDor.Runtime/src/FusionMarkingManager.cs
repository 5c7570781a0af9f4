/*
 * Keeps fusion markings between component instances up to date. When the model space reports that
 * a fusion instance is about to change, the instances sharing each of its marking ids are gathered
 * into lists, and a debouncer later runs ExecFusion on them. ExecFusion groups the instances'
 * drawn curves by plane and, where curves of different entries overlap, rewrites the instance's
 * curves with WipeCurve and marks it for a render update. ExecF attaches a new marking to selected
 * instances and fuses both them and their hosts.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class FusionMarkingManager:IDisposable
    {
        public DocumentRuntime DocRt;
        public LcDocument Document=>DocRt.Document;
        /// <summary>
        /// Pending work, shared with the debounced callback and guarded by locking this list. It
        /// holds one list per fusion marking, each with the instances carrying that marking, and
        /// the callback empties it after fusing.
        /// </summary>
        public List<List<IComponentInstance>> Instances = new List<List<IComponentInstance>>();
        /// <summary>
        /// The callback locks the list passed to Trigger, which is the object the handlers lock.
        /// Distinct compares the inner lists by reference, so only the same list object added twice
        /// is dropped, not two lists with equal contents. The delay given to the debouncer is 1000.
        /// </summary>
        Debouncer<List<List<IComponentInstance>>> debouncer = new Debouncer<List<List<IComponentInstance>>>((instances) => {
            lock (instances) { 
                var distinctInstances = instances.Distinct().ToList();
                ExecFusion(distinctInstances);
                instances.Clear();
            }
        }, 1000);

        public FusionMarkingManager(DocumentRuntime docRt)
        {
            DocRt = docRt;
            // Subscribed for the manager's lifetime; Dispose removes both handlers and disposes
            // the debouncer.
            Document.ModelSpace.OnFusionInstanceChangeBefore += OnInstanceChangeBefore;
            Document.ModelSpace.OnFusionInstanceChangeAfter+=OnInstanceChangeAfter;
        }

        void OnInstanceChangeBefore(LcElement element)
        {
            lock(Instances)
            {
                ElementSpace findSpace = null;
                FusionMarkingCollection fusionMarkings = null;
                var ids = (element as IComponentInstance).FusionMarkingIds;
                if (element.Parent is ElementSpace space2)
                {
                    findSpace = space2;
                    fusionMarkings = space2.FusionMarkings;
                }
                // Only elements whose parent is an ElementSpace are handled, since both the
                // markings and the candidate elements come from that space.
                if(findSpace==null) return;

                var elements = findSpace.Elements;
                foreach (var id in ids)
                {
                    // Ids with no matching marking in the space are skipped.
                    var lcFu = fusionMarkings.FirstOrDefault(x => x.Id == id);
                    if (lcFu != null)
                    {
                        var eles = elements.Where(x => x is IComponentInstance instance && instance.FusionMarkingIds != null && instance.FusionMarkingIds.Contains(lcFu.Id)).ToList();
                        if (eles != null && eles.Count > 0)
                        {
                            // Matches that are groups also contribute their child component
                            // instances, and the group itself is added again below with the other
                            // matches. Example: marking 7 on instance A and on group G holding B
                            // gives [B, A, G] when A precedes G in the space.
                            var elecGroups = eles.Where(x => x is LcGroup).Cast<LcGroup>().ToList().SelectMany(x => x.Elements.Where(a => a is IComponentInstance)).ToList().Cast<IComponentInstance>().ToList();
                            var eleComs = eles.Where(x => x is IComponentInstance).Cast<IComponentInstance>().ToList();
                            List<IComponentInstance> instances = new List<IComponentInstance>();
                            instances.AddRange(elecGroups);
                            instances.AddRange(eleComs);
                            Instances.Add(instances);
                        }
                    }
                }
                if (Instances.Count > 0)
                {
                    // Triggered under the lock with the shared list itself, so the callback works
                    // on the same object.
                    debouncer.Trigger(Instances);
                }
            }
        }

        void OnInstanceChangeAfter()
        {
            // Hands the lists gathered before the change to the debouncer again once the change is
            // done.
            if (Instances.Count > 0)
            {
                debouncer.Trigger(Instances);
            }
        }


        public void Dispose()
        {
            Document.ModelSpace.OnFusionInstanceChangeBefore-=OnInstanceChangeBefore;
            Document.ModelSpace.OnFusionInstanceChangeAfter-=OnInstanceChangeAfter;
            debouncer.Dispose();
        }

        /// <summary>
        /// Each selected instance gets newFu's id appended. For a selected instance whose host is a
        /// component instance, the host's last marking id is overwritten with old's id, so host ids
        /// [3, 9] with old.Id 5 become [3, 5]. The selection is then fused as one list and the
        /// collected hosts as another.
        /// </summary>
        public static void ExecF(LcFusionMarking old, LcFusionMarking newFu, List<IComponentInstance> selEles)
        {
            List<IComponentInstance> instances = new List<IComponentInstance>();
            foreach (var item in selEles)
            {
                if(item.FusionMarkingIds==null)
                {
                    item.FusionMarkingIds = new List<long>();
                }
                item.FusionMarkingIds.Add(newFu.Id);
                if ((item as LcElement).Host!=null)
                {
                    if ((item as LcElement).Host is IComponentInstance instance)
                    {
                        List<long> faIds = instance.FusionMarkingIds;
                        faIds[faIds.Count - 1]=old.Id;
                        instances.Add(instance);
                    }
                }
            }
            ExecFusion(new List<List<IComponentInstance>>() { selEles});
            ExecFusion(new List<List<IComponentInstance>>() {instances });

        }

        /// <summary>
        /// Each inner list is fused on its own; instances in different lists are never compared.
        /// </summary>
        public static void ExecFusion(List<List<IComponentInstance>> collection)
        {
            foreach (var ls in collection)
            {
                // Pairs each instance with its shapes; shapes without Planes contribute nothing.
                var curveGroups = ls.Select(x => (x, x.GetShapesToDraw()))
                .ToList();
                var planes = new List<(Plane,List<Curve2d> curve2ds,IComponentInstance)>();
                for (var m = 0; m < curveGroups.Count; m++)
                {
                    var group = curveGroups[m];
                    var instance = group.Item1;
                    foreach (var g in group.Item2)
                    {
                        var curves = g.Curve2ds;
                        if (g.Planes != null)
                        {
                            foreach (var item in g.Planes)
                            {
                                // Each plane entry marks a range of the shape's curves with its
                                // two integers, and that slice becomes one entry tied to its plane
                                // and owning instance.
                                var cs = curves.Slice(item.Item2, item.Item3);
                                planes.Add((item.Item1, cs, instance));
                            }

                        }
                    }

                }

                var planeGroups = GroupPlanes(planes);

                for (var i = 0; i < planeGroups.Count; i++)
                {
                    var planeGroup = planeGroups[i];
                    for (var j = 0; j < planeGroup.Count; j++)
                    {
                        var cs = planeGroup[j].Item2;
                        // The box of entry j's curves is tested against each other entry's box
                        // before any work on single curves.
                        var box1 = Curve2d.CalCurvesBoundBox(cs);

                        List<Curve2d> curve2DToBreaks = new List<Curve2d>();
                        for (var k = 0; k < planeGroup.Count; k++)
                        {
                            // Skips only the entry whose plane, curve list and instance are the
                            // same objects as entry j's, so other entries of the same instance are
                            // still compared.
                            if (planeGroup[k].Item1== planeGroup[j].Item1 && planeGroup[k].Item2 == planeGroup[j].Item2 && planeGroup[k].Item3 == planeGroup[j].Item3) continue;

                            var ccs = planeGroup[k].Item2;
                            var box2 = Curve2d.CalCurvesBoundBox(ccs);
                            if (box1.IntersectsBox(box2))
                            {
                                foreach (var curve in cs)
                                {
                                    // Narrows entry k's curves to those whose boxes overlap the
                                    // current curve of entry j.
                                    var cs1 = ccs.Where(x => x.ComputeBoundingBox(null).IntersectsBox(curve.ComputeBoundingBox(null))).ToList();
                                    foreach (var c in cs1)
                                    {
                                        var results = WipeCurve.Wipe(c, curve);
                                        // Any result other than the single unchanged curve c means
                                        // the two curves interact, so c is collected.
                                        if (results.Count != 1 || results[0] != c)
                                        {
                                            curve2DToBreaks.Add(c);
                                        }
                                    }

                                }
                            }

                        }

                        if (curve2DToBreaks.Count > 0)
                        {
                            // Shapes are fetched again from entry j's instance. Their curve lists
                            // are rewritten once per collected curve, so each pass works on the
                            // output of the pass before.
                            var curves2ds = planeGroup[j].Item3.GetShapesToDraw();
                            for (var k = 0; k < curves2ds.Count; k++)
                            {
                                foreach (var curveToBreak in curve2DToBreaks)
                                {
                                    List<Curve2d> nes = new List<Curve2d>();
                                    var wipesoutCs = WipeCurve.Wipe(curveToBreak, curves2ds[k].Curve2ds).ToListEx();
                                    foreach (var c in wipesoutCs)
                                    {
                                        // Polyline2d results with no curves are dropped.
                                        if(c is Polyline2d pl&&pl.Curve2ds.Count==0)
                                        {

                                        }else
                                        {
                                            nes.Add(c);
                                        }
                                    }

                                    curves2ds[k].Curve2ds = nes.ToListEx();
                                    if (curves2ds[k].Planes != null)
                                    {
                                        // The curves no longer match the old ranges, so the plane
                                        // list collapses to the first plane covering the whole new
                                        // list.
                                        var plane = curves2ds[k].Planes.FirstOrDefault().Item1;
                                        curves2ds[k].Planes= new List<(Plane, int, int)>() { (plane, 0, curves2ds[k].Curve2ds.Count) };
                                    }
                                }
                            }
                        }

                        (planeGroup[j].Item3 as LcElement).DirtyType = DirtyType.UpdateRenderData;
                    }
                }
            }
        }

        /// <summary>
        /// Groups greedily: each entry joins the first group whose first entry has an equal plane
        /// by GeoUtil.PlaneEQ, or where both planes are null; otherwise it starts a new group.
        /// Example: planes A, B, A2 with A2 equal to A give [[A, A2], [B]], keeping input order
        /// within groups.
        /// </summary>
        public static List<List<(Plane, List<Curve2d>, IComponentInstance)>> GroupPlanes(List<(Plane, List<Curve2d>, IComponentInstance)> planes)
        {
            var planeGroups = new List<List<(Plane, List<Curve2d>, IComponentInstance)>>();
            foreach (var plane in planes)
            {
                var joined = false;
                foreach (var group in planeGroups)
                {
                    var p = group.FirstOrDefault().Item1;

                    if ((plane.Item1 == null && p == null) || GeoUtil.PlaneEQ(plane.Item1, p))
                    {
                        group.Add(plane);
                        joined = true;
                        break;
                    }

                }


                if (!joined)
                {
                    planeGroups.Add(new List<(Plane, List<Curve2d>, IComponentInstance)>() { plane });
                }
            }

            return planeGroups;

        }
    }
}
