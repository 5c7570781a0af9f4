/*
 * Handles free 2D curve elements (LcCurve2d): it copies them under a transform, draws their curve
 * with the element's pen and finds object-snap points on them. Each CreateElement overload clones
 * the source and applies a matrix to the clone. That matrix is either given directly or built as a
 * scale from a base point. The clone then goes into the viewport's active element set, leaving the
 * source unchanged. GetOptionStrings is a static helper that splits a create step's option prompt
 * into a key string and option labels.
 */
using AlbeDor.Core.Elements;
using AlbeDor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System.Text.RegularExpressions;

namespace AlbeDor.Drawing.Actions
{
    public class Curve2dAction : ElementAction
    {
        protected Curve2dAction() { }
        public Curve2dAction(IDocumentEditor docEditor) : base(docEditor)
        {
            commandCtrl.WriteInfo("命令：Curve2d");
        }

        public override void Cancel()
        {
            base.Cancel();
        }

        public override void CreateElement(LcElement element, Matrix3 matrix)
        {
            var copyElement = (element as LcCurve2d).Clone();
            copyElement.ApplyMatrix(matrix);
            this.vportRt.ActiveElementSet.InsertElement(copyElement);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
        {
            var copyElement = (element as LcCurve2d).Clone() as LcCurve2d;
            var matrix = Matrix3.GetScale(scaleFactor, basePoint);
            copyElement.ApplyMatrix(matrix);
            this.vportRt.ActiveElementSet.InsertElement(copyElement);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            var copyElement = (element as LcCurve2d).Clone() as LcCurve2d;
            var matrix = Matrix3.GetScale(scaleVector, basePoint, element.BoundingBox);
            copyElement.ApplyMatrix(matrix);
            this.vportRt.ActiveElementSet.InsertElement(copyElement);
        }

        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var line = element as LcCurve2d;
            var style = GetDrawPen(element, true);
            canvas.DrawCurve(style, line.Curve, matrix);
        }
        public override void Draw(ThreeJs4Net.LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            // With no viewport attached, this overload draws nothing.
            if (this.vportRt == null) return;
            var line = element as LcCurve2d;
            var style = GetDrawPen(element, true);
            canvas.DrawCurve(style, line.Curve, offset);
        }

        public static List<string> GetOptionStrings(LcCreateStep step)
        {
            // The first pass keeps the text between the first '[' and the next ']', dropping every
            // '/'. The brackets are not appended, because setP is set only after the append check.
            bool setP = false;
            StringBuilder sb = new StringBuilder();
            foreach (char c in step.Options)
            {
                if (c == ']') break;
                if (setP)
                {
                    if (c == '/') continue;
                    sb.Append(c);
                }
                if (c == '[') setP = true;
            }
            string str = sb.ToString();

            List<string> options = new List<string>();
            string first = null;
            // first gathers every capital letter A to Z of that text, in order, and becomes the
            // first entry of the result.
            foreach (char c in str)
            {
                if (c <= 'Z' && c >= 'A')
                {
                    first += c;
                }
            }
            str.Trim();
            // Splitting after each ')' yields one item per option label, and the trailing empty
            // piece stops the loop. For example, "Pick [Arc(A)/Line(L)]" gives "Arc(A)Line(L)", so
            // the options are "AALL", "Arc(A)" and "Line(L)".
            var sub = Regex.Split(str, @"(?<=\))");
            options.Add(first);
            foreach (var item in sub)
            {
                if (item == "") break;
                options.Add(item);
            }
            return options;
        }

        public override SnapPointResult SnapPoint(SnapRuntime snapRt, LcElement element, Vector2 point, double maxDistance, bool IsReturn, Matrix3 matrix3)
        {
            SnapSettings settings = SnapSettings.Current;
            var snapRslt = new SnapPointResult() { Element = element };
            // While object snap is off nothing is searched, and the method returns null.
            if (settings.ObjectOn)
            {
                List<Vector2> perPoints = new List<Vector2>();
                // Perpendicular and extension candidate points are computed only when one of those
                // snap types is enabled.
                if (settings.PointType.Has(SnapPointType.Perpendicular)||settings.PointType.Has(SnapPointType.LineExtend))
                {
                    perPoints = GetPerPoints(matrix3);
                }

                // The search region is a square of side 2 × maxDistance centered on the cursor.
                var snapBox = new Box2().SetFromCenterAndSize(point, new Vector2(maxDistance * 2, maxDistance * 2)).ToPolygon();
                if (element.GetCurve() != null)
                {
                    (var snapType, var snapPoint) = element.GetCurve().SnapPoint(point, perPoints, maxDistance, settings.PointType, snapBox);
                    // The found point is cloned and transformed by matrix3. A null result stays
                    // null, which makes the method return null.
                    snapRslt.Point = snapPoint?.Clone().ApplyMatrix3(matrix3);
                    snapRslt.Type = snapType;
                    snapRslt.Curves.Add(new SnapRefCurve(snapType, element.GetCurve()));
                }
            }
            if (snapRslt.Point != null) return snapRslt;
            return null;
        }
    }
}
