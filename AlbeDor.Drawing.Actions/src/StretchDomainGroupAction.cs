/*
 * Implements the stretch domain group element: interactive creation, drawing, grip editing and
 * property-panel access to its per-edge lock flags. Creation takes two picked points, makes a
 * reference line and a closed four-edge outline around it, and gives every edge an unlocked flag.
 * Drawing puts a lock icon near each edge, sized from the reference line length. Grips cover the
 * reference line's start, end and middle plus the outline's vertices and midpoints. SetDragGrip is
 * called repeatedly during a drag with isEnd false and stores the grip name and position in fields
 * that DrawDragGrip reads for the preview. The final call with isEnd true changes the geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Runtime;
using AlbeDor.MathLib;
using AlbeDor.Drawing.Actions.Action;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions
{
    public class StretchDomainGroupAction : ElementAction
    {
        /// <summary>
        /// Describes one create method whose two step prompts are the same texts ExecCreate passes
        /// to the point inputer.
        /// </summary>
        private static readonly LcCreateMethod[] CreateMethods;
        static StretchDomainGroupAction()
        {
            CreateMethods = new LcCreateMethod[]
            {
                new LcCreateMethod
                {
                    Name = "CreateStretchDomainGroup",
                    Description = "创建延伸域组",
                    Steps = new LcCreateStep[]
                    {
                        new LcCreateStep { Name = "Step0", Options = "指定直线的起点:" },
                        new LcCreateStep { Name = "Step1", Options = "指定直线的端点:" }
                    }
                }
            };
        }
        /// <summary>
        /// Used by Initialize for the shared registered instance, which has no editor attached.
        /// </summary>
        public StretchDomainGroupAction() { }
        public StretchDomainGroupAction(IDocumentEditor docEditor) : base(docEditor) 
        {
            commandCtrl.WriteInfo("命令：StretchDomainGroup");
        }

        /// <summary>
        /// Registers one shared instance both in ElementActions and in the document's per-type
        /// action table, so drawing and grip calls for StretchDomainGroup elements go to this
        /// instance.
        /// </summary>
        internal static void Initialize()
        {
            ElementActions.StretchDomainGroup = new StretchDomainGroupAction();
            LcDocument.ElementActions.Add(BuiltinElementType.StretchDomainGroup, ElementActions.StretchDomainGroup);
        }

        #region Create
        /// <summary>
        /// Non-null only while ExecCreate is collecting points; Cancel uses it to abort a pending
        /// input.
        /// </summary>
        PointInputer inputer;
        Vector2 firstPoint;   // 起点
        Vector2 secondPoint;  // 终点
        /// <summary>
        /// Each prompt repeats until the input yields a point value. A cancelled input or a null
        /// result calls Cancel and jumps to end. On every path the inputer is cleared and
        /// EndCreating runs, and the group is created only when both points were given.
        /// </summary>
        public async void ExecCreate(string[] args = null)
        {
            await StartCreating();

            inputer = new PointInputer(docEditor);

            // 获取起点
            InputResult result;
            do
            {
                result = await inputer.Execute("指定直线的起点:");

                if (inputer.isCancelled)
                {
                    Cancel();
                    goto end;
                }
                if (result == null)
                {
                    Cancel();
                    goto end;
                }
            } while (result.ValueX == null);
            firstPoint = (Vector2)result.ValueX;

            // 获取终点
            do
            {
                result = await inputer.Execute("指定直线的端点:");

                if (inputer.isCancelled)
                {
                    Cancel();
                    goto end;
                }
                if (result == null)
                {
                    Cancel();
                    goto end;
                }
            } while (result.ValueX == null);
            secondPoint = (Vector2)result.ValueX;

            CreateStretchDomainGroup(firstPoint, secondPoint);

        end:
            inputer = null;
            EndCreating();
        }

        public override void Cancel()
        {
            // Null-conditional because Cancel can also run when no point input is active.
            inputer?.Cancel();
            base.Cancel();
            commandCtrl.DeletePrompt();
        }

        /// <summary>
        /// Builds the outline from the reference line's midpoint, its unit direction dir and
        /// norDir, which is dir turned 90° counterclockwise. For start (0,0) and end (10,0):
        /// lineLength is 10, the midpoint is (5,0), halfWidth ≈ 7.69 and halfHeight is 10. The near
        /// corners are then (-2.69,-10) and (12.69,-10). The far corners are shifted by 10 +
        /// 7.69×0.2 ≈ 11.54 along norDir, to y ≈ 1.54. The result is a rectangle about 15.38 wide
        /// that spans from 10 below the line to 1.54 above it.
        /// </summary>
        private void CreateStretchDomainGroup(Vector2 start, Vector2 end)
        {
            // 创建延伸域组
            var group = docRt.Document.CreateObject<StretchDomainGroup>();
            
            // 创建参照线
            var referenceEdge = docRt.Document.CreateObject<LcLine>();
            referenceEdge.Start = start;
            referenceEdge.End = end;

            // 计算直线长度和延伸域大小
            double lineLength = start.DistanceTo(end);
            double domainLength = lineLength * 2; // 宽度是直线长度的2倍
            
            // 计算延伸域矩形（与参考线平行）
            var inverseProxy = start.Clone().Add(end.Clone()).MultiplyScalar(0.5);
            
            // 计算直线方向向量
            var dir = (end.Clone() - start.Clone()).Normalize();
            
            // 直线的垂直方向向量(朝向下方)
            var norDir = new Vector2(-dir.Y, dir.X);
            
            // 计算矩形的起始点和终点
            double halfWidth = lineLength / 1.3;  // 矩形在直线方向的半宽度
            double halfHeight = domainLength/2;  // 矩形在垂直方向的半高度

            // 计算矩形四个角点(相对于直线中点的坐标)
            // 沿直线方向向两侧延伸，垂直方向向下延伸

            var startDomain = inverseProxy.Clone().AddScaledVector(dir, -halfWidth).AddScaledVector(norDir, -halfHeight);
            var endDomain = inverseProxy.Clone().AddScaledVector(dir, halfWidth).AddScaledVector(norDir, -halfHeight);
            
            var domainEnd = endDomain.Clone().AddScaledVector(norDir, lineLength + halfWidth * 0.2);
            var domainStart = startDomain.Clone().AddScaledVector(norDir, lineLength + halfWidth * 0.2);
            
            
            // 创建延伸域轮廓线
            var domainCurve = docRt.Document.CreateObject<LcPolyLine>();

         
            // The edges are added counterclockwise in the order near side, right side, far side,
            // left side. EdgeLockStates and the edge index shown in the properties panel both
            // follow this order.
            var polyLine = new Polyline2d();

           
            // 添加四条边形成闭合矩形
            polyLine.Curve2ds.Add(new Line2d(startDomain, endDomain));
            polyLine.Curve2ds.Add(new Line2d(endDomain, domainEnd));
            polyLine.Curve2ds.Add(new Line2d(domainEnd, domainStart));
            polyLine.Curve2ds.Add(new Line2d(domainStart, startDomain));

            domainCurve.Curve = polyLine;

            // 设置组属性
            group.ReferenceEdge = referenceEdge;
            group.DomainCurve = domainCurve;
            
            // 初始化邻边锁定状态
            group.EdgeLockStates = new System.Collections.Generic.List<bool>();
            
            // 初始化每条边的锁定状态
            for (int i = 0; i < group.DomainCurve.PolyLine.Curve2ds.Count; i++)
            {
                group.EdgeLockStates.Add(false); // 默认不锁定
            }
            

            // 添加到当前图形
            vportRt.ActiveElementSet.InsertElement(group);
        }
        #endregion

        #region Draw        
        /// <summary>
        /// Returns without drawing for elements that are not StretchDomainGroup. The outline is
        /// drawn in white and the reference line in blue afterwards, so the line ends up on top of
        /// the outline.
        /// </summary>
        public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
        {
            var group = element as StretchDomainGroup;
            if (group == null) return;

            LcPaint pen = GetDrawPen(element, true);
            
            // 绘制延伸域轮廓线
            if (group.DomainCurve != null)
            {
                pen.Color = Color.White;
                canvas.DrawCurve(pen, group.DomainCurve.Curve, matrix);
                
                // 绘制邻边锁定图标
                if (group.EdgeLockStates != null)
                {
                    // Bounded by both counts, so an outline whose edge count differs from the
                    // number of lock flags still draws without indexing past either list.
                    for (int i = 0; i < group.DomainCurve.PolyLine.Curve2ds.Count && i < group.EdgeLockStates.Count; i++)
                    {
                        // 获取边的中点位置
                        var curve = group.DomainCurve.PolyLine.Curve2ds[i];
                        var points = curve.GetPoints();
                        var startPoint = points.FirstOrDefault();
                        var endPoint = points.LastOrDefault();
                        var midPoint = new Vector2((startPoint.X + endPoint.X) / 2, (startPoint.Y + endPoint.Y) / 2);
                        
                        // 计算边的方向向量
                        var edgeDir = endPoint - startPoint;
                        
                        // 计算垂直方向向量
                        var perpendicular = new Vector2(-edgeDir.Y, edgeDir.X).Normalize();

                        // 将位置沿垂直方向偏移50个单位
                        double offsetDistance = 50;
                        var offset = perpendicular * offsetDistance;
                        var labelposition = midPoint + offset;
                        
                        // 绘制锁定图标
                        DrawLockIcon(canvas, labelposition, matrix, group.EdgeLockStates[i], i, group.ReferenceEdge?.Length ?? 500.0);
                    }
                }
            }

            // 绘制参照线
            if (group.ReferenceEdge != null)
            {
                pen.Color = Color.Blue;
                canvas.DrawLine(pen, group.ReferenceEdge.Start, group.ReferenceEdge.End, matrix);
            }
        }

        /// <summary>
        /// 绘制锁定图标
        /// </summary>
        private void DrawLockIcon(LcCanvas2d canvas, Vector2 position, Matrix3 matrix, bool isLocked, int edgeIndex, double length)
        {
            // 设置图标颜色
            var iconColor = isLocked ? new Color(0xFFFF0000, -1, -1, 1) : new Color(0xFF00AA00, -1, -1, 1); // 红色=锁定，绿色=不锁定
            // Size scales with the reference length. For length 400 the coefficient is 50, giving
            // a 30×30 body whose shackle apex sits 12.5 past the bottom edge. The position is
            // transformed by the matrix, but the shapes are then drawn without it.
            var pen = new LcPaint { Color = iconColor, IsStroke = true, LineWidth = 2 };
            
            // 计算图标大小相关的参数
            double lockDrawingcoefficient = length / 8;

            // 应用变换矩阵
            var realPosition = matrix.MultiplyPoint(position);
            
            // 计算实际图标大小
            double actualIconWidth = lockDrawingcoefficient * 0.6;
            double actualIconHeight = lockDrawingcoefficient * 0.6;
            
            // 计算图标的边界（水平方向相对于realPosition居中）
            double left = realPosition.X - actualIconWidth / 2;
            double top = realPosition.Y;
            double right = realPosition.X + actualIconWidth / 2;
            double bottom = realPosition.Y + actualIconHeight;
            
            // 绘制锁体矩形
            var polygon = new Rect2d(new Vector2(left, top), new Vector2(right, bottom)).ToPolygon();
            // The shackle is a three-point arc through the body's two bottom corners and a point a
            // quarter-coefficient beyond their midpoint.
            canvas.DrawCurve(pen, polygon);
            
            // 绘制锁钩 - 从左端点开始经过上方回到右端点的弧线
            // 左端点在(left, bottom)，右端点在(right, bottom)
            var leftPoint = new Vector2(left, bottom);
            var rightPoint = new Vector2(right, bottom);
            
            // 弧线顶点在左右端点连线的上方
            var midPoint = (leftPoint + rightPoint) / 2;
            var topPoint = midPoint + new Vector2(0, lockDrawingcoefficient / 4); // 顶点在上方，距离为系数的1/4
            
            // 创建3点外接弧
            var lockArc = AlbeDor.MathLib.Arc2d.CreateARC(leftPoint, topPoint, rightPoint);
            
            // Locked draws the whole arc. Unlocked draws from the start angle to slightly before
            // the middle angle (mid minus 0.3), leaving a gap that reads as an open shackle.
            if (isLocked)
            {
                // 锁定状态：画完整的弧线
                canvas.DrawCurve(pen, lockArc);
            }
            else
            {
                // 非锁定状态：只画弧线的一部分，从左开始
                // 创建新的弧线，起始角度保持不变，终止角度改为起始角度与结束角度的中间
                var halfLockArc = new AlbeDor.MathLib.Arc2d(
                    lockArc.StartAngle, // 起始角度保持不变
                    (lockArc.StartAngle + lockArc.EndAngle) / 2 - 0.3, // 终止角度改为起始角度与结束角度中间再减去0.3
                    lockArc.Center, 
                    lockArc.Radius, 
                    lockArc.IsClockwise
                );
                
                canvas.DrawCurve(pen, halfLockArc);
            }
        }

        public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
        {
            // Turns the offset into a translation matrix and reuses the matrix overload.
            Draw(canvas, element, new Matrix3().MakeTranslation(offset.X, offset.Y));
        }
        #endregion

        #region Drag
        /// <summary>
        /// Returns an empty array for non-group elements. The three reference grip names are the
        /// keys SetDragGrip and DrawDragGrip test; any other name is handled as an outline grip
        /// produced by PolyLineAction, with midpoints included.
        /// </summary>
        public override ControlGrip[] GetControlGrips(LcElement element)
        {
            var group = element as StretchDomainGroup;
            var grips = new List<ControlGrip>();
            
            // 参照线端点控制夹点
            if (group?.ReferenceEdge != null)
            {
                // 起点
                var startGrip = new ControlGrip
                {
                    Element = group,
                    Name = "ReferenceEdge_Start",
                    Position = group.ReferenceEdge.Start.Clone()
                };
                grips.Add(startGrip);
                
                // 终点
                var endGrip = new ControlGrip
                {
                    Element = group,
                    Name = "ReferenceEdge_End",
                    Position = group.ReferenceEdge.End.Clone()
                };
                grips.Add(endGrip);

                var midGrip = new ControlGrip
                {
                    Element = group,
                    Name = "ReferenceEdge_Mid",
                    Position = group.ReferenceEdge.Mid.Clone()
                };
                grips.Add(midGrip);
            }
            
            // 延伸域组成边夹点
            if (group?.DomainCurve != null)
            {
                var domainGrips = Action.PolyLineAction.GetPolyLineGrips(
                    group.DomainCurve.PolyLine.Curve2ds,
                    element,
                    true,
                    true  // 包含中点
                );
                grips.AddRange(domainGrips);
            }

            return grips.ToArray();
        }

        /// <summary>
        /// Drag state shared between SetDragGrip and DrawDragGrip. It holds the last preview grip
        /// name and position.
        /// </summary>
        StretchDomainGroup _group;
        string _gripName;
        Vector2 _position;
        public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
        {
            var group = element as StretchDomainGroup;
            _group = group;
            // During the drag the call only records the grip name and position for the preview and
            // leaves the element unchanged.
            if (!isEnd)
            {
                _gripName = grip.Name;
                _position = position;
                return;
            }

            if (group.ReferenceEdge == null || group.DomainCurve == null) return;

            var referenceEdge = group.ReferenceEdge;
            var domainCurve = group.DomainCurve;

            if (grip.Name == "ReferenceEdge_Start")
            {
                referenceEdge.Start = position;
            }
            else if (grip.Name == "ReferenceEdge_End")
            {
                referenceEdge.End = position;
            }
            else if (grip.Name == "ReferenceEdge_Mid")
            {
                // Moving the middle grip translates the whole line by the offset from its current
                // midpoint to the cursor, so its length and direction stay the same.
                referenceEdge.Translate(position - referenceEdge.Mid);
            }
            else
            {
                // The outline grips are rebuilt here with the DomainCurve as owner so
                // GetDragCurves can match the released grip. GetDragCurves also receives the name
                // and position stored during the preview, and its result replaces the polyline.
                // EdgeLockStates is not resized here.
                var grips = Action.PolyLineAction.GetPolyLineGrips(
                    group.DomainCurve.PolyLine.Curve2ds,
                    group.DomainCurve,
                    true,
                    true  // 包含中点
                ).ToList();
                var curves = Action.PolyLineAction.GetDragCurves(
                    grips,
                    _gripName,
                    _position,
                    vportRt,
                    group.DomainCurve.PolyLine.Curve2ds,
                    grip,
                    position,
                    isEnd,
                    true,//是否为封闭多段线  
                    out position

                );
                group.DomainCurve.PolyLine = new Polyline2d { Curve2ds = curves };
            }
            // Marks the group as changed after any accepted release, whichever branch ran.
            group.DirtyType = DirtyType.Change;
            
        }

        /// <summary>
        /// Preview only. A dragged end of the reference line is drawn to the fixed other end, and a
        /// middle-grip drag draws nothing. Any other grip previews the outline curves in the
        /// dragging pen through the inverse of the current UCS matrix, or identity without a UCS.
        /// </summary>
        public override void DrawDragGrip(LcCanvas2d canvas)
        {
            if (_group == null) return;
            // 绘制参照线
            if (_group.ReferenceEdge == null || _group.DomainCurve == null) return;
            Vector2 pA = _group.ReferenceEdge.Start;
            Vector2 pB = _group.ReferenceEdge.End;
            if(_gripName == "ReferenceEdge_Start")
            {
                pA = _position;
                canvas.DrawLine(Constants.DraggingPen, pA, pB);
                return;
            }
            if (_gripName == "ReferenceEdge_End")
            {
                pB = _position;
                canvas.DrawLine(Constants.DraggingPen, pA, pB);
                return;
            }
            if (_gripName != "ReferenceEdge_Mid")
            {
                var grips = Action.PolyLineAction.GetPolyLineGrips(
                    _group.DomainCurve.PolyLine.Curve2ds,
                    _group.DomainCurve,
                    true,
                    true  // 包含中点
                );
                var matrix = vportRt.CurrUcs?.InverseMatrix ?? new Matrix3();
                var curves = Action.PolyLineAction.DrawDragCurves(
                    _group.DomainCurve.PolyLine.Curve2ds,
                    grips.ToList(),
                    _position,
                    _gripName,
                    true,//是否为封闭多段线
                    out _

                );
                foreach (var curve in curves)
                {
                    canvas.DrawCurve(Constants.DraggingPen, curve, matrix);
                }
            }
        }
        #endregion

        #region GetSet
        /// <summary>
        /// Exposes two properties in the Lock category. The first selects an edge index and the
        /// second reads or writes that edge's lock flag.
        /// </summary>
        public override List<PropertyObserver> GetPropertyObservers()
        {
            
            var observers = new List<PropertyObserver>
            {
                new PropertyObserver
                {
                    Name = "CurrentEdgeIndex",
                    DisplayName = "当前边",
                    CategoryName = "Lock",
                    CategoryDisplayName = "锁定",
                    PropType = PropertyType.Array,
                    Source = (e) =>
                    {
                        var group = e as StretchDomainGroup;
                        List<string> plnIndex = new List<string>();
                        // The choices are the strings "0" to "n-1" for the outline's edge count,
                        // so four entries for a new group. The setter below converts the chosen
                        // string back to an int.
                        if (group?.DomainCurve?.Curve is Polyline2d polyLine)
                        {
                            for (int i = 0; i < polyLine.Curve2ds.Count; i++)
                            {
                               plnIndex.Add(i.ToString());
                            }
                        }
                        return plnIndex.ToArray();
                    },
                    Getter = (ele) => (ele as StretchDomainGroup).CurrentEdgeIndex,
                    Setter = (ele, value) => (ele as StretchDomainGroup).CurrentEdgeIndex = Convert.ToInt32(value)
                },
                new PropertyObserver
                {
                    Name = "CurrentEdgeLocked",
                    DisplayName = "锁定状态",
                    CategoryName = "Lock",
                    CategoryDisplayName = "锁定",
                    PropType = PropertyType.Bool,
                    Getter = (ele) => 
                    {
                        var group = ele as StretchDomainGroup;
                        if (group?.DomainCurve?.Curve is Polyline2d polyLine && group.EdgeLockStates != null)
                        {
                            int index = group.CurrentEdgeIndex;
                            if (index >= 0 && index < group.EdgeLockStates.Count)
                            {
                                return group.EdgeLockStates[index];
                            }
                        }
                        // Also false when CurrentEdgeIndex is outside the lock list or the list is
                        // missing.
                        return false;
                    },
                    Setter = (ele, value) =>
                    {
                        var group = ele as StretchDomainGroup;
                        if (group?.DomainCurve?.Curve is Polyline2d polyLine && group.EdgeLockStates != null)
                        {
                            int index = group.CurrentEdgeIndex;
                            if (index >= 0 && index < group.EdgeLockStates.Count)
                            {
                                // The change is wrapped in before/after notifications that pass
                                // the same list as old and new value. An index outside the list
                                // leaves everything unchanged.
                                group.OnPropertyChangedBefore("EdgeLockStates", group.EdgeLockStates, group.EdgeLockStates);
                                group.EdgeLockStates[index] = Convert.ToBoolean(value);
                                group.OnPropertyChangedAfter("EdgeLockStates", group.EdgeLockStates, group.EdgeLockStates);
                            }
                        }
                    }
                }
            };
            return observers;
        }
        #endregion
    }
}
