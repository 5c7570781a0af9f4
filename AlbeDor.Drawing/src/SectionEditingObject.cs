/*
 * Edits the outer loops of an LcProfile as a set of LcProfilePolyline elements. Init builds one
 * polyline per named loop and copies the loop's 2D and 3D materials onto it. While editing, an
 * inserted plain polyline or circle is replaced by an equivalent profile polyline. CheckExit
 * validates the loops on a clone of the profile. AcceptChange writes the elements into the profile
 * and re-applies its materials to every component in model space that refers to it through
 * SectionId.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using static AlbeDor.Core.LcDocument;

namespace AlbeDor.Drawing
{
    public class SectionEditingObject : ContainerEditingObject
    {
        public SectionEditingObject(ViewportRuntime vportRt, LcProfile host) : base(vportRt, host)
        {
            // The edit status is set to BEditing when the object is constructed.
            EditStatus = ViewportEditStatus.BEditing;
        }
        public LcProfile Profile => Target as LcProfile;
        public override void Init()
        {
            // Without a profile target, the set stays empty and no handler is attached.
            if (Target == null)
            {
                return;
            }
            IsFireChangedEvent = false;
            //初始化
            foreach (var kv in Profile.OutLoops)
            {
                // Each outer loop is keyed by name. Its curve is cloned so that editing does not
                // change the profile before AcceptChange.
                LcProfilePolyline line = new LcProfilePolyline { Curve = kv.Value.Clone() };
                if (Profile.Material2ds.ContainsKey(kv.Key))
                {
                    // Materials are copied only when one exists under the same loop name. They are
                    // stored under the fixed slot name 轮廓线.
                    line.SetMaterial2d("轮廓线", Profile.Material2ds[kv.Key]);
                }
                if (Profile.Material3ds.ContainsKey(kv.Key))
                {
                    line.SetMaterial3d("轮廓线", Profile.Material3ds[kv.Key]);
                }
                line.Initilize(Document);
                InsertElement(line);
            }
            // The handler is attached after the initial polylines are inserted, so they are not
            // converted again.
            ObjectChangedAfter += SectionEditingObject_ObjectChangedAfter;
            IsFireChangedEvent = true;
        }
        private void SectionEditingObject_ObjectChangedAfter(object sender, ObjectChangedEventArgs e)
        {
            if (e.Type== ObjectChangeType.Insert)
            {
                // Excluding LcProfilePolyline stops the replacement polyline, itself an
                // LcPolyLine, from being converted again when it is inserted.
                if (e.Target is LcPolyLine p  && !(e.Target is LcProfilePolyline))
                {
                    LcProfilePolyline profilePolyline = new LcProfilePolyline() { Curve = p.Curve.Clone() };
                    // The replacement is inserted before the original is removed from the same
                    // set.
                    e.ElementSet.InsertElement(profilePolyline);
                    e.ElementSet.RemoveElement(p);
                }
                else if (e.Target is LcCircle c)
                {
                    List<Curve2d> curves = new List<Curve2d>();
                    // A circle becomes two half arcs, from 0 to π and from π to 2π. For example, a
                    // circle at (0,0) with radius 5 becomes upper and lower arcs of radius 5
                    // around (0,0), joined into one closed polyline.
                    curves.Add(new Arc2d() { Center = c.Center.Clone(), Radius = c.Radius, StartAngle = 0, EndAngle = Math.PI });
                    curves.Add(new Arc2d() { Center = c.Center.Clone(), Radius = c.Radius, StartAngle = Math.PI, EndAngle = Math.PI * 2 });
                    LcProfilePolyline profilePolyline = new LcProfilePolyline()
                    {
                        Curve = new Polyline2d { Curve2ds = curves }
                    };
                    e.ElementSet.InsertElement(profilePolyline);
                    e.ElementSet.RemoveElement(c);
                }

            }

        }
        /// <summary>
        /// This cancels the insert instead of replacing the element after it, and inserts the
        /// converted polyline directly into this set.
        /// </summary>
        private void SectionEditingObject_ObjectChangedBefore(object sender, ObjectChangedEventArgs e)
        {
            if (e.Type == ObjectChangeType.Insert)
            {
                if (e.Target is LcPolyLine p && !(e.Target is LcProfilePolyline))
                {
                    var curve = p.Curve.Clone();
                    e.IsCancel = true;
                    InsertElement(new LcProfilePolyline() { Curve = curve });
                }
                else if (e.Target is LcCircle c)
                {
                    e.IsCancel = true;
                    List<Curve2d> curves = new List<Curve2d>();
                    curves.Add(new Arc2d() { Center = c.Center.Clone(), Radius = c.Radius, StartAngle = 0, EndAngle = Math.PI });
                    curves.Add(new Arc2d() { Center = c.Center.Clone(), Radius = c.Radius, StartAngle = Math.PI, EndAngle = Math.PI * 2 });
                    LcProfilePolyline profilePolyline = new LcProfilePolyline()
                    {
                        Curve = new Polyline2d { Curve2ds = curves }
                    };
                    InsertElement(profilePolyline);
                }

            }
        }
        /// <summary>
        /// Loops are checked on a clone, so a failed check leaves the profile untouched. The
        /// failure message is written to the command line, and the result decides whether exit is
        /// allowed.
        /// </summary>
        public override bool CheckExit(out string msg)
        {
            msg = "";
            var clone = (Target as LcProfile).Clone();
            clone.Elements.Clear();
            var outElements = clone.ConvertToLcProfilePolyline(Elements.ToList());
            clone.InsertElements(outElements);
            bool res = clone?.CheckLoops(out msg) ?? false;
            if (!res)
            {
                VportRt?.CommandCtrl.WriteInfo(msg);
            }
            return res;
        }
        /// <summary>
        /// The edited elements are converted and replace the profile's elements. The change is
        /// wrapped in Before and After notifications for Elements, carrying the old and new lists.
        /// </summary>
        public override void AcceptChange()
        {
            var orig = Target.Elements.ToList();
            var outElements = Profile.ConvertToLcProfilePolyline(Elements.ToList());
            Target.OnPropertyChangedBefore("Elements",orig, outElements);
            Target.Elements.Clear();
            Target.InsertElements( outElements);
            // The result of CheckLoops is discarded here, because CheckExit has already reported
            // any failure.
            Profile?.CheckLoops(out _);
            Target.DirtyType = DirtyType.Change;
            Target.ResetBoundingBox();
            //属性变化后处理
            Target.OnPropertyChangedAfter("Elements", orig, outElements);
            RefreshAllComp();
        }
        /// <summary>
        /// Walks the model space and recurses into block references, refreshing every component
        /// that refers to this profile.
        /// </summary>
        private void RefreshAllComp()
        {
            void RefreshEle(LcElement ele)
            {
                if (ele is IComponentInstance c && c.HasProperty("SectionId"))
                {
                    string sectionId = c.GetProperty("SectionId").ToString();
                    // A component matches only when its SectionId parses as a long that maps to
                    // this profile in SectionManager.Profiles. long.Parse throws if the value is
                    // not numeric.
                    if (SectionManager.Profiles.TryGetValue(long.Parse(sectionId), out var profile) && profile.Id == Profile.Id)
                    {
                        ele.OnPropertyChangedBefore("Section", null, null);
                        string[] keys = profile.OutLoops.Keys.ToArray();
                        for (int j = 0; j < keys.Length; j++)
                        {
                            // For each loop name, the first solid whose name contains it receives
                            // that loop's 2D and 3D materials.
                            string name = c.GetSolidNames().FirstOrDefault(n => n.Contains(keys[j]));
                            if (profile.Material2ds.ContainsKey(keys[j]))
                            {
                                c.SetMaterial2d(name, profile.Material2ds[keys[j]]);
                            }
                            if (profile.Material3ds.ContainsKey(keys[j]))
                            {
                                c.SetMaterial3d(name, profile.Material3ds[keys[j]]);
                            }
                        }
                        // The cache is reset inside a pair of Section notifications whose old and
                        // new values are both null.
                        c.ResetCache();
                        ele.OnPropertyChangedAfter("Section", null, null);
                    }
                }
                else if (ele is LcBlockRef blockRef)
                {
                    foreach (var e in blockRef.Block.Elements)
                    {
                        RefreshEle(e);
                    }
                }
            }
            if (Target.Document != null)
            {
                foreach (var item in Target.Document.ModelSpace.Elements)
                {
                    RefreshEle(item);
                }
            }
        }
        /// <summary>
        /// The handler is detached after base disposal.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            ObjectChangedAfter -= SectionEditingObject_ObjectChangedAfter;
        }
    }
}
