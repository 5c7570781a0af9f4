/*
 * Draws view elements as shaded regions with outlined boundaries, and registers that drawing for
 * the view element type. Initilize stores one shared instance in ElementActions and in the
 * document's action table. The offset overload of Draw turns the offset into a translation matrix
 * and hands it to the matrix overload, which does all of the painting.
 */
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions;

public class LcViewElementAction : ElementAction
{
    internal static void Initilize()
    {
        ElementActions.LcViewElement = new LcViewElementAction();
        LcDocument.ElementActions.Add(BuiltinElementType.ViewElement, ElementActions.LcViewElement);
    }

    public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
    {
        var viewelement = element as LcViewElement;
        var fillPen = GetPaint(
            docRt,
            (uint)AppRuntime.Preferences.Display.ViewEleColor,
            60,
            null,
            1,
            false,
            RenderByBlockEnum.None);

        var drawPen = GetPaint(
            docRt,
            (uint)AppRuntime.Preferences.Display.ViewEleEdgeColor,
            0,
            null,
            1,
            true,
            RenderByBlockEnum.None);

        //遍历区和洞
        for (int i = 0; i < viewelement.Regions.Count; i++)
        {
            //绘制填充图案
            var region = viewelement.Regions[i];
            Polyline2d poly = new Polyline2d();
            poly.Curve2ds = region.Outloop;
            var paths = region.Innerloops.Select(
                (l) => new Polyline2d() { Curve2ds = l }).ToArray();
            // Each inner loop goes in as its own path beside the outer polyline, so holes stay out
            // of the fill. The outline calls that follow then stroke the outer loop and every
            // inner loop with the edge paint.
            canvas.DrawShapes(fillPen, poly, paths, matrix);
            //绘制外环
            canvas.DrawCurves(drawPen, region.Outloop, matrix);
            for (int j = 0; j < region.Innerloops.Count; j++)
            {
                //绘制洞
                canvas.DrawCurves(drawPen, region.Innerloops[j], matrix);
            }
        }
    }

    public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
    {
        //计算出矩阵
        Draw(canvas, element, new Matrix3().MakeTranslation(offset.X, offset.Y));
    }
}
