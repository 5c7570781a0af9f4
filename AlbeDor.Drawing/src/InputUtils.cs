/*
 * Static helpers for inputers. ParsePoint and ParsePoint3 turn typed "x,y" or "x,y,z" text into
 * vectors. The three hit-test methods scan an element collection from its last element to its
 * first, so later elements count as on top. Each hit test builds a square of side 2*selectSize
 * around the hit point and asks every element whether it intersects that square.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Drawing
{
    public class InputUtils
    {
        /// <summary>
        /// Accepts an ASCII comma or a full-width comma as separator, and only the first two parts
        /// are read, so "3,4,9" gives (3,4). A parse failure, an empty part such as "3,", or a null
        /// input ends in the catch and returns null; double.Parse uses the current culture.
        /// </summary>
        public static Vector2 ParsePoint(string input)
        {
            try
            {
                if (input.Contains(','))
                {
                    string[] xy = input.Split(',');
                    if (xy.Length <= 1)
                        return null;
                    return new Vector2(double.Parse(xy[0]), double.Parse(xy[1]));
                }
                else if (input.Contains('，'))
                {
                    string[] xy = input.Split('，');
                    if (xy.Length <= 1)
                        return null;

                    return new Vector2(double.Parse(xy[0]), double.Parse(xy[1]));
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same separators as ParsePoint but reads three parts. For "1,2" the length check passes,
        /// then indexing the missing third part throws and the catch returns null.
        /// </summary>
        public static Vector3 ParsePoint3(string input)
        {
            try
            {
                if (input.Contains(','))
                {
                    string[] xy = input.Split(',');
                    if (xy.Length <= 1)
                        return null;
                    return new Vector3(double.Parse(xy[0]), double.Parse(xy[1]), double.Parse(xy[2]));
                }
                else if (input.Contains('，'))
                {
                    string[] xy = input.Split('，');
                    if (xy.Length <= 1)
                        return null;

                    return new Vector3(double.Parse(xy[0]), double.Parse(xy[1]), double.Parse(xy[2]));
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 从最上图元到最下图元的可选 元素
        /// </summary>
        /// <param name="elements"></param>
        /// <param name="hitPoint"></param>
        /// <param name="selectSize"></param>
        /// <returns></returns>
        public static Tuple<LcElement, bool> ElementsSelect(ElementCollection elements, Vector2 hitPoint, double selectSize)
        {
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                var element = elements[i];
                // For hitPoint (10,5) and selectSize 2 the box starts at (8,3) with width and
                // height 4.
                var box = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize), selectSize * 2, selectSize * 2);
                if (element.IntersectWithBox(box.ToPolygon()))
                {
                    // Item2 is true when the hit element is not yet selected and false when it
                    // already is.
                    if (element.IsSelected)
                        return new Tuple<LcElement, bool>(element, false);
                    else
                        return new Tuple<LcElement, bool>(element, true);
                }
            }
            return null;
        }


        /// <summary>
        /// 从最上图元到最下图元的 元素
        /// </summary>
        /// <param name="elements"></param>
        /// <param name="hitPoint"></param>
        /// <param name="selectSize"></param>
        /// <returns></returns>
        public static LcElement ElementsClickSelect(ElementCollection elements, Vector2 hitPoint, double selectSize)
        {
            // Returns the first hit in top-down order regardless of selection state, or null when
            // nothing intersects.
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                var element = elements[i];
                var box = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize), selectSize * 2, selectSize * 2);
                if (element.IntersectWithBox(box.ToPolygon()))
                {
                    return element;
                   
                }
            }
            return null;
        }

        /// <summary>
        /// 从最上图元到最下图元的可选 元素
        /// </summary>
        /// <param name="elements"></param>
        /// <param name="hitPoint"></param>
        /// <param name="selectSize"></param>
        /// <returns></returns>
        public static List<LcElement> ElesArraySelect(ElementCollection elements, Vector2 hitPoint, double selectSize)
        {
            // Collects every intersecting element, topmost first; returns an empty list, not null,
            // when nothing is hit.
            List<LcElement> elesArray = new List<LcElement>();
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                var element = elements[i];
                var box = new Box2(new Vector2(hitPoint.X - selectSize, hitPoint.Y - selectSize), selectSize * 2, selectSize * 2);
                if (element.IntersectWithBox(box.ToPolygon()))
                {                 
                    elesArray.Add(element);                   
                }
            }
            return elesArray;
        }
    }
}
