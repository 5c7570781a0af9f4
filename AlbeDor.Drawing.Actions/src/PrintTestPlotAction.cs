/*
 * Draws a fixed test sheet into the active viewport and also gives text elements their editor
 * behaviour. ExecCreate opens a creation session, adds two nested four-line frames, an inner
 * closed polyline frame and a small cross, then closes the session. Each frame is built from four
 * corner points, with the last edge wrapping back to the first corner. The remaining methods build
 * a paint from a text's style, insert transformed clones of a text, and give a text one grip at
 * its location.
 */
using AlbeDor.Core;
using AlbeDor.Core.Text;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Drawing;
using System;
using System.Collections.Generic;
using ThreeJs4Net;
using Flee.CalcEngine;

namespace AlbeDor.Drawing.Actions
{
    public class PrintTestPlotAction : ElementAction
    {
        protected PrintTestPlotAction() : base() { }
        public PrintTestPlotAction(IDocumentEditor docEditor) : base(docEditor)
        {
            // Only the constructor that takes an editor writes the command prompt; the protected
            // parameterless one writes nothing.
            this.commandCtrl.WriteInfo("命令：preview");
        }

        internal static void Initilize()
        {
        }



        public async void ExecCreate(string[] args = null)
        {
            // The creation session must be open before any element is inserted, and EndCreating at
            // the end closes it.
            await StartCreating();

            // The outer frame is 220 by 307 units with one corner at the origin.
            Vector2[] points = new Vector2[] {
                new Vector2(0, 0),
                new Vector2(220, 0),
                new Vector2(220, 307),
                new Vector2(0, 307)
            };
            MakeRect(points);
            // Each frame is inset 5 units from the one before, from 5..215 by 5..302 to 10..210 by
            // 10..297, so all three share equal margins.
            Vector2[] points1 = new Vector2[] {
                new Vector2(5, 5),
                new Vector2(215, 5),
                new Vector2(215, 302),
                new Vector2(5, 302)
            };
            MakeRect(points1);
            Vector2[] points2 = new Vector2[] {
                new Vector2(10, 10),
                new Vector2(210, 10),
                new Vector2(210, 297),
                new Vector2(10, 297)
            };
            MakePolylineRect(points2);
            // The cross is placed relative to the inner frame's corner at (10,10); see MakeCross
            // for the resulting coordinates.
            MakeCross(50);
            // This line from (0,0) to (10,0) is clipped against a 10 by 10 square centred on the
            // origin, whose four segments run corner to corner in order so that the loop closes.
            Line2d line2d = new Line2d(new Vector2(0, 0), new Vector2(10, 0));
            Polyline2d contour = new Polyline2d();
            contour.Curve2ds =new  List<Curve2d>();
            contour.Curve2ds.Add(new Line2d(new Vector2(-5,5),new Vector2(5,5)));
            contour.Curve2ds.Add(new Line2d(new Vector2(5, 5), new Vector2(5, -5)));
            contour.Curve2ds.Add(new Line2d(new Vector2(5, -5), new Vector2(-5, -5)));
            contour.Curve2ds.Add(new Line2d(new Vector2(-5, -5), new Vector2(-5, 5)));

            ClipRegion clipRegion0 = new ClipRegion(contour,true);
            line2d.ApplyClipregion(clipRegion0);

            EndCreating();
        }

