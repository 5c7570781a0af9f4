/*
 * Represents a rectangle that may be rotated. It is stored as an axis-aligned box from Min to Max,
 * plus an Angle by which that box is turned about Min. Min is the pivot for all instance methods:
 * corners are derived on demand by rotating the box corners around Min. RotateAround and Mirror
 * move Min, rebuild Max from the preserved width and height, and adjust Angle. Static builders
 * produce rectangles as lists of four Line2d edges; the R-prefixed ones map the corners through a
 * Matrix3, which PRRectang, FPRRectang, NRRectang and FNRRectang create as rotations about the
 * first point.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 矩形
    /// </summary>
    public class Rect2d : Curve2d
    {
        /// <summary>
        /// 左下角点
        /// </summary>
        [JsonInclude]
        public Vector2 Min;
        /// <summary>
        /// 右上角点
        /// </summary>
        [JsonInclude]
        public Vector2 Max;
        /// <summary>
        /// 旋转角度
        /// </summary>
        [JsonInclude]
        public double Angle;
        /// <summary>
        /// 是否闭合，固定true
        /// </summary>
        [JsonIgnore]
        public override bool IsClosed => true;

        /// <summary>
        /// Min and Max stay null here; Clone fills them through Copy, and they must be set before
        /// any geometry method runs.
        /// </summary>
        public Rect2d() : base()
        {
            Type = Curve2dType.Rect2d;
        }

        /// <summary>
        /// The two points may be any opposite corners; Min and Max take the component-wise minimum
        /// and maximum, and Angle stays 0. Example: (5,1) and (2,4) give Min (2,1) and Max (5,4).
        /// </summary>
        public Rect2d(Vector2 p1, Vector2 p2) : base()
        {
            Type = Curve2dType.Rect2d;
            Min = new Vector2(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y));
            Max = new Vector2(Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y));
        }

        ///<inheritdoc/>
        public override void Copy(Curve2d src)
        {
            // src must be a Rect2d. Min and Max are cloned, so the copy shares no corner vectors
            // with the source.
            var rect = src as Rect2d;
            Min = rect.Min.Clone();
            Max = rect.Max.Clone();
            Name = rect.Name;
            Angle = rect.Angle;
        }

        public override Curve2d Clone()
        {
            var rect = new Rect2d();
            rect.Copy(this);
            return rect;
        }

        /// <summary>
        /// 移动矩形
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        public override Curve2d Translate(Vector2 offset)
        {
            Min.Add(offset);
            Max.Add(offset);
            return this;
        }

        /// <summary>
        /// 旋转矩形
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="angle"></param>
        /// <returns></returns>
        public override Curve2d RotateAround(Vector2 basePoint, double angle)
        {
            // wh is the unrotated width and height. Keeping Max at Min + wh keeps Max as the box
            // corner in the rectangle's own frame, while the drawn corners come from rotating by
            // Angle.
            var wh = Max - Min;
            Min.RotateAround(basePoint, angle);
            Max.AddVectors(Min, wh);
            Angle += angle;
            return this;
        }

        ///<inheritdoc/>
        public override Curve2d Mirror(Vector2 axisStart, Vector2 axisDir)
        {
            var wh = Max - Min;
            Min.Mirror(axisStart, axisDir);
            Max.AddVectors(Min, wh);
            // Axis angles above π are reduced by π, so both directions along one axis give the
            // same result. Angle then becomes 2·axis − Angle. Example: an axis along X (0) with
            // Angle 0.5 gives −0.5.
            var angle = axisDir.Angle();
            if (angle > Math.PI)
                angle -= Math.PI;
            Angle -= 2 * (Angle - angle);
            return this;
        }

        public override Curve2d newMirror(Vector2 axisStart, Vector2 axisDir) 
        {
            return this;
        }
        public override Curve2d Rotate(Vector2 basePoint, double rotateAngle) 
        {

            return this;
        }
        public override Curve2d Move(Vector2 startPoint, Vector2 endPoint) 
        {
        
            return this;
        }
        public override Curve2d Move(Vector2 moveVector) 
        {
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, double scaleFactor) 
        {
            return this;
        }
        public override Curve2d Scale(double scaleFactor, Matrix3 matrix3) 
        {
            return this;
        }
        public override Curve2d Scale(Vector2 basePoint, Vector2 scaleVector, Box2 box2) 
        {
            return this;
        }
        public override Vector2[] GetPoints(int div = 5, double scaleInFuture = 1)
        {
            // The left-bottom corner is Min, the pivot, so only the other three corners are
            // rotated. Corners come back in the order left-bottom, right-bottom, right-top,
            // left-top; div and scaleInFuture are not used.
            var box = new Box2(Min, Max);
            var lb = box.LeftBottom;
            var rb = box.RightBottom.RotateAround(Min, Angle);
            var rt = box.RightTop.RotateAround(Min, Angle);
            var lt = box.LeftTop.RotateAround(Min, Angle);

            return new Vector2[] { lb, rb, rt, lt };
        }

        /// <summary>
        /// These are the same corners as GetPoints, with the left-bottom corner repeated at the end
        /// to close the outline.
        /// </summary>
        public Vector2[] GetClosePoints()
        {
            var box = new Box2(Min, Max);
            var lb = box.LeftBottom;
            var rb = box.RightBottom.RotateAround(Min, Angle);
            var rt = box.RightTop.RotateAround(Min, Angle);
            var lt = box.LeftTop.RotateAround(Min, Angle);

            return new Vector2[] { lb, rb, rt, lt, lb };
        }

        /// <summary>
        /// Only the four edges are tested, each as a Line2d with the same tolerance, so a point
        /// strictly inside returns false. The first matching edge ends the search.
        /// </summary>
        public override bool IsPointOn(Vector2 point, double epsilon = 0.001)
        {
            var box = new Box2(Min, Max);
            var lb = box.LeftBottom;
            var rb = box.RightBottom.RotateAround(Min, Angle);
            var rt = box.RightTop.RotateAround(Min, Angle);
            var lt = box.LeftTop.RotateAround(Min, Angle);
            var line1 = new Line2d(lb, rb);
            if (line1.IsPointOn(point, epsilon)) return true;

            var line2 = new Line2d(rt, rb);
            if (line2.IsPointOn(point, epsilon)) return true;

            var line3 = new Line2d(rt, lt);
            if (line3.IsPointOn(point, epsilon)) return true;

            var line4 = new Line2d(lb, lt);
            if (line4.IsPointOn(point, epsilon)) return true;
            return false;
        }

        public Polygon2d ToPolygon() 
        {
            // The polygon gets five points, with the first and last equal.
            return new Polygon2d() { Points = GetClosePoints() };
        }

        #region 创建矩形

        /// <summary>
        /// width is area / length. A is firstpoint, B lies length along +X, C lies width along +Y,
        /// and D is opposite A. Example: firstpoint (0,0), area 12 and length 4 give width 3, so A
        /// (0,0), B (4,0), C (0,3), D (4,3), and edges run C→D→B→A→C. A length of 0 makes the
        /// double division infinite or NaN.
        /// </summary>
        public static List<Curve2d> ALRectang(Vector2 firstpoint, double area, double length)
        {
            var width = area / length;
            var A = firstpoint;
            var B = new Vector2(A.X + length, A.Y);
            var C = new Vector2(A.X, A.Y + width);
            var D = new Vector2(B.X, C.Y);

            return new()
            {
                //绘制矩形，逆时针
                new Line2d{Start=C,End=D},
                new Line2d{Start=D,End=B},
                new Line2d{Start=B,End=A},
                new Line2d{Start=A,End=C},
            };
        }
        /// <summary>
        /// The corners match ALRectang, and each is mapped by matrix3 before the edges are built. A
        /// matrix from PRRectang or NRRectang built with the same first point therefore turns the
        /// rectangle about firstpoint.
        /// </summary>
        public static List<Curve2d> RALRectang(Vector2 firstpoint, double area, double length, Matrix3 matrix3)
        {
            var width = area / length;
            var A = firstpoint;
            var B = new Vector2(A.X + length, A.Y);
            var C = new Vector2(A.X, A.Y + width);
            var D = new Vector2(B.X, C.Y);
            var C1 = matrix3.MultiplyPoint(C); //绘制矩形，逆时针
            var D2 = matrix3.MultiplyPoint(D);
            var B3 = matrix3.MultiplyPoint(B);
            var A4 = matrix3.MultiplyPoint(A);

            return new()
            {
                new Line2d{Start=C1,End=D2},
                new Line2d{Start=D2,End=B3},
                new Line2d{Start=B3,End=A4},
                new Line2d{Start=A4,End=C1},
            };
        }
        /// <summary>
        /// Here width is given and length = area / width; corners and edge order match ALRectang.
        /// Example: area 12 and width 3 give length 4.
        /// </summary>
        public static List<Curve2d> AWRectang(Vector2 firstpoint, double area, double width)
        {
            var length = area / width;
            var A = firstpoint;
            var B = new Vector2(A.X + length, A.Y);
            var C = new Vector2(A.X, A.Y + width);
            var D = new Vector2(B.X, C.Y);

            return new()
            {
                new Line2d{Start=C,End=D},
                new Line2d{Start=D,End=B},
                new Line2d{Start=B,End=A},
                new Line2d{Start=A,End=C},
            };
        }
        /// <summary>
        /// The corners match AWRectang, then each is mapped by matrix3 as in RALRectang.
        /// </summary>
        public static List<Curve2d> RAWRectang(Vector2 firstpoint, double area, double width, Matrix3 matrix3)
        {
            var length = area / width;
            var A = firstpoint;
            var B = new Vector2(A.X + length, A.Y);
            var C = new Vector2(A.X, A.Y + width);
            var D = new Vector2(B.X, C.Y);
            var C1 = matrix3.MultiplyPoint(C);
            var D2 = matrix3.MultiplyPoint(D);
            var B3 = matrix3.MultiplyPoint(B);
            var A4 = matrix3.MultiplyPoint(A);

            return new()
            {
                new Line2d{Start=C1,End=D2},
                new Line2d{Start=D2,End=B3},
                new Line2d{Start=B3,End=A4},
                new Line2d{Start=A4,End=C1},
            };
        }
        public static List<Curve2d> TPRectang(Vector2 firstpoint, Vector2 secondpoint)
        {
            // The two opposite corners may come in any order. A becomes top-left, C bottom-right,
            // B top-right and D bottom-left, and edges run A→B→C→D→A. Example: (4,0) and (0,3)
            // give A (0,3), B (4,3), C (4,0), D (0,0).
            var A = new Vector2(Math.Min(firstpoint.X, secondpoint.X), Math.Max(firstpoint.Y, secondpoint.Y));
            var C = new Vector2(Math.Max(firstpoint.X, secondpoint.X), Math.Min(firstpoint.Y, secondpoint.Y));
            var B = new Vector2(C.X, A.Y);
            var D = new Vector2(A.X, C.Y);
            
            return new()
            {
                new Line2d{Start=A,End=B},
                new Line2d{Start=B,End=C},
                new Line2d{Start=C,End=D},
                new Line2d{Start=D,End=A},
            };
        }
        public static List<Curve2d> RTPRectang(Vector2 firstpoint, Vector2 secondpoint, Matrix3 matrix3, Matrix3 fmatrix3)
        {
            // fmatrix3 first takes secondpoint into the unrotated frame, where the axis-aligned
            // rectangle is formed with firstpoint; matrix3 then maps the corners out again. With
            // matrix3 from PRRectang and fmatrix3 from FPRRectang for the same points, these two
            // are opposite turns about firstpoint.
            var movept = fmatrix3.MultiplyPoint(secondpoint);

            var A = new Vector2(Math.Min(firstpoint.X, movept.X), Math.Max(firstpoint.Y, movept.Y));
            var C = new Vector2(Math.Max(firstpoint.X, movept.X), Math.Min(firstpoint.Y, movept.Y));
            var B = new Vector2(C.X, A.Y);
            var D = new Vector2(A.X, C.Y);

            var A1 = matrix3.MultiplyPoint(A);
            var C1 = matrix3.MultiplyPoint(C);
            var B2 = matrix3.MultiplyPoint(B);
            var D2 = matrix3.MultiplyPoint(D);
            return new()
            {
                new Line2d{Start=A1,End=B2},
                new Line2d{Start=B2,End=C1},
                new Line2d{Start=C1,End=D2},
                new Line2d{Start=D2,End=A1},
            };
        }
        public static List<Curve2d> LWRectang(Vector2 firstpoint, double length, double width)
        {
            // Length runs along +X and width along +Y from firstpoint, so negative values put the
            // rectangle on the other side; edge order matches ALRectang.
            var A = firstpoint;
            var B = new Vector2(A.X + length, A.Y);
            var C = new Vector2(A.X, A.Y + width);
            var D = new Vector2(B.X, C.Y);
            return new()
            {
                new Line2d{Start=C,End=D},
                new Line2d{Start=D,End=B},
                new Line2d{Start=B,End=A},
                new Line2d{Start=A,End=C},
            };
        }
        public static List<Curve2d> RLWRectang(Vector2 firstpoint, double length, double width, Matrix3 matrix3)
        {
            // The corners match LWRectang, then each is mapped by matrix3 as in RALRectang.
            var A = firstpoint;
            var B = new Vector2(A.X + length, A.Y);
            var C = new Vector2(A.X, A.Y + width);
            var D = new Vector2(B.X, C.Y);
            var C1 = matrix3.MultiplyPoint(C);
            var D2 = matrix3.MultiplyPoint(D);
            var B3 = matrix3.MultiplyPoint(B);
            var A4 = matrix3.MultiplyPoint(A);
            return new()
            {
                new Line2d{Start=C1,End=D2},
                new Line2d{Start=D2,End=B3},
                new Line2d{Start=B3,End=A4},
                new Line2d{Start=A4,End=C1},
            };
        }
        public static Matrix3 PRRectang(Vector2 firstPoint, Vector2 movePoint)
        {
            // Atan2 gives the direction from firstPoint to movePoint in radians, converted to
            // degrees for Matrix3.Rotate about firstPoint. Example: (0,0) to (1,1) gives 45.
            return Matrix3.Rotate(Math.Atan2(movePoint.Y - firstPoint.Y, movePoint.X - firstPoint.X) * (180.0 / Math.PI), firstPoint);
        }
        public static Matrix3 FPRRectang(Vector2 firstPoint, Vector2 movePoint)
        {
            // This is the same angle negated, the reverse turn about the same point; it takes
            // points back into the unrotated frame, as RTPRectang needs for fmatrix3.
            return Matrix3.Rotate(-(Math.Atan2(movePoint.Y - firstPoint.Y, movePoint.X - firstPoint.X) * (180.0 / Math.PI)), firstPoint);
        }


        public static Matrix3 NRRectang(double angle, Vector2 firstPoint)
        {
            // angle goes to Matrix3.Rotate unchanged, in the same degree unit PRRectang produces
            // by conversion.
            return Matrix3.Rotate(angle, firstPoint);
        }
        public static Matrix3 FNRRectang(double angle, Vector2 firstPoint)
        {
            // This negates angle to give the reverse of NRRectang about the same point.
            return Matrix3.Rotate(-angle, firstPoint);
        }
        #endregion
    }
}
