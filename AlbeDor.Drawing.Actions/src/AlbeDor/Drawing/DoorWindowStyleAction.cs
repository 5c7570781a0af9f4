/*
 * Builds elevation views of the selected door and window styles and lays them out at a picked
 * point in a grid of framed cells. InsertDoorWindowStyleView gathers the styles and merges
 * editable ones of equal definition, style and rounded size into one LcDoorWindowDef through
 * CreateDef. After the point prompt, it frames each definition and adds an elevation mark, a
 * dashed level line, a name and a number label. Dimensions are taken from the definition's
 * bounding box and from the points of its partition-bar lines. CreateAddIDimViewG, CreateDimText
 * and HandleLeftDim turn those points into point-to-point dimensions, and the partition-bar lines
 * are removed before the definition is inserted.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Compatibility;
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Drawing
{
    /// <summary>
    /// Viewport action that turns door and window styles in the active element set into laid-out
    /// elevation drawings.
    /// </summary>
    public class DoorWindowStyleAction : ViewPortRtAction
    {
        public DoorWindowStyleAction(AlbeDor.Runtime.IDocumentEditor docEditor) : base(docEditor) { }
        /// <summary>
        /// Runs in three steps: build the definitions, ask for an insertion point, then place and
        /// annotate each definition. The args are not read. If the prompt is cancelled or yields no
        /// value, nothing is inserted, but Cancel and EndAction still run.
        /// </summary>
        public async void InsertDoorWindowStyleView(string[] args)
        {
            var document = docRt.Document;
            // The action name is set before StartAction so the started action carries it.
            currExcuteName = nameof(InsertDoorWindowStyleView);
            StartAction();

            var doorWindowStyleLst = vportRt.ActiveElementSet.Elements.Where(x => x is IWindowDoorStyle).Cast<IWindowDoorStyle>().ToList();
            // 1. 获取样式重按高度分组
            var cloneLst = doorWindowStyleLst.Where(x => x is IStyleEdit).Cast<IStyleEdit>().ToList();
            var notCloneLst = doorWindowStyleLst.Where(x => !(x is IStyleEdit)).Cast<IWindowDoorStyle>().ToList();
            // Sizes are rounded to 4 decimals so that near-equal instances share a key. For
            // example, widths of 900.00001 and 900.00004 both become 900, so those instances
            // produce a single view.
            var cloneGrps = cloneLst.GroupBy(x => new { x.StyleDefinition.Name, x.Style, Width = Math.Round(x.Width, 4), Height = Math.Round(((IWindowDoorStyle)x).Height, 4), StyleBottom = Math.Round(((IWindowDoorStyle)x).StyleBottom, 4) }).ToList();
            // 2. 创建对象
            // 需要返回所有对象以及其样式定义，方便初始化
            var defs = new List<(LcDoorWindowDef, IWindowDoorStyle)>();
            foreach (var group in cloneGrps)
            {
                if (group.Count() > 0)
                {
                    // The first instance of a group supplies the shapes for the whole group, and
                    // InstanceId records the StyleId of every member so the view stays tied to all
                    // of them.
                    var def1 = CreateDef(group.FirstOrDefault());
                    var ids = group.Select(x => x.StyleId).ToList();
                    def1.InstanceId = new List<long>();
                    def1.InstanceId.AddRange(ids);
                    defs.Add((def1, group.FirstOrDefault()));
                }
            }
            // Styles that are not IStyleEdit are never merged, so each one gets its own view.
            foreach (var item in notCloneLst)
            {
                var def = CreateDef(item);
                defs.Add((def,item));
            }
            // 3. 选择插入位置
            var input = new PointInputer(docEditor, null);
            var p = await input.Execute("选择位置插入视图");
            if (!p.IsCancelled && p.ValueX != null)
            {
                // Definitions are placed from narrowest to widest, by bounding-box width.
                defs = defs.OrderBy(x => x.Item1.BoundingBox.Width).ToList();
                // 计算位移
                Vector2 pt = p.ValueX as Vector2;
                var x = pt.X;
                var y = pt.Y;
                // Cells are 7750 wide and 7000 tall. scale starts at 350 × 2.5 = 875 and is the
                // offset from the frame corner to the elevation mark.
                double wDis = 7750;
                double hDis = 7000;
                double xOffset = 0;
                double yOffset = 0;
                int firstDis = 350;
                int lastDis = 360;
                double xScale = 2.50;
                int size = 3;
                double scale = firstDis * xScale;
                double xTotalOffset = 0;
                for ( int i = 0; i < defs.Count; i++)
                {
                    Box2 viewBox;
                    // xOffset still holds the start of the previous cell here. A new row starts,
                    // 7000 lower, once that start has reached 5 cell widths or more.
                    if (xOffset / wDis >= 5 && i != 0)
                    {
                        xOffset = 0;
                        yOffset -= hDis;
                        xTotalOffset = 0;
                    }

                    xOffset = xTotalOffset;
                    var def = defs[i].Item1;
                    var shape = defs[i].Item2;

                    viewBox = def.BoundingBox;
                    var wDisB = wDis;
                    xTotalOffset += wDis;
                    // The frame grows in whole cells until the view plus a margin of 350 × (3 +
                    // 2.5) = 1925 fits. For example, a width of 6000 needs 7925, which exceeds
                    // 7750, so the frame becomes 15500 wide and the next cell starts two cells
                    // further on.
                    while (viewBox.Width + firstDis * (size + xScale) > wDisB)
                    {
                        wDisB += wDis;
                        xTotalOffset += wDis;
                    }
                    // 构造矩形框
                    var pt1 = new Vector2(x + xOffset, y + yOffset);
                    List<Curve2d> curves = Curve2d.GetOuterCurves(wDisB, hDis);
                    var wall = 600;
                    // The outline is shifted right by half its width and then moved to pt1, which
                    // puts pt1 at its left bottom.
                    curves = Curve2d.TranslateCurves(curves, new Vector2(wDisB / 2, 0));
                    curves = Curve2d.TranslateCurves(curves, pt1);
                    var pts1 = Curve2d.GetCurvePsWithoutSimpleP(curves);
                    var viewboxLine = new Box2().SetFromPoints(pts1);
                    var center = viewboxLine.Center;
                    // 构造地平线
                    var bottomLine = curves[2].Clone() as Line2d;
                    var nBottomLine = bottomLine.Translate(new Vector2(0, wall)) as Line2d;
                    var oldLeftPointP = (curves[2] as Line2d).Start;
                    var oldRightPointP = (curves[2] as Line2d).End;

                    var leftPointP = (nBottomLine).Start;
                    var rightPointP = (nBottomLine).End;

                    // The extra segment runs from points 2000 back along the bottom edge's
                    // direction, taken from the right ends of the bottom edge and the ground line.
                    // leftBox and rightBox then give the centres used to place the two labels.
                    var leftPoint = oldRightPointP.Clone().AddScaledVector(-bottomLine.Dir, 2000);
                    var rightPoint = rightPointP.Clone().AddScaledVector(-bottomLine.Dir, 2000);

                    Line2d bottomLineOut = new Line2d(leftPoint, rightPoint);
                    curves.Add(bottomLineOut);

                    curves.Add(nBottomLine);
                    var leftBox = new Box2().SetFromPoints(new List<Vector2>() { oldLeftPointP, leftPointP, leftPoint, rightPoint });
                    var rightBox = new Box2().SetFromPoints(new List<Vector2>() { oldRightPointP, rightPointP, rightPoint, leftPoint });
                    // 计算标高标注位置
                    var markPoint = pt1 + new Vector2(0, wall) + new Vector2(scale, scale * 1.3);

                    var bulID = document.CreateObject<LcDimElevation>();
                    bulID.ElevationTextIsAlignment = true;
                    bulID.TextStyleName = "Standard";
                    bulID.Accuracy = "0.000";
                    bulID.TextHeight = 3.5;
                    bulID.ElevationAddBrackets = false;
                    bulID.MarkInsertPoint = markPoint.Clone();
                    bulID.TextInsertPoint = markPoint.Clone();
                    bulID.SecondPoint = markPoint + new Vector2(10, 10);
                    bulID.MarkTextContent = "H";
                    bulID.TextColor = ValueFrom.ColorList["绿"];
                    bulID.BaseLineDistanceCoefficient = 0.3;
                    bulID.IsHasLeandLine = false;
                    bulID.IsHasBaseLine = true;
                    bulID.IsHasSolidFill = false;
                    bulID.Color = ValueFrom.ColorList["绿"];

                    // Red dashed level line across the frame at the mark's height, inset 20 from
                    // each side.
                    LcLine dim = new LcLine(new Vector2(pt1.X + 20, markPoint.Height), new Vector2(pt1.X + viewboxLine.Width - 20, markPoint.Height));
                    dim.Color = ValueFrom.ColorList["红"];
                    dim.LineType = "DOTE";
                    var dis = (viewboxLine.Width - scale) / 2;
                    // The definition is shifted so that it starts at the mark point plus half of
                    // (frame width − 875). Its bounding box is then read again, because every
                    // dimension below depends on the moved position.
                    def.Translate(markPoint + new Vector2(dis, 0));

                    var paddingbottom = shape.StyleBottom;
                    viewBox = def.BoundingBox;

                    // Overall width dimension, offset 700 from the bottom edge. It runs
                    // right-bottom to left-bottom, in the same descending-X order as the chained
                    // widths below, so both sit on the same side.
                    var groupDim = CreateAddIDimViewG(viewBox.RightBottom, viewBox.LeftBottom, lastDis * 2, 0, ref scale);

                    List<Vector2> leftps = new List<Vector2> { viewBox.LeftBottom, viewBox.LeftTop };
                    // When the view's bottom lies above the level line, the level's Y is added so
                    // that the height chain reaches down to the line.
                    if(viewBox.LeftBottom.Y > markPoint.Y)
                    {
                        leftps.Add(new Vector2(viewBox.LeftBottom.X, markPoint.Y));
                    }
                    HandleLeftDim(leftps,lastDis*2, viewBox, ref scale);
                    var leftViewBoxInnerPs = Curve2d.GetCurvePsWithoutSimpleP(def.Elements.OfType<LcLine>().Where(x => x.Layer == "分割条").Select(x => x.Curve).ToList());

                    // Only the lowest and highest rows of partition-bar points are used. Together
                    // with the bottom corners they are reduced to distinct X values projected onto
                    // the bottom edge. Chained width dimensions at offset 350 are made only when
                    // at least one interior X exists, that is, more than 2 points.
                    var groups = leftViewBoxInnerPs.OrderBy(x => x.Y).GroupBy(x => x.Y).ToList();
                    if (groups.Count>0)
                    {
                        var lefth = groups.FirstOrDefault().ToList();
                        lefth.AddRange(groups.LastOrDefault().ToList());
                        lefth.Add(viewBox.LeftBottom);
                        lefth.Add(viewBox.RightBottom);
                        lefth = lefth.OrderByDescending(x=>x.X).DistinctBy(x=>x.X).Select(x=> new Vector2(x.X, viewBox.LeftBottom.Y)).ToList();
                        if(lefth.Count>2)
                        {
                            for (int j = 0; j < lefth.Count - 1; j++)
                            {
                                var gd = CreateAddIDimViewG(lefth[j], lefth[j + 1], lastDis, 0, ref scale);
                                vportRt.ActiveElementSet.InsertElement(gd);
                            }
                        }
                    }

                    // Partition-bar lines whose direction is not exactly vertical supply the
                    // points for the inner height chain. The level point is added so that the
                    // chain also starts at the level line.
                    List<Vector2> leftViewBoxInnerHorizontalPs = Curve2d.GetCurvePsWithoutSimpleP(def.Elements.OfType<LcLine>().Where(x=> x.Layer== "分割条" && (x.Curve as Line2d)!=null && Math.Abs(((Line2d)x.Curve).Dir.Clone().Dot(Vector2.UnitY)) != 1).Select(x => x.Curve).ToList());

                    leftViewBoxInnerHorizontalPs.Add(new Vector2(viewBox.LeftBottom.X, markPoint.Y));
                    HandleLeftDim(leftViewBoxInnerHorizontalPs,lastDis, viewBox, ref scale);

                    // The frame, ground line and extra segment are all put on layer "0" in one
                    // group, and the two labels join that group.
                    LcGroup addG = CreateAddValueViewG(curves, "0", ref scale);
                    // 视图名称
                    LcText text = CreateAddText(def.InstanceName, ref scale);
                    // Texts are created centred at the origin. The translation moves them to the
                    // box centre, lowered by half their height.
                    text.Translate(new Vector2(leftBox.Center.X, (leftBox.Center.Y - text.Height / 2)));

                    // 编号
                    LcText vid = CreateAddText("门窗编号", ref scale);
                    vid.Translate(new Vector2(rightBox.Center.X, (rightBox.Center.Y - vid.Height / 2)));

                    addG.InsertElement(text);
                    addG.InsertElement(vid);

                    // Partition bars exist only to supply dimension points, so they are stripped
                    // before the definition is inserted.
                    def.RemoveElements(def.Elements.OfType<LcLine>().Where(x => x.Layer == "分割条").ToList());
                    vportRt.ActiveElementSet.InsertElement(addG);
                    vportRt.ActiveElementSet.InsertElement(def);
                    vportRt.ActiveElementSet.InsertElement(dim);
                    vportRt.ActiveElementSet.InsertElement(bulID);
                    vportRt.ActiveElementSet.InsertElement(groupDim);
                }

            }
            Cancel();
            EndAction();
        }

        /// <summary>
        /// Builds a definition named by the style's DimText, from the style's shapes of type "立面图"
        /// (elevation). Null shapes are skipped.
        /// </summary>
        private LcDoorWindowDef CreateDef(IWindowDoorStyle item)
        {
            var doorWindowDefinition = docRt.Document.CreateObject<LcDoorWindowDef>();
            doorWindowDefinition.InstanceName = item.DimText;
            // 立面
            foreach (LcElement shape in item.GetStyleShapes("立面图"))
            {
                if (shape != null)
                {
                    shape.Visible = true;
                    shape.Initilize(docRt.Document);
                    // Partition-bar shapes keep their layer name so they can be found later by
                    // that name. Every other shape is reassigned to the document layer of the same
                    // name, which becomes null if no such layer exists.
                    if (shape.Layer != "分割条")
                    {
                                shape.Layer = (docRt.Document.Layers.GetByName(shape.Layer))?.Name;
                            }
                            doorWindowDefinition.InsertElement(shape);
                }
            }
            return doorWindowDefinition;
        }

        /// <summary>
        /// Every curve must be a Line2d, because each one is converted to an LcLine on the named
        /// layer. The scale argument and lst are not used.
        /// </summary>
        private LcGroup CreateAddValueViewG(List<Curve2d> curves, string lcLayer, ref double scale)
        {
            var lst = new List<LcElement>();
            
            LcGroup addG = docRt.Document.CreateObject<LcGroup>();
            foreach (var line in curves)
            {
                var nLine = line as Line2d;
                LcLine viewbox = new LcLine(nLine.Start, nLine.End);
                viewbox.Initilize(docRt.Document);
                viewbox.Layer = docRt.Document.Layers.GetByName(lcLayer).Name;
                addG.InsertElement(viewbox);
                lst.Add(viewbox);
            }

            return addG;
        }
        /// <summary>
        /// Returns a white, middle-centred text of height 200 at the origin, in the document's
        /// active text style. Callers position it afterwards.
        /// </summary>
        private LcText CreateAddText(string txt, ref double scale)
        {
            return new LcText()
            {
                Location = new Vector2(0, 0),
                Height = 200,
                Color = "0xFFFFFF",
                TextStyleName = docRt.Document.ActiveTextStyle.StyleName,
                AlignmentMode = Core.Enums.Alignment.MiddleCenter,
                TextString = txt,
            };
        }



        /// <summary>
        /// Makes a single-span point-to-point dimension from p1 to p2. The dimension line is pushed
        /// by offset along dir1, which is perpendicular to p1→p2, so reversing the point order
        /// moves the dimension to the other side.
        /// </summary>
        private DimPointByPoint CreateAddIDimViewG(Vector2 p1, Vector2 p2,double offset,double rotation, ref double scale)
        {
            DimPointByPoint dimPointByPoint = docRt.Document.CreateObject<DimPointByPoint>();
            // 处理偏移问题 
            List<Vector2> pts = new List<Vector2> { p1 , p2 };
            var dir1 = (pts.FirstOrDefault() - pts.LastOrDefault()).Normalize().RotateAround(new Vector2(),-Math.PI/2);

            dimPointByPoint.DimLinePoint = pts.FirstOrDefault().Clone().AddScaledVector(dir1,offset);
            dimPointByPoint.DimPoints = pts;
            for (int i = 0; i < dimPointByPoint.DimPoints.Count - 1; i++)
            {
                var bPoint = dimPointByPoint.DimPoints[i].Clone();
                var ePoint = dimPointByPoint.DimPoints[i + 1].Clone();
                // With two points the loop runs once. The label is the span length rounded to 2
                // decimals, placed at the span's midpoint.
                var text = CreateDimText(dimPointByPoint, Math.Round(ePoint.DistanceTo(bPoint),2), rotation, (bPoint + ePoint) / 2, dir1, offset);
                dimPointByPoint.DimTexts.Add(text);
                dimPointByPoint.IsDefaultTexts.Add(true);
                dimPointByPoint.IsDefaultTextStrings.Add(true);
            }
            return dimPointByPoint;
        }

        /// <summary>
        /// Forces the dimension's TextHeight to 2.5, then sizes the text as 2.5 × DimScale. The
        /// text is placed offset − height/2 along dir from the given location, and SetText attaches
        /// it to the dimension.
        /// </summary>
        internal static LcText CreateDimText(DimPointByPoint dimPointByPoint, double distance,double rotation, Vector2 location, Vector2 dir,double offset)
        {
            LcText text = new LcText();
            text.Layer = dimPointByPoint.Layer;
            dimPointByPoint.TextHeight = 2.5;
            text.Height = dimPointByPoint.TextHeight * dimPointByPoint.DimScale;
            text.TextStyleName = dimPointByPoint.TextStyle;
            text.AlignmentMode = Core.Enums.Alignment.BottomCenter;
            text.TextString = distance.ToString();
            text.Color = dimPointByPoint.TextColor;
            text.Rotation = rotation;
            text.Location = location.Clone().AddScaledVector(dir.Clone(),offset - text.Height/2);
            dimPointByPoint.SetText(text);
            return text;
        }
        /// <summary>
        /// Vertical counterpart of the width chain. It takes the leftmost and rightmost X groups of
        /// points plus the left corners, keeps distinct Y values in ascending order and projects
        /// them onto the left edge. It then dimensions each consecutive pair with rotation −90 at
        /// the given distance.
        /// </summary>
        void HandleLeftDim(List<Vector2> leftps, double distance, Box2 viewBox, ref double scale)
        {
            var leftGroups = leftps.OrderBy(x => x.X).GroupBy(x => x.X).ToList();
            if (leftGroups.Count > 0)
            {
                var lefth = leftGroups.FirstOrDefault().ToList();
                lefth.AddRange(leftGroups.LastOrDefault().ToList());
                lefth.Add(viewBox.LeftBottom);
                lefth.Add(viewBox.LeftTop);
                lefth = lefth.OrderBy(x => x.Y).DistinctBy(x => x.Y).Select(x => new Vector2(viewBox.LeftBottom.X, x.Y)).ToList();
                // The left corners are always added, so at least one point is present. Spans are
                // made whenever two or more distinct heights remain.
                if (lefth.Count >= 2)
                {
                    for (int j = 0; j < lefth.Count - 1; j++)
                    {
                        var gd = CreateAddIDimViewG(lefth[j], lefth[j + 1], distance, -90, ref scale);
                        vportRt.ActiveElementSet.InsertElement(gd);
                    }
                }
            }
        }
       }
}
