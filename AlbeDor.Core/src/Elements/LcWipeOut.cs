/*
 * Defines a wipeout element whose shape is a Polygon2d held in the inherited Curve, plus a border
 * style. Bounds and Location are recomputed from the polygon points on every read. Translate
 * builds a shifted polygon and swaps it in through Set, so change notifications fire around the
 * swap.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{    
    public class LcWipeOut: LcCurve2d
    {
        public enum BorderStyle
        {
            /// <summary>
            /// The enum is stored and read back as its int value, so the numbers 0, 1 and 3 must
            /// stay as they are.
            /// </summary>
            On = 0,
            Off = 1,
            ShowNoPlot = 3
        }
        public Polygon2d Polygon2d { get { return this?.Curve as Polygon2d; } }
        public Box2 Bounds { get { return this.GetBoundingBox(); } }
        public BorderStyle borderStyle { get; set; }
        /// <summary>
        /// Location is the minimum corner of the point-based box, e.g. points (2,5), (6,5), (6,9)
        /// give (2,5).
        /// </summary>
        public Vector2 Location { get { return Bounds.Min; } }
        public List<Line2d> GetLine2Ds()
        {
            List<Line2d> line2ds = new List<Line2d>();
            Polygon2d polygon2d = this.Curve as Polygon2d;
            // For n points this gives n-1 consecutive edges plus one closing edge between the
            // first and the last point, e.g. four points give four lines.
            for (int i = 0; i < polygon2d.Points.Count() - 1; i++)
            {
                Line2d line2d = new Line2d(polygon2d.Points[i], polygon2d.Points[i + 1]);
                line2ds.Add(line2d);
            }
            Line2d line2d2 = new Line2d(polygon2d.Points[0], polygon2d.Points[polygon2d.Points.Count() - 1]);
            line2ds.Add(line2d2);
            return line2ds;
        }
        public override LcElement Clone()
        {
            LcWipeOut ele = new LcWipeOut();
            ele.Copy(this);
            return ele;
        }
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            LcWipeOut wipeOut = src as LcWipeOut;
            borderStyle = wipeOut.borderStyle;
        }
        public LcWipeOut() : base()
        {
            Type = BuiltinElementType.WipeOut;
            Curve = new Polygon2d();
        }
        public override Box2 GetBoundingBox()
        {
            return new Box2(null, null).SetFromPoints(Polygon2d.Points);
        }
        public LcWipeOut(Polygon2d polygon2d,Box2 bounds, Vector2 location,BorderStyle borderStyle): this()
        {            
            Curve = polygon2d;
            this.borderStyle = borderStyle;
        }

        /// <summary>
        /// 设置线
        /// </summary>
        public void Set(BorderStyle borderStyle = BorderStyle.On, bool fireChangedEvent = true, Polygon2d Polygon2d = null)
        {
            // With fireChangedEvent false, only the border style is assigned and the polygon is
            // ignored; with true, the border style stays as it is and only the curve can change.
            if (!fireChangedEvent)
            {
                this.borderStyle = borderStyle;
                return;
            }
            // The curve is replaced only when a different polygon is passed: the
            // before-notification carries old and new, the after-notification the old and the now
            // current polygon.
            if (Polygon2d != null && Polygon2d != this.Polygon2d)
            {
                OnPropertyChangedBefore("Curve", this.Polygon2d, Polygon2d);
                Polygon2d oldPolygon2d = this.Polygon2d;
                Curve = Polygon2d;
                OnPropertyChangedAfter("Curve", oldPolygon2d, this.Polygon2d);
            }
        }

        /// <summary>
        /// 平移
        /// </summary>
        public override void Translate(double dx, double dy)
        {
            Polygon2d polygon2d = Polygon2d;
            // A new polygon is built instead of moving points in place, so Set sees a different
            // polygon and fires the curve change notifications.
            Polygon2d newPolygon = new Polygon2d();
            List<Vector2> vector2s = new List<Vector2>();
            foreach (Vector2 item in polygon2d.Points)
            {
                Vector2 moved = item.Clone();
                moved.X += dx;
                moved.Y += dy;
                vector2s.Add(moved);
            }
            newPolygon.Points = vector2s.ToArray();
            Set(BorderStyle.On, true, newPolygon);
            // The bounding box is reset after the swap so it reflects the moved points.
            ResetBoundingBox();
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            borderStyle =(BorderStyle)props.GetInt("borderStyle");
        }
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("borderStyle", (int)borderStyle);
            return dict;
        }

    }
}
