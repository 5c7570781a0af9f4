/*
 * Single-box mode that shows ElementAction.CurrentEditValue next to the pointer until the user
 * edits or locks it. It supplies no coordinate of its own: it returns null on enter and the
 * current input point unchanged while moving.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class EditValueInput : DynamicModule
    {
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            var tipW = dynamicInput.TipLabelWidth;
            var textboxs = dynamicInput.InputTextBoxs;
            var location = dynamicInput.MouseSrcPoint;

            double width = location.X + 20;
            double height = location.Y + 20;

            width += (int)(tipW + 5);
            for (int i = 0; i < textboxs.Length; i++)
            {
                textboxs[i].SetLocation(new Vector2(width, height));
                width += textboxs[i].GetWidth() + 5;
            }
            // The text is refreshed only while the pointer has a world position.
            if (dynamicInput.MouseWcsPoint != null)
            {
                if (!textboxs[0].GetIsLocked() && !textboxs[0].GetIsEdited())
                {
                    textboxs[0].SetText(dynamicInput.CurrentEditValue);
                    textboxs[0].SetIsEdited(false);
                    if (textboxs[0].GetIsEditing())
                        textboxs[0].SetFocus();
                }
            }
        }

        public override void OnStart(DynamicInput dynamicInput)
        {
            // Creates one box, so InputTextBoxs has length 1 in this mode.
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(1);
            OnUpdata(dynamicInput);

            foreach (var textbox in dynamicInput.InputTextBoxs)
            {
                textbox.SetVisible(true);
            }
        }
        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            // Returns null, so DynamicInput.OnEnterCoordinate gives no point in this mode.
            return null;
        }

        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            // The point passes through untouched, whether snapped or not.
            return dynamicInput.CurrentInputP;
        }
    }
}
