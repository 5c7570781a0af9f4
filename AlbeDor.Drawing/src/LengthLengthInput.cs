/*
 * Dynamic input with two boxes holding the X offset (index 0) and the Y offset (index 1) from the
 * previous point. OnUpdata chooses one of three layouts. When RectLengthLine2D exists, box 0 is
 * centred on it, and box 1 appears beside the cursor once box 0 is locked. Otherwise, when
 * AuxiliaryLine2D exists, box 1 is centred on that line. Failing both, the boxes line up beside
 * the cursor and box 1 is hidden. Entering or locking values sets the point to start plus those
 * offsets.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing
{
    public class LengthLengthInput : DynamicModule
    {
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            var inputTextBox = dynamicInput.InputTextBoxs;
            var angleLine2D = dynamicInput.AuxiliaryLine2D;
            var lengthLine2D = dynamicInput.RectLengthLine2D;
            if (lengthLine2D != null && lengthLine2D.Start != null && lengthLine2D.End != null)
            {
                var start = dynamicInput.ViewportRuntime.ConvertWcsToSrc(lengthLine2D.Start);
                var end = dynamicInput.ViewportRuntime.ConvertWcsToSrc(lengthLine2D.End);
                var midP = new Vector2((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                var pos = new Vector2((int)midP.X - inputTextBox[0].GetWidth() / 2, (int)midP.Y - inputTextBox[0].GetHeight() / 2);
                inputTextBox[0].SetLocation(pos);
                if (!inputTextBox[0].GetIsLocked() && !inputTextBox[0].GetIsEdited())
                {
                    inputTextBox[0].SetText(lengthLine2D.Length.ToString("0.00"));
                    inputTextBox[0].SetIsEdited(false);
                    if (inputTextBox[0].GetIsEditing())
                    {
                        inputTextBox[0].SetFocus();
                    }
                    // Box 1 stays hidden while box 0 still follows the line; it is only shown
                    // after box 0 is locked.
                    inputTextBox[1].SetVisible(false); 
                }
                else if (inputTextBox[0].GetIsLocked())
                {
                    inputTextBox[1].SetVisible(true);
                    // Places box 1 20 pixels right of and below the cursor, plus the tip label
                    // width and 5 more; e.g. mouse (100,50) with TipLabelWidth 40 gives (165,70).
                    var X =  dynamicInput.MouseSrcPoint.X + 20;
                    var Y = dynamicInput.MouseSrcPoint.Y + 20;
                    X = X + (int)(dynamicInput.TipLabelWidth + 5);
                    inputTextBox[1].SetLocation(new Vector2(X , Y ));
                    // Box 1's text is not refreshed in this branch; only its edited flag and focus
                    // are maintained.
                    if (!inputTextBox[1].GetIsLocked() && !inputTextBox[1].GetIsEdited())
                    {
                        inputTextBox[1].SetIsEdited(false);
                        if (inputTextBox[1].GetIsEditing())
                        {
                            inputTextBox[1].SetFocus();
                            return;
                        }
                    }
                }                 
            }
            else if (angleLine2D != null && angleLine2D.Start != null && angleLine2D.End != null)
            {
                var start = dynamicInput.ViewportRuntime.ConvertWcsToSrc(angleLine2D.Start);
                var end = dynamicInput.ViewportRuntime.ConvertWcsToSrc(angleLine2D.End);
                var midP = new Vector2((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                var pos = new Vector2((int)midP.X - inputTextBox[1].GetWidth() / 2, (int)midP.Y - inputTextBox[1].GetHeight() / 2);
                inputTextBox[1].SetLocation(pos);
                if (!inputTextBox[1].GetIsLocked() && !inputTextBox[1].GetIsEdited())
                {
                    // Box 1 is filled from the length of AuxiliaryLine2D, not from an angle.
                    inputTextBox[1].SetText(angleLine2D.Length.ToString("0.00"));
                    inputTextBox[1].SetIsEdited(false);
                    if (inputTextBox[1].GetIsEditing())
                    {
                        inputTextBox[1].SetFocus();
                        return;
                    }
                }
            }
            else
            {
                var X = dynamicInput.MouseSrcPoint.X + 20;
                var Y = dynamicInput.MouseSrcPoint.Y + 20;
                X = X + (int)(dynamicInput.TipLabelWidth + 5);
                // Boxes sit left to right with a 5-pixel gap; e.g. starting X 165 and a 60-wide
                // box 0 put box 1 at 230.
                for (int i = 0; i < inputTextBox.Length; i++)
                {
                    inputTextBox[i].SetLocation(new Vector2(X, Y));
                    X = X + inputTextBox[i].GetWidth() + 5;
                }
                if (!inputTextBox[0].GetIsLocked() && !inputTextBox[0].GetIsEdited())
                {
                    inputTextBox[0].SetIsEdited(false);
                    if (inputTextBox[0].GetIsEditing())
                    {
                        inputTextBox[0].SetFocus();
                    }
                }
                // Before either line exists, only box 0 is shown.
                inputTextBox[1].SetVisible(false);
            }
        }

        public override void OnStart(DynamicInput dynamicInput)
        {
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(2);///放在OnUpdate前面，不然OnUpdate没法使用数组赋值
            OnUpdata(dynamicInput);
            // This runs after OnUpdata, so both boxes are visible at start even if OnUpdata hid
            // box 1; a later update can hide it again.
            foreach (var item in dynamicInput.InputTextBoxs)
            {
                item.SetVisible(true);
            }
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            var dynamicInputWidth = dynamicInput.InputTextBoxs[0].GetText();
            var dynamicInputHeight = dynamicInput.InputTextBoxs[1].GetText();
            var pos = dynamicInput.MouseWcsPoint;
            // Box 0 is the X offset and box 1 the Y offset; e.g. start (2,3) with texts "10" and
            // "5" enters (12,8). If either text does not parse, the mouse point is used.
            if (Double.TryParse(dynamicInputWidth, out var length) && Double.TryParse(dynamicInputHeight,out var width))
            {
                var start = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
                //得到了进入点位置
                pos = new Vector2(start.X + length, start.Y + width);
            }
            return pos;
        }

        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            var start = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
            var end = dynamicInput.CurrentInputP;
            var angle = Vector2.GetAngle(new Vector2(start.X + 1, start.Y) - start, end - start) * 180 / Math.PI;
            var dynamicInputWidth = dynamicInput.InputTextBoxs[0].GetText();
            var dynamicInputHeight = dynamicInput.InputTextBoxs[1].GetText();
            var width_isLocked = dynamicInput.InputTextBoxs[0].GetIsLocked();
            var height_isLocked = dynamicInput.InputTextBoxs[1].GetIsLocked();
            // A locked box 0 fixes the X offset and keeps the current Y offset. Snapping overrides
            // both locks.
            if (width_isLocked && !isSnapped && Double.TryParse(dynamicInputWidth, out var width))
            {
                var length = width;
                var Height = dynamicInput.CurrentInputP.Y - start.Y;
                dynamicInput.CurrentInputP = new Vector2(start.X + length, start.Y +Height);
            }
            // A locked box 1 fixes the Y offset and keeps the X that may have just been set, so
            // with both locked the point is start plus both values.
            if (height_isLocked && !isSnapped && Double.TryParse(dynamicInputHeight, out var height))
            {
                var Width = dynamicInput.CurrentInputP.X - start.X;
                var length = height;
                dynamicInput.CurrentInputP = new Vector2(start.X + Width, start.Y + length);
            }
            return dynamicInput.CurrentInputP;
        }

    }
}
