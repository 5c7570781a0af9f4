/*
 * Builds an extrusion whose profile comes from a sketch. RebuildProfile looks up the sketch plane
 * and the sketch's curve elements in the document and moves each cloned curve into the plane's
 * local frame with the inverse matrix. It then turns the curves into 2D profiles through a
 * containment tree, sets the plane's forward matrix as the transform and regenerates the solid.
 * Serialization, Copy and Clone carry the sketch along and keep the element type Extrude_Rvt.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public class LcRvtExtrude3d : LcExtrude3d, ISketchRebuildTarget
    {
        /// <summary>
        /// 草图
        /// </summary>
        public LcSketch Sketch { get; set; }

        /// <summary>
        /// 三维模型线（本字段已废弃，使用 Sketch.CurveElementIds 替代）
        /// </summary>
        [Obsolete("V2 已废弃，使用 Sketch.CurveElementIds 替代")]
        public List<LcCurve3d> ModelLines { get; set; } = new List<LcCurve3d>();

        /// <summary>
        /// 模型线DocumentId（本字段已废弃，使用 Sketch.CurveElementIds 替代）
        /// </summary>
        [Obsolete("V2 已废弃，使用 Sketch.CurveElementIds 替代")]
        public List<long> ModelLineDocumentIds { get; set; } = new List<long>();

        public LcRvtExtrude3d() : base()
        {
            // Type is set again after base.FromDictionary and base.Copy, so the element ends up as
            // Extrude_Rvt whatever those base calls assign.
            Type = BuiltinElementType.Extrude_Rvt;
        }
        public LcRvtExtrude3d(LcSketch sketch, double topOffset, double bottomOffset) : this()
        {
            Sketch = sketch;
            TopOffset = topOffset;
            BottomOffset = bottomOffset;
        }



        public bool TryRebuildFromSketch(SketchTemplate sketch, IEnumerable<LcCurve3d> modelLines) => false;


        public bool TryRebuildFromSketchLoop(IReadOnlyList<LcCurve3d> loopModelLines) => false;

        /// <summary>
        /// Returns false and leaves Profile unchanged if any of these is missing: a document, a
        /// sketch, a sketch plane, a usable curve or a non-empty profile. A null argument falls
        /// back to the element's own document.
        /// </summary>
        public bool RebuildProfile(LcDocument document = null)
        {
            if (document == null)
            {
                document = this.GetDocument();
            }
            if (document == null || Sketch == null)
                return false;
            if (!(document.GetElementById(Sketch.SketchPlaneId) is LcSketchPlane sketchPlane))
                return false;

            var revertMat = sketchPlane.GetInverseMatrix(document);

            var curve3ds = new List<Curve3d>();
            foreach (var curveId in Sketch.CurveElementIds)
            {
                // Ids that don't resolve to an LcCurve3d, and curves without geometry, are skipped
                // rather than failing the whole rebuild.
                if (document.GetElementById(curveId) is not LcCurve3d curve)
                    continue;
                if (curve?.Curve3d == null)
                    continue;

                // Works on a clone so applying the inverse matrix doesn't move the curve element
                // stored in the document.
                var c3d = curve.Curve3d.Clone();
                if (revertMat != null)
                {
                    // Takes the curve into the sketch plane's local coordinates, so the 2D profile
                    // is built in the plane's own frame.
                    c3d.ApplyMatrix4(revertMat);
                }
                curve3ds.Add(c3d);
            }

            // If every id was skipped, nothing changes.
            if (curve3ds.Count == 0)
                return false;

            var profile = GenProfileByCurve3ds(curve3ds);
            if (profile == null || profile.Count == 0)
                return false;

            // The forward matrix places the local profile back onto the sketch plane. The
            // transform object is created only if there isn't one yet.
            var normalMatrix = sketchPlane.GetForwardMatrix(document);
            if (normalMatrix != null)
            {
                Transform3d ??= new Transform3d();
                Transform3d.Matrix = normalMatrix;
            }

            Profile = profile;
            // Runs after Profile and the transform are both set, so the solid is built from the
            // new state.
            UpdateSolid();
            return true;
        }

        /// <summary>
        /// 通过3德模型录入轮廓
        /// </summary>
        /// <param name="curve3ds"></param>
        /// <returns></returns>
        static LcList<Profile2> GenProfileByCurve3ds(List<Curve3d> curve3ds)
        {
            // A null curve or a failed 2D conversion aborts with null instead of building a
            // profile from a partial set of curves.
            if (curve3ds == null || curve3ds.Count == 0)
            {
                return null;
            }
            var curve2ds = new List<Curve2d>();
            foreach (var curve3d in curve3ds)
            {
                if (curve3d == null)
                {
                    return null;
                }
                var curve2d = curve3d.ToCurve2d();

                if (curve2d == null)
                {
                    return null;
                }

                curve2ds.Add(curve2d);
            }
            // All curves go into one polyline. ConstructContainNodes arranges it into containment
            // nodes, and each returned node gives one profile.
            var polyline = new LcPolyLine();
            polyline.Curve2ds = LcListEx.ToLcListCurve(curve2ds);
            var treeNodes = LcGeoUtils.ConstructContainNodes(new List<LcPolyLine> { polyline });
            return LcListEx.ToLcList(treeNodes.Select(t => t.GetProfile()));
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            if (Sketch != null)
            {
                // Sketch is written only when present; FromDictionary reads it back with
                // GetObject.
                dict.Add("Sketch", Sketch);
            }
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Type = BuiltinElementType.Extrude_Rvt;
            Sketch = props.GetObject<LcSketch>("Sketch");
        }


        public override void Copy(LcElement src)
        {
            base.Copy(src);
            Type = BuiltinElementType.Extrude_Rvt;
            if (src is LcRvtExtrude3d srcRvt)
            {
                // The copy gets the result of cloning the source's sketch rather than the same
                // reference. A source without a sketch gives null.
                Sketch = srcRvt.Sketch?.Clone();
            }   
        }
        public override LcElement Clone()
        {
            // Clone starts from an empty instance and relies on Copy, so Copy's rules for Type and
            // Sketch apply.
            var clone = new LcRvtExtrude3d();
            clone.Copy(this);
            return clone;
        }
    }
}
