/*
 * Handles single-line text elements: creating them by picking insertion points, editing their
 * string in a dialog, drawing them with mirror transforms and a style-based paint, dragging their
 * grips, and exposing their properties to a property panel. Initilize registers one shared
 * instance for both the Text and AttributeRef element types. Creation and editing share the
 * auxText field. ExecCreate fills it with a preview element that DrawTemp renders at the cursor,
 * ExecTextEdit points it at the element being edited, and Cancel clears it. Grip dragging keeps
 * the grip name from the non-final SetDragGrip calls so the final call knows what to apply.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Drawing.Actions;

public class TextAction : ElementAction
{
    /// <summary>
    /// Set only by ExecCreate. DrawTemp draws the preview only while both this and auxText are
    /// non-null, so Cancel nulls both to stop the preview.
    /// </summary>
    PointInputer pointInputer;

    /// <summary>
    /// During creation, a fresh preview element for each pick, inserted into the drawing when a
    /// point is clicked. During editing, the existing element whose string is replaced.
    /// </summary>
    LcText auxText;

    public TextAction()
    : base()
    {

    }
    public TextAction(IDocumentEditor docEditor) : base(docEditor)
    {

    }

    /// <summary>
    /// Both element types map to the same instance, so attribute references are drawn, gripped and
    /// edited through this text logic.
    /// </summary>
    internal static void Initilize()
    {
        ElementActions.LcText = new TextAction();
        LcDocument.ElementActions.Add(BuiltinElementType.Text, ElementActions.LcText);
        LcDocument.ElementActions.Add(BuiltinElementType.AttributeRef, ElementActions.LcText);
    }

    /// <summary>
    /// The loop ends only through cancellation or an empty point result. Each click inserts the
    /// current auxText, and the next pass creates a new object, so no inserted element is reused as
    /// the preview.
    /// </summary>
    public async void ExecCreate(string[] args = null)
    {
        await StartCreating();
        pointInputer = new PointInputer(docEditor);
        while (true)
        {
            // The preview uses the document's active text style, with height 3.5. Initilize is
            // called with the document before the preview is drawn; Draw looks the style up
            // through the element's Document and draws nothing when it is absent.
            auxText = new LcText("单行文字输入", this.docRt.Document.ActiveTextStyle.StyleName, 3.5, 100);
            auxText.Initilize(this.docRt.Document);
            pointInputer.InputSystem.DynamicInput.SetInputCoordinate();
            InputResult result = await pointInputer.Execute("请点取插入位置<退出>:");

            // Cancel resets the shared fields, which also ends the cursor preview in DrawTemp.
            if (result.IsCancelled || result.ValueX == null)
            {
                Cancel();
                return;
            }

            // The picked point becomes the text's Location before insertion into the viewport's
            // active element set.
            Vector2 valp = (Vector2)result.ValueX;
            auxText.Location = valp;
            vportRt.ActiveElementSet.InsertElement(auxText);
        }
    }

    public override void Cancel()
    {
        base.Cancel();
        pointInputer = null;
        auxText = null;
    }

    /// <summary>
    /// A text element that is already selected is edited directly. Otherwise the selection is
    /// cleared and the user is prompted to pick one.
    /// </summary>
    public async void ExecTextEdit(string[] args = null)
    {
        if (this.docRt.Action.SelectedElements.Count == 0 || !(this.docRt.Action.SelectedElements[0] is LcText))
        {
            this.docRt.Action.ClearSelects();
        }
        else 
        {
            auxText = this.docRt.Action.SelectedElements[0] as LcText;
        }

        await StartCreating();

        if (this.auxText == null)
        {
            InputResult result = null;
            //选取文字
            do
            {
                // A pick that is not an LcText just repeats the prompt. Only cancellation leaves
                // the loop early.
                result = await new ElementInputerOnce(docEditor).Execute("请选择要编辑的文字<退出>:");
                if (result.IsCancelled)
                {
                    Cancel();
                    return;
                }
            }
            while (result.ValueX is not LcText);

            auxText = result.ValueX as LcText;
        }

        // The world-space Location is converted to viewport coordinates, then to screen
        // coordinates, so the dialog opens over the text.
        Vector2 source = this.vportRt.ConvertWcsToSrc(auxText.Location);
        source = this.vportRt.Control.PointToScreen(source);

        ITextEditWindow editWindow = (ITextEditWindow)AppRuntime.UISystem.CreateWindow("TextEditWindow", auxText.TextString);
        editWindow.SetLocation((int)source.X, (int)source.Y);

        // Cancelling the dialog leaves the element's string unchanged.
        if(AppRuntime.UISystem.ShowDialog(editWindow) == LcDialogResult.Cancel)
        {
            Cancel();
            return;
        }

        string str = editWindow.TextString;

        // auxText is cleared before EndCreating so that later draws or edits do not reuse this
        // element.
        auxText.TextString =  str;
        this.docRt.Action.ClearSelects();

        auxText = null;
        base.EndCreating();
    }

    /// <summary>
    /// Maps the alignment names shown in the property panel to integers that the Alignment observer
    /// casts to the Alignment enum, for example "正中" to 11. The getter performs the reverse lookup.
    /// </summary>
    static Dictionary<string, int> AlignmentMap = new Dictionary<string, int> 
    {
        { "左对齐", 1 },
        { "居中", 2 },
        { "右对齐", 3 },
        { "对齐", 4 },
        { "中间对齐", 5 },
        { "布满", 6 },
        { "左上", 7 },
        { "中上", 8 },
        { "右上", 9 },
        { "左中", 10 },
        { "正中", 11 },
        { "右中", 12 },
        { "左下", 13 },
        { "中下", 14 },
        { "右下", 15 }
    };

    /// <summary>
    /// The preview is drawn through a translation by the current input point, so it follows the
    /// cursor before any point is picked.
    /// </summary>
    public override void DrawTemp(LcCanvas2d canvas)
    {
        if (auxText != null && pointInputer != null)
        {
            Matrix3 matrix = Matrix3.GetTranslate(pointInputer.InputP);
            Draw(canvas, auxText, matrix);
        }
    }

    /// <summary>
    /// Turns the offset into a translation matrix and shares the matrix overload's logic.
    /// </summary>
    public override void Draw(LcCanvas2d canvas, LcElement element, Vector2 offset)
    {
        Draw(canvas, element, Matrix3.GetTranslate(offset));
    }

    /// <summary>
    /// Draws nothing when contents are empty, when the style cannot be found (including when there
    /// is no document), when a missing font has no enabled replacement, or when the height is
    /// within 0.001 of zero.
    /// </summary>
    public override void Draw(LcCanvas2d canvas, LcElement element, Matrix3 matrix)
    {
        LcText txtEle = element as LcText;
        if (string.IsNullOrEmpty(txtEle.Contents))
        {
            return;
        }

        LcTextStyle textstyle = txtEle.Document?.TextStyles.GetTextStyleByName(txtEle.TextStyleName);
        if(textstyle == null)
        {
            return;
        }
        if((textstyle.IsFontMiss && !textstyle.IsUseReplaceFont)
            || (textstyle.IsBigFontMiss && !textstyle.IsUseReplaceBigFont))
        {
            return;
        }

        if(MathEx.IsEqualZero(txtEle.Height, 0.001))
        {
            return;
        }

        // The text's own x-axis is unit X rotated by Rotation. For rotation 0 it is (1,0).
        Vector2 xa = Vector2.RotateInDegree(Vector2.UnitX, txtEle.Rotation).Normalize();


        // Mirrors across the line through Location along the text's x-axis. With rotation 0 that
        // line is horizontal, so y is flipped about Location.
        if (txtEle.IsUpsideDown)
        {
            //构造镜像矩阵
            Matrix3 matrix2 = Matrix3.GetMirror(txtEle.Location, txtEle.Location + xa * 10);
            matrix = matrix * matrix2;
        }

        // Mirrors across the perpendicular axis through Location. With rotation 0, ya is (0,1), so
        // x is flipped about Location. When both flags are set, both mirrors are composed.
        if (txtEle.IsBackward)
        {
            Vector2 ya = Vector2.RotateInDegree(xa, 90).Normalize();
            //构造镜像矩阵
            Matrix3 matrix2 = Matrix3.GetMirror(txtEle.Location, txtEle.Location + ya * 10);
            matrix = matrix * matrix2;
        }

        LcTextPaint txtPaint = GetPaint(txtEle);

        canvas.DrawText2(txtPaint, txtEle.Contents, matrix);
    }

    /// <summary>
    /// Falls back to the document's first text style when the named style is missing. Draw already
    /// returns before this point in that case, so the fallback matters only to other callers.
    /// </summary>
    public static LcTextPaint GetPaint(LcText txtEle)
    {
        LcTextStyle textstyle = txtEle.Document.TextStyles.GetTextStyleByName(txtEle.TextStyleName);
        if (textstyle == null)
        {
            textstyle = txtEle.Document.TextStyles.FirstOrDefault();
        }

        // DimScale scales the drawn size. For example, height 3.5 with DimScale 2 gives size 7 and
        // word spacing 0.7.
        double fontSize = txtEle.Height * txtEle.DimScale;

        LcTextPaint txtPaint = new LcTextPaint()
        {
            Color = new Color().Set(txtEle.GetColorValue()).SetAlpha(txtEle.GetTransparencyValue(), ColorSpace.sRGB),
            Size = fontSize,
            WordSpace = fontSize / 10,
            Position = txtEle.Position,
            Rotation = txtEle.Rotation,
            Oblique = txtEle.Oblique,
            WidthFactor = txtEle.WidthFactor,
            Backward = txtEle.IsBackward,
            UpsideDown = txtEle.IsUpsideDown
        };

        //设置字体
        if (textstyle.IsFontMiss && textstyle.IsUseReplaceFont)
        {
            txtPaint.FontName = textstyle.ReplaceFontFileName;
        }
        else
        {
            txtPaint.FontName = textstyle.FontFileName;
        }

        if (textstyle.IsBigFontMiss && textstyle.IsUseReplaceBigFont)
        {
            txtPaint.FontName2 = textstyle.ReplaceBigFontFileName;
        }
        else
        {
            txtPaint.FontName2 = textstyle.BigFontFileName;
        }

        return txtPaint;
    }



    /// <summary>
    /// The Position grip is offered only for alignments other than Left. The Location grip is
    /// always offered.
    /// </summary>
    public override ControlGrip[] GetControlGrips(LcElement element)
    {
        LcText ele = element as LcText;
        List<ControlGrip> controlGrips = new List<ControlGrip>();

        if (ele.AlignmentMode != Alignment.Left)
        {
            ControlGrip gripPos = new ControlGrip()
            {
                Element = ele,
                Name = "Position",
                Position = ele.Position.Clone()
            };
            controlGrips.Add(gripPos);
        }


        ControlGrip gripLoc = new ControlGrip()
        {
            Element = ele,
            Name = "Location",
            Position = ele.Location.Clone()
        };
        controlGrips.Add(gripLoc);

        return controlGrips.ToArray();
    }

    /// <summary>
    /// Drag state recorded by the non-final SetDragGrip calls and read by the final one.
    /// </summary>
    string _gripName;
    Vector2 _position;

    LcText txtEle;
    /// <summary>
    /// Non-final calls only record the grip name and position. The final call (isEnd true) applies
    /// the move using the name recorded earlier, so a final call with no earlier call matches
    /// neither branch.
    /// </summary>
    public override void SetDragGrip(LcElement element, ControlGrip grip, Vector2 position, bool isEnd)
    {
        txtEle = element as LcText;

        if (!isEnd)
        {
            _gripName = grip.Name;
            _position = position;
            return;
        }

        if (_gripName == "Position")
        {
            // Moving the Position grip shifts Location by the drag delta. For example, Position
            // (10,5) dropped at (12,5) moves Location by (2,0).
            Vector2 translate = position - txtEle.Position;
            txtEle.Location += translate;
        }

        if (_gripName == "Location")
        {
            txtEle.Location = position;
        }
    }

    /// <summary>
    /// Adds nothing of its own; drawing is left to the base class.
    /// </summary>
    public override void DrawDragGrip(LcCanvas2d canvas)
    {
        base.DrawDragGrip(canvas);
    }

    /// <summary>
    /// Each getter and setter casts the element to LcText. Setters convert the panel's value with
    /// Convert, Parse or ToString.
    /// </summary>
    public override List<PropertyObserver> GetPropertyObservers()
    {
        return new List<PropertyObserver>()
        {
            new PropertyObserver()
            {
                Name = "DimScale",
                DisplayName = "出图比例",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele)=>
                {
                    // Feeds the font-size multiplier used in GetPaint.
                    return (ele as LcText).DimScale;
                },
                Setter = (LcElement ele, object value)=>
                {
                    (ele as LcText).DimScale = Convert.ToDouble(value);
                }
            },

            new PropertyObserver()
            {
                Name="Content",
                DisplayName="内容",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    return (ele as LcText).TextString;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).TextString = value.ToString();
                },
            },
            new PropertyObserver()
            {
                Name="Style",
                DisplayName="样式",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                PropType = PropertyType.Array,
                Source = (LcElement ele) =>
                {
                    // Offers every style name held by the document as a choice.
                    return ele.Document.TextStyles.textStylesByName.Keys.ToArray();
                },
                Getter = (LcElement ele) =>
                {
                    return (ele as LcText).TextStyleName;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).TextStyleName = value.ToString();
                },
            },
            new PropertyObserver()
            {
                Name="Alignment",
                DisplayName="对正",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                PropType = PropertyType.Array,
                Source = (LcElement ele) =>
                {
                    return AlignmentMap.Keys.ToArray();
                },
                Getter = (LcElement ele) =>
                {
                    // First throws InvalidOperationException when the element's alignment integer
                    // has no entry in AlignmentMap.
                    return AlignmentMap.Where(pair => pair.Value == (int)(ele as LcText).AlignmentMode).Select(pair => pair.Key).First();
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).AlignmentMode = (Alignment)AlignmentMap[value.ToString()];
                }
            },
                        new PropertyObserver()
            {
                Name="Height",
                DisplayName="高度",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    // A height within 0.001 of zero makes Draw skip the element.
                    return (ele as LcText).Height;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).Height = Convert.ToDouble(value);
                },
            },
            new PropertyObserver()
            {
                Name="Rotate",
                DisplayName="旋转",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    // The setter rounds to a whole degree, for example 45.6 becomes 46. Math.Round
                    // rounds halves to even by default, so 2.5 becomes 2.
                    return (ele as LcText).Rotation;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).Rotation = Math.Round(Convert.ToDouble(value));
                },
            },
            new PropertyObserver()
            {
                Name="Widthfactor",
                DisplayName="宽度因子",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    return (ele as LcText).WidthFactor;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).WidthFactor = Convert.ToDouble(value);
                },
            },
            new PropertyObserver()
            {
                Name="oblique",
                DisplayName="倾斜",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    return (ele as LcText).Oblique;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).Oblique = Convert.ToDouble(value);
                },
            },
            new PropertyObserver()
            {
                Name="LocationX",
                DisplayName="文字对齐 X 坐标",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    // Each location setter rebuilds the vector and keeps the other coordinate.
                    return (ele as LcText).Location.X;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).Location = new Vector2(Convert.ToDouble(value),(ele as LcText).Location.Y);
                },
            },
            new PropertyObserver()
            {
                Name="LocationY",
                DisplayName="文字对齐 Y 坐标",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    return (ele as LcText).Location.Y;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).Location = new Vector2((ele as LcText).Location.X,Convert.ToDouble(value));
                },
            },
            new PropertyObserver()
            {
                Name="LocationZ",
                DisplayName="文字对齐 Z 坐标",
                CategoryName = "Text",
                CategoryDisplayName = "文字",
                Getter = (LcElement ele) =>
                {
                    // Always 0 and has no setter, because text positions here are two-dimensional.
                    return 0;
                }
            },
            new PropertyObserver()
            {
                Name="PositionX",
                DisplayName="位置 X 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = (LcElement ele) =>
                {
                    // Position has no setters; it changes only when Location changes.
                    return (ele as LcText).Position.X;
                }
            },
            new PropertyObserver()
            {
                Name="PositionY",
                DisplayName="位置 Y 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = (LcElement ele) =>
                {
                    return (ele as LcText).Position.Y;
                }
            },
            new PropertyObserver()
            {
                Name="PositionZ",
                DisplayName="位置 Z 坐标",
                CategoryName = "Geometry",
                CategoryDisplayName = "几何图形",
                Getter = (LcElement ele) =>
                {
                    return 0;
                }
            },
            new PropertyObserver()
            {
                Name="IsUpsideDown",
                DisplayName="颠倒",
                CategoryName = "Other",
                CategoryDisplayName = "其他",
                PropType = PropertyType.Bool,
                Getter = (LcElement ele) =>
                {
                    // bool.Parse accepts "True" or "False" in any letter case and throws on any
                    // other string.
                    return (ele as LcText).IsUpsideDown;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).IsUpsideDown = bool.Parse(value.ToString());
                },
            },
            new PropertyObserver()
            {
                Name="IsBackward",
                DisplayName="反向",
                CategoryName = "Other",
                CategoryDisplayName = "其他",
                PropType = PropertyType.Bool,
                Getter = (LcElement ele) =>
                {
                    return (ele as LcText).IsBackward;
                },
                Setter = (LcElement ele, object value) =>
                {
                    (ele as LcText).IsBackward = bool.Parse(value.ToString());
                },
            }
        };
    }

    /// <summary>
    /// Double-clicking any text returns the TEXTEDIT command, whatever the hit location or polygon.
    /// </summary>
    public override string GetDoubleClickCmd(LcElement ele, Vector2 hitLoc, Polygon2d hitPoly)
    {
        return "TEXTEDIT";
    }
}
