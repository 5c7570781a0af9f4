/*
 * Dynamic input with a single length box. Each update centres the box on the auxiliary line in
 * screen coordinates and, unless the box is locked or edited, shows the line's length.
 * OnEnterCoordinate places the point at the typed distance from the previous point, toward the
 * mouse. OnMoveCoordinate holds the moving point at a locked distance.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing
{
    public class LengthInput : DynamicModule
    {
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            var InputTextBoxs = dynamicInput.InputTextBoxs;

            var auxiliaryLine2D = dynamicInput.AuxiliaryLine2D;

            if (auxiliaryLine2D != null && auxiliaryLine2D.Start != null && auxiliaryLine2D.End != null)
            {
                var start = dynamicInput.ViewportRuntime.ConvertWcsToSrc(auxiliaryLine2D.Start);
                var end = dynamicInput.ViewportRuntime.ConvertWcsToSrc(auxiliaryLine2D.End);
                var midP = new Vector2((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                // The midpoint is truncated to whole pixels before the half-size offset is
                // applied.
                var pos = new Vector2((int)midP.X - InputTextBoxs[0].GetWidth() / 2, (int)midP.Y - InputTextBoxs[0].GetHeight() / 2);
                InputTextBoxs[0].SetLocation(pos);
                if (!InputTextBoxs[0].GetIsLocked() && !InputTextBoxs[0].GetIsEdited())
                {
                    InputTextBoxs[0].SetText(auxiliaryLine2D.Length.ToString("0.00"));
                    // Resets the edited flag after the programmatic SetText, so the box keeps
                    // following the line on the next update.
                    InputTextBoxs[0].SetIsEdited(false);
                    if(InputTextBoxs[0].GetIsEditing())
                    {
                        InputTextBoxs[0].SetFocus();
                    }
                    
                }
            }
        }

        public override void OnStart(DynamicInput dynamicInput)
        {
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(1);///放在OnUpdate前面，不然OnUpdate没法使用数组赋值
            OnUpdata(dynamicInput);
            foreach(var item in dynamicInput.InputTextBoxs)
            {
                item.SetVisible(true);
            }
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            var dynamicInputLength =  dynamicInput.InputTextBoxs[0].GetText();
            var pos = dynamicInput.MouseWcsPoint;
            // Non-numeric text leaves the raw mouse point as the result.
            if (Double.TryParse(dynamicInputLength,out var length))
            {
                // Without a previous point, a default-constructed Vector2 is used as the start.
                var start = dynamicInput.PrePoint == null? new Vector2(): dynamicInput.PrePoint;
                // Only the mouse direction is kept; the distance comes from the text. E.g. start
                // (1,1), mouse (4,5) and length 10 give direction (0.6,0.8) and point (7,9).
                var dir = (dynamicInput.MouseWcsPoint - start).Normalize();
                //得到了进入点位置
                pos = start + dir * length;
            }
            return pos;
        }
        /// <summary>
        /// While the length is locked, the point slides along the cursor direction at the fixed
        /// distance from the previous point (or the origin).
        /// </summary>
        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            var start = dynamicInput.PrePoint == null? new Vector2(): dynamicInput.PrePoint;
            var end = dynamicInput.CurrentInputP;
            var angle = Vector2.GetAngle(new Vector2(start.X + 1, start.Y) - start, end - start) * 180 / Math.PI;
            var dynamicInputLength = dynamicInput.InputTextBoxs[0].GetText();
            var isLocked = dynamicInput.InputTextBoxs[0].GetIsLocked();
            // The lock is ignored while isSnapped is set, and also when the locked text does not
            // parse.
            if (isLocked && !isSnapped &&Double.TryParse(dynamicInputLength, out var length))
            {
                //设置最终点的位置
                var dir = (dynamicInput.CurrentInputP - start).Normalize();
                var tmpEnd = start + dir * length;
                dynamicInput.CurrentInputP = tmpEnd;
            }
            return dynamicInput.CurrentInputP;
        }

    }
}
