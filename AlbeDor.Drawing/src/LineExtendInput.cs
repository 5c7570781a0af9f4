/*
 * Dynamic input that extends an existing line along its direction. Box 0 is the total length
 * measured from Line.Start, and box 1 is the extension measured from Line.End. The caller must
 * assign Line, TotalAux and ExtendAux before OnStart, since the update reads their endpoints and
 * lengths. Locking either box locks both, and the moving point is always projected onto the line.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing
{
    public class LineExtendInput : DynamicModule
    {
        /// <summary>
        /// Auxiliary segments whose lengths and midpoints drive the two boxes; this class only
        /// reads them.
        /// </summary>
        public Line2d TotalAux; 
        public Line2d ExtendAux;
        public Line2d Line;
        public override void OnStart(DynamicInput dynamicInput)
        {
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(2);///放在OnUpdate前面，不然OnUpdate没法使用数组赋值
            OnUpdata(dynamicInput);
            foreach (var item in dynamicInput.InputTextBoxs)
            {
                item.SetVisible(true);
            }
        }
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            var inputTextBox = dynamicInput.InputTextBoxs;

            // Shared by both boxes: the text follows the line's length unless the box is locked or
            // edited, and the box is then centred on the line's screen midpoint.
            void SetLineInput(IInputTextBox inputBox, Line2d line)
            {
                if (!inputBox.GetIsLocked() && !inputBox.GetIsEdited())
                {
                    inputBox.SetText((line.Length).ToString("0.00"));
                    inputBox.SetIsEdited(false);
                    if (inputBox.GetIsEditing())
                    {
                        inputBox.SetFocus();
                    }
                }
                //设置位置
                var start = dynamicInput.ViewportRuntime.ConvertWcsToSrc(line.Start);
                var end = dynamicInput.ViewportRuntime.ConvertWcsToSrc(line.End);
                var midP = new Vector2((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                var pos = new Vector2((int)midP.X - inputBox.GetWidth() / 2, (int)midP.Y - inputBox.GetHeight() / 2);
                inputBox.SetLocation(pos);
            }

            var total = inputTextBox[0];
            var extend = inputTextBox[1];

            // Total
            SetLineInput(total, TotalAux);

            // Extend
            SetLineInput(extend, ExtendAux);

            // 锁定状态
            if(total.GetIsLocked() || extend.GetIsLocked())
            {
                total.SetIsLocked(true);
                extend.SetIsLocked(true);
            }
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            var totalInput = dynamicInput.InputTextBoxs[0];
            var extendInput = dynamicInput.InputTextBoxs[1];
            var total = totalInput.GetText();
            var param = extendInput.GetText();
            var pos = dynamicInput.MouseWcsPoint;
            // The extension check runs second, so when both boxes are edited the extension wins.
            // E.g. Line (0,0)→(5,0) with Dir (1,0): total "8" gives (8,0), and extend "2" gives
            // (7,0).
            if (totalInput.GetIsEdited() && Double.TryParse(total, out var length))
            {
                pos = Line.Start.Clone().AddScaledVector(Line.Dir, length);
            }
            if (extendInput.GetIsEdited() && Double.TryParse(param, out var ex))
            {
                pos = Line.End.Clone().AddScaledVector(Line.Dir, ex);
            }
            return pos;
        }

        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            var totalInput = dynamicInput.InputTextBoxs[0];
            var extendInput = dynamicInput.InputTextBoxs[1];
            if (totalInput.GetIsLocked() || extendInput.GetIsLocked())
            {
                // While locked, the point sits at the total length from the start; double.Parse
                // throws if that text is not a number.
                return Line.Start.Clone().AddScaledVector(Line.Dir, double.Parse(totalInput.GetText()));
            }
            // The dot product of the offset from the start with Line.Dir gives the distance along
            // the line; e.g. start (0,0), Dir (1,0) and current (3,4) give len 3 and point (3,0).
            var len = (dynamicInput.CurrentInputP - Line.Start).Dot(Line.Dir);
            return Line.Start.Clone().AddScaledVector(Line.Dir, len);
        }
    }
}
