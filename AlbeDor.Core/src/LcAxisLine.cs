/*
 * Defines an axis line element: its constructors tag it with the built-in axis-line type and can
 * set the endpoints and their midpoint. When loaded data holds an "AxisLine" curve, the element
 * also gets a fixed color and layer.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 轴线，点划线
    /// </summary>
    public class LcAxisLine : LcLine
    {
        public LcAxisLine()
        {
            this.Type = BuiltinElementType.AxisLine;
        }

        public LcAxisLine(Vector2 start, Vector2 end)
            :this()
        {
            this.Start = start;
            this.End = end;
            // Mid is the average of the endpoints, e.g. (0,0) and (4,2) give (2,1).
            this.Mid = (start + end) / 2;
        }

        public override LcElement Clone()
        {
            var newObj = new LcAxisLine();
            newObj.Copy(this);
            newObj.Initilize(Document);

            return newObj;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey("AxisLine"))
            {
                // A curve that is not a Line2d comes out of the as cast as null.
                this.Curve = props.GetCurve2d("AxisLine") as Line2d;
                this.Color = "ByLayer";
                this.Layer = "AD-AXIS-AXIS";
            }
        }
    }
}