        /// <summary>
        /// Unlike the other helpers, this one inserts into the document's model space rather than
        /// the viewport element set. It then registers the text under the active text style and
        /// clears the selection.
        /// </summary>
        private void MakeText(Vector2 pos, float rotation, string str, float height)
        {
            LcDocument doc = docRt.Document;
            //创建LcText的元素对象
            LcText text = doc.CreateObject<LcText>();
            text.Location = pos;
            text.Rotation = rotation;
            text.TextString = str;
            text.WidthFactor = 1;
            text.Oblique = 0;
            text.Height = height;
            text.Initilize(docRt.Document);
            doc.ModelSpace.InsertElement(text);
            //使用文字样式
            docRt.Document.UsingTextStyles[docRt.Document.ActiveTextStyle].Add(text);
            //清除选择状态
            docRt.Action.ClearSelects();
        }
        /// <summary>
        /// Uses exactly the first four points, and edge i runs to (i+1)%4, so i=3 gives j=0 and
        /// closes the rectangle. An empty width leaves the line weight unset.
        /// </summary>
        private void MakeRect(Vector2[] points,string width = "")
        {
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                LcLine line = new LcLine(points[i], points[j]);
                if(width.Length > 0)
                {
                    line.LineWeight = width;
                }
                line.Initilize(docRt.Document);
                vportRt.ActiveElementSet.InsertElement(line);
            }
        }
        /// <summary>
        /// Builds the same four edges as MakeRect, but as Line2d segments inside one closed
        /// polyline element instead of four separate lines.
        /// </summary>
        private void MakePolylineRect(Vector2[] points, string width = "")
        {
            
            List<Curve2d> lpcs = new List<Curve2d>();
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                Line2d l1 = new Line2d();
                l1.Start = points[i];
                l1.End = points[j];
                lpcs.Add(l1);
            }
            LcPolyLine pline = new LcPolyLine();
            if (width.Length > 0)
            {
                pline.LineWeight = width;
            }
            pline.IsClosed = true;
            pline.Curve2ds = lpcs.ToLcListCurve();
            pline.Initilize(docRt.Document);
            vportRt.ActiveElementSet.InsertElement(pline);
        }
        /// <summary>
        /// With length 50, half is 25 and len is 75, giving a horizontal line from (35,60) to
        /// (85,60) and a vertical one from (60,35) to (60,85). Both are 50 long and cross at
        /// (60,60).
        /// </summary>
        private void MakeCross(double length)
        {
            double half = length/2;
            double len = length + half;
            LcLine lcLine = new LcLine(new Vector2(10 + half, 10 + length), new Vector2(10 + len, 10 + length));
            lcLine.Initilize(docRt.Document);
            vportRt.ActiveElementSet.InsertElement(lcLine);
            LcLine lcLine2 = new LcLine(new Vector2(10 + length, 10 + half), new Vector2(10 + length, 10 + len));
            lcLine2.Initilize(docRt.Document);
            vportRt.ActiveElementSet.InsertElement(lcLine2);
        }
        #region 给定文字，获取文字字体高宽距离旋转oblique等信息，构造显示样式
        /// <summary>
        /// 给定文字，获取文字字体高宽距离旋转oblique等信息，构造显示样式
        /// </summary>
        public static LcTextPaint GetPaint(LcText txtEle)
        {
            // The style is looked up by the text's style name, and its font and big-font files
            // become the paint's two font names.
            LcTextStyle textStyle = txtEle.Document.TextStyles.GetTextStyleByName(txtEle.TextStyleName);

            LcTextPaint pdwPaint = new LcTextPaint();
            pdwPaint.Color = new Color(0xffffff, -1, -1, 1);
            pdwPaint.FontName = textStyle.FontFileName;
            pdwPaint.FontName2 = textStyle.BigFontFileName;
            pdwPaint.Size = txtEle.Height;
            // The word spacing is one tenth of the text height, so a height of 2.5 gives 0.25.
            pdwPaint.WordSpace = txtEle.Height / 10;
            pdwPaint.Position = txtEle.Location;
            pdwPaint.Rotation = txtEle.Rotation;
            pdwPaint.Oblique = txtEle.Oblique;
            pdwPaint.WidthFactor = txtEle.WidthFactor;
            return pdwPaint;
        }
        #endregion
        #region 函数：给定元素缩放/复制出来，然后将其插入视图中
        /// <summary>
        /// Each overload transforms a clone and inserts it, leaving the source element as it was.
        /// </summary>
        public override void CreateElement(LcElement element, Matrix3 matrix)
        {
            LcElement entity = (element as LcText).Clone();
            entity.ApplyMatrix(matrix);
            vportRt.ActiveElementSet.InsertElement(entity);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, double scaleFactor)
        {
            LcText entity = (element as LcText).Clone() as LcText;
            // Scales uniformly by one factor about the base point.
            Matrix3 matrix = Matrix3.GetScale(scaleFactor, basePoint);
            entity.ApplyMatrix(matrix);
            vportRt.ActiveElementSet.InsertElement(entity);
        }

        public override void CreateElement(LcElement element, Vector2 basePoint, Vector2 scaleVector)
        {
            LcText entity = (element as LcText).Clone() as LcText;
            // Scales per axis, and also passes the source element's bounding box to build the
            // matrix.
            Matrix3 matrix = Matrix3.GetScale(scaleVector, basePoint, element.BoundingBox);
            entity.ApplyMatrix(matrix);
            vportRt.ActiveElementSet.InsertElement(entity);
        }
        #endregion

        #region 绘制几何形状
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            base.DrawDragGrip(canvas);
        }
        #endregion

        #region 获取控制点数据
        /// <summary>
        /// A text gets a single grip named "Location", placed at its insertion point.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            LcText text = element as LcText;
            ControlGrip gripPoint = new ControlGrip();
            gripPoint.Name = "Location";
            gripPoint.Position = text.Location.Clone();
            gripPoint.Element = element;
            return new ControlGrip[] { gripPoint };
        }
        #endregion

      
    }
}
