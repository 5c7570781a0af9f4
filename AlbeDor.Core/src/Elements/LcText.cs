/*
 * Models a single-line drawing text entity: content, style name, height, rotation in degrees,
 * width factor, oblique, alignment and an insertion point (Location). Public property writes are
 * routed by a PN_ id into SetProp, which raises before/after change notifications and clears the
 * cached placement and outline so they are rebuilt lazily. GetNewPosition measures the unrotated
 * text box through TextManager, shifts it by the alignment and rotates it around Location to give
 * Position and the bounding box. GetPolygon2D builds the slanted outline that Mirror uses to pick
 * a new insertion point. Transform methods change Location, Rotation and Height, and ToDictionary
 * and FromDictionary round-trip the state without default values.
 */
using AlbeDor.Core.Enums;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ThreeJs4Net;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 文字
    /// </summary>
    public class LcText : LcTextElement
    {
        /// <summary>
        /// 静态变量，镜像文字时是否同时镜像文字的属性（一般这两个值的和是1），0:不镜像属性,1:镜像属性(在非符号定义图块中)
        /// </summary>
        public static int MirrText { get; set; } = 0;

        /// <summary>
        /// 文本内容
        /// </summary>
        private string textString = string.Empty;
        /// <summary>
        /// 文字样式名
        /// </summary>
        private string textStyleName;
        /// <summary>
        /// 对齐模式
        /// </summary>
        private Alignment alignmentMode = Alignment.Left;
        /// <summary>
        /// 文本高度（文字大小）
        /// </summary>
        private double height = 12;
        /// <summary>
        /// 旋转角度,改变时文字位置和包围盒发生改变,单位度
        /// </summary>
        private double rotation = 0;
        /// <summary>
        /// 宽度因子
        /// </summary>
        private double widthFactor = 1;
        /// <summary>
        /// 宽字体文字距离（宽度）
        /// </summary>
        public double Width;
        /// <summary>
        /// 文本倾斜,单位弧度
        /// </summary>
        private double oblique = 0;
        /// <summary>
        /// 是否反向
        /// </summary>
        private bool isBackward = false;
        /// <summary>
        /// 是否颠倒
        /// </summary>
        private bool isUpsideDown = false;
        /// <summary>
        /// 标注缩放比例
        /// </summary>
        private double dimScale = 1;

        /// <summary>
        /// 文字插入点，会受对齐方式、旋转、宽度系数的影响
        /// </summary>
        private Vector2 location;
        /// <summary>
        /// 实际插入点
        /// </summary>
        private Vector2 position;
        /// <summary>
        /// 文字倾斜后的坐标
        /// </summary>
        private Polygon2d polygon;

        #region 文本更改属性ID的取值范围10200-10299

        /// <summary>
        /// These ids key both SetProp and GetProp and sit inside the band reserved for text
        /// properties. base.SetProp and base.GetProp are asked first, so a new id must not clash
        /// with one the base class already handles, or the case here is never reached.
        /// </summary>
        public const int PN_TextString = 10200;
        public const int PN_TextStyleName = 10201;
        public const int PN_AlignmentMode = 10202;
        public const int PN_Height = 10203;
        public const int PN_Rotation = 10204;
        public const int PN_WidthFactor = 10205;
        public const int PN_Oblique = 10206;
        public const int PN_IsBackward = 10207;
        public const int PN_IsUpsideDown = 10208;
        public const int PN_DimScale = 10209;
        public const int PN_Location = 10210;

        #endregion

        #region 属性

        /// <summary>
        /// 文本内容
        /// </summary>
        public string TextString
        {
            get { return textString; }
            // Each setter hands an (id, value) tuple to SetProps rather than writing the field.
            // The matching case in SetProp then does the store, the change notifications and the
            // cache resets, and every property below follows the same pattern.
            set { SetProps((PN_TextString, value)); }
        }

        /// <summary>
        /// 文字样式名
        /// </summary>
        public string TextStyleName
        {
            get { return textStyleName; }
            set { SetProps((PN_TextStyleName, value)); }
        }
        /// <summary>
        /// 对齐模式
        /// </summary>
        public Alignment AlignmentMode
        {
            get { return alignmentMode; }
            set { SetProps((PN_AlignmentMode, value)); }
        }
        /// <summary>
        /// 文本高度（文字大小）
        /// </summary>
        public double Height
        {
            get { return height; }
            set { SetProps((PN_Height, value)); }
        }
        /// <summary>
        /// 旋转角度,改变时文字位置和包围盒发生改变,单位度
        /// </summary>
        public double Rotation
        {
            // Reads back normalized to [0, 360) because SetProp normalizes on write, so writing
            // -90 reads back as 270.
            get { return rotation; }
            set { SetProps((PN_Rotation, value)); }
        }
        /// <summary>
        /// 宽度因子
        /// </summary>
        public double WidthFactor
        {
            get { return widthFactor; }
            set { SetProps((PN_WidthFactor, value)); }
        }
        /// <summary>
        /// 文本倾斜,单位弧度
        /// </summary>
        public double Oblique
        {
            // GetBox2 and GetPolygon2D pass this value through DegreeToRadian before handing it to
            // TextManager.
            get { return oblique; }
            set { SetProps((PN_Oblique, value)); }
        }
        /// <summary>
        /// 是否反向
        /// </summary>
        public bool IsBackward
        {
            // Mirror toggles this flag when MirrText is not 0.
            get { return isBackward; }
            set { SetProps((PN_IsBackward, value)); }
        }
        /// <summary>
        /// 是否颠倒
        /// </summary>
        public bool IsUpsideDown
        {
            get { return isUpsideDown; }
            set { SetProps((PN_IsUpsideDown, value)); }
        }
        /// <summary>
        /// 标注缩放比例
        /// </summary>
        public double DimScale
        {
            // DimScale multiplies Height only when GetBox2 measures the text; GetPolygon2D and the
            // Bottom-mode offsets in GetNewPosition use Height alone.
            get { return dimScale; }
            set { SetProps((PN_DimScale, value)); }
        }
        /// <summary>
        /// 文字插入点，会受对齐方式、旋转、宽度系数的影响
        /// </summary>
        public Vector2 Location
        {
            // Location is the anchor the user places, and Position is derived from it. Writing
            // through this setter clears Position, whereas ResetLocation changes the field without
            // notifications.
            get { return location; }
            set { SetProps((PN_Location, value)); }
        }
        /// <summary>
        /// 实际插入点
        /// </summary>
        public Vector2 Position
        {
            get
            {
                // A null cache means stale; ResetText, ResetLocation and ResetRotation clear it.
                // GetNewPosition both stores and returns the new value, and refreshes the bounding
                // box as a side effect.
                if (position == null)
                {
                    return GetNewPosition();
                }

                return position;
            }
        }
        /// <summary>
        /// 文字倾斜后的坐标
        /// </summary>
        public Polygon2d Polygon
        {
            get
            {
                // GetPolygon2D fills the cache when it succeeds. It returns null when the document
                // or style is missing, or a font is missing with no replacement, so this getter
                // can return null and retries on each read.
                if (polygon == null)
                {
                    return GetPolygon2D();
                }
                return polygon;
            }
        }
        /// <summary>
        /// Cache for Contents, where null means not yet computed. Only the TextString case in
        /// SetProp sets it back to null; other property changes keep it, because GetContents here
        /// reads only TextString.
        /// </summary>
        private string contents;
        /// <summary>
        /// 处理后的文本
        /// </summary>
        public string Contents
        {
            get
            {
                if (contents == null)
                {
                    contents = GetContents();
                }
                return contents;
            }

        }
        //文字样式
        public override LcTextStyle[] TextStyles { get; }

        public override bool HasTextStyleChanged { get; }

        #endregion

        #region 构造函数

        /// <summary>
        /// 构造函数
        /// </summary>
        public LcText() : base()
        {
            // Location starts at the origin, so a fresh object has a non-null anchor for
            // transforms and Position.
            this.Type = BuiltinElementType.Text;
            this.location = new Vector2(0, 0);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="textString"></param>
        /// <param name="textStyleName"></param>
        /// <param name="height"></param>
        /// <param name="dimScale"></param>
        public LcText(string textString, string textStyleName, double height, double dimScale) : this()
        {
            // Fields are assigned directly, bypassing SetProp, so construction raises no change
            // notifications. Rotation, alignment and width factor keep their defaults of 0°, Left
            // and 1.
            this.dimScale = dimScale;
            this.textString = textString;
            this.height = height;
            this.textStyleName = textStyleName;
        }

        #endregion

        #region 内部方法

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="document"></param>
        public override void Initilize(LcDocument document)
        {
            base.Initilize(document);
        }
        /// <summary>
        /// 删除后
        /// </summary>
        /// <param name="parent"></param>
        public override void OnRemoveAfter(ILcCollection parent)
        {
            base.OnRemoveAfter(parent);
            // The style's usage counter is decremented on removal, when the style still exists in
            // the document.
            var ts = this.Document.TextStyles.GetTextStyleByName(TextStyleName);
            if (ts != null)
                ts.UsedNum--;
        }
        /// <summary>
        /// 克隆
        /// </summary>
        /// <returns></returns>
        public override LcElement Clone()
        {
            // The copy is created through the document, so Document must be set. Copy then
            // transfers the fields.
            var b = Document.CreateObject<LcText>();
            b.Copy(this);

            return b;
        }
        /// <summary>
        /// 拷贝
        /// </summary>
        /// <param name="src"></param>
        public override void Copy(LcElement src)
        {
            // src must be an LcText. c comes from an 'as' cast and is dereferenced without a
            // check, so any other element type throws NullReferenceException. Fields are written
            // directly, so no change notifications are raised.
            base.Copy(src);
            var c = src as LcText;

            this.textString = c.TextString;
            this.height = c.Height;
            // Vectors are cloned so the two elements do not share mutable points. The cached
            // position is copied only when the source has one computed.
            if (c.Location != null)
            {
                this.location = c.Location.Clone();
            }
            if (c.position != null)
            {
                this.position = c.Position.Clone();
            }
            this.rotation = c.Rotation;
            this.widthFactor = c.WidthFactor;
            this.textStyleName = c.TextStyleName;
            this.oblique = c.Oblique;
            this.alignmentMode = c.AlignmentMode;
            this.dimScale = c.DimScale;
            this.isBackward = c.IsBackward;
            this.isUpsideDown = c.IsUpsideDown;
        }

        /// <summary>
        /// 应用矩阵
        /// </summary>
        /// <param name="matrix3"></param>
        /// <returns></returns>
        public override LcElement ApplyMatrix(Matrix3 matrix3)
        {
            // Rotation is recovered by mapping a unit vector at the current angle and subtracting
            // the mapped origin, which removes translation. For example, rotation 0 under a 90°
            // rotation matrix maps (1,0) to (0,1), giving 90°. Each assignment here goes through a
            // property setter, so SetProp runs once per property.
            this.Location = Location.Clone().ApplyMatrix3(matrix3);
            //将文字大小旋转转换为向量，然后再应用矩阵，最后转换为角度
            var v1 = Vector2.RotateInDegree(Vector2.UnitX, Vector2.Zero, Rotation);
            var v2 = new Vector2(0, 0).ApplyMatrix3(matrix3);
            var v3 = v1.ApplyMatrix3(matrix3) - v2;
            Rotation = MathEx.RadianToDegree(v3.Angle());
            // Height follows the vertical scale and the width factor absorbs the ratio of the two.
            // A matrix with sx = 2 and sy = 1 keeps Height and doubles WidthFactor. Absolute
            // values keep both positive even when the matrix reflects.
            matrix3.GetScale(out double sx, out double sy);
            //文字大小
            Height = Height * Math.Abs(sy);
            //与旋转有关，文字被镜像时，这两个值都是负值
            WidthFactor = WidthFactor * Math.Abs(sx / sy);

            return this;
        }
        /// <summary>
        /// 获取包围盒
        /// </summary>
        /// <returns></returns>
        public override Box2 GetBoundingBox()
        {
            // Non-renderable text reports an empty box at the origin. Otherwise GetNewPosition
            // runs on every call and recomputes _boudingBox from the current state. If _boudingBox
            // is still null, for instance because the style could not be measured, a zero-size box
            // at the position is returned.
            if (!Renderable)
                return new Box2(0, 0, 0, 0);
            Vector2 newPos = GetNewPosition();
            if (_boudingBox == null)
            {
                return new Box2(null, null).SetFromPoints(new Vector2[] { newPos });
            }
            return _boudingBox;


        }
        /// <summary>
        /// 获取包围盒
        /// </summary>
        /// <returns></returns>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            // The four corners of the axis-aligned box are transformed and enclosed again. Under a
            // rotating matrix the result is the box around the turned box, which can be larger
            // than the text itself.
            var p = GetBoundingBox().ToRect().GetClosePoints();
            for (int i = 0; i < p.Length; i++)
            {
                p[i].ApplyMatrix3(matrix);
            }
            return new Box2(null, null).SetFromPoints(p);
        }
        /// <summary>
        /// 平移
        /// </summary>
        /// <param name="dx"></param>
        /// <param name="dy"></param>
        public override void Translate(double dx, double dy)
        {
            // Writing through the Location setter raises change notifications and clears Position
            // and the outline.
            Location += new Vector2(dx, dy);
            ResetBoundingBox();
        }
        /// <summary>
        /// 移动
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        public override void Move(Vector2 startPoint, Vector2 endPoint)
        {
            var v = endPoint - startPoint;
            // A zero displacement returns early, so a no-op move raises no change notification.
            if (v == null || (v.X == 0 && v.Y == 0))
                return;
            Translate(v.X, v.Y);
        }
        /// <summary>
        /// 旋转
        /// </summary>
        /// <param name="basePoint"></param>
        /// <param name="rotateAngle">弧度</param>
        public override void Rotate(Vector2 basePoint, double rotateAngle)
        {
            //根据基点计算旋转位置
            var m = Matrix3.RotateInRadian(rotateAngle, basePoint);
            // rotateAngle is in radians while Rotation is in degrees, and SetProp normalizes the
            // sum. For example, Rotation 350 plus π/6 (30°) gives 380, which is stored as 20.
            // Location and Rotation go in one SetProps call.
            var v = m.MultiplyPoint(Location);
            //旋转角度
            var newRotate = rotateAngle * 180 / Math.PI;
            var rotation = this.Rotation + newRotate;
            SetProps((PN_Location, v), (PN_Rotation, rotation));
            ResetBoundingBox();
        }

        /// <summary>
        /// 缩放
        /// </summary>
        /// <param name="scaleFactor"></param>
        /// <param name="matrix3"></param>
        public override void Scale(double scaleFactor, Matrix3 matrix3)
        {
            //根据基点计算旋转位置
            var v = matrix3.MultiplyPoint(Location);
            // Only Height is multiplied by scaleFactor, and matrix3 moves only Location.
            // WidthFactor, Rotation and Oblique are unchanged, so Height 12 with factor 0.5
            // becomes 6.
            var height = Height * scaleFactor;
            SetProps((PN_Location, v), (PN_Height, height));
            ResetBoundingBox();
        }
        /// <summary>
        /// 镜像
        /// </summary>
        /// <param name="axisStart"></param>
        /// <param name="axisEnd"></param>
        public override void Mirror(Vector2 axisStart, Vector2 axisEnd)
        {
            // m reflects about the axis, and v1 is the mirrored Location used whenever no outline
            // corner replaces it. The baseline direction is mirrored and then turned by 180°.
            // Mirroring about a vertical axis keeps rotation 0: the mirrored direction is 180,
            // plus 180 is 360, which becomes 0. Mirroring about a horizontal axis yields 180.
            var m = Matrix3.GetMirror(axisStart, axisEnd);
            var v1 = m.MultiplyPoint(Location);

            //绘图坐标系下
            //对称线向量单位化
            var dir = Vector2.RotateInDegree(Vector2.UnitX, Rotation).Normalize();
            //对称变换
            var v3 = (Location + dir).ApplyMatrix3(m) - v1;
            //对称变换后的向量单位化
            var v4 = v3.Normalize();
            var angle = MathEx.RadianToDegree(v4.Angle()) + 180;
            // Brings the angle into [0, 360) before the range tests below; the loop handles
            // negative results from Angle().
            while (angle < 0)
                angle += 360;
            angle %= 360;

            // With MirrText 0, the text is kept readable. The insertion point is taken from the
            // mirrored outline's corner that matches the alignment, instead of the mirrored
            // Location, when the outline is available.
            if (MirrText == 0)
            {
                // The outline is taken before Location and Rotation change, so it is the text in
                // its old place reflected by m. Without an outline, only the mirrored Location and
                // a rotation turned back out of the upside-down range are applied.
                var polygon = GetPolygon2D()?.Clone().ApplyMatrix(m) as Polygon2d;
                if (polygon == null)
                {
                    this.Location = v1;
                    this.Rotation = angle > 90 && angle < 270 ? angle - 180 : angle;
                    return;
                }
                //文字被反转
                if (angle > 90 && angle < 270)
                {
                    // An angle strictly between 90 and 270 would show the text upside down, so
                    // this branch turns it back by 180° at its end. The reflected outline's
                    // corners now play swapped roles, so each alignment takes the corner or edge
                    // midpoint matching its anchor. For example, a horizontal-axis mirror gives
                    // 180, which ends as 0.
                    switch (AlignmentMode)
                    {
                        case Enums.Alignment.Left:
                            v1 = polygon.Points[3];
                            break;
                        case Enums.Alignment.Right:
                        case Enums.Alignment.Full:
                            v1 = polygon.Points[2];
                            break;
                        case Enums.Alignment.Center:
                            v1 = (polygon.Points[2] + polygon.Points[3]) / 2; break;
                        case Enums.Alignment.Middle:
                        case Enums.Alignment.MiddleCenter:
                            // The midpoint of Points[1] and Points[3], a diagonal of the outline,
                            // is its center, which serves both Middle modes in either branch.
                            v1 = (polygon.Points[1] + polygon.Points[3]) / 2; break;
                        case Enums.Alignment.TopLeft:
                            v1 = polygon.Points[0]; break;
                        case Enums.Alignment.TopCenter:
                            v1 = (polygon.Points[0] + polygon.Points[1]) / 2; break;
                        case Enums.Alignment.TopRight:
                            v1 = polygon.Points[1]; break;
                        case Enums.Alignment.MiddleLeft:
                            v1 = (polygon.Points[0] + polygon.Points[3]) / 2; break;
                        case Enums.Alignment.MiddleRight:
                            v1 = (polygon.Points[1] + polygon.Points[2]) / 2; break;
                        case Enums.Alignment.BottomLeft:
                            // Bottom modes step a further 0.3 × Height against the direction from
                            // Points[3] toward Points[0]; with Height 10 that is 3 units.
                            v1 = polygon.Points[3] - (polygon.Points[0] - polygon.Points[3]).Normalize() * 0.3 * Height; break;
                        case Enums.Alignment.BottomCenter:
                            v1 = (polygon.Points[2] + polygon.Points[3]) / 2 - (polygon.Points[0] - polygon.Points[3]).Normalize() * 0.3 * Height; break;
                        case Enums.Alignment.BottomRight:
                            v1 = polygon.Points[2] - (polygon.Points[0] - polygon.Points[3]).Normalize() * 0.3 * Height; break;
                    }
                    angle = angle - 180;
                }
                else
                {
                    // The angle is already in the readable range, so it is kept, and only the
                    // insertion point is mapped to the reflected outline's corresponding corner.
                    switch (AlignmentMode)
                    {
                        case Alignment.Left:
                            v1 = polygon.Points[1]; break;
                        case Alignment.Right:
                        case Alignment.Full:
                            v1 = polygon.Points[0]; break;
                        case Alignment.Center:
                            v1 = (polygon.Points[0] + polygon.Points[1]) / 2; break;
                        case Alignment.Middle:
                        case Alignment.MiddleCenter:
                            v1 = (polygon.Points[1] + polygon.Points[3]) / 2; break;
                        case Alignment.TopLeft:
                            v1 = polygon.Points[2]; break;
                        case Alignment.TopCenter:
                            v1 = (polygon.Points[2] + polygon.Points[3]) / 2; break;
                        case Alignment.TopRight:
                            v1 = polygon.Points[3]; break;
                        case Alignment.MiddleLeft:
                            v1 = (polygon.Points[1] + polygon.Points[2]) / 2; break;
                        case Alignment.MiddleRight:
                            v1 = (polygon.Points[0] + polygon.Points[3]) / 2; break;
                        case Alignment.BottomLeft:
                            v1 = polygon.Points[1] - (polygon.Points[2] - polygon.Points[1]).Normalize() * 0.3 * Height; break;
                        case Alignment.BottomCenter:
                            v1 = (polygon.Points[0] + polygon.Points[1]) / 2 - (polygon.Points[2] - polygon.Points[1]).Normalize() * 0.3 * Height; break;
                        case Alignment.BottomRight:
                            v1 = polygon.Points[0] - (polygon.Points[2] - polygon.Points[1]).Normalize() * 0.3 * Height; break;
                    }
                }
                this.Location = v1;
                this.Rotation = angle;
                return;
            }

            // 文字反面显示
            this.Rotation = angle;
            this.Location = v1;
            // The flag is toggled rather than set, so mirroring twice restores the original
            // reading direction.
            IsBackward = !IsBackward;
        }
        /// <summary>
        /// 判定元素是否需要被矩形传递参数完全包含
        /// </summary>
        /// <param name="testPoly"></param>
        /// <param name="includedChildren"></param>
        /// <returns></returns>
        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            // The test polygon's bounding box is compared with this element's BoundingBox, so a
            // slanted selection polygon is treated as its enclosing rectangle.
            return testPoly.BoundingBox.ContainsBox(this.BoundingBox);
        }
        /// <summary>
        /// 判断元素是否与矩形传递参数相交
        /// </summary>
        /// <param name="testPoly"></param>
        /// <param name="intersectChildren"></param>
        /// <returns></returns>
        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // Uses the same box-level comparison as IncludedByBox, but reports any overlap instead
            // of full containment.
            if (testPoly.BoundingBox.IntersectsBox(this.BoundingBox))
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// 设置属性
        /// </summary>
        /// <param name="propId"></param>
        /// <param name="propVal"></param>
        /// <returns></returns>
        protected override bool SetProp(int propId, object propVal)
        {
            // The base class is asked first, and only ids it declines reach the switch. propVal is
            // unboxed with a direct cast, so direct SetProps callers must box the exact type. An
            // int passed for Height throws InvalidCastException, and null for a double or bool id
            // throws NullReferenceException.
            if (base.SetProp(propId, propVal))
                return true;

            switch (propId)
            {
                case PN_TextString:
                    // Every case runs in the same order: notify before with the current and
                    // incoming values, keep the old value, store, clear caches with ResetText,
                    // then notify after with the old and new values. TextString also drops the
                    // Contents cache.
                    OnPropertyChangedBefore(nameof(TextString), TextString, propVal);
                    var oldTextString = this.TextString;
                    this.textString = (string)propVal;
                    ResetText();
                    this.contents = null;
                    OnPropertyChangedAfter(nameof(TextString), oldTextString, TextString);
                    break;
                case PN_TextStyleName:
                    OnPropertyChangedBefore(nameof(TextStyleName), TextStyleName, propVal);
                    var oldTextStyleName = this.TextStyleName;
                    this.textStyleName = (string)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(TextStyleName), oldTextStyleName, TextStyleName);
                    break;
                case PN_AlignmentMode:
                    OnPropertyChangedBefore(nameof(AlignmentMode), AlignmentMode, propVal);
                    var oldAlignmentMode = this.AlignmentMode;
                    this.alignmentMode = (Alignment)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(AlignmentMode), oldAlignmentMode, AlignmentMode);
                    break;
                case PN_Height:
                    OnPropertyChangedBefore(nameof(Height), Height, propVal);
                    var oldHeight = this.Height;
                    this.height = (double)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(Height), oldHeight, Height);
                    break;
                case PN_Rotation:
                    OnPropertyChangedBefore(nameof(Rotation), Rotation, propVal);
                    var oldRotation = this.Rotation;
                    this.rotation = (double)propVal;
                    // Normalizes into [0, 360), so -90 becomes 270 and 725 becomes 5.
                    // GetNewPosition's exact checks at 90, 180 and 270 depend on values in this
                    // range.
                    while (this.rotation < 0)
                        this.rotation += 360;
                    this.rotation %= 360;
                    ResetText();
                    OnPropertyChangedAfter(nameof(Rotation), oldRotation, Rotation);
                    break;
                case PN_WidthFactor:
                    OnPropertyChangedBefore(nameof(WidthFactor), WidthFactor, propVal);
                    var oldWidthFactor = this.WidthFactor;
                    this.widthFactor = (double)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(WidthFactor), oldWidthFactor, WidthFactor);
                    break;
                case PN_Oblique:
                    OnPropertyChangedBefore(nameof(Oblique), Oblique, propVal);
                    var oldOblique = this.Oblique;
                    this.oblique = (double)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(Oblique), oldOblique, Oblique);
                    break;
                case PN_IsBackward:
                    OnPropertyChangedBefore(nameof(IsBackward), IsBackward, propVal);
                    var oldIsBackward = this.IsBackward;
                    this.isBackward = (bool)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(IsBackward), oldIsBackward, IsBackward);
                    break;
                case PN_IsUpsideDown:
                    OnPropertyChangedBefore(nameof(IsUpsideDown), IsUpsideDown, propVal);
                    var oldIsUpsideDown = this.IsUpsideDown;
                    this.isUpsideDown = (bool)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(IsUpsideDown), oldIsUpsideDown, IsUpsideDown);
                    break;
                case PN_DimScale:
                    OnPropertyChangedBefore(nameof(DimScale), DimScale, propVal);
                    var oldDimScale = this.DimScale;
                    this.dimScale = (double)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(DimScale), oldDimScale, DimScale);
                    break;
                case PN_Location:
                    OnPropertyChangedBefore(nameof(Location), Location, propVal);
                    var oldLocation = this.Location;
                    this.location = (Vector2)propVal;
                    ResetText();
                    OnPropertyChangedAfter(nameof(Location), oldLocation, Location);
                    break;
                default:
                    return false;
            }
            // This runs for every propId handled here, and the method then reports true.
            ResetBoundingBox();
            return true;
        }
        protected override object GetProp(int propId)
        {
            // The base class answers first. A null from it lets the local ids be tried, and an id
            // unknown to both yields null. Values come back boxed.
            var val = base.GetProp(propId);
            if (val == null)
            {
                switch (propId)
                {
                    case PN_TextString:
                        return TextString;
                    case PN_TextStyleName:
                        return TextStyleName;
                    case PN_AlignmentMode:
                        return AlignmentMode;
                    case PN_Height:
                        return Height;
                    case PN_Rotation:
                        return Rotation;
                    case PN_WidthFactor:
                        return WidthFactor;
                    case PN_Oblique:
                        return Oblique;
                    case PN_IsBackward:
                        return IsBackward;
                    case PN_IsUpsideDown:
                        return IsUpsideDown;
                    case PN_DimScale:
                        return DimScale;
                    case PN_Location:
                        return Location;
                }
            }
            return val;
        }
        /// <summary>
        /// 转为字符串字典
        /// </summary>
        /// <returns></returns>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Values equal to the field defaults are left out: rotation 0, width factor 1, oblique
            // 0, height 12, Left alignment and dim scale 1. FromDictionary only overwrites fields
            // whose keys exist, so on a fresh object the omitted values come back as the same
            // defaults. AlignmentMode is stored as its int value.
            dict = base.ToDictionary(dict);

            dict.Add(nameof(TextString), TextString);
            dict.Add(nameof(Location), Location);
            if (rotation != 0)
                dict.Add(nameof(Rotation), Rotation);
            if (widthFactor != 1)
                dict.Add(nameof(WidthFactor), WidthFactor);
            if (oblique != 0)
                dict.Add(nameof(Oblique), Oblique);
            dict.Add(nameof(TextStyleName), TextStyleName);
            if (height != 12)
                dict.Add(nameof(Height), Height);
            if (alignmentMode != Enums.Alignment.Left)
                dict.Add(nameof(AlignmentMode), (int)AlignmentMode);
            if (dimScale != 1)
                dict.Add(nameof(DimScale), DimScale);

            return dict;
        }

        /// <summary>
        /// 从字符串字典反序列化
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // TextString and TextStyleName are read without a key check. Location goes through its
            // setter and so raises change notifications and clears Position, while every other
            // field is assigned directly.
            this.textString = props.GetString(nameof(TextString));
            if (props.ContainsKey(nameof(Location)))
                this.Location = props.GetVector2(nameof(Location));
            if (props.ContainsKey(nameof(Rotation)))
                this.rotation = props.GetDouble(nameof(Rotation));
            if (props.ContainsKey(nameof(WidthFactor)))
                this.widthFactor = props.GetDouble(nameof(WidthFactor));
            if (props.ContainsKey(nameof(Oblique)))
                this.oblique = props.GetDouble(nameof(Oblique));
            this.textStyleName = props.GetString(nameof(TextStyleName));
            if (props.ContainsKey(nameof(Height)))
                this.height = props.GetDouble(nameof(Height));
            if (props.ContainsKey(nameof(AlignmentMode)))
                this.alignmentMode = (Alignment)props.GetInt(nameof(AlignmentMode));
            if (props.ContainsKey(nameof(DimScale)))
                this.dimScale = props.GetDouble(nameof(DimScale));
        }
        /// <summary>
        /// 解析前
        /// </summary>
        /// <param name="sourceDoc"></param>
        /// <param name="targetDoc"></param>
        public override void OnParseBefore(LcDocument sourceDoc, LcDocument targetDoc)
        {
            base.OnParseBefore(sourceDoc, targetDoc);
        }
        /// <summary>
        /// 解析后
        /// </summary>
        /// <param name="sourceDoc"></param>
        /// <param name="targetDoc"></param>
        public override void OnParseAfter(LcDocument sourceDoc, LcDocument targetDoc, string raplaceOrNot = "")
        {
            // After parsing into targetDoc, the referenced style is copied from sourceDoc when
            // targetDoc lacks it, so the style lookups in GetBox2 and GetPolygon2D can find it
            // there.
            base.OnParseAfter(sourceDoc, targetDoc);
            //处理文字样式，如果文字样式不存在，则创建
            ApplyTextStyle(sourceDoc, targetDoc, this.TextStyleName);
        }
        /// <summary>
        /// 应用文字样式
        /// </summary>
        /// <param name="sourceDoc"></param>
        /// <param name="targetDoc"></param>
        /// <param name="textStyleName"></param>
        public static void ApplyTextStyle(LcDocument sourceDoc, LcDocument targetDoc, string textStyleName)
        {
            // Nothing happens when targetDoc already has a style of that name, or when sourceDoc
            // has none either. The copy is made by a dictionary round-trip into a new LcTextStyle,
            // which is initialized against targetDoc before it is added.
            var targetDocItem = targetDoc.TextStyles.GetTextStyleByName(textStyleName);
            if (targetDocItem == null)
            {
                //如果文字样式不存在，则创建
                var sourceDocItem = sourceDoc.TextStyles.GetTextStyleByName(textStyleName);
                if (sourceDocItem != null)
                {
                    //克隆，这样要重新生成Guid
                    var obj = sourceDocItem.ToDictionary();
                    var ts = new LcTextStyle();
                    ts.FromDictionary(obj);
                    ts.Initilize(targetDoc);
                    targetDoc.TextStyles.Add(ts);
                    textStyleName = ts.StyleName;
                }
            }
        }
        public static void ApplyTextStyle(LcDocument sourceDoc, LcDocument targetDoc, List<string> textStyleNames)
        {
            // Applies the single-name overload to each entry. A null list throws, and duplicate
            // names are harmless because the second pass finds the style already in targetDoc.
            textStyleNames.ForEach(m => ApplyTextStyle(sourceDoc, targetDoc, m));
        }
        #endregion
        #region 辅助方法
        /// <summary>
        /// 根据文字的对齐模式获取新的插入点
        /// </summary>
        /// <returns></returns>
        private Vector2 GetNewPosition()
        {
            // Without a measurable box, Position falls back to a clone of Location and _boudingBox
            // is left untouched. Otherwise the measured width is also published in the public
            // Width field.
            var bb = GetBox2();
            if (bb == null)
            {
                position = Location.Clone();
                return position;
            }
            double h = bb.Height;
            double w = bb.Width;
            Width = bb.Width;
            // Offsets run in the unrotated frame from the aligned anchor to the box origin. With w
            // = 40 and h = 10, Right gives Location + (-40, 0) and MiddleCenter gives Location +
            // (-20, -5). Bottom modes move up by 0.3 × Height, so Height 10 adds 3.
            switch (AlignmentMode)
            {
                case Alignment.Left:
                    position = Location.Clone(); break;
                case Alignment.Right: //X right, Y bottom
                case Alignment.Full:
                    position = Location.Clone().Add(-w, 0); break;
                case Alignment.Center: //X center, Y bottom
                    position = Location.Clone().Add(-w / 2, 0); break;
                case Alignment.Middle: //X center, Y middle
                case Alignment.MiddleCenter:
                    position = Location.Clone().Add(-w / 2, -h / 2); break;
                case Alignment.TopLeft: //X left, Y top
                    position = Location.Clone().Add(0, -h); break;
                case Alignment.TopCenter: //X center, Y top
                    position = Location.Clone().Add(-w / 2, -h); break;
                case Alignment.TopRight: //X right, Y top
                    position = Location.Clone().Add(-w, -h); break;
                case Alignment.MiddleLeft: //X left, Y middle
                    position = Location.Clone().Add(0, -h / 2); break;
                case Alignment.MiddleRight:// X right, Y middle
                    position = Location.Clone().Add(-w, -h / 2); break;
                case Alignment.BottomLeft://X left, Y bottom
                    position = Location.Clone().Add(0, Height * 0.3); break;
                case Alignment.BottomCenter://X center, Y bottom
                    position = Location.Clone().Add(-w / 2, 0).Add(0, Height * 0.3); break; ;
                case Alignment.BottomRight://X right, Y bottom
                    position = Location.Clone().Add(-w, 0).Add(0, Height * 0.3); break;
            }

            // Rotations within 1e-5 degrees of 0, 90, 180, 270 or 360 take exact branches that
            // swap or negate the offset instead of using trigonometry. These branches build the
            // box directly from h and w.
            double tol = 0.00001;
            var angelRadianZero = MathEx.FloatEQ(Rotation, 90d, tol);
            if (angelRadianZero)//自身旋转90°
            {
                // (dx, dy) becomes (-dy, dx), a 90° turn about Location, so a Right offset of
                // (-40, 0) becomes (0, -40). The box is then h wide and w tall, starting h to the
                // left of the position.
                double dx = position.X - Location.X;
                double dy = position.Y - Location.Y;
                position.X = Location.X - dy;
                position.Y = Location.Y + dx;
                _boudingBox = new Box2(position.Clone().Add(-h, 0), h, w);
            }
            else if (MathEx.FloatEQ(Rotation, 180, tol))
            {
                // At 180° the offset is negated, and the box extends w to the left and h down from
                // the position.
                double dx = position.X - Location.X;
                double dy = position.Y - Location.Y;
                position.X = Location.X - dx;
                position.Y = Location.Y - dy;
                _boudingBox = new Box2(position.Clone().Add(-w, -h), w, h);
            }
            else if (MathEx.FloatEQ(Rotation, 270, tol))
            {
                // At 270° the offset (dx, dy) becomes (dy, -dx), and the box is h wide and runs w
                // downward from the position.
                double dx = position.X - Location.X;
                double dy = position.Y - Location.Y;
                position.X = Location.X + dy;
                position.Y = Location.Y - dx;
                _boudingBox = new Box2(position.Clone().Add(0, -w), h, w);
            }
            else if (MathEx.FloatEQ(Rotation, 0d, tol) || MathEx.FloatEQ(Rotation, 360d, tol))//与世界坐标x轴平行
            {
                // At 0° the measured box is simply moved to the position.
                _boudingBox = bb.Translate(position);
            }
            else
            {
                // Any other angle rotates the offset point around Location, then rotates the moved
                // box's outline around the new position and encloses it, giving an axis-aligned
                // box around the turned text.
                var ri = MathEx.DegreeToRadian(Rotation);
                //先绕插入点旋转，计算插入点新坐标
                position = position.RotateAround(Location, ri);
                //再移动中心坐标
                bb.Translate(position);
                //转化为面
                _boudingBox = bb.ToPolygon().Rotate(position, ri).ComputeBoundingBox(bb);
            }
            return position;
        }

        /// <summary>
        /// Returns null under the same conditions as GetBox2. Mirror then falls back to the
        /// mirrored Location.
        /// </summary>
        private Polygon2d GetPolygon2D()
        {
            if (Document == null)
            {
                return null;
            }
            var style = Document.TextStyles.GetTextStyleByName(TextStyleName);
            if (style == null)
            {
                return null;
            }
            if ((style.IsFontMiss && !style.IsUseReplaceFont) || (style.IsBigFontMiss && !style.IsUseReplaceBigFont))
            {
                return null;
            }
            // The outline is measured at the origin with the text's rotation, plus π when the
            // style is Backward, then moved to Position, which may itself run GetNewPosition. Size
            // is Height without DimScale, and word spacing is a tenth of it, so Height 12 gives
            // 1.2.
            var position = new Vector2();
            var rotateAngle = MathEx.DegreeToRadian(Rotation);
            if (style.Backward)
            {
                rotateAngle += Math.PI;
            }
            var oblique = MathEx.DegreeToRadian(Oblique);
            var gwScale = WidthFactor;
            var gSize = Height;
            var word_space = gSize / 10;
            var textStyleParams = new LcTextParams
            {
                TextStyleName = style.IsFontMiss ? style.ReplaceFontFileName : style.FontFileName,
                TextStyleName2 = style.IsBigFontMiss ? style.ReplaceBigFontFileName : style.BigFontFileName,
                Size = gSize,
                Oblique = oblique,
                WidthFactor = gwScale,
                WordSpace = word_space
            };
            // Empty content is measured as "1", so the outline still has height and a nonzero
            // width.
            var content = Contents;
            if (string.IsNullOrEmpty(Contents))
            {
                content = "1";
            }
            // The result is kept in the polygon cache that ResetText clears.
            polygon = TextManager.GetObliqueBoxPolygon(textStyleParams, content, position, rotateAngle).Translate(Position) as Polygon2d;
            return polygon;
        }
        /// <summary>
        /// 获取带倾斜角的包围盒
        /// </summary>
        /// <returns></returns>
        private Box2 GetBox2()
        {
            // Returns the unrotated, slanted text box measured at the origin, or null when there
            // is no document, no style of this name, or a missing font without its replacement
            // enabled. Size is Height × DimScale, so Height 10 with DimScale 2 is measured at 20
            // with word spacing 2.
            if (Document == null)
            {
                return null;
            }
            var style = Document.TextStyles.GetTextStyleByName(TextStyleName);
            if (style == null)
            {
                return null;
            }
            if ((style.IsFontMiss && !style.IsUseReplaceFont) || (style.IsBigFontMiss && !style.IsUseReplaceBigFont))
            {
                return null;
            }
            var oblique = MathEx.DegreeToRadian(Oblique);
            var width_scale = WidthFactor;
            var size = Height * DimScale;
            var word_space = size / 10;

            var textStyleParams = new LcTextParams
            {
                TextStyleName = style.IsFontMiss ? style.ReplaceFontFileName : style.FontFileName,
                TextStyleName2 = style.IsBigFontMiss ? style.ReplaceBigFontFileName : style.BigFontFileName,
                Size = size,
                Oblique = oblique,
                WidthFactor = width_scale,
                WordSpace = word_space
            };
            var content = Contents;
            if (string.IsNullOrEmpty(Contents))
            {
                content = "1";
            }
            return TextManager.GetObliqueBox(textStyleParams, content);
        }

        private void ResetText()
        {
            // Clears the derived placement and outline. The Contents cache is kept here and is
            // cleared only by the TextString case in SetProp.
            position = null;
            polygon = null;
        }

        /// <summary>  
        /// 将文字内容处理后返回  
        /// </summary>  
        protected virtual string GetContents()
        {
            // Virtual so subclasses can supply other processed text; this version only converts
            // the %% codes.
            return ReplaceString(TextString);
        }
        /// <summary>  
        /// 转换特殊字符字符串  
        /// </summary>  
        /// <returns></returns>  
        public static string ReplaceString(string text)
        {
            // Null input yields an empty string rather than an exception.
            if (text == null)
                return "";

            string outText = string.Empty;
            string tempText = string.Empty;

            // On each '%', that character and up to two following ones are consumed as one group.
            // %%d or %%D becomes °, %%p or %%P becomes ±, %%c or %%C becomes ∅, and any other
            // group is copied unchanged. So "30%%d" gives "30°", "50%x" keeps "%x", and a lone
            // trailing '%' is kept.
            for (int i = 0; i < text.Length; ++i)
            {
                char currentChar = text[i];

                if (currentChar != '%')
                {
                    tempText += currentChar;
                    continue;
                }

                outText += currentChar;

                if (++i < text.Length)
                    outText += text[i];

                if (++i < text.Length)
                    outText += text[i];

                switch (outText)
                {
                    case "%%d":
                    case "%%D":
                        tempText += "°";
                        break;
                    case "%%p":
                    case "%%P":
                        tempText += "±";
                        break;
                    case "%%c":
                    case "%%C":
                        tempText += "∅";
                        break;
                    default:
                        tempText += outText;
                        break;
                }
                outText = string.Empty;
            }

            return tempText;
        }

        public void ResetLocation(Vector2 location)
        {
            // Writes the field directly, so no change notifications are raised, the outline and
            // bounding box are not reset, and only Position is cleared for recomputation.
            this.location = location;
            this.position = null;
        }

        public void ResetRotation(double angle)
        {
            // Like ResetLocation, this bypasses SetProp, so the angle is not normalized. For
            // example, 450 stays 450, and GetNewPosition then takes its general rotation branch
            // rather than the exact 90° one.
            this.rotation = angle;
            this.position = null;
        }
        #endregion

        /// <summary>
        /// 获取宽度
        /// </summary>
        /// <param name="text"></param>
        /// <param name="style"></param>
        /// <param name="height"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        public static double GetTextWidth(string text, LcTextStyle style, double height, double scale)
        {
            // Measures with the style's own oblique angle and width factor, not any element's, at
            // size height × scale with a tenth of that as word spacing. It returns the width of
            // the unrotated box. The text is not passed through ReplaceString, so %% codes are
            // measured as written.
            var size = height * scale;

            var word_space = size / 10;
            var oblique = MathEx.DegreeToRadian(style.ObliqueAngle);
            var textStyleParams = new LcTextParams
            {
                TextStyleName = style.IsFontMiss ? style.ReplaceFontFileName : style.FontFileName,
                TextStyleName2 = style.IsBigFontMiss ? style.ReplaceBigFontFileName : style.BigFontFileName,
                Size = size,
                Oblique = oblique,
                WidthFactor = style.WidthFactor,
                WordSpace = word_space
            };
            return TextManager.GetObliqueBox(textStyleParams, text).Width;
        }
    }
}
