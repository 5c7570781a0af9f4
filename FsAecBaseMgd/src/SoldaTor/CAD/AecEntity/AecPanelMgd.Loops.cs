using System;
using Autodesk.AutoCAD.Geometry;

namespace SoldaTor.CAD.AecEntity
{
    public partial class AecPanelMgd
    {
        /// <summary>
        /// Checks the input, then hands the points and bulges to the native outer loop. The result
        /// names the first check that failed; NativeRejected when the native side refused it.
        /// </summary>
        public BoundarySetResultMgd TrySetOuterLoopFromPointsWithBulges(Point2dCollection points, double[] bulges)
        {
            return SetLoopFromPoints(-1, points, bulges);
        }

        /// <summary>
        /// Same checks as TrySetOuterLoopFromPointsWithBulges; a negative index gives InvalidIndex.
        /// </summary>
        public BoundarySetResultMgd TrySetLoopFromPointsWithBulgesAt(int nIndex, Point2dCollection points, double[] bulges)
        {
            if (nIndex < 0)
                return BoundarySetResultMgd.InvalidIndex;
            return SetLoopFromPoints(nIndex, points, bulges);
        }

        /// <summary>
        /// The panel's real length and width, for roofs drawn in projection or as true slope size;
        /// Status tells why there are none.
        /// </summary>
        public unsafe PanelActualDimensionsMgd GetActualDimensions()
        {
            PanelActualDimensionsMgd dimensions;
            NativeWrapper.AecPanel_GetActualDimensions(this.GetImpObj(), &dimensions);
            GC.KeepAlive(this);
            return dimensions;
        }

        /// <summary>
        /// nIndex -1 is the outer loop. Straight edges need 3 points, any arc allows 2; one bulge per
        /// point.
        /// </summary>
        private unsafe BoundarySetResultMgd SetLoopFromPoints(int nIndex, Point2dCollection points, double[] bulges)
        {
            if (points == null)
                return BoundarySetResultMgd.NullInput;
            if (points.Count == 0)
                return BoundarySetResultMgd.EmptyPoints;
            if (points.Count < (HasBulge(bulges) ? 2 : 3))
                return BoundarySetResultMgd.InvalidPointCount;
            if (bulges == null || bulges.Length != points.Count)
                return BoundarySetResultMgd.BulgeCountMismatch;

            var coordinates = new double[points.Count * 2];
            for (int i = 0; i < points.Count; i++)
            {
                coordinates[2 * i] = points[i].X;
                coordinates[2 * i + 1] = points[i].Y;
            }
            bool accepted;
            fixed (double* pCoordinates = coordinates)
            fixed (double* pBulges = bulges)
            {
                accepted = nIndex < 0
                    ? NativeWrapper.AecPanel_SetOuterLoopFromPoints(this.GetImpObj(), (AcGePoint2d*)pCoordinates, pBulges, points.Count)
                    : NativeWrapper.AecPanel_SetLoopFromPointsAt(this.GetImpObj(), nIndex, (AcGePoint2d*)pCoordinates, pBulges, points.Count);
            }
            GC.KeepAlive(this);
            return accepted ? BoundarySetResultMgd.Success : BoundarySetResultMgd.NativeRejected;
        }
    }
}
