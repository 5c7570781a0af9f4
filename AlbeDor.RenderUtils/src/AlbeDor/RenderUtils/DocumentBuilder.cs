/*
 * Assigns model-space elements to the drawing frames of a document's buildings by bounding box.
 * Build first splits the elements into base points and everything else. It then visits every
 * level's drawing frames in order. Each frame gets the first base point it fully contains, plus
 * every remaining element its box contains or overlaps. Whatever no frame claims is handed back in
 * freeEles.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.RenderUtils
{
    public static class DocumentBuilder
    {
        public static List<LcBuilding> Build(LcDocument doc, out ListEx<LcElement> freeEles)
        {
            //建立level和DrawingFrame的关系
            var buildings = doc.Buildings;
            ListEx<LcBasePoint> basePoints = new ListEx<LcBasePoint>();
            freeEles = new ListEx<LcElement>();
            foreach (var ele in doc.ModelSpace.Elements)
            {
                var bp = ele as LcBasePoint;
                if(bp != null) basePoints.Push(bp);
                else freeEles.Push(ele);
            }
            foreach (var building in buildings)
            {
                foreach (var level in building.Levels)
                {
                    foreach (var drawing in level.DrawingFrames)
                    {
                        if (drawing != null)
                        {
                            // The frame's bounding box is refreshed first because both the
                            // base-point test and the element test below read it.
                            drawing.ResetBoundingBox();
                            foreach (var bp in basePoints)
                            {
                                if (drawing.BoundingBox.ContainsBox(bp.BoundingBox))
                                {
                                    drawing.BuildingBasePoint = bp;
                                    break;
                                }
                            }
                            // A moved element leaves freeEles, so it belongs to the first frame in
                            // visit order that touches it. The i-- keeps the element shifted into
                            // slot i from being skipped.
                            for (int i = 0; i < freeEles.Length; i++)
                            {
                                var ele = freeEles[i];
                                if (IsInDrawing(ele, drawing))
                                {
                                    drawing.Elements.Add(ele.Id, ele);
                                    freeEles.RemoveAt(i);
                                    i--;
                                }
                            }
                        }
                    }
                }
            }
            return buildings.ToList();
        }

        private static bool IsInDrawing(LcElement ele, LcDrawing drawing)
        {
            var eleBound = ele.BoundingBox;
            var frameBound = drawing.BoundingBox;
            return frameBound.ContainsBox(eleBound) || frameBound.IntersectsBox(eleBound);
        }

        // 递归参数化族实例
        private static List<LcElement> ExtractGroupComponentElements(LcGroup grp)
        {
            // Walks nested groups depth-first, collecting component instances in element order and
            // dropping every other kind of element.
            var rst = new List<LcElement>();
            foreach (var ele in grp.Elements)
            {
                if (ele is IComponentInstance)
                {
                    rst.Add(ele);
                }
                else if (ele is LcGroup)
                {
                    var eles = ExtractGroupComponentElements((LcGroup)ele);
                    if (eles.Count > 0)
                    {
                        rst.AddRange(eles);
                    }
                }
            }
            return rst;
        }
    }
}
