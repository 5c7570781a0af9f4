/*
 * A linear 3D dimension whose value can drive the model: SetParamValue turns a new length into
 * edits of the referenced elements. With at most one segment, it orders the two references by
 * driver priority. It then either translates the second element or, when both references lie on
 * one element, reshapes that element through adl, and finally moves the matching end of the
 * dimension curve. With several segments, it walks them from the higher-priority end, adds up each
 * segment's change and translates each following element by the running total. The angular,
 * arc-length, radial and spot dimension classes only set their element type.
 */
using AlbeDor.MathLib;
using System;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class LcLinearDimension3 : LcDimension3
    {
        public LcLinearDimension3()
        {
            Type = BuiltinElementType.LcLinearDimension3;
        }
        public override void SetParamValue(double value)
        {
            var line3 = Curve as Line3d;
            var dir = line3.Dir;
            if ((Segments?.Count ?? 0) <= 1)
            {
                // The base records the value first. isReverse stays true when
                // CompareDriverpriority(refer1, refer2) is not negative, in which case the end
                // side moves. Otherwise the references are swapped, so refer1 is still the driver
                // and the start side moves.
                base.SetParamValue(value);
                var refer1 = ReferenceArray[0];
                var refer2 = ReferenceArray[1];
                var isReverse = true;
                // 排序主动基准
                if (LcReference.CompareDriverpriority(refer1, refer2) < 0)
                {
                    isReverse = false;
                    (refer1, refer2) = (refer2, refer1);
                }
                var ele3d1 = refer1.Ele as IElement3d;
                var ele3d2 = refer2.Ele as IElement3d;
                // offset is how much the length grows. For example, a 1000 line set to 1200 gives
                // 200, and set to 900 gives -100. A change within float tolerance returns without
                // touching any element.
                var offset = value - line3.Length;
                if (MathEx.FloatEQ(offset, 0.0))
                    return;
                var offsetVec = dir.Clone().SetLength(offset);
                if (ele3d1 != ele3d2)// 标注的点位不是一个物体
                {
                    // The second element on the start side moves against the dimension direction,
                    // as the line's start does below.
                    var moveVec = isReverse ? offsetVec : -offsetVec;
                    // For example, offset 200 on direction (1,0,0) moves the element +200 in X
                    // when isReverse is true and -200 otherwise.
                    ele3d2.Transform3d = ele3d2.Transform3d.Clone().Translate(moveVec.X, moveVec.Y, moveVec.Z);
                }
                else // 标注的点是一个物体的两个面上的点
                {
                    Vector3 movePoint = isReverse ? line3.End : line3.Start; // 移动的点还是一根直线的端点
                    // Both references lie on one element, so that element is reshaped rather than
                    // moved, and movePoint is the dimension end that will shift.
                    adl(ele3d1, refer1, ele3d2, refer2, offset, offsetVec, movePoint);
                }
                // The curve is cloned and its moving end pushed by the offset, away from the fixed
                // end, so the new length equals the requested value.
                var newCurve = line3.Clone();
                if (isReverse)
                {
                    newCurve.End.Add(offsetVec);
                }
                else
                {
                    newCurve.Start.Add(-offsetVec);
                }

                Curve = newCurve;
            }
            else
            {
                LcDimensionSegement[] segs = null;
                LcReference[] refArray = null;
                // The walk starts from the end whose reference has priority. When the last
                // reference wins, segments and references are reversed and the direction negated,
                // so moves still point away from the driver.
                if (LcReference.CompareDriverpriority(ReferenceArray[0], ReferenceArray.Last()) > 0)
                {
                    segs = Segments.ToArray();
                    refArray = ReferenceArray.ToArray();
                }
                else
                {
                    segs = Segments.AsEnumerable().Reverse().ToArray();
                    refArray = ReferenceArray.AsEnumerable().Reverse().ToArray();
                    dir.Negate();
                }
                double offset = 0;
                for (int i = 0; i < segs.Length; i++)
                {
                    var seg = segs[i];
                    // offset accumulates, so each later element also carries all earlier changes.
                    // For example, segments 300 and 400 set to 500 give offsets 200 and then 300,
                    // moving the second element 200 and the third 300.
                    offset += value - seg.Value;
                    if (offset != 0)
                    {
                        var refer1 = refArray[i];
                        var refer2 = refArray[i + 1];
                        var ele3d1 = refer1.Ele as IElement3d;
                        var ele3d2 = refer2.Ele as IElement3d;
                        var offsetVec = dir.Clone().SetLength(offset);
                        if (ele3d1 != ele3d2)// 标注的点位不是一个物体
                        {
                            ele3d2.Transform3d = ele3d2.Transform3d.Translate(offsetVec.X, offsetVec.Y, offsetVec.Z);
                            // A segment's stored value is updated only when its two references sit
                            // on different elements.
                            seg.Value = value;
                        }
                    }
                }
            }
        }

        protected override void OnReferenceChanged(LcReference reference)
        {
            base.OnReferenceChanged(reference);
        }

        /// <summary>
        /// Reshapes a single extrusion when a dimension between two of its faces changes. Nothing
        /// happens unless eleA is an LcExtrude3d and refB is a surface reference. Face index 1
        /// raises TopOffset by the offset, 0 lowers BottomOffset, and any other index is handled as
        /// a side face whose matching profile edge is shifted.
        /// </summary>
        private void adl(IElement3d eleA, LcReference refA, IElement3d eleB, LcReference refB, double offset, Vector3 offsetVec, Vector3 movePoint)
        {
            // 根据 物体类别进行处理
            if (eleA is LcExtrude3d extrude3d)
            {
                // 面类别
                if (refB.EleRefType == ElementReferenceType.REFERENCE_TYPE_SURFACE)
                {
                    // The face index is the next-to-last ':' field; for example, a representation
                    // splitting into a, 2 and b gives 2.
                    var index = int.Parse(Enumerable.Reverse(refB.StableRepresentation.Split(':')).ElementAt(1));
                    // 1是顶面，0是底面
                    if (index == 1)
                    {
                        extrude3d.TopOffset += offset;
                        return;
                    }
                    else if (index == 0)
                    {
                        extrude3d.BottomOffset -= offset;
                        return;
                    }
                    // 工作平面法向与偏移方向叉乘
                    var normal = (WorkPlane?.WorkPlane?.ZAxis ?? Vector3.ZAxis).Clone();
                    var dir3 = normal.Cross(offsetVec);
                    // 转换到物体局部坐标的直线
                    var line = new Line3d(movePoint.Clone().Add(dir3), movePoint);
                    var transform = eleB.Transform3d;
                    var line3 = line.ApplyMatrix4(transform.Matrix.Clone().Invert());
                    var line2 = line3.ToCurve2d() as Line2d;
                    // The profiles are copied, and the extrusion is updated by assigning the whole
                    // new list rather than editing its own profiles.
                    var profiles = extrude3d.Profile.Select(p=> new Profile2().Copy(p)).ToLcList();
                    for (int i = 0; i < profiles.Length; i++)
                    {
                        var profile = profiles[i];
                        var outLoop = profile.OutLoop;
                        for (int j = 0; j < outLoop.Curve2ds.Count; j++)
                        {
                            var curve = outLoop.Curve2ds[j];
                            var index1 = j;
                            if (curve is Line2d line1)
                            {
                                // An outline edge collinear with the mapped line, within 1E-4, is
                                // the face being moved. It is shifted by offset along v2, which is
                                // its direction turned a quarter turn clockwise; for example,
                                // direction (1,0) gives (0,-1).
                                if (Line2d.IsCollinear(line1, line2, 1E-4))
                                {
                                    var v1 = line1.Dir;
                                    var v2 = new Vector2(v1.Y, -v1.X);
                                    // Neighbour indices wrap around the loop. For example, for
                                    // edge 0 in a four-edge loop, before is 3 and after is 1.
                                    var before = index1 - 1;
                                    if (before < 0)
                                    {
                                        before = profile.OutLoop.Curve2ds.Count - 1;
                                    }
                                    var after = index1 + 1;
                                    if (after >= profile.OutLoop.Curve2ds.Count)
                                    {
                                        after = 0;
                                    }
                                    // 边界线
                                    var line4 = outLoop.Curve2ds.ElementAt(before) as Line2d;
                                    var line5 = outLoop.Curve2ds.ElementAt(after) as Line2d;
                                    if (line4 == null || line5 == null)
                                    {
                                        continue;
                                    }
                                    // The neighbouring edges are stretched so the loop stays
                                    // closed around the moved edge; an edge next to a non-line
                                    // is left as it is.
                                    var line6 = line4.Clone() as Line2d;
                                    line6.End.AddScaledVector(v2, offset);
                                    var line7 = line5.Clone() as Line2d;
                                    line7.Start.AddScaledVector(v2, offset);
                                    line1 = line1.Clone().Translate(v2.X * offset, v2.Y * offset) as Line2d;
                                    var list2 = outLoop.Curve2ds;
                                    list2[index1] = line1;
                                    list2[before] = line6;
                                    list2[after] = line7;
                                    // Only the first matching edge of each profile is moved,
                                    // because break leaves the edge loop while the profile loop
                                    // carries on.
                                    extrude3d.Profile = profiles;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// 角度尺寸标注
    /// </summary>
    public class LcAngularDimension3 : LcDimension3
    {
        public LcAngularDimension3()
        {
            Type = BuiltinElementType.LcAngularDimension3;
        }
    }

    /// <summary>
    /// 弧长尺寸标注
    /// </summary>
    public class LcArcLengthDimension3 : LcAngularDimension3
    {
        public LcArcLengthDimension3()
        {
            // Replaces the type set by the LcAngularDimension3 constructor, which runs first.
            Type = BuiltinElementType.LcArcLengthDimension3;
        }
    }
    /// <summary>
    /// 半径标注
    /// </summary>
    public class LcRadialDimension3 : LcDimension3
    {
        public LcRadialDimension3()
        {
            Type = BuiltinElementType.LcRadialDimension3;
        }
    }
    /// <summary>
    /// 点标注
    /// </summary>
    public class LcSpotDimension3 : LcDimension3
    {
        public LcSpotDimension3()
        {
            Type = BuiltinElementType.LcSpotDimension3;
        }
    }
}
