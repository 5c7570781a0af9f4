/*
 * Parameterises an axis-aligned rectangular polyline by width and height expressions and an anchor
 * Location. Execute reads the current size and evaluates both expressions. When either value
 * changes, it builds a resized box from the old bounding box and shifts it so the chosen anchor
 * stays in place. It then replaces the polyline's segments with new edges matched to the old
 * edges' directions.
 */
using AlbeDor.Compatibility;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlbeDor.Core
{
    public class ParamRect : ParamCurve, IParamPolyline
    {
        [Description("参数化位置")]
        public BaseLocation Location { get; set; }
        [Description("宽度")]
        public string Width { get; set; } = "";
        [Description("长度")]
        public string Height { get; set; } = "";

        public ParamRect()
        {
            Type = ParamCurveType.Rect;
        }

        public override bool Execute(ParamExecutor executor, Curve2d curve2d)
        {
            List<string> errors = new List<string>();
            bool changed = false;
            Polyline2d polyline = curve2d as Polyline2d;
            List<Curve2d> curve2ds = polyline.Curve2ds;
            // CalRecWidthHeight returns one dimension and outputs the other through w. These serve
            // as the defaults for the two expressions.
            double h = polyline.CalRecWidthHeight(out double w); //获取长宽
            double width = executor.EvaluateDouble(w, Width, "宽度", errors);
            double height = executor.EvaluateDouble(h, Height, "长度", errors);

            Vector2[] points = polyline.GetVertexPoints().ToArray();  // 向量浅拷贝

            Box2 box2 = new Box2(null, null).SetFromPoints(points);   // 获取包围盒数据不会对原多段线的产生影响。
            Vector2 start = box2.LeftBottom;
            // Errors are thrown before any geometry is touched.
            if (errors.Count > 0)
                throw new Exception(string.Join("\n", errors));
            // Nothing is rebuilt unless a dimension differs by more than 1e-08.
            if (!MathEx.FloatEQ(w, width, 1e-08) || !MathEx.FloatEQ(h, height, 1e-08))
            {
                // The two differences extend the top-right corner while the left-bottom corner is
                // kept. For example, a box from (0,0) to (4,2) with dWidth 1 and dHeight 3 gives p
                // (5,5) and boxVec (0,0)-(5,5).
                double dHeight = width - box2.Height;
                double dWidth = height - box2.Width;
                Vector2 p = new Vector2(box2.RightTop.X + dWidth, box2.RightTop.Y + dHeight);// 获取变换后的点坐标
                Box2 boxVec = new Box2(null, null).SetFromPoints(new Vector2[] { box2.LeftBottom, p });// 获取变换后的盒子;由于为Rect是无旋转Rect，故以对角线原理直接计算。
                Vector2 point = new Vector2();

                // point is the offset that moves boxVec's anchor back onto box2's same anchor. For
                // example, for Center, box2's centre (2,1) minus boxVec's (2.5,2.5) gives
                // (-0.5,-1.5). LeftBottom has no case, so point keeps its fresh value; boxVec
                // already starts at box2's left-bottom corner.
                switch (Location)
                {
                    case BaseLocation.Center:
                        {
                            point = box2.Center.Clone().Sub(boxVec.Center);
                        }
                        break;
                    case BaseLocation.LeftTop:
                        {
                            point = box2.LeftTop.Clone().Sub(boxVec.LeftTop);
                        }
                        break;
                    case BaseLocation.RightBottom:
                        {
                            point = box2.RightBottom.Clone().Sub(boxVec.RightBottom);
                        }
                        break;
                    case BaseLocation.RightTop:
                        {
                            point = box2.RightTop.Clone().Sub(boxVec.RightTop);
                        }
                        break;
                }

                boxVec.Translate(point);// 计算基点与变换后的盒子中心点方向向量
                List<Curve2d> curves = new List<Curve2d>();
                // 根据变换后的Rect组建新的多段线并赋值到原多段线
                for (int i = 0; i < curve2ds.Count; i++)
                {
                    // Each old edge is classified by exact equality of its Dir, and the matching
                    // side of boxVec is added in the same travel direction, so the edge order is
                    // kept. An edge matching none of the four unit directions adds nothing. Every
                    // segment is cast to Line2d.
                    Vector2 dir = (curve2ds[i] as Line2d).Dir;
                    if (dir.X == 0 && dir.Y == -1)
                    {
                        curves.Add(new Line2d(boxVec.LeftTop, boxVec.LeftBottom));
                    }
                    if (dir.X == 0 && dir.Y == 1)
                    {
                        curves.Add(new Line2d(boxVec.RightBottom, boxVec.RightTop));
                    }
                    if (dir.X == -1 && dir.Y == 0)
                    {
                        curves.Add(new Line2d(boxVec.RightTop, boxVec.LeftTop));
                    }
                    if (dir.X == 1 && dir.Y == 0)
                    {
                        curves.Add(new Line2d(boxVec.LeftBottom, boxVec.RightBottom));
                    }
                }
                // The list is replaced with newly built Line2d objects, so the old segment objects
                // keep their former coordinates.
                polyline.Curve2ds = curves;
                changed = true;
            }
            return changed;
        }
        /// <summary>
        /// Anchor that stays fixed when the rectangle is resized.
        /// </summary>
        public enum BaseLocation
        {
            Center,
            LeftTop,
            LeftBottom,
            RightBottom,
            RightTop
        }

        public override ParamCurve Clone()
        {
            // Width and Height are strings, and Location is an enum value, so plain assignment
            // copies them.
            return new ParamRect
            {
                BasePoint = BasePoint.Clone(),
                Location = this.Location,
                Width = this.Width,
                Height = this.Height
            };
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Location is stored as its name and parsed back with ParseEnum in FromDictionary.
            dict.Add(nameof(Location), Location.ToString());
            dict.Add(nameof(Width), Width);
            dict.Add(nameof(Height), Height);
            return dict;
        }
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            Location = FrameworkCompatibility.ParseEnum<BaseLocation>(props.GetString(nameof(Location)));
            Width = props.GetString(nameof(Width));
            Height = props.GetString(nameof(Height));
        }

    }
}
