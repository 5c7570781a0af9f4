/*
 * Splits a collection of elements into those that overlap a drawing and those that overlap none,
 * by testing bounding boxes for intersection.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public class ElementFilter
    {
        /// <summary>
        /// Item1 maps each drawing to the non-drawing elements whose boxes intersect it. Item2
        /// holds elements that touch no drawing. Drawings themselves appear in neither result, and
        /// a drawing that nothing overlaps gets no entry.
        /// </summary>
        public static Tuple<Dictionary<LcDrawing, List<LcElement>>, List<LcElement>> GroupByDrawings(ElementCollection elements)
        {
            // The drawings are gathered first so that each element can be tested against all of
            // them in the inner loop.
            var drawings = elements.Where(e => e is LcDrawing).ToArray();
            var eleByDrawing = new Dictionary<LcDrawing, List<LcElement>>();
            var eleNotDrawing = new List<LcElement>();
            foreach (LcElement element in elements)
            {
                if (element is LcDrawing) continue;
                if (drawings.Length > 0)
                {
                    var isFound = false;
                    // There is no break after a hit, so an element that overlaps two drawings is
                    // added to both lists.
                    for (var i = 0; i < drawings.Length; i++)
                    {
                        var drawing = (LcDrawing)drawings[i];
                        if (element.BoundingBox.IntersectsBox(drawing.BoundingBox))
                        {
                            if (!eleByDrawing.TryGetValue(drawing, out var list))
                            {
                                list = new List<LcElement>();
                                eleByDrawing.Add(drawing, list);
                            }
                            list.Add(element);
                            isFound = true;
                        }
                    }
                    if (!isFound)
                    {
                        eleNotDrawing.Add(element);
                        continue;
                    }

                }
                else
                {
                    // When there are no drawings at all, every non-drawing element goes to the
                    // unmatched list.
                    eleNotDrawing.Add(element);
                    continue;
                }
            }

            return Tuple.Create(eleByDrawing, eleNotDrawing);
        }
    }
}
