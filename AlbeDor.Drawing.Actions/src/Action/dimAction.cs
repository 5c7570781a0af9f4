/*
 * Builds the paints, text paint and arrow outlines used to draw dimension elements, and lists the
 * dimension properties an editor can read and set. The per-element pen methods read a colour and
 * line type from an LcDim and start from the element's transparency. They then lower the alpha for
 * locked layers and dragging, and blend selected elements toward the selection colour.
 * DrawCADArrow derives arrow sizes from the element and turns an arrow type name into a Polyline2d
 * through ArrowHatchType before handing it to the canvas; DrawDimText screens out text that cannot
 * be drawn before asking GetDimTextDarwPen for its paint. The Aux methods take colour and line
 * type from the document's active dimension style, layer and colour instead of an element, always
 * at alpha 20. GetPropertyObservers returns getter and setter delegates that cast the element to
 * LcDim.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using ThreeJs4Net;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Drawing.Actions;
using AlbeDor.Runtime;
using AlbeDor.Core.Text;

namespace AlbeDor.Drawing.Actions.Action
{
    /// <summary>
    /// 标注操作类
    /// </summary>
    public class DimAction : ElementAction
    {
        /// <summary>
        /// 线型
        /// </summary>
        public string[] Linetypes => docRt.Document.LineTypes.GetAllLineTypeNames();

        /// <summary>
        /// 构造函数
        /// </summary>
        public DimAction()
        {

        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="docEditor"></param>
        public DimAction(IDocumentEditor docEditor) : base(docEditor)
        {

        }


        /// <summary>
        /// 获取标注箭头绘制画笔
        /// </summary>
        /// <param name="element"></param>
        /// <param name="isDragCopy"></param>
        /// <returns></returns>
        public LcPaint GetArrowDrawPen(AlbeDor.Core.LcElement element, bool isDragCopy = false)
        {
            // Precondition: element must be an LcDim, because the as-cast yields null for any
            // other type and the next line reads from dim without a check.
            var dim = element as LcDim;

            // The arrow takes the dimension line's colour value, so arrows and the dimension line
            // share one colour source.
            uint hexR = dim.GetDimensionLineColorValue();

            // IsStroke is false, so the arrow outline is filled. Unlike the line pens, this pen
            // gets neither the element's transparency nor a line type.
            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexR),
                IsStroke = false
            };

            //锁定的图层半透明显示
            if (element.GetLayerValue()?.IsLocked ?? false)
            {
                // The alpha steps run in order on the same Color, so a later step replaces an
                // earlier one. A dragged element on a locked layer ends at alpha 50, not
                // LcDocument.Alpha.
                pen.Color.SetAlpha(LcDocument.Alpha);
            }

            if (element.RtStatus == ElementStatus.Dragging)  //拉伸状态
            {
                // A fixed alpha of 50 marks an element whose runtime status is Dragging, whatever
                // its transparency or layer lock.
                pen.Color.SetAlpha(50);
            }

            //选中的图元
            if (element.IsSelected)
            {
                // Selection is tested last, so the blend starts from the colour after the lock and
                // drag alphas have been applied. The blended colour goes on the object returned by
                // pen.Clone(), and that object is returned instead of pen.
                var selPen = pen.Clone();
                // Mixes the current colour with the colour of Constants.SelectedPen at weight 0.5.
                selPen.Color = BlendColor(selPen.Color, Constants.SelectedPen.Color, 0.5);
                return selPen;
            }
            else
            {
                // Unselected elements get the pen as built above, with any lock or drag alpha
                // already applied.
                return pen;
            }
        }

        /// <summary>
        /// 获取标注尺寸线绘制画笔
        /// </summary>
        /// <param name="element"></param>
        /// <param name="isDragCopy"></param>
        /// <returns></returns>
        public LcPaint GetDimensionLineDrawPen(AlbeDor.Core.LcElement element, bool isDragCopy = false)
        {
            // Same LcDim precondition as GetArrowDrawPen. The line type for the dimension line can
            // be null, which the check below allows for.
            var dim = element as LcDim;
            var lineType = dim.GetDimensionLineLineType();

            uint hexR = dim.GetDimensionLineColorValue();
            // The element transparency becomes the starting alpha; the locked-layer and drag steps
            // below can overwrite it.
            int trans = element.GetTransparencyValue();

            // This default RenderLineType is attached to the pen only if it is replaced below.
            // With a null line type, pen.LineType keeps whatever LcPaint starts with.
            var renderLineType = new RenderLineType();
            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexR).SetAlpha(trans),
                IsStroke = true
            };
            if (lineType is not null)
            {
                var def = lineType.Definition;
                // Copies the definition's name, draw commands and pattern length into the render
                // form that the pen carries to the canvas.
                renderLineType = new RenderLineType() { Name = def.Name, DrawCommands = def.DrawCommands, Length = def.Length };
                pen.LineType = renderLineType;
            }


            //锁定的图层半透明显示
            if (element.GetLayerValue()?.IsLocked ?? false)
            {
                // A locked layer overrides the element's own transparency with the document-wide
                // LcDocument.Alpha.
                pen.Color.SetAlpha(LcDocument.Alpha);
            }

            if (element.RtStatus == ElementStatus.Dragging)  //拉伸状态
            {
                // Set after the lock alpha, so dragging wins when both apply.
                pen.Color.SetAlpha(50);
            }

            //选中的图元
            if (element.IsSelected)
            {
                // The clone receives the 50 percent blend with the selection colour and is
                // returned in place of pen.
                var selPen = pen.Clone();
                selPen.Color = BlendColor(selPen.Color, Constants.SelectedPen.Color, 0.5);
                return selPen;
            }
            else
            {
                return pen;
            }
        }

        /// <summary>
        /// 获取标注起点到线的绘制画笔
        /// </summary>
        /// <param name="element"></param>
        /// <param name="isDragCopy"></param>
        /// <returns></returns>
        public LcPaint GetExtensionLine1DrawPen(AlbeDor.Core.LcElement element, bool isDragCopy = false)
        {
            // The first extension line has its own line type getter, but its colour comes from the
            // value shared with the second extension line.
            var dim = element as LcDim;
            var lineType = dim.GetExtensionLine1LineType();

            // GetExtensionLineColorValue feeds both extension-line pens, so their colours always
            // match; only the line type can differ.
            uint hexR = dim.GetExtensionLineColorValue();
            int trans = element.GetTransparencyValue();

            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexR).SetAlpha(trans),
                IsStroke = true
            };

            // The default RenderLineType is created after the pen here, but it is still attached
            // only when the line type is not null.
            var renderLineType = new RenderLineType();
            if (lineType is not null)
            {
                var def = lineType.Definition;
                renderLineType = new RenderLineType() { Name = def.Name, DrawCommands = def.DrawCommands, Length = def.Length };
                // The dash pattern from the first extension line's definition becomes the pen's
                // line type.
                pen.LineType = renderLineType;
            }


            //锁定的图层半透明显示
            if (element.GetLayerValue()?.IsLocked ?? false)
            {
                pen.Color.SetAlpha(LcDocument.Alpha);
            }

            if (element.RtStatus == ElementStatus.Dragging)  //拉伸状态
            {
                // As for the other pens, the drag alpha of 50 is applied after the lock alpha and
                // replaces it.
                pen.Color.SetAlpha(50);
            }

            //选中的图元
            if (element.IsSelected)
            {
                // The selected highlight is built on the clone, so the returned pen carries the
                // blended colour.
                var selPen = pen.Clone();
                selPen.Color = BlendColor(selPen.Color, Constants.SelectedPen.Color, 0.5);
                return selPen;
            }
            else
            {
                return pen;
            }
        }

        /// <summary>
        /// 获取标注终点到线的绘制画笔
        /// </summary>
        /// <param name="element"></param>
        /// <param name="isDragCopy"></param>
        /// <returns></returns>
        public LcPaint GetExtensionLine2DrawPen(AlbeDor.Core.LcElement element, bool isDragCopy = false)
        {
            // Differs from GetExtensionLine1DrawPen only in the line type getter, which reads the
            // second extension line's setting.
            var dim = element as LcDim;
            var lineType = dim.GetExtensionLine2LineType();

            uint hexR = dim.GetExtensionLineColorValue();
            int trans = element.GetTransparencyValue();

            var renderLineType = new RenderLineType();
            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexR).SetAlpha(trans),
                IsStroke = true
            };
            if (lineType is not null)
            {
                var def = lineType.Definition;
                renderLineType = new RenderLineType() { Name = def.Name, DrawCommands = def.DrawCommands, Length = def.Length };
                // Only a non-null line type gives this pen a dash pattern; otherwise the pen keeps
                // LcPaint's default line type.
                pen.LineType = renderLineType;
            }


            //锁定的图层半透明显示
            if (element.GetLayerValue()?.IsLocked ?? false)
            {
                pen.Color.SetAlpha(LcDocument.Alpha);
            }

            if (element.RtStatus == ElementStatus.Dragging)  //拉伸状态
            {
                pen.Color.SetAlpha(50);
            }

            //选中的图元
            if (element.IsSelected)
            {
                // Same 0.5 blend toward the selection colour as the other element pens.
                var selPen = pen.Clone();
                selPen.Color = BlendColor(selPen.Color, Constants.SelectedPen.Color, 0.5);
                return selPen;
            }
            else
            {
                return pen;
            }
        }

        /// <summary>
        /// 标注文字
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public LcTextPaint GetDimTextDarwPen(AlbeDor.Core.LcElement element)
        {

            // A direct cast, so a non-LcDim element throws InvalidCastException here instead of
            // yielding null.
            var d = (AlbeDor.Core.Elements.LcDim)element;
            var text = d.DimText;

            // Looks the style up by the DimText's TextStyleName; an unknown name falls back to the
            // document's first text style. The style must resolve, because the lines below read
            // its properties without a null check.
            AlbeDor.Core.Text.LcTextStyle? now_text_style = d.Document.TextStyles.GetTextStyleByName(text.TextStyleName);
            if (now_text_style == null)
            {
                now_text_style = d.Document.TextStyles.FirstOrDefault();
            }

            // Size is the text height and character spacing is a tenth of it: a height of 3.5
            // gives WordSpace 0.35. Placement and shape values come from the text, while the
            // Backward and UpsideDown flags come from the style.
            LcTextPaint penText = new LcTextPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(d.GetDimTextColorValue()).SetAlpha(d.GetTransparencyValue()),
                Size = text.Height,
                WordSpace = text.Height / 10,
                Position = text.Position,
                Rotation = text.Rotation,
                Oblique = text.Oblique,
                WidthFactor = text.WidthFactor,
                Backward = now_text_style.Backward,
                UpsideDown = now_text_style.UpsideDown
            };

            // The replacement font is used only when the font is missing and replacement is
            // switched on. In every other case the style's own font file name is used, even when
            // that font is missing.
            if (now_text_style.IsFontMiss && now_text_style.IsUseReplaceFont)
            {
                penText.FontName = now_text_style.ReplaceFontFileName;

            }
            else
            {
                penText.FontName = now_text_style.FontFileName;
            }

            // The same rule picks the big font, which goes into FontName2.
            if (now_text_style.IsBigFontMiss && now_text_style.IsUseReplaceBigFont)
            {
                penText.FontName2 = now_text_style.ReplaceBigFontFileName;

            }
            else
            {
                penText.FontName2 = now_text_style.BigFontFileName;
            }

            return penText;
        }

        /// <summary>
        /// 绘制标注文字
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="element"></param>
        /// <param name="matrix"></param>
        public void DrawDimText(ThreeJs4Net.LcCanvas2d canvas, LcDim element, Matrix3 matrix)
        {
            // The first of three early exits: empty text, a missing font with no replacement, and
            // a near-zero height each leave the canvas untouched.
            if (string.IsNullOrEmpty(element.DimText.TextString))
            {
                return;
            }

            // Here the style is resolved from the dimension's TextStyle property.
            // GetDimTextDarwPen resolves it from DimText.TextStyleName; both fall back to the
            // first text style.
            var textStyle = element.Document.TextStyles.GetTextStyleByName(element.TextStyle) ?? element.Document.TextStyles.FirstOrDefault();

            // Drawing stops when either the main font or the big font is missing and has no
            // replacement enabled. These are the cases where GetDimTextDarwPen would name a
            // missing file.
            if ((textStyle.IsFontMiss && !textStyle.IsUseReplaceFont) ||
                (textStyle.IsBigFontMiss && !textStyle.IsUseReplaceBigFont))
            {
                return;
            }

            // Heights that MathEx.IsEqualZero treats as zero at tolerance 0.001 are skipped; for
            // example, 0.0005 is not drawn.
            if (MathEx.IsEqualZero(element.DimText.Height, 0.001))
            {
                return;
            }

            // The paint is built only after the guards, so its style lookup and font choice run
            // only for drawable text.
            var textDrawPen = GetDimTextDarwPen(element);

            // Renders DimText.Contents; TextString was used above only for the emptiness test.
            canvas.DrawText2(textDrawPen, element.DimText.Contents, matrix);
        }

        /// <summary>
        /// 根据箭头类型生成箭头填充图形
        /// </summary>
        /// <param name="arrowType"></param>
        /// <param name="basePoint"></param>
        /// <param name="arrowAngle"></param>
        /// <param name="arrowLength"></param>
        /// <param name="arrowWidth"></param>
        /// <returns></returns>
        public Polyline2d ArrowHatchType(string arrowType, Vector2 basePoint, double arrowAngle, double arrowLength, double arrowWidth)
        {
            //未知类型按建筑标记处理
            if (arrowType != "建筑标记" && arrowType != "实心闭合" && arrowType != "点")
            {
                // Any name other than the three handled below is replaced by the tick case, so the
                // switch always lands on one of its named cases.
                arrowType = "建筑标记";
            }

            switch (arrowType)
            {
                case "建筑标记":
                    {
                        var tickPline = new Polyline2d();
                        // The tick case is a segment of length arrowLength centred on basePoint,
                        // lying horizontal before it is rotated.
                        var tickLine = new Line2d(new Vector2(basePoint.X - arrowLength / 2, basePoint.Y), new Vector2(basePoint.X + arrowLength / 2, basePoint.Y));
                        // arrowAngle is in degrees, and 45 is added before converting. An
                        // arrowAngle of 0 rotates by π/4 and an arrowAngle of 90 by 3π/4, so the
                        // tick sits at 45 degrees to the arrow direction.
                        tickLine.RotateAround(basePoint, Math.PI / 180 * (45 + arrowAngle));
                        tickPline.Curve2ds.Add(tickLine);
                        // One width pair per curve. The tick keeps the constant width arrowWidth
                        // along its whole length.
                        tickPline.LineWidths.Add((arrowWidth, arrowWidth));
                        return tickPline;
                    }
                case "实心闭合":
                    {
                        var closedPline = new Polyline2d();
                        // The filled case is a segment from basePoint out to half of arrowLength,
                        // pointing along +X before it is rotated.
                        var arrowLine = new Line2d(basePoint, new Vector2(basePoint.X + arrowLength / 2, basePoint.Y));
                        // Rotates by arrowAngle degrees alone, with no 45-degree offset, so the
                        // segment runs along the arrow direction.
                        arrowLine.RotateAround(basePoint, Math.PI / 180 * arrowAngle);
                        closedPline.Curve2ds.Add(arrowLine);
                        // The start width is 0 at basePoint and the end width is arrowWidth. With
                        // DrawCADArrow's numbers (ArrowSize 2.5, DimScale 100) the segment is 175
                        // long and about 38.9 wide at its far end.
                        closedPline.LineWidths.Add((0, arrowWidth));
                        return closedPline;
                    }
                case "点":
                    {
                        //圆点由多段线段近似
                        int segmentCount = 36;
                        // The dot is a 36-sided ring whose radius equals arrowWidth, starting
                        // directly above basePoint.
                        var startPoint = new Vector2(basePoint.X, basePoint.Y + arrowWidth);
                        var points = new Vector2[segmentCount];
                        for (int i = 0; i < segmentCount; i++)
                        {
                            // Steps are 10 degrees apart. For example, i = 9 gives 90 degrees,
                            // which becomes π/2 radians on the next line.
                            double angle = 360.0 / segmentCount * i;
                            double radian = Math.PI / 180 * angle;
                            // Each point is rotated from a clone of startPoint by the full angle
                            // for its index, so the angles do not accumulate.
                            points[i] = startPoint.Clone().RotateAround(basePoint, radian);
                            if (points[i] == null)
                            {
                                // A null result aborts the whole shape with an exception that
                                // names the failing index.
                                throw new Exception(string.Format("点 {0} 生成失败，结果为 null。", i));
                            }
                        }

                        var dotPline = new Polyline2d();
                        for (int i = 0; i < segmentCount; i++)
                        {
                            var p1 = points[i];
                            // The modulo closes the ring: i = 35 pairs points[35] with points[0],
                            // giving 36 edges.
                            var p2 = points[(i + 1) % segmentCount];
                            if (p1 != null && p2 != null)
                            {
                                var segment = new Line2d(p1, p2);
                                dotPline.Curve2ds.Add(segment);
                                // Each edge carries the constant width arrowWidth, the same value
                                // as the ring's radius.
                                dotPline.LineWidths.Add((arrowWidth, arrowWidth));
                            }
                        }
                        // The ring is returned as one Polyline2d made of its 36 Line2d edges.
                        return dotPline;
                    }
                default:
                    return null;
            }
        }


        /// <summary>
        /// 绘制cad样式的标注箭头
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="element"></param>
        /// <param name="matrix"></param>
        /// <param name="arrowType"></param>
        /// <param name="basePoint"></param>
        /// <param name="arrowAngle"></param>
        public void DrawCADArrow(ThreeJs4Net.LcCanvas2d canvas, AlbeDor.Core.LcElement element, Matrix3 matrix, string arrowType, Vector2 basePoint, double arrowAngle)
        {
            // Same LcDim precondition as the pen methods; dim is read without a null check.
            var dim = element as LcDim;
            //箭头尺寸
            double ArrowLength = dim.ArrowSize * dim.DimScale;
            // The arrow length scales with DimScale, and ArrowWidth is 1.4 times that length. An
            // ArrowSize of 2.5 and DimScale of 100 give 250 and 350.
            double ArrowWidth = ArrowLength * 1.4;

            //arrowWidth
            double p_Width = (ArrowWidth / 9);

            var arrowDrawPen = GetArrowDrawPen(element);

            // ArrowWidth is passed as the shape's length, and p_Width (ArrowWidth / 9, about 38.9
            // in the example) as its width. The tick is therefore 350 long, the filled wedge 175
            // long, and the dot's radius about 38.9.
            var arrowPlint = ArrowHatchType(arrowType, basePoint, arrowAngle, ArrowWidth, p_Width);

            // The shape is built in element coordinates and transformed by the caller's matrix
            // when drawn.
            canvas.DrawCurve(arrowDrawPen, arrowPlint, matrix);
        }

        /// <summary>
        /// 绘制天正样式的标注箭头
        /// </summary>
        /// <param name="canvas"></param>
        /// <param name="element"></param>
        /// <param name="matrix"></param>
        /// <param name="arrowType"></param>
        /// <param name="basePoint"></param>
        /// <param name="arrowAngle"></param>
        public void DrawTZArrow(ThreeJs4Net.LcCanvas2d canvas, LcDim element, Matrix3 matrix, string arrowType, Vector2 basePoint, double arrowAngle, double arrowSize = 40)
        {
            // Uses the same filled, lock- and selection-aware paint as DrawCADArrow.
            var arrowDrawPen = GetArrowDrawPen(element);

            // The outline comes from GetArrowShape with arrowSize, which defaults to 40; DimScale
            // and the element's ArrowSize play no part here.
            var arrowPlint = GetArrowShape(arrowType, basePoint, arrowSize, arrowAngle);

            canvas.DrawCurve(arrowDrawPen, arrowPlint, matrix);
        }

        /// <summary>
        /// 获取箭头的填充样式
        /// </summary>
        /// <returns></returns>
        LcPaint GetAuxArrowDrawPen()
        {
            // Colour comes from the document's active dimension style, not from an element. The
            // raw style string goes straight to Color.Set, whereas the Aux line pens first resolve
            // ByLayer and ByBlock.
            var dimStyle = this.docRt.Document.ActiveDimStyle;

            string hexB = dimStyle.Color_DimensionLine;
       
            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexB).SetAlpha(20),
                IsStroke = false,

            };
            // A fixed alpha of 20 and a filled style, with no lock, drag or selection handling.
            return pen;
        }


        /// <summary>
        /// Draws the active style's start arrow at a given point. Matrix3.Identity sends the
        /// coordinates to the canvas unchanged, and the length and width go to ArrowHatchType as
        /// given, with no DimScale.
        /// </summary>
        public void DrawAuxStartArrow(ThreeJs4Net.LcCanvas2d canvas, Vector2 basePoint, double arrowAngle, double arrowLength, double arrowWidth)
        {
            var arrowDrawPen = GetAuxArrowDrawPen();

            var arrowPlint = ArrowHatchType(this.docRt.Document.ActiveDimStyle.ArrowType_Start, basePoint, arrowAngle, arrowLength, arrowWidth);
            
            canvas.DrawCurve(arrowDrawPen, arrowPlint, Matrix3.Identity);

        }
        /// <summary>
        /// Mirrors DrawAuxStartArrow but reads the style's end arrow type, so the two ends can use
        /// different shapes.
        /// </summary>
        public void DrawAuxEndArrow(ThreeJs4Net.LcCanvas2d canvas,  Vector2 basePoint, double arrowAngle, double arrowLength, double arrowWidth)
        {
            var arrowDrawPen = GetAuxArrowDrawPen();

            var arrowPlint = ArrowHatchType(this.docRt.Document.ActiveDimStyle.ArrowType_End, basePoint, arrowAngle, arrowLength, arrowWidth);

            canvas.DrawCurve(arrowDrawPen, arrowPlint, Matrix3.Identity);
        }
        /// <summary>
        /// 获取标注尺寸线绘制画笔
        /// </summary>
        /// <returns></returns>
        public LcPaint GetAuxDimensionLineDrawPen()
        {
            // Resolves the dimension line colour from the active style through at most two levels
            // of indirection, then resolves the line type the same way.
            var dimStyle = this.docRt.Document.ActiveDimStyle;
            //颜色
            uint hexB;
            string lineTypeName;
            string hexR = dimStyle.Color_DimensionLine;
            // ByLayer takes the active layer's numeric colour directly.
            if (hexR == "ByLayer")
            {
                hexB = this.docRt.Document.ActiveLayer.Color;
            }
            else if (hexR == "ByBlock")
            {
                // ByBlock defers to the document's active colour, which is resolved once more:
                // ByLayer goes to the layer, ByBlock again gives the fixed fallback, and anything
                // else is parsed.
                hexR = this.docRt.Document.ActiveColor;
                if (hexR == "ByLayer")
                {
                    hexB = this.docRt.Document.ActiveLayer.Color;
                }
                else if (hexR == "ByBlock")
                {
                    // A second ByBlock has nothing further to resolve to, so the constant
                    // 0xFF000000 is used.
                    hexB = 0xFF000000;
                }
                else
                {
                    // uint.TryParse with default settings accepts decimal digits only.
                    // "4278190080" parses, while a hex string such as "FF0000" fails and falls
                    // back to 0xFF000000.
                    if (uint.TryParse(hexR, out var color))
                    {
                        // 使用解析的颜色值
                        hexB = color;
                    }
                    else
                    {
                        // 处理解析失败的情况
                        hexB = 0xFF000000;
                    }
                }
            }
            else
            {
                // A style colour that is neither ByLayer nor ByBlock is parsed under the same
                // decimal-only rule.
                if (uint.TryParse(hexR, out var color))
                {
                    // 使用解析的颜色值
                    hexB = color;
                }
                else
                {
                    // 处理解析失败的情况
                    hexB = 0xFF000000;
                }
            }

            //线型
            lineTypeName = dimStyle.LineType_DimensionLine;
            var lineTypeCollection = this.docRt.Document.LineTypes;

            AlbeDor.Core.LcLineType lineType;
            // ByLayer looks up the active layer's line type by name; ByBlock takes the document's
            // active line type object; any other value is looked up by name in the document's line
            // types.
            if (lineTypeName == "ByLayer")
            {
                string layerLineTypeName = this.docRt.Document.ActiveLayer.LineTypeName;
                // What happens with an unknown name depends on the LineTypes indexer.
                lineType = lineTypeCollection[layerLineTypeName];
            }
            else if (lineTypeName == "ByBlock")
            {
                lineType = this.docRt.Document.ActiveLineType;

            }
            else
            {
                // 直接使用指定的线型
                lineType = lineTypeCollection[lineTypeName];

            }

            var renderLineType = new RenderLineType();

            // Aux pens use the fixed alpha 20 whatever the resolved colour is.
            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexB).SetAlpha(20),
                IsStroke = true
            };

            // This check reads lineType.Definition directly, so the resolved line type must not be
            // null. Only a definition with draw commands adds a dash pattern.
            if (lineType.Definition.DrawCommands is not null)
            {
                var def = lineType.Definition;

                renderLineType = new RenderLineType() { Name = def.Name, DrawCommands = def.DrawCommands, Length = def.Length };
                pen.LineType = renderLineType;
            }

            return pen;
        }

        /// <summary>
        /// 获取标注起点到线的绘制画笔
        /// </summary>
        /// <returns></returns>
        public LcPaint GetAuxExtensionLine1DrawPen()
        {

            // Same two-level resolution as GetAuxDimensionLineDrawPen, but reads the style's
            // extension-line colour and the first extension line's line type.
            var dimStyle = this.docRt.Document.ActiveDimStyle;

            //颜色
            uint hexB;
            string lineTypeName;
            string hexR = dimStyle.Color_ExtensionLine;
            if (hexR == "ByLayer")
            {
                hexB = this.docRt.Document.ActiveLayer.Color;
            }
            else if (hexR == "ByBlock")
            {
                // The ByBlock branch replaces the style value with the document's active colour
                // before testing it again.
                hexR = this.docRt.Document.ActiveColor;
                if (hexR == "ByLayer")
                {
                    hexB = this.docRt.Document.ActiveLayer.Color;
                }
                else if (hexR == "ByBlock")
                {
                    hexB = 0xFF000000;
                }
                else
                {



                    // The same decimal-only parse with the fixed fallback on failure.
                    if (uint.TryParse(hexR, out var color))
                    {
                        // 使用解析的颜色值
                        hexB = color;
                    }
                    else
                    {
                        // 处理解析失败的情况
                        hexB = 0xFF000000;
                    }
                }
            }
            else
            {
                if (uint.TryParse(hexR, out var color))
                {
                    // 使用解析的颜色值
                    hexB = color;
                }
                else
                {
                    // 处理解析失败的情况
                    hexB = 0xFF000000;
                }
            }

            //线型
            lineTypeName = dimStyle.LineType_ExtensionLine1;
            var lineTypeCollection = this.docRt.Document.LineTypes;

            AlbeDor.Core.LcLineType lineType;
            // Line type resolution uses the same three branches as for the dimension line.
            if (lineTypeName == "ByLayer")
            {
                string layerLineTypeName = this.docRt.Document.ActiveLayer.LineTypeName;
                lineType = lineTypeCollection[layerLineTypeName];
            }
            else if (lineTypeName == "ByBlock")
            {
                lineType = this.docRt.Document.ActiveLineType;

            }
            else
            {
                // 直接使用指定的线型
                lineType = lineTypeCollection[lineTypeName];

            }

            var renderLineType = new RenderLineType();

            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexB).SetAlpha(20),
                IsStroke = true
            };
            // A dash pattern is attached only if the resolved definition has draw commands.
            if (lineType.Definition.DrawCommands is not null)
            {
                var def = lineType.Definition;

                renderLineType = new RenderLineType() { Name = def.Name, DrawCommands = def.DrawCommands, Length = def.Length };
                pen.LineType = renderLineType;
            }

            return pen;

        }

        /// <summary>
        /// 获取标注终点到线的绘制画笔
        /// </summary>
        /// <returns></returns>
        public LcPaint GetAuxExtensionLine2DrawPen()
        {
            // Identical to GetAuxExtensionLine1DrawPen except for reading LineType_ExtensionLine2;
            // the colour source is the shared Color_ExtensionLine.
            var dimStyle = this.docRt.Document.ActiveDimStyle;


            //颜色
            uint hexB;
            string lineTypeName;
            string hexR = dimStyle.Color_ExtensionLine;
            if (hexR == "ByLayer")
            {
                hexB = this.docRt.Document.ActiveLayer.Color;
            }
            else if (hexR == "ByBlock")
            {
                // ByBlock again defers to the document's active colour.
                hexR = this.docRt.Document.ActiveColor;
                if (hexR == "ByLayer")
                {
                    hexB = this.docRt.Document.ActiveLayer.Color;
                }
                else if (hexR == "ByBlock")
                {
                    hexB = 0xFF000000;
                }
                else
                {
                    // A failed parse falls back to 0xFF000000, as in the other Aux pens.
                    if (uint.TryParse(hexR, out var color))
                    {
                        // 使用解析的颜色值
                        hexB = color;
                    }
                    else
                    {
                        // 处理解析失败的情况
                        hexB = 0xFF000000;
                    }
                }
            }
            else
            {
                if (uint.TryParse(hexR, out var color))
                {
                    // 使用解析的颜色值
                    hexB = color;
                }
                else
                {
                    // 处理解析失败的情况
                    hexB = 0xFF000000;
                }
            }

            //线型
            lineTypeName = dimStyle.LineType_ExtensionLine2;
            var lineTypeCollection = this.docRt.Document.LineTypes;

            AlbeDor.Core.LcLineType lineType;
            // ByLayer uses the active layer's line type name as the lookup key.
            if (lineTypeName == "ByLayer")
            {
                string layerLineTypeName = this.docRt.Document.ActiveLayer.LineTypeName;
                lineType = lineTypeCollection[layerLineTypeName];
            }
            else if (lineTypeName == "ByBlock")
            {
                lineType = this.docRt.Document.ActiveLineType;

            }
            else
            {
                // 直接使用指定的线型
                lineType = lineTypeCollection[lineTypeName];

            }

            var renderLineType = new RenderLineType();

            LcPaint pen = new LcPaint()
            {
                Color = new AlbeDor.MathLib.Color().Set(hexB).SetAlpha(20),
                IsStroke = true
            };
            // As in the other Aux pens, the resolved line type must be non-null for this test.
            if (lineType.Definition.DrawCommands is not null)
            {
                var def = lineType.Definition;

                renderLineType = new RenderLineType() { Name = def.Name, DrawCommands = def.DrawCommands, Length = def.Length };
                pen.LineType = renderLineType;
            }

            // The pen is returned without lock, drag or selection handling, because no element is
            // involved.
            return pen;
        }

        /// <summary>
        /// bim向量转换。传入两个点计算弧形
        /// </summary>
        /// <param name="arc2D"></param>
        /// <param name="otherPoint"></param>
        /// <returns></returns>
        public Arc2d FromNewVector2GetArc2d(Arc2d arc2D, Vector2 otherPoint)
        {
            // The new radius is the distance from otherPoint to the arc's centre. With centre
            // (0,0) and otherPoint (0,20) the radius is 20.
            double radius = Vector2.Distance(otherPoint, arc2D.Center);

            // Start and end keep their original directions from the centre and are moved out to
            // the new radius. A start of (10,0) becomes (20,0) and an end of (0,10) becomes
            // (0,20).
            Vector2 startPoint = arc2D.Center + (arc2D.Startp - arc2D.Center).Normalize() * radius;
            Vector2 endPoint = arc2D.Center + (arc2D.Endp - arc2D.Center).Normalize() * radius;

            // Rebuilds the arc from start, centre and end with false as the last argument.
            Arc2d arc = Arc2d.CreatePCE(startPoint, arc2D.Center, endPoint, false);
            // The original arc's orientation is then copied, so the result turns the same way as
            // the input.
            arc.IsClockwise = arc2D.IsClockwise;

            return arc;
        }



        public override List<PropertyObserver> GetPropertyObservers()
        {
            // A copy of ValueFrom.ColorList plus two extra display keys, both mapping to
            // "ByLayer". The collection initializer uses Add, which throws if ColorList already
            // holds either key. The fill-colour getter and setter below capture this dictionary.
            var colors = new Dictionary<string, string>(ValueFrom.ColorList) {
                    { "无", "ByLayer" },
                    { "背景", "ByLayer"}
                };

            // Each observer pairs a property Name with a display name and a category. Array-typed
            // entries list their choices through Source, and entries with no Setter offer only a
            // getter.
            return new List<PropertyObserver>()
            {
                new PropertyObserver() //标注样式
                {
                    // The choices are the names of the document's dimension styles; the setter
                    // stores only the chosen name.
                    Name="DimStyle",
                    DisplayName = "标注样式",
                    CategoryName="Other",
                    CategoryDisplayName= "其他",
                    PropType= PropertyType.Array,
                    Source=ele => ((LcDim)ele).Document.DimStyles.Select(d=>d.Name).ToArray(),
                    Getter=ele=>((LcDim)ele).DimStyleName,
                    Setter=delegate(LcElement ele, object value)
                    {
                        ((LcDim)ele).DimStyleName = value.ToString();
                    }
                },
                new PropertyObserver() //注释性
                {
                    Name="Annotation",
                    DisplayName = "注释性",
                    CategoryName="Other",
                    CategoryDisplayName= "其他",
                    PropType= PropertyType.Array,
                    Source=ele => ValueFrom.YesOrNo,
                    Getter=ele=>((LcDim)ele).Annotation ? "是" : "否",
                    Setter=delegate(LcElement ele, object value)
                    {
                        ((LcDim)ele).Annotation = value.ToString() == "是";
                    }
                },
                new PropertyObserver() //标注文字填充颜色
                {
                    Name="TextFillColor",
                    DisplayName = "填充颜色",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    PropType= PropertyType.Array,
                    Source=ele => colors.Select(c=>c.Key).ToArray(),
                    Getter=delegate(LcElement ele)
                    {
                        // Several keys can map to "ByLayer", so the first match in enumeration
                        // order is shown. A fill value with no matching entry yields a default
                        // pair whose Key is null.
                        var dimText = (LcDim)ele;
                        var kvp = colors.FirstOrDefault(c=>c.Value == dimText.TextFillColor);
                        return kvp.Key;
                    },
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dimText = (LcDim)ele;
                        // The indexer throws KeyNotFoundException for a name that is not a key in
                        // colors.
                        string colorValue = colors[value.ToString()];
                        dimText.TextFillColor = colorValue;
                    }
                },
                new PropertyObserver() //标注分数形式
                {
                    Name="FractionType",
                    DisplayName = "分数类型",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=>((LcDim)ele).FractionType
                },
                new PropertyObserver() //标注文字颜色
                {
                    Name="TextColor",
                    DisplayName = "文字颜色",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    PropType= PropertyType.Array,
                    Source=ele => ValueFrom.ColorList.Keys.ToArray(),
                    Getter=delegate(LcElement ele)
                    {
                        var dimText = (LcDim)ele;
                        // The same reverse lookup by value, against ValueFrom.ColorList; no match
                        // gives a null key.
                        var kvp = ValueFrom.ColorList.FirstOrDefault(c=>c.Value == dimText.TextColor);
                        return kvp.Key;
                    },
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dimText = (LcDim)ele;
                        // An unknown colour name throws KeyNotFoundException here as well.
                        dimText.TextColor = ValueFrom.ColorList[value.ToString()];
                    }
                },
                new PropertyObserver() //标注文字高度
                {
                    Name="TextHeight",
                    DisplayName = "文字高度",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=>((LcDim)ele).TextHeight,
                    Setter= delegate(LcElement ele, object value)
                    {
                        double textSize;
                        // Non-numeric input is ignored silently, and there is no range check, so
                        // zero or negative heights are stored.
                        if (double.TryParse(value.ToString(), out textSize))
                        {
                            var dimText = (LcDim)ele;
                            dimText.TextHeight = textSize;
                        }

                    }
                },
                new PropertyObserver() //标注文字偏移
                {
                    Name="TextOffset",
                    DisplayName = "文字偏移",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=>((LcDim)ele).TextOffset,
                    Setter= delegate(LcElement ele, object value)
                    {
                        // Same silent-ignore rule for the offset: only a parsable number changes
                        // it.
                        if(double.TryParse(value.ToString(), out double textOffset))
                        {
                            ((LcDim)ele).TextOffset = textOffset;
                        }

                    }
                },
                new PropertyObserver() //界外格式
                {
                    Name="IsTextOutSideLineAlignment",
                    DisplayName = "文字界外对齐",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    PropType= PropertyType.Array,
                    Source=ele => ValueFrom.OpenOrClose,
                    Getter=ele=>((LcDim)ele).IsTextOutSideLineAlignment ? "开" : "关",
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dimText = (LcDim)ele;
                        // A null value or any text other than "开" switches the alignment off.
                        dimText.IsTextOutSideLineAlignment = (value?.ToString() == "开");
                    }
                },
                new PropertyObserver() //标注文字水平对齐
                {
                    Name="TextHorizontal",
                    DisplayName = "水平放置文字",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    PropType= PropertyType.Array,
                    Source=ele => ValueFrom.DimHorizontalMap.Values.ToArray(),
                    Getter=ele=>ValueFrom.DimHorizontalMap[((LcDim)ele).TextHorizontal],
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dimText = (LcDim)ele;
                        // Finds the key whose display value equals the choice. If nothing matches,
                        // FirstOrDefault yields the key type's default.
                        dimText.TextHorizontal = ValueFrom.DimHorizontalMap.FirstOrDefault(c=>Equals(c.Value, value)).Key;
                    }
                },
                new PropertyObserver() //标注文字垂直对齐
                {
                    Name="TextVertical",
                    DisplayName = "垂直放置文字",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    PropType= PropertyType.Array,
                    Source=ele => ValueFrom.DimVerticalMap.Values.ToArray(),
                    Getter=ele=>ValueFrom.DimVerticalMap[((LcDim)ele).TextVertical],
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dimText = (LcDim)ele;
                        // Same reverse lookup for vertical placement, with the same default when
                        // nothing matches.
                        dimText.TextVertical = ValueFrom.DimVerticalMap.FirstOrDefault(c=>Equals(c.Value, value)).Key;
                    }
                },
                new PropertyObserver() //标注文字样式
                {
                    Name="TextStyle",
                    DisplayName = "文字样式",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    PropType= PropertyType.Array,
                    Source=ele => ((LcDim)ele).Document.TextStyles.textStylesByName.Keys.ToArray(),
                    Getter=ele=>((LcDim)ele).TextStyle,
                    Setter=delegate(LcElement ele, object value)
                    {
                       ((LcDim)ele).TextStyle = value.ToString();
                    }
                },
                new PropertyObserver() //界内格式
                {
                    Name="IsTextInLineAlignment",
                    DisplayName = "文字界内对齐",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    PropType= PropertyType.Array,
                    Source=ele => ValueFrom.OpenOrClose,
                    Getter=ele=>((LcDim)ele).IsTextInLineAlignment ? "开" : "关",
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dimText = (LcDim)ele;
                        // Same on/off rule as the outside alignment: only "开" sets it true.
                        dimText.IsTextInLineAlignment = (value?.ToString() == "开");
                    }
                },
                new PropertyObserver() //TextLocationX
                {
                    Name="TextLocationX",
                    DisplayName = "文字位置 X 坐标",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=>((LcDim)ele).TextLocation?.X,
                    Setter=delegate(LcElement ele, object value)
                    {
                        ((LcDim)ele).TextLocation = new MathLib.Vector2(Convert.ToDouble(value), ((LcDim)ele).TextLocation.Y);
                    }
                },
                new PropertyObserver() //TextLocationY
                {
                    Name="TextLocationY",
                    DisplayName = "文字位置 Y 坐标",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=>((LcDim)ele).TextLocation?.Y,
                    Setter=delegate(LcElement ele, object value)
                    {
                        ((LcDim)ele).TextLocation = new MathLib.Vector2(((LcDim)ele).TextLocation.X, Convert.ToDouble(value));
                    }
                },
                new PropertyObserver() //标注文字旋转
                {
                    Name="TextRotation",
                    DisplayName = "文字旋转",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=> ((LcDim)ele).TextRotation,
                    Setter= delegate(LcElement ele, object value)
                    {
                        // Unparsable input leaves the rotation unchanged.
                        if (double.TryParse(value.ToString(), out double rotation))
                        {
                            if(rotation < 0)
                            {
                                // One wrap is applied in each direction, so inputs from -360 up to
                                // just under 720 land in [0, 360). For example, -90 becomes 270
                                // and 370 becomes 10.
                                rotation += 360.0;
                            }

                            if(rotation >= 360.0)
                            {
                                rotation -= 360.0;
                            }

                            ((LcDim)ele).TextRotation = rotation;
                        }

                    }
                },
                 new PropertyObserver() //自动文字
                {
                    Name="AutoTextString",
                    DisplayName = "测量单位",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=>((LcDim)ele).Measurement
                },
                 new PropertyObserver() //文字替换
                {
                    Name="ReplaceTextString",
                    DisplayName = "文字替换",
                    CategoryName="Text",
                    CategoryDisplayName= "文字",
                    Getter=ele=>((LcDim)ele).ReplaceTextString,
                     Setter=delegate(LcElement ele, object value)
                    {
                        ((LcDim)ele).ReplaceTextString = value.ToString();
                    }
                },
                new PropertyObserver() //标注全局比例
                {
                    Name="DimScale",
                    DisplayName = "标注全局比例",
                    CategoryName="Adjust",
                    CategoryDisplayName= "调整",
                    Getter=ele=>((LcDim)ele).DimScale,
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dim = (LcDim)ele;
                         // double.Parse throws FormatException on non-numeric input, unlike the
                         // TryParse setters above.
                         dim.DimScale = double.Parse(value.ToString());
                     }
                },
                new PropertyObserver() //标注小数点分割符
                {
                    Name="Separator",
                    DisplayName = "小数分割符",
                    CategoryName="Unit",
                    CategoryDisplayName= "主单位",
                    Getter=ele=>((LcDim)ele).Separator,
                     Setter=delegate(LcElement ele, object value)
                     {
                         var dim = (LcDim)ele;
                         // An unboxing cast: the value must be a boxed char, so a string such as
                         // "." throws InvalidCastException.
                         dim.Separator = (Char)value;
                     }
                },
                new PropertyObserver() //标注精度
                {
                    Name="Precision",
                    DisplayName = "精度",
                    CategoryName="Unit",
                    CategoryDisplayName= "主单位",
                    PropType= PropertyType.Array,
                    Source=ele => ValueFrom.DimPrecisions,
                    Getter=ele=>((LcDim)ele).Precision,
                    Setter=delegate(LcElement ele, object value)
                    {
                        var dim = (LcDim)ele;
                        // The precision is stored as the text of the chosen option from
                        // ValueFrom.DimPrecisions.
                        dim.Precision = value.ToString();
                    }
                }
            };
        }

    }
}
