/*
 * Creates stretch reference edges for grip stretching and draws them. A creation run either wraps
 * the curve of a single selected line, or asks the user for two points and builds a straight
 * segment between them. While the second point is being picked, DrawTemp previews the segment from
 * the stored first point to the live cursor position held by the point inputer. The stored points
 * and the inputer are instance state shared between ExecCreate and DrawTemp, and the inputer is
 * cleared on every exit path.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using System.Linq;
using AlbeDor.Runtime;
using System;
using AlbeDor.MathLib;
using ThreeJs4Net;
using Color = AlbeDor.MathLib.Color;
using Line2d = AlbeDor.MathLib.Line2d;

namespace AlbeDor.Drawing.Actions
{
    // 夹点拉伸的参照边
    public class StrechReferenceEdgeAction : ElementAction
    {
        public StrechReferenceEdgeAction() : base() { }
        public StrechReferenceEdgeAction(IDocumentEditor docEditor) : base(docEditor) { }

        /// <summary>
        /// Registers one shared instance under the built-in element type so the document can find
        /// this action when it draws and edits elements of that type.
        /// </summary>
        internal static void Initialize()
        {
            ElementActions.StrechReferenceEdge = new StrechReferenceEdgeAction();
            LcDocument.ElementActions.Add(BuiltinElementType.StrechReferenceEdge, ElementActions.StrechReferenceEdge);
        }

        /// <summary>
        /// Lives only for the length of ExecCreate and is set back to null on every return, which
        /// is why DrawTemp reads it with a null-conditional.
        /// </summary>
        PointInputer pointInputer { get; set; }

        /// <summary>
        /// Once this is set, DrawTemp treats it as the anchor of the rubber-band preview.
        /// </summary>
        Vector2 firstPoint { get; set; }
        Vector2 secondPoint { get; set; }

        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            pointInputer = new PointInputer(docEditor, null);

            var list = this.docRt.Action.SelectedElements;
            // The shortcut applies only when exactly one element is selected and that element is a
            // line: its curve is assigned to the new edge and no points are requested.
            if (list.Count() == 1 && list.FirstOrDefault() is LcLine ele)
            {
                StrechReferenceEdge domain_curve = new StrechReferenceEdge();
                domain_curve.Curve = ele.Curve;
                this.vportRt.ActiveElementSet.InsertElement(domain_curve);
                pointInputer = null;
                EndCreating();
                return;
            }

            InputResult InputResult;
            // A result with no point value that is not a cancel, such as non-point input, shows
            // the same prompt again rather than ending the command.
            do
            {
                pointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                InputResult = await pointInputer.Execute("指定第一个点:");
                // On cancel the action cancels itself and closes the creation session before
                // returning, so no edge is inserted.
                if (pointInputer.isCancelled)
                {
                    this.Cancel();
                    pointInputer = null;
                    EndCreating();
                    return;
                }
            } while (InputResult.ValueX == null);
            firstPoint = (Vector2)InputResult.ValueX;

            do
            {
                pointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                InputResult = await pointInputer.Execute("指定第二个点:");
                if (pointInputer.isCancelled)
                {
                    this.Cancel();
                    pointInputer = null;
                    EndCreating();
                    return;
                }
            } while (InputResult.ValueX == null);
            secondPoint = (Vector2)InputResult.ValueX;

            CreateEdge(firstPoint, secondPoint);
            pointInputer = null;
            EndCreating();
        }

        void CreateEdge(Vector2 fp, Vector2 sp)
        {
            StrechReferenceEdge strechReferenceEdge = new StrechReferenceEdge();

            strechReferenceEdge.Curve = new Line2d(fp, sp);
            this.vportRt.ActiveElementSet.InsertElement(strechReferenceEdge);
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            StrechReferenceEdge strechMove = element as StrechReferenceEdge;
            var pen = GetDrawPen(element);
            canvas.DrawCurve(pen, strechMove.Curve, matrix);
        }

        /// <summary>
        /// Turns the offset into a translation matrix and reuses the matrix overload, so both
        /// overloads draw in the same way.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            this.Draw(canvas, element, new Matrix3().MakeTranslation(offset.X, offset.Y));
        }


        public override void DrawTemp(LcCanvas2d canvas)
        {
            if (this.firstPoint != null)
            {
                Vector2 secondPoint = pointInputer?.InputP;
                var pen = this.GetAuxDrawPen();
                // With global offset on, the preview is shifted sideways by GlobalOffSetLength.
                // For a first point (0,0), a cursor at (10,0) and a length of 5, diry is (1,0) and
                // dirx is (0,1), so the offset line runs from (0,5) to (10,5).
                if (ViewportRuntime.IsGlobalOffSet)
                {
                    Vector2 diry = (secondPoint - firstPoint).Normalize();
                    Vector2 dirx = new Vector2(-diry.Y, diry.X);

                    // 绘制分量线

                    canvas.DrawLine(pen, firstPoint + dirx * ViewportRuntime.GlobalOffSetLength, secondPoint + dirx * ViewportRuntime.GlobalOffSetLength);
                    // Gray connectors join each picked point to its shifted copy, and the
                    // unshifted segment is also drawn in gray.
                    canvas.DrawLine(Constants.AuxGrayPaint, firstPoint, firstPoint + dirx * ViewportRuntime.GlobalOffSetLength);
                    canvas.DrawLine(Constants.AuxGrayPaint, secondPoint, secondPoint + dirx * ViewportRuntime.GlobalOffSetLength);
                    canvas.DrawLine(Constants.AuxGrayPaint, firstPoint, secondPoint);
                }
                else
                {

                    canvas.DrawLine(pen, firstPoint, secondPoint);
                }
            }
        }
    }
}
