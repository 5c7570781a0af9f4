/*
 * Creates stretch domains, which are closed polyline outlines that carry one lock flag per edge,
 * and draws and edits them. ExecCreate either converts a single selected polyline or hands input
 * over to an embedded polyline action. In the second case it takes the drawn polyline, builds the
 * domain from it, then deletes the drawn element. Draw renders the outline and a padlock icon
 * beside each edge. The grip methods share drag state through private fields: SetDragGrip records
 * it during a drag and rebuilds the curve on release, and DrawDragGrip previews it in the
 * meantime. Property observers expose a chosen edge index and that edge's lock flag for editing.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.Runtime;
using System.Linq;
using System.Collections.Generic;
using AlbeDor.MathLib;
using ThreeJs4Net;
using Color = AlbeDor.MathLib.Color;
using Polyline2d = AlbeDor.MathLib.Polyline2d;
using Line2d = AlbeDor.MathLib.Line2d;

namespace AlbeDor.Drawing.Actions
{
    /// <summary>
    /// 拉伸域(拉伸域矩形按钮)
    /// </summary>
    public class StretchDomainAction : ElementAction
    {
        /// <summary>
        /// Exists only while ExecCreate runs. DrawAuxLines and DrawTemp forward to it so that the
        /// polyline preview appears while the domain is being drawn.
        /// </summary>
        PolyLineAction polyLineAction;

        public StretchDomainAction() : base() { }
        public StretchDomainAction(IDocumentEditor docEditor) : base(docEditor) { }

        internal static void Initialize()
        {
            ElementActions.StretchDomain = new StretchDomainAction();
            LcDocument.ElementActions.Add(BuiltinElementType.StretchDomain, ElementActions.StretchDomain);
        }

        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();
            polyLineAction = new PolyLineAction(this.docEditor);

            var list = this.docRt.Action.SelectedElements;
            // Exactly one selected polyline is converted straight away, and that element is left
            // in the document.
            if (list.Count() == 1 && list.FirstOrDefault() is LcPolyLine ele)
            {
                CreateDomain(ele);
                polyLineAction = null;
                EndCreating();
                return;
            }

            // When the embedded polyline action reports a finished polyline, it becomes the domain
            // and the separate polyline element is removed. Otherwise nothing is inserted.
            if (await polyLineAction.OtherActionCreating(true))
            {
                CreateDomain(polyLineAction.CurrentPoly);

                // 删掉原有的多段线
                vportRt.ActiveElementSet.RemoveElement(polyLineAction.CurrentPoly);
            }
            polyLineAction = null;
            EndCreating();
            return;
        }
        void CreateDomain(LcPolyLine pl)
        {
            var pls = Curve2d.GetCurvePsWithoutSimpleP(pl.Curve2ds.ToList());
            pls.Add(pls.FirstOrDefault());
            StretchDomainCurve domain_curve = new StretchDomainCurve();
            // The domain takes the source element's curve as a Polyline2d; if that cast fails,
            // Curve is null.
            domain_curve.Curve = (pl.Curve as Polyline2d);
            // 初始化边锁定状态列表
            domain_curve.EdgeLockStates = new List<bool>();
            // One flag is added per segment, all unlocked, so that flag i belongs to Curve2ds[i].
            // A rectangle with 4 segments gets [false, false, false, false].
            for (int i = 0; i < pl.Curve2ds.Count; i++)
            {
                domain_curve.EdgeLockStates.Add(false);
            }
            this.vportRt.ActiveElementSet.InsertElement(domain_curve);
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            StretchDomainCurve stretchMove = element as StretchDomainCurve;
            var pen = GetDrawPen(element);
            canvas.DrawCurve(pen, stretchMove.Curve, matrix);

            // 绘制每条边的锁定状态
            var polyline = stretchMove?.Curve;
            if (polyline != null && stretchMove.EdgeLockStates != null)
            {
                // 计算每条边的位置，使用较大的偏移距离使标识更清晰
                for (int i = 0; i < polyline.Curve2ds.Count && i < stretchMove.EdgeLockStates.Count; i++)
                {
                    var curve2d = polyline.Curve2ds[i];
                    // 计算边的中点
                    var points = curve2d.GetPoints();
                    var startPoint = points.FirstOrDefault();
                    var endPoint = points.LastOrDefault();

                    // 计算中点
                    var midPoint = new Vector2(
                        (startPoint.X + endPoint.X) / 2,
                        (startPoint.Y + endPoint.Y) / 2);

                    // 计算垂直于边的方向向量
                    var direction = endPoint - startPoint;
                    // Rotates the edge direction by 90 degrees counterclockwise. An edge from
                    // (0,0) to (100,0) gives a perpendicular of (0,1) and an icon anchor of
                    // (50,50), because the 50 offset is applied in element coordinates before the
                    // matrix.
                    var perpendicular = new Vector2(-direction.Y, direction.X).Normalize();

                    // 计算标识的位置（在中点外偏移一定距离）
                    var iconPosition = midPoint + perpendicular * 50;

                    // 绘制锁定状态标识
                    DrawLockIcon(canvas, iconPosition, matrix, stretchMove.EdgeLockStates[i], i);
                }
            }
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            this.Draw(canvas, element, new Matrix3().MakeTranslation(offset.X, offset.Y));
        }


        public override void DrawAuxLines(LcCanvas2d canvas)
        {
            this.polyLineAction?.DrawAuxLines(canvas);
        }

        public override void DrawTemp(LcCanvas2d canvas)
        {
            this.polyLineAction?.DrawTemp(canvas);
        }

        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            // Grips come from the domain's segments through the shared polyline grip builder. A
            // null curve yields an empty grip array.
            var polyline = (element as StretchDomainCurve).Curve;
            if (polyline != null)
            {
                return PolyLineAction.GetPolyLineGrips(polyline.Curve2ds, element, true, true).ToArray();
            }
            return System.Array.Empty<ControlGrip>();
        }
        /// <summary>
        /// Drag state written by SetDragGrip while a drag is in progress and read by DrawDragGrip.
        /// Until the first drag, _gripName is null and DrawDragGrip draws nothing.
        /// </summary>
        private string _gripName;
        Vector2 _position;
        StretchDomainCurve _domain;
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            Vector2 position = _position;
            string gripName = _gripName;
            if (_gripName == null)
                return;

            var polyline = _domain.Curve;
            List<Curve2d> dragCurves = new List<Curve2d>();
            if (polyline != null)
            {
                // Grips are rebuilt in the same way as in GetControlGrips so that the grip name
                // recorded during the drag matches one of them.
                ControlGrip[] grips = PolyLineAction.GetPolyLineGrips(polyline.Curve2ds, _domain, true, true);

                // Preview curves are drawn through the inverse of the current UCS, or through an
                // identity matrix when no UCS is set.
                Matrix3 m = this.vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();

                List<Curve2d> cs = PolyLineAction.DrawDragCurves(
                    polyline.Curve2ds,
                    grips.ToList(),
                    position,
                    gripName,
                    false,
                    out Vector2 movePoint);

                dragCurves.AddRange(cs);

                foreach (var item in dragCurves)
                {
                    canvas.DrawCurve(Constants.DraggingPen, item, m);
                }
                // Joins the cursor position to the moved point returned by the drag helper.
                canvas.DrawLine(Constants.DraggingPen, position, movePoint, m);
            }

        }

        private void DrawLockIcon(LcCanvas2d canvas, Vector2 position, Matrix3 matrix, bool isLocked, int edgeIndex)
        {
            // 锁定为红色，解锁为绿色
            Color color = isLocked ? new Color(0xFFFF0000) : new Color(0xFF00AA00);
            // The icon is drawn as a 2-pixel stroke, red when the edge is locked and green when it
            // is unlocked.
            LcPaint pen = new LcPaint()
            {
                Color = color,
                IsStroke = true,
                LineWidth = 2
            };

            // 以position为原点，绘制锁形标识
            // 定义大小参数
            double boxSize = 60; // 画框尺寸
            // The body of the icon is 36 by 36 units.
            double width = boxSize * 0.6; // 画框宽度 = 0.6x
            double height = boxSize * 0.6; // 画框高度 = 0.6x

            // 应用matrix变换到position点
            Vector2 transformedPosition = matrix.MultiplyPoint(position);

            // 1. 绘制上方画框（方框），底边中点为position
            // 画框坐标：左下角(-width/2, 0), 右下角(width/2, 0), 左上角(-width/2, height), 右上角(width/2, height)
            double leftX = transformedPosition.X - width / 2; // 左边坐标
            // From here on, coordinates are in transformed space, and the curves are drawn with a
            // null offset so the matrix is not applied twice. With a transformed anchor of (0,0),
            // the box spans (-18,0) to (18,36).
            double bottomY = transformedPosition.Y; // 下边坐标（position的Y坐标）
            double rightX = transformedPosition.X + width / 2; // 右边坐标
            double topY = transformedPosition.Y + height; // 上边坐标

            // 创建方框（上方矩形）
            Rect2d rectBox = new Rect2d(
                new Vector2(leftX, bottomY), // 左下角
                new Vector2(rightX, topY)    // 右上角
            );
            Polygon2d box = rectBox.ToPolygon();
            canvas.DrawCurve(pen, box, (Vector2)null);

            // 2. 根据isLocked参数绘制锁梁弧
            // 弧：从左上角(-width/2, height)到右上角(width/2, height)，经过上边中点上方20处
            Vector2 arc1Start = new Vector2(leftX, topY); // 起始点（左上角）
            Vector2 arc1End = new Vector2(rightX, topY);  // 结束点（右上角）

            // The shackle arc runs from the box's top-left corner to its top-right corner through
            // a point 20 above the top midpoint. In the example this is (-18,36) to (18,36)
            // through (0,56).
            Vector2 arc1Mid = (arc1Start + arc1End) / 2 + new Vector2(0, 20); // 弧经过的中间点

            // 使用CreateARC创建弧线
            Arc2d arc1 = Arc2d.CreateARC(arc1Start, arc1Mid, arc1End);

            // The locked shape is the three-point arc itself.
            if (isLocked)
            {
                // 锁定状态：绘制闭合的弧
                canvas.DrawCurve(pen, arc1, (Vector2)null);
            }
            else
            {
                // 解锁状态：绘制不闭合的弧（更大开口）
                Arc2d unlockedArc = new Arc2d(arc1.StartAngle, arc1.StartAngle - 2.2, arc1.Center, arc1.Radius, arc1.IsClockwise);
                canvas.DrawCurve(pen, unlockedArc, (Vector2)null);
            }
        }

        public override async void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            _domain = element as StretchDomainCurve;

            // Intermediate drag calls only record the grip name and position for DrawDragGrip to
            // preview.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
            }
            else
            {
                var polyline = _domain.Curve;
                if (polyline != null)
                {
                    var grips = PolyLineAction.GetPolyLineGrips(polyline.Curve2ds, _domain, true, true).ToList();
                    // On release the drag is worked out on a clone using the recorded grip and
                    // position together with the final position. The domain's curve is then
                    // replaced with a new polyline built from the resulting segments.
                    var tCurve = polyline.Clone() as Polyline2d;
                    var curve2ds = PolyLineAction.GetDragCurves(
                        grips, _gripName, _position, vportRt, tCurve.Curve2ds, grip, position,isEnd,false, out Vector2 movePoint);
                    _domain.Curve = new Polyline2d() { Curve2ds = curve2ds };
                }
            }
        }

        #region 多重编辑

        /// <summary>
        /// 获取属性观察器列表
        /// </summary>
        /// <returns>属性观察器列表</returns>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            // Both observers share the Lock category. The first chooses which edge to inspect and
            // the second reads or writes that edge's flag through CurrentEdgeIndex.
            var lockObservers = new List<PropertyObserver>
            {
                // 当前边属性观察器（枚举类型，下拉列表显示所有边的索引）
                new PropertyObserver
                {
                    Name = "CurrentEdgeIndex",
                    DisplayName = "当前边",
                    CategoryName = "Lock",
                    CategoryDisplayName = "锁定",
                    PropType = PropertyType.Array,
                    Source = (element) => {
                        // 获取所有可选边的索引
                        var stretchDomain = element as StretchDomainCurve;
                        var options = new List<string>();
                        var polyline = stretchDomain?.Curve;
                        if (polyline != null)
                        {
                            for (int i = 0; i < polyline.Curve2ds.Count; i++)
                            {
                                options.Add(i.ToString());
                            }
                        }
                        return options.ToArray();
                    },
                    Getter = (LcElement ele) => {
                        // 获取当前边的索引
                        return (ele as StretchDomainCurve).CurrentEdgeIndex;
                    },
                    Setter = (LcElement ele, object value) => {
                        // 转换为整数再赋值
                        (ele as StretchDomainCurve).CurrentEdgeIndex = System.Convert.ToInt32(value);
                    }
                },
                // 当前边锁定状态观察器（布尔类型，编辑当前边的锁定状态）
                new PropertyObserver
                {
                    Name = "CurrentEdgeLocked",
                    DisplayName = "锁定状态",
                    CategoryName = "Lock",
                    CategoryDisplayName = "锁定",
                    PropType = PropertyType.Bool,
                    Getter = (LcElement ele) => {
                        // 获取当前边的锁定状态
                        var stretchDomain = ele as StretchDomainCurve;
                        if (stretchDomain?.Curve != null && stretchDomain.EdgeLockStates != null)
                        {
                            int currentIndex = stretchDomain.CurrentEdgeIndex;
                            // An index that is out of range, or a missing curve or flag list,
                            // reads as unlocked.
                            if (currentIndex >= 0 && currentIndex < stretchDomain.EdgeLockStates.Count)
                            {
                                return stretchDomain.EdgeLockStates[currentIndex];
                            }
                        }
                        return false;
                    },
                    Setter = (LcElement ele, object value) => {
                        // 设置当前边的锁定状态
                        var stretchDomain = ele as StretchDomainCurve;
                        if (stretchDomain?.Curve != null && stretchDomain.EdgeLockStates != null)
                        {
                            int currentIndex = stretchDomain.CurrentEdgeIndex;
                            if (currentIndex >= 0 && currentIndex < stretchDomain.EdgeLockStates.Count)
                            {
                                // The flag list is changed in place, so the same list is passed as
                                // both the old and the new value in the notifications that
                                // surround the change.
                                stretchDomain.OnPropertyChangedBefore("EdgeLockStates", stretchDomain.EdgeLockStates, stretchDomain.EdgeLockStates);
                                stretchDomain.EdgeLockStates[currentIndex] = System.Convert.ToBoolean(value);
                                stretchDomain.OnPropertyChangedAfter("EdgeLockStates", stretchDomain.EdgeLockStates, stretchDomain.EdgeLockStates);
                            }
                        }
                    }
                }
            };

            return lockObservers;
        }

        #endregion
    }
}
