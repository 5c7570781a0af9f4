/*
 * Provides a component instance whose shape can be scaled separately along X, Y and Z. The scale
 * properties forward to the GetScale and SetScale3d helpers. Every geometry method starts from
 * GetScaledShapesToDraw, which supplies the scaled curve groups that are then flattened into
 * curves or boxes.
 */
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    public class LcScalableComponentInstance : LcComponentInstance, IComponentScale3d, IElement3d
    {
        public LcScalableComponentInstance(LcComponentDefinition definition) : base(definition)
        {
        }

        public LcScalableComponentInstance(LcComponentDefinition definition, LcComponentSymbol symbol) : base(definition, symbol)
        {
        }

        public double ScaleX
        {
            get => this.GetScaleX();
            // Each setter passes only its own axis to SetScale3d: X by position, and Y and Z by
            // parameter name.
            set => this.SetScale3d(value);
        }
            
        public double ScaleY
        {
            get => this.GetScaleY();
            set => this.SetScale3d(scaleY: value);
        }
        
        public double ScaleZ
        {
            get => this.GetScaleZ();
            set => this.SetScale3d(scaleZ:value);
        }

        public double GetXYZScale()
        {
            return ComponentScale3dHelper.GetXYZScale(this);
        }

        public void SetXYZScale(double scale)
        {
            ComponentScale3dHelper.SetXYZScale(this, scale);
        }

        /// <summary>
        /// Leaves out groups flagged OnlyForHatch and groups with no curve list, and returns clones
        /// of the remaining curves. A null shape collection gives an empty array.
        /// </summary>
        public override AlbeDor.MathLib.Curve2d[] GetCurves()
        {
            Curve2dGroupCollection cs = this.GetScaledShapesToDraw(this);
            if(cs == null) { return System.Array.Empty<Curve2d>(); }

            return cs.Where((cg) => !cg.OnlyForHatch).SelectMany((cg) => cg.Curve2ds?.Select((c) => c.Clone()) ?? Enumerable.Empty<Curve2d>()).ToArray();
        }

        /// <summary>
        /// Unlike GetCurves, this includes hatch-only groups. box2 is passed to each
        /// ComputeBoundingBox call as the target for that curve's box, and the result is then
        /// merged into box.
        /// </summary>
        public override AlbeDor.MathLib.Box2 GetBoundingBox()
        {
            Box2 box = new Box2();
            Box2 box2 = new Box2();
            
            Curve2dGroupCollection cs = this.GetScaledShapesToDraw(this);
            if (cs != null)
            {
                for (int i = 0; i < cs.Count; i++)
                {
                    var cg = cs[i];
                    if (cg?.Curve2ds != null)
                    {
                        for (int j = 0; j < cg.Curve2ds.Count; j++)
                        {
                            box.Union(cg.Curve2ds[j].ComputeBoundingBox(box2));
                        }
                    }
                }
            }
            
            // With no curves the box would stay empty, so it is widened to the single point at the
            // instance's position, taken in 2D.
            if (box.IsEmpty())
            {
                box.ExpandByPoint(Transform3d.Position.ToVector2());
            }
            return box;
        }

        public override AlbeDor.MathLib.Box2 GetBoundingBox(AlbeDor.MathLib.Matrix3 matrix)
        {
            Box2 box = new Box2();
            Curve2dGroupCollection cs = this.GetScaledShapesToDraw(this);
            if (cs != null)
            {
                // Gathers the points of every curve in every group, calls ApplyMatrix3 on each
                // point, and then fits the box to them. With no shapes the box comes back empty,
                // without the position fallback used above.
                Vector2[] pts = cs.SelectMany(cg => cg?.Curve2ds?.SelectMany(c => c.GetPoints()) ?? Enumerable.Empty<Vector2>()).ToArray();
                pts.ForEach(p => p.ApplyMatrix3(matrix));
                box.SetFromPoints(pts);
            }
            return box;
        }
    }
}
