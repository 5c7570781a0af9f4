/*
 * Implements an aligned dimension that moves or reshapes the measured elements when its value is
 * edited. SetParamValue compares reference driver priority to decide which side moves. With one
 * segment it translates element B along the dimension line, or calls adi when both references are
 * on the same element, and then lengthens the dimension curve on the moved side. With several
 * segments it walks them from the driving end, adding up offsets and translating each following
 * element. adi edits an extrusion's top or bottom offset, or shifts the matching edge of its
 * profile.
 */
using AlbeDor.MathLib;
using System;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 不带箭头的对齐标注
    /// </summary>
    public class LcAlignmentDimension3 : LcDimension3
    {
        public LcAlignmentDimension3()
        {
            Type = BuiltinElementType.LcAlignmentDimension3;
        }

        /// <summary>
        /// 设置参数化值
        /// </summary>
        /// <param name="value">参数化值</param>
        public override void SetParamValue(double value)
        {
            // Curve is used as a Line3d, and dir is the direction every move below is built from.
            var line = Curve as Line3d;
            var dir = line.Dir;

            // A null or single-entry Segments list takes the single-value path.
            if ((Segments?.Count ?? 0) <= 1)
            {
                base.SetParamValue(value);

                var refA = ReferenceArray[0];
                var refB = ReferenceArray[1];
                // exchange stays true when no swap happens. After a swap (refA ranks lower), refB
                // is the original first reference, and the code below moves the line's start
                // instead of its end.
                bool exchange = true;
                if (LcReference.CompareDriverpriority(refA, refB) < 0)
                {
                    exchange = false;
                    var temp = refA; refA = refB; refB = temp;
                }
                var eleA = refA.Ele as IElement3d;
                var eleB = refB.Ele as IElement3d;

                // For example, line length 1000 and value 1200 give offset 200, while value 800
                // gives -200.
                double offset = value - line.Length;

                // A change within 1e-8 leaves the elements and the curve untouched, although
                // base.SetParamValue has already run.
                if (MathEx.FloatEQ(offset, 0, 1e-8)) { return; }

                var offsetVec = dir.Clone().SetLength(offset);

                if (eleA != eleB)
                {
                    //对于单值标注，移动构件B来达到对齐，然后更新标注的参数化值
                    //移动构件B
                    // B on the start side moves against the dimension direction, as the line's
                    // start does below.
                    var moveVec = exchange ? offsetVec : -offsetVec;
                    // The translated copy of the transform is assigned back through the
                    // Transform3d setter.
                    eleB.Transform3d = eleB.Transform3d.Clone().Translate(moveVec.X, moveVec.Y, moveVec.Z);
                }
                else
                {
                    // movePoint is the line end on the moved side, End without a swap and Start
                    // after one. adi uses it to find the matching face on the element.
                    var movePoint = exchange ? line.End : line.Start;
                    adi(eleA, refA, eleB, refB, offset, offsetVec, movePoint);
                }

                // Rebuilds the line on a clone so its length changes by offset. With Start
                // (0,0,0), End (1000,0,0) and offset 200, End becomes (1200,0,0), or, after a
                // swap, Start becomes (-200,0,0).
                var dimCurve = line.Clone();
                if (exchange)
                {
                    dimCurve.End.Add(offsetVec);
                }
                else
                {
                    dimCurve.Start.Add(-offsetVec);
                }

                Curve = dimCurve;
                return;
            }

            //多段标注
            LcDimensionSegement[] segments;
            LcReference[] references;
            // Walks from the higher-priority end. If the first reference outranks the last, stored
            // order is kept; otherwise, including ties, both arrays are reversed and dir is
            // negated so moves still point away from the fixed end.
            if (LcReference.CompareDriverpriority(ReferenceArray[0], ReferenceArray.Last()) > 0)
            {
                segments = Segments.ToArray();
                references = ReferenceArray.ToArray();
            }
            else
            {
                segments = Enumerable.Reverse(Segments).ToArray();
                references = Enumerable.Reverse(ReferenceArray).ToArray();
                dir.Negate();
            }

            // Offsets add up because moving one element shifts everything after it. With value 500
            // and segment values 400 and 600, segment 0 adds 100 and references[1] moves 100.
            // Segment 1 adds -100, so the total is 0 and references[2] is not moved.
            double totalOffset = 0;
            for (int i = 0; i < segments.Length; i++)
            {
                var segment = segments[i];
                totalOffset += value - segment.Value;
                if (totalOffset != 0)
                {
                    // Segment i lies between references[i] and references[i+1], so the reference
                    // array needs at least one more entry than segments.
                    var preRef = references[i];
                    var nextRef = references[i + 1];
                    var preEle = preRef.Ele as IElement3d;
                    var nextEle = nextRef.Ele as IElement3d;
                    var moveVec = dir.Clone().SetLength(totalOffset);
                    // When both ends are the same element nothing moves, and the segment value
                    // keeps its old number.
                    if (preEle != nextEle)
                    {
                        nextEle.Transform3d = nextEle.Transform3d.Translate(moveVec.X, moveVec.Y, moveVec.Z);
                        segment.Value = value;
                    }
                }
            }
        }

        protected override void OnReferenceChanged(LcReference reference)
        {
            base.OnReferenceChanged(reference);
        }

        /// <summary>
        /// 设计调整
        /// 背景：改动B构件，无法改动A构建，移动的方向不对
        /// </summary>
        /// <param name="refA"></param>
        /// <param name="eleB"></param>
        /// <param name="offsetVec"></param>
        private void adi(IElement3d eleA, LcReference refA, IElement3d eleB, LcReference refB, double offset, Vector3 offsetVec, Vector3 movePoint)
        {
            //1、先判断条件，如果eleA是一个柱子，而B是一个面，那么一般而言标注的是柱子的边界和面的距离，那么我们可以按照面的方向来直接修正A边界值，而不移动面
            //2、如果是对象的两个点之间的距离，那么他们都是一个正方体，那么我们修改正方体的长度，不要产生尺寸变更

            if (eleA is LcExtrude3d elea)
            {
                // Only surface references on an extrusion are adjusted; any other combination
                // leaves the elements unchanged.
                if (refB.EleRefType == ElementReferenceType.REFERENCE_TYPE_SURFACE)
                {
                    // The face index is the second-to-last colon-separated field of refB's
                    // StableRepresentation.
                    var array = refB.StableRepresentation.Split(':');
                    var index = int.Parse(Enumerable.Reverse(array).ElementAt(1));
                    //1
                    if (index == 1)
                    {
                        // Index 1 adds offset to TopOffset and index 0 subtracts it from
                        // BottomOffset. Any other index is handled as a side face by editing the
                        // profile.
                        elea.TopOffset += offset;
                    }
                    else if (index == 0) //2
                    {
                        elea.BottomOffset -= offset;
                    }
                    else //3
                    {
                        //提取平面的法线
                        var workPlaneNormal = WorkPlane?.WorkPlane?.ZAxis ?? Vector3.ZAxis;
                        var workPlaneNormalClone = workPlaneNormal.Clone();
                        //获取平面法线和方向向量的法线
                        var lineOnB = new Line3d(movePoint.Clone().Add(workPlaneNormalClone.Cross(offsetVec)), movePoint).ApplyMatrix4(eleB.Transform3d.Matrix.Clone().Invert());
                        var lineOnB2 = lineOnB.ToCurve2d() as Line2d;

                        // The edit is made on copies of the profiles and applied by assigning the
                        // new list to elea.Profile.
                        var profiles = elea.Profile.Select(p => new Profile2().Copy(p)).ToLcList();

                        for (int i = 0; i < profiles.Length; i++)
                        {
                            Profile2 profile = profiles[i];
                            var targetLoop = profile.OutLoop;
                            for (int j = 0; j < targetLoop.Curve2ds.Count; j++)
                            {
                                var line = targetLoop.Curve2ds[j];
                                var currentIndex = j;
                                if (line is not Line2d lineIns)
                                {
                                    continue;
                                }

                                // An outer-loop edge collinear with that line, within tolerance
                                // 0.0001, is taken as the dimensioned face. It is shifted by
                                // offset along outDir, which is Dir rotated by -90°, and its
                                // neighbours are found with wrap-around at the loop ends.
                                if (Line2d.IsCollinear(lineIns, lineOnB2, 0.0001))
                                {
                                    var dir = lineIns.Dir;
                                    var outDir = new Vector2(dir.Y, -dir.X);
                                    var preIndex = currentIndex - 1;
                                    if (preIndex < 0)
                                    {
                                        preIndex = profile.OutLoop.Curve2ds.Count - 1;
                                    }

                                    var nextIndex = currentIndex + 1;
                                    if (nextIndex >= profile.OutLoop.Curve2ds.Count)
                                    {
                                        nextIndex = 0;
                                    }

                                    var preLine = targetLoop.Curve2ds.ElementAt(preIndex) as Line2d;
                                    var nextLine = targetLoop.Curve2ds.ElementAt(nextIndex) as Line2d;
                                    // If either neighbour is not a straight line, this edge is
                                    // left unchanged and the scan continues.
                                    if (preLine == null || nextLine == null)
                                    {
                                        continue;
                                    }

                                    //extend
                                    var preClone = preLine.Clone() as Line2d;
                                    // For an edge along +X, outDir is (0,-1), so offset 50 moves
                                    // the edge 50 toward -Y. The previous edge's end and the next
                                    // edge's start move the same amount, keeping the loop closed.
                                    preClone.End.AddScaledVector(outDir, offset);
                                    var nextClone = nextLine.Clone() as Line2d;
                                    nextClone.Start.AddScaledVector(outDir, offset);
                                    var lineClone = lineIns.Clone().Translate(outDir.X * offset, outDir.Y * offset) as Line2d;
                                    var outLoop = targetLoop.Curve2ds;
                                    outLoop[currentIndex] = lineClone;
                                    outLoop[preIndex] = preClone;
                                    outLoop[nextIndex] = nextClone;
                                    // break stops after the first matching edge in this profile,
                                    // but the remaining profiles are still scanned.
                                    elea.Profile = profiles;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
