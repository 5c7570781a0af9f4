/*
 * Builds drawing-frame outlines and wraps elements into drawings. CreateOutLine returns the four
 * edges of a box. It adds four lines for a 600-unit band above the left half of the top edge and,
 * for a non-empty name, a text element. CreateDrawing turns the selected elements into a uniquely
 * named LcDrawingFrame block stored relative to the origin. It places an LcDrawing of that block
 * at the insert point, optionally links it to a building and levels, and adds a default base point
 * in model space.
 */
using System;
using System.Collections.Generic;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    public class DrawingFrameManage
    {
        public static List<LcElement> CreateOutLine(LcDocument doc, Box2 box2D, string drawingFrameName)
        {
            List<LcElement> listLines = new List<LcElement>();
            List<Vector2> points = new List<Vector2>();

            // Corners go clockwise from the top left; the loop joins each corner to the next and
            // the last back to the first, giving four closed edges.
            points.Add(box2D.LeftTop.Clone());
            points.Add(box2D.RightTop.Clone());
            points.Add(box2D.RightBottom.Clone());
            points.Add(box2D.LeftBottom.Clone());
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 start = points[i];

                Vector2 end;
                if (i == points.Count - 1)
                {
                    end = points[0];
                }
                else
                {
                    end = points[i + 1];
                }
                var lcLine = new LcLine(start.Clone(), end.Clone());
                lcLine.Initilize(doc);
                listLines.Add(lcLine);
            }
            //左上角往上600
            Vector2 LTTop = box2D.LeftTop + new Vector2(0, 600);
            Vector2 LTBottom = box2D.LeftTop;
            // For a box spanning x 0 to 8000 with top at y 5000, the band corners are (0,5600),
            // (4000,5600), (4000,5000) and (0,5000). Its closing segment runs back along the box's
            // top edge.
            Vector2 center = LTTop + new Vector2(Math.Abs(box2D.RightTop.X - box2D.LeftTop.X) / 2, 0);
            Vector2 bottom = LTBottom + new Vector2(Math.Abs(box2D.RightTop.X - box2D.LeftTop.X) / 2, 0);
            points = new List<Vector2>();
            points.Add(LTTop.Clone());
            points.Add(center.Clone());
            points.Add(bottom.Clone());
            points.Add(LTBottom.Clone());
            for (int i = 0; i < points.Count; i++)
            {
                Vector2 start = points[i];
                Vector2 end;
                if (i == points.Count - 1)
                {
                    end = points[0];
                }
                else
                {
                    end = points[i + 1];
                }
                var lcLine = new LcLine(start.Clone(), end.Clone());
                lcLine.Initilize(doc);
                listLines.Add(lcLine);
            }
            // Null or empty names add no text, so the list then holds exactly eight lines.
            if (!String.IsNullOrEmpty(drawingFrameName))
            {
                var text = doc.CreateObject<LcText>();
                // The text is placed 150 above the top-left corner with height 300, inside the
                // 600-unit band.
                text.Location = LTBottom + new Vector2(0, 150);
                text.Height = 300;
                text.TextString = drawingFrameName;
                text.TextStyleName = "Standard";
                text.WidthFactor = 1;
                text.Rotation = 0;
                listLines.Add(text);
            }
            return listLines;
        }

        public static LcDrawing CreateDrawing(LcDocument doc, LcBuilding lcBuilding, List<LcLevel> lcLevels,
            List<LcElement> selectedElements, Vector2 insertPoint, string drawingName)
        {
            // The frame is created first so its Id can form the default name "$Block" followed by
            // the Id.
            var drawingFrame = doc.CreateObject<LcDrawingFrame>();
            string blockname = drawingName;
            if (string.IsNullOrEmpty(blockname)) blockname = "$Block" + drawingFrame.Id.ToString();
            var id = 1;
            // Suffixes build on the already suffixed name: if "Plan" and "Plan_1" both exist, the
            // result is "Plan_1_2".
            while (doc.Blocks[blockname] != null)
            {
                blockname = blockname + "_" + id.ToString();
                id++;
            }
            drawingFrame.Name = blockname;
            foreach (var lcElement in selectedElements)
            {
                drawingFrame.InsertElement(lcElement);
            }
            foreach (var lcElement in selectedElements)
            {
                // Contents are moved by minus the insert point, and the drawing matrix below moves
                // them back. An element at (1200,800) with insert point (1000,500) is stored at
                // (200,300) but still shows at (1200,800).
                lcElement.Translate(-insertPoint.Clone());
            }

            drawingFrame.BasePoint = Vector2.Zero;
            doc.Blocks.Add(drawingFrame);
            var drawing = doc.CreateObject<LcDrawing>(drawingFrame);
            // The drawing keeps the name as given, which can differ from the block name after
            // suffixing or be empty.
            drawing.Name = drawingName;
            drawing.Matrix = Matrix3.GetTranslate(insertPoint);
            // Building and level links are optional; a null argument skips that link.
            if (lcBuilding != null)
            {
                drawing.LcBuilding = lcBuilding;
                lcBuilding.Drawings.Add(drawing);
            }
            if (lcLevels != null)
            {
                foreach (LcLevel lcLevel in lcLevels)
                {
                    lcLevel.DrawingFrames.Add(drawing);
                }
            }
            doc.ModelSpace.InsertElement(drawing);

            //Generate a default base point for drawing.
            Vector2 pointPosition = insertPoint.Clone().Add(500, 500);
            LcBasePoint lcBasePoint = doc.CreateObject<LcBasePoint>();
            lcBasePoint.Point = pointPosition;
            lcBasePoint.Radius = 150;
            lcBasePoint.IsFireChangedEvent = true;
            doc.ModelSpace.InsertElement(lcBasePoint);

            drawing.BuildingBasePoint = lcBasePoint;

            return drawing;
        }

        /// <summary>
        /// Overload with no building or level links; the created drawing is not returned.
        /// </summary>
        public static void CreateDrawing(LcDocument doc, List<LcElement> selectedElements, Vector2 basePoint, string drawingName)
        {
            CreateDrawing(doc, null,null, selectedElements, basePoint, drawingName);
        }
    }
}
