/*
 * Describes one trim of a B-rep face loop, stored as indices into the owning Brep's tables
 * together with its type, iso status, parameter range and two separate reversal flags. Navigation
 * properties resolve those indices through the Brep reference and return null for a missing Brep
 * or a bad index. They are excluded from JSON, so only indices and flags are serialized. Two
 * vertex checks report whether the trim's endpoints match its edge's endpoints forward or swapped.
 * The seam and slit tests look for exactly one other trim in the same loop that uses the same
 * edge, then compare trim types and iso statuses.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib.Brep
{
    /// <summary>
    /// Boundary trim linking a face loop to the surface UV curve and 3D edge curve.
    /// </summary>
    public class BrepTrim
    {
        /// <summary>
        /// 当前Trim在Brep.Trims列表中的索引
        /// </summary>
        public int TrimIndex { get; set; } = -1;

        /// <summary>
        /// 当前Trim关联的UV曲线在Brep.Curve2dList中的索引
        /// </summary>
        public int TrimCurveIndex { get; set; } = -1;

        /// <summary>
        /// 当前Trim关联的3D边在Brep.Edges列表中的索引
        /// </summary>
        public int EdgeIndex { get; set; } = -1;

        /// <summary>
        /// 当前Trim所属的F (BrepFace) 在Brep.Faces列表中的索引
        /// </summary>
        public int FaceIndex { get; set; } = -1;

        /// <summary>
        /// 当前Trim所属的L (BrepLoop) 在Brep.Loops列表中的索引
        /// </summary>
        public int LoopIndex { get; set; } = -1;

        /// <summary>
        /// 起点顶点在Brep.Vertices列表中的索引
        /// </summary>
        public int StartVertexIndex { get; set; } = -1;

        /// <summary>
        /// 终点顶点在Brep.Vertices列表中的索引
        /// </summary>
        public int EndVertexIndex { get; set; } = -1;

        public BrepTrimType TrimType { get; set; }

        public BrepTrimIsoStatus IsoStatus { get; set; }

        /// <summary>
        /// 直接存储的参数坐标起点，不由Curve2d推导。
        /// </summary>
        public double ParameterStart { get; set; }

        /// <summary>
        /// 直接存储的参数坐标终点，不由Curve2d推导。
        /// </summary>
        public double ParameterEnd { get; set; }

        /// <summary>
        /// 参数坐标 trim 曲线自身的反向标志。
        /// </summary>
        public bool IsReversed { get; set; }

        /// <summary>
        /// 关联边相对于 trim 方向是否反向的独立标志，
        /// 与 IsReversed 分开存储。
        /// </summary>
        public bool ProxyCurveIsReversed { get; set; }

        /// <summary>
        /// ProxyCurveIsReversed 的查询别名，不参与序列化。
        /// </summary>
        [JsonIgnore]
        public bool TrimRunsOppositeEdge => ProxyCurveIsReversed;

        /// <summary>
        /// IsReversed 的查询别名，不参与序列化。
        /// </summary>
        [JsonIgnore]
        public bool TrimCurveIsReversed => IsReversed;

        /// <summary>
        /// 两个反向标志是否至少有一个为真。
        /// </summary>
        [JsonIgnore]
        public bool HasAnyReversalState => ProxyCurveIsReversed || IsReversed;

        /// <summary>
        /// This is not serialized, so after deserialization it must be set again before any
        /// navigation property can return something other than null.
        /// </summary>
        [JsonIgnore]
        public Brep Brep { get; set; }

        /// <summary>
        /// An index of -1, or one past the table's end (for example 3 with two edges), gives null.
        /// </summary>
        [JsonIgnore]
        public BrepEdge Edge => GetByIndex(Brep?.Edges, EdgeIndex);

        [JsonIgnore]
        public BrepFace Face => GetByIndex(Brep?.Faces, FaceIndex);

        [JsonIgnore]
        public BrepLoop Loop => GetByIndex(Brep?.Loops, LoopIndex);

        [JsonIgnore]
        public Curve2d TrimCurve => GetByIndex(Brep?.Curve2dList, TrimCurveIndex);

        [JsonIgnore]
        public BrepVertex StartVertex => GetByIndex(Brep?.Vertices, StartVertexIndex);

        [JsonIgnore]
        public BrepVertex EndVertex => GetByIndex(Brep?.Vertices, EndVertexIndex);

        /// <summary>
        /// 判断trim的起止顶点与其关联3D边的起止顶点是否按同一方向对应。
        /// </summary>
        public bool EndpointsRunSameDirectionAsEdge()
        {
            // Uses a fixed tolerance of 1e-8.
            return EndpointsRunSameDirectionAsEdge(1e-8);
        }

        public bool EndpointsRunSameDirectionAsEdge(double tolerance)
        {
            var edge = Edge;
            // If any of the four endpoints cannot be resolved, the answer is false, just as for a
            // mismatch.
            if (edge?.StartVertex == null || edge.EndVertex == null ||
                StartVertex == null || EndVertex == null)
            {
                return false;
            }

            // A zero or negative tolerance is replaced by 1e-8.
            double trimTolerance = tolerance > 0 ? tolerance : 1e-8;
            // On a closed edge whose start and end vertices coincide, this test and the
            // opposite-direction test can both be true.
            return StartVertex.Equals(edge.StartVertex, trimTolerance) &&
                   EndVertex.Equals(edge.EndVertex, trimTolerance);
        }

        /// <summary>
        /// 判断trim的起止顶点与其关联3D边的起止顶点是否相互交换。
        ///
        /// 该方法只比较顶点，不比较IsReversed,
        /// ProxyCurveIsReversed或ParameterStart/ParameterEnd。
        /// </summary>
        public bool EndpointsRunOppositeDirectionToEdge()
        {
            return EndpointsRunOppositeDirectionToEdge(1e-8);
        }

        public bool EndpointsRunOppositeDirectionToEdge(double tolerance)
        {
            var edge = Edge;
            if (edge?.StartVertex == null || edge.EndVertex == null ||
                StartVertex == null || EndVertex == null)
            {
                return false;
            }

            double trimTolerance = tolerance > 0 ? tolerance : 1e-8;
            // Crossed comparison: the trim's start is checked against the edge's end, and the
            // trim's end against the edge's start.
            return StartVertex.Equals(edge.EndVertex, trimTolerance) &&
                   EndVertex.Equals(edge.StartVertex, trimTolerance);
        }

        /// <summary>
        /// West and East boundary trims count as constant-U along with IsoU.
        /// </summary>
        [JsonIgnore]
        public bool IsIsoUConstant =>
            IsoStatus == BrepTrimIsoStatus.IsoU ||
            IsoStatus == BrepTrimIsoStatus.West ||
            IsoStatus == BrepTrimIsoStatus.East;

        /// <summary>
        /// South and North boundary trims count as constant-V along with IsoV.
        /// </summary>
        [JsonIgnore]
        public bool IsIsoVConstant =>
            IsoStatus == BrepTrimIsoStatus.IsoV ||
            IsoStatus == BrepTrimIsoStatus.South ||
            IsoStatus == BrepTrimIsoStatus.North;

        [JsonIgnore]
        public bool IsSingular => TrimType == BrepTrimType.Singular;

        /// <summary>
        /// A seam needs a Seam trim on a parameter-domain side, paired with exactly one other Seam
        /// trim of the same loop and edge on the opposite side. For example, West pairs with East
        /// and South with North.
        /// </summary>
        [JsonIgnore]
        public bool IsSeam =>
            TrimType == BrepTrimType.Seam &&
            IsCardinalIsoStatus(IsoStatus) &&
            TryGetSameLoopEdgePartner(out var partner) &&
            partner.TrimType == BrepTrimType.Seam &&
            AreOppositeCardinalIsoStatuses(IsoStatus, partner.IsoStatus);

        /// <summary>
        /// A slit is a Seam trim with an interior iso status (None, IsoU, IsoV or IsoBoth) whose
        /// unique same-edge partner in the loop has the identical status.
        /// </summary>
        [JsonIgnore]
        public bool IsSlit =>
            TrimType == BrepTrimType.Seam &&
            IsInteriorIsoStatus(IsoStatus) &&
            TryGetSameLoopEdgePartner(out var partner) &&
            partner.TrimType == BrepTrimType.Seam &&
            partner.IsoStatus == IsoStatus;

        /// <summary>
        /// Every stored field is copied, and the copy keeps the same Brep, so its navigation
        /// properties resolve against the same tables.
        /// </summary>
        public BrepTrim Clone()
        {
            return new BrepTrim
            {
                TrimIndex = TrimIndex,
                TrimCurveIndex = TrimCurveIndex,
                EdgeIndex = EdgeIndex,
                FaceIndex = FaceIndex,
                LoopIndex = LoopIndex,
                StartVertexIndex = StartVertexIndex,
                EndVertexIndex = EndVertexIndex,
                TrimType = TrimType,
                IsoStatus = IsoStatus,
                ParameterStart = ParameterStart,
                ParameterEnd = ParameterEnd,
                IsReversed = IsReversed,
                ProxyCurveIsReversed = ProxyCurveIsReversed,
                Brep = Brep
            };
        }

        private bool TryGetSameLoopEdgePartner(out BrepTrim partner)
        {
            partner = null;
            // Unset loop or edge indices (below zero) or a missing trim table mean there can be no
            // partner.
            if (Brep?.Trims == null || LoopIndex < 0 || EdgeIndex < 0)
                return false;

            foreach (var trim in Brep.Trims)
            {
                // The trim itself is recognised by TrimIndex, so any other trim carrying the same
                // TrimIndex is skipped too.
                if (trim == null || trim.TrimIndex == TrimIndex)
                    continue;

                if (trim.LoopIndex == LoopIndex && trim.EdgeIndex == EdgeIndex)
                {
                    // A second match makes the pair ambiguous, so the search fails. Only an edge
                    // used by exactly two trims of the loop yields a partner.
                    if (partner != null)
                    {
                        partner = null;
                        return false;
                    }

                    partner = trim;
                }
            }

            return partner != null;
        }

        private static bool IsCardinalIsoStatus(BrepTrimIsoStatus isoStatus)
        {
            return isoStatus == BrepTrimIsoStatus.West ||
                   isoStatus == BrepTrimIsoStatus.South ||
                   isoStatus == BrepTrimIsoStatus.East ||
                   isoStatus == BrepTrimIsoStatus.North;
        }

        private static bool IsInteriorIsoStatus(BrepTrimIsoStatus isoStatus)
        {
            return isoStatus == BrepTrimIsoStatus.None ||
                   isoStatus == BrepTrimIsoStatus.IsoU ||
                   isoStatus == BrepTrimIsoStatus.IsoV ||
                   isoStatus == BrepTrimIsoStatus.IsoBoth;
        }

        private static bool AreOppositeCardinalIsoStatuses(BrepTrimIsoStatus first, BrepTrimIsoStatus second)
        {
            return (first == BrepTrimIsoStatus.West && second == BrepTrimIsoStatus.East) ||
                   (first == BrepTrimIsoStatus.East && second == BrepTrimIsoStatus.West) ||
                   (first == BrepTrimIsoStatus.South && second == BrepTrimIsoStatus.North) ||
                   (first == BrepTrimIsoStatus.North && second == BrepTrimIsoStatus.South);
        }

        /// <summary>
        /// Read a table item by index.
        ///
        /// Negative or out-of-range indexes, or a missing table, return null.
        /// </summary>
        private static T GetByIndex<T>(IReadOnlyList<T> list, int index) where T : class
        {
            if (list == null || index < 0 || index >= list.Count)
                return null;

            return list[index];
        }
    }
}
