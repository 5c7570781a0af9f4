/*
 * Holds a point-by-point dimension: a chain of DimPoints, a DimLinePoint and per-segment labels.
 * DimTexts[i] labels the segment from DimPoints[i] to DimPoints[i + 1], and IsDefaultTexts runs
 * parallel to DimTexts. ApplyMatrix and Translate change the stored points and texts in place.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    public class PointByPointData : DimData
    {
        public Vector2 DimLinePoint;
        /// <summary>
        /// DimTexts may hold at most DimPoints.Count - 1 entries, since ApplyMatrix reads
        /// DimPoints[i + 1] for a text index i.
        /// </summary>
        public List<Vector2> DimPoints;
        public List<LcText> DimTexts;
        public List<bool> IsDefaultTexts;
        public List<bool> IsDefaultTextStrings;
        
        public PointByPointData()
        {
        }
        /// <summary>
        /// Clones the points, line point and texts into new lists; the flag lists go through their
        /// Clone extension.
        /// </summary>
        public PointByPointData Clone()
        {
            PointByPointData newData = new PointByPointData();

            newData.DimPoints = new List<Vector2>();
            DimPoints.ForEach(p => newData.DimPoints.Add(p.Clone()));
            newData.DimLinePoint = DimLinePoint.Clone();
            newData.DimTexts = new List<LcText>();
            DimTexts.ForEach(t => newData.DimTexts.Add(t.Clone() as LcText));
            newData.IsDefaultTexts = IsDefaultTexts.Clone();
            newData.IsDefaultTextStrings = IsDefaultTextStrings.Clone();

            return newData;
        }
        public PointByPointData ShallowClone()
        {
            PointByPointData newData = new PointByPointData();

            newData.DimPoints = new List<Vector2>();
            DimPoints.ForEach(p => newData.DimPoints.Add(p.Clone()));
            newData.DimLinePoint = DimLinePoint.Clone();
            // Unlike Clone, this shares the texts and both flag lists with the source, so editing
            // a text through either object changes both.
            newData.DimTexts = DimTexts;
            newData.IsDefaultTexts = IsDefaultTexts;
            newData.IsDefaultTextStrings = IsDefaultTextStrings;

            return newData;
        }
        public override DimData ApplyMatrix(Matrix3 matrix3)
        {

            Vector2 offset = new Vector2();
            for (int i = 0; i < DimTexts.Count; i++)
            {
                if (IsDefaultTexts[i])
                {
                    // Takes the first default text's offset from its segment midpoint, minus the
                    // line point's offset from the first point. It stays new Vector2() when no
                    // text is default.
                    offset = DimTexts[i].Location - (DimPoints[i] + DimPoints[i + 1]) / 2 -(DimLinePoint - DimPoints[0]);
                    break;
                }
            }

            // A transform counts as mirroring when it moves the first-to-last angle into or out of
            // [π/2, 3π/2). Example: (0,0),(10,0) mirrored across the Y axis becomes (0,0),(-10,0),
            // so the angle goes from 0 to π and isMirror is true.
            var restAngle = (DimPoints.Last() - DimPoints.First()).Angle();
            bool restDirection = restAngle >= Math.PI / 2 && restAngle < 1.5 * Math.PI;

            // Points are transformed in place, and the method returns this rather than a copy.
            DimPoints.ForEach(p => p.ApplyMatrix3(matrix3));
            DimLinePoint.ApplyMatrix3(matrix3);
            var currentAngle = (DimPoints.Last() - DimPoints.First()).Angle();
          
            bool currentDirection = currentAngle >= Math.PI / 2 && currentAngle < 1.5 * Math.PI;
            
            bool isMirror = restDirection != currentDirection;

            // Subtracting the transformed origin removes the matrix's translation, so the offset
            // is mapped as a direction only.
            offset = offset.ApplyMatrix3(matrix3) - new Vector2().ApplyMatrix3(matrix3);
            matrix3.GetScale(out double scaleX, out double scaleY);
            for (int i = 0; i < DimTexts.Count; i++)
            {
                var t = DimTexts[i];

                t.ApplyMatrix(matrix3);
                if (isMirror)
                {
                    // A mirrored text is turned by 180° and moved back by twice the transformed
                    // offset.
                    t.Rotation -= 180;
                    t.Location -= 2*offset;
                }
            }

            return this;
        }
        public override void Translate(Vector2 vec)
        {
            // Translates in place, including each text's location.
            DimPoints.ForEach(p => p.Add(vec));
            DimLinePoint.Add(vec);
            DimTexts.ForEach(t => t.Location += vec);
        }

        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            base.Scale(scaleFactor, matrix3);
        }
    }
}
