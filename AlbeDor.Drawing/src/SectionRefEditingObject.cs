/*
 * Edits the outer loops of the profile behind an LcProfileRef. Init loads each loop as an
 * LcProfilePolyline that carries its 2D and 3D materials, transforms it by TargetMatrix, and hooks
 * a handler that turns inserted polylines and circles into profile polylines. CheckExit validates
 * the loops on a scratch copy of the profile. AcceptChange converts the edited curves, maps them
 * back through the inverse matrix, and replaces the profile's elements. It then refreshes
 * materials and caches of components in model space. Active hides the reference and deactivates
 * model space during editing, and Deactive restores both.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Runtime.Remoting.Messaging;
using AlbeDor.Compatibility;
namespace AlbeDor.Drawing
{
    //截面编辑器

    public class SectionRefEditingObject : ViewportEditingObject
    {
        public SectionRefEditingObject(ViewportRuntime vportRt, LcObject host) : base(vportRt, host)
        {

        }

        public LcProfileRef Target
        {
            get { return Host as LcProfileRef; }
            set
            {
                Host = value;
            }
        }

        public IRecordRestorePoint RecordRestorePoint { get; set; }

        // 截面编辑过程中防止出现空壳，不然会导致有自相交轮廓
        private void SectionEditingObject_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            if (e.Type == ObjectChangeType.Insert)
            {
                if (e.Target is LcProfilePolyline)
                {
                }
                else if (e.Target is LcPolyLine lcPolyLine)
                {
                    e.ElementSet.RemoveElement(lcPolyLine);
                    e.ElementSet.InsertElement(new LcProfilePolyline() { Curve = lcPolyLine.Curve.Clone() });
                }
                else if (e.Target is LcCircle circle)
                {
                    e.ElementSet.RemoveElement(circle);
                    var curves = new List<Curve2d>();
                    curves.Add(new Arc2d() { Center = circle.Center.Clone(), Radius = circle.Radius, StartAngle = 0, EndAngle = Math.PI });
                    curves.Add(new Arc2d() { Center = circle.Center.Clone(), Radius = circle.Radius, StartAngle = Math.PI, EndAngle = Math.PI * 2 });
                    e.ElementSet.InsertElement(new LcProfilePolyline() { Curve = new Polyline2d() { Curve2ds = curves } });
                }
            }
        }


        public override void Init()
        {
            if (Target == null)
            {
                return;
            }
            // The handler is attached only after the initial loops are inserted, and events are
            // off meanwhile, so the loaded loops are not converted again.
            IsFireChangedEvent = false;
            //组件的截面
            foreach (var kv in Target.Profile.OutLoops)
            {
                var polyline = new LcProfilePolyline() { Curve = kv.Value.Clone() };
                // Materials are keyed by the same key as OutLoops. When a key is missing, the
                // polyline is left without that material.
                if (Target.Profile.Material2ds.ContainsKey(kv.Key))
                {
                    polyline.SetMaterial2d("轮廓线", Target.Profile.Material2ds[kv.Key]);
                }
                if (Target.Profile.Material3ds.ContainsKey(kv.Key))
                {
                    polyline.SetMaterial3d("轮廓线", Target.Profile.Material3ds[kv.Key]);
                }
                polyline.Initilize(Document);
                // Init moves the loops into editing space with TargetMatrix, and AcceptChange
                // applies the inverse to store them back.
                polyline.ApplyMatrix(TargetMatrix);
                InsertElement(polyline);

            }
            ObjectChangedBefore += SectionRefEditingObject_ObjectChangedBefore;
            IsFireChangedEvent = true;
        }

        // 截面编辑过程中防止出现空壳，不然会导致有自相交轮廓
        private void SectionRefEditingObject_ObjectChangedBefore(object sender, ObjectChangedEventArgs e)
        {
            if (e.Type == ObjectChangeType.Insert)
            {
                if (e.Target is LcProfilePolyline)
                {

                }
                else if (e.Target is LcPolyLine lcPolyLine)
                {
                    var newE = new LcProfilePolyline() { Curve = lcPolyLine.Curve.Clone() };
                    // The replacement is an LcProfilePolyline, so if it comes back through this
                    // handler it falls into the first branch and is let through.
                    e.ElementSet.InsertElement(newE);
                    e.IsCancel = true;
                    return;
                }
                else if (e.Target is LcCircle circle)
                {
                    var curves = new List<Curve2d>();
                    curves.Add(new Arc2d() { Center = circle.Center.Clone(), Radius = circle.Radius, StartAngle = 0, EndAngle = Math.PI });
                    curves.Add(new Arc2d() { Center = circle.Center.Clone(), Radius = circle.Radius, StartAngle = Math.PI, EndAngle = Math.PI * 2 });
                    e.ElementSet.InsertElement(new LcProfilePolyline() { Curve = new Polyline2d() { Curve2ds = curves } });
                    e.IsCancel = true;

                    return;
                }
            }
        }


        /// <summary>
        /// Target stops rendering and is marked changed while its clones are edited. Model space is
        /// set as the viewport's inactive element set until Deactive clears it.
        /// </summary>
        public override void Active()
        {
            base.Active();
            Target.RtStatus = ElementStatus.RefEditingSelected;
            Target.DirtyType = DirtyType.Change;
            Target.Renderable = false;
            VportRt.DeactiveElementSet = Document.ModelSpace;
        }

        public override void Deactive()
        {
            Target.Renderable = true;
            Target.DirtyType = DirtyType.Change;
            base.Deactive();
            VportRt.DeactiveElementSet = null;
        }

        /// <summary>
        /// Dispose clears elements and references but does not call the base Dispose.
        /// </summary>
        public override void Dispose()
        {
            Initilize(null);
            RefMatrixes = null;
            RecordRestorePoint = null;
        }


        /// <summary>
        /// The loops are checked on a clone of the profile, so a failing check leaves Target's
        /// profile untouched. When the check fails, the message is written to the command output
        /// and exit is refused.
        /// </summary>
        public override bool CheckExit(out string msg)
        {
            msg = "";
            var p = Target.Profile.Clone();
            p.Elements.Clear();
            var lps = p.ConvertToLcProfilePolyline(Elements.ToList());
            p.InsertElements(lps);
            bool? r = p?.CheckLoops(out msg);
            if (!r.Value)
            {
                VportRt?.CommandCtrl.WriteInfo(msg);
            }
            return r.Value;
        }

        public override void DiscardChange()
        {
            if (IsChange)
            {
                // Restoring happens only when something changed. The restore point is supplied
                // from outside through RecordRestorePoint.
                RecordRestorePoint?.Restore();
            }

        }
        public override void AcceptChange()
        {
            // oldEles is a copy of the list that is cleared below, so listeners of both events see
            // the previous elements.
            var oldEles = Target.Profile.Elements.ToList();
            var newEles = Target.Profile.ConvertToLcProfilePolyline(Elements.ToList());
            Target.OnPropertyChangedBefore("Elements", oldEles, newEles);
            Target.Profile.Elements.Clear();
            // The inverse of TargetMatrix undoes the transform Init applied, so the stored loops
            // are back in profile coordinates.
            var mat = TargetMatrix?.Clone().Invert();
            newEles.ForEach(n =>
            {
                n.ApplyMatrix(mat);
            });
            Target.Profile.InsertElements(newEles);
            //检查
            Target.Profile?.CheckLoops(out var msg);
            //变更脏位

            Target.DirtyType = DirtyType.Change;
            Target.ResetBoundingBox();

            Target.OnPropertyChangedAfter("Elements", oldEles, newEles);
            //刷新截面引用的图素
            RefreshAllComp();
        }

        /// <summary>
        /// Walks model space and descends recursively into block references. Every component
        /// instance with a SectionId is refreshed, not only those that use this profile. Section
        /// change events and ResetCache run even when the id is not found in
        /// SectionManager.Profiles.
        /// </summary>
        void RefreshAllComp()
        {


            if (Target.Document != null)
            {
                foreach (var ele in Target.Document.ModelSpace.Elements)
                {
                    RefreshEle(ele);
                }
            }


            void RefreshEle(LcElement ele)
            {
                if (ele is IComponentInstance cInst && cInst.HasProperty("SectionId"))
                {
                    var sectionId = cInst.GetProperty("SectionId").ToString();
                    ele.OnPropertyChangedBefore("Section", null, null);
                    //组件的截面
                    if (SectionManager.Profiles.TryGetValue(long.Parse(sectionId), out var profile))
                    {
                        var outLoopKeys = profile.OutLoops.Keys.ToArray();
                        for (int i = 0; i < outLoopKeys.Length; i++)
                        {
                            // Each loop key is matched to the first solid name that contains it as
                            // a substring. The loop's 2D and 3D materials are then applied to that
                            // solid.
                            var key = cInst.GetSolidNames().FirstOrDefault(n => n.Contains(outLoopKeys[i]));
                            if (profile.Material2ds.ContainsKey(outLoopKeys[i]))
                            {
                                cInst.SetMaterial2d(key, profile.Material2ds[outLoopKeys[i]]);
                            }
                            if (profile.Material3ds.ContainsKey(outLoopKeys[i]))
                            {
                                cInst.SetMaterial3d(key, profile.Material3ds[outLoopKeys[i]]);
                            }
                        }
                    }
                    cInst.ResetCache();
                    ele.OnPropertyChangedAfter("Section", null, null);
                }
                else if (ele is LcBlockRef blockRef)
                {
                    foreach (var c in blockRef.Block.Elements)
                    {
                        RefreshEle(c);
                    }
                }
            }
        }



    }
}
