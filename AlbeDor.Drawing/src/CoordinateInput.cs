/*
 * Places two text boxes beside the pointer and keeps them showing the current input point's X and
 * Y until the user types into a box or locks it. On enter it builds a point from both texts, and
 * while the pointer moves it pins whichever axis is locked. OnStart creates the boxes, so it has
 * to run before OnUpdata or the coordinate hooks, which read boxes 0 and 1 directly.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class CoordinateInput : DynamicModule
    {
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            var tipW = dynamicInput.TipLabelWidth;
            var textboxs = dynamicInput.InputTextBoxs;
            var location = dynamicInput.MouseSrcPoint;

            // The boxes start 20 units right of and below the pointer's screen position, then skip
            // past the tip label and a 5-unit gap. For example, with the pointer at (100,50) and a
            // tip width of 40.7, the first box goes to x = 120 + (int)45.7 = 165, y = 70.
            double width = location.X + 20;
            double height = location.Y + 20;

            width += (int)(tipW + 5);
            for (int i = 0; i < textboxs.Length; i++)
            {
                textboxs[i].SetLocation(new Vector2(width, height));
                // Each later box is placed after the previous box's width plus a 5-unit gap.
                width += textboxs[i].GetWidth() + 5;
            }

            // The texts are refreshed only when a current input point exists.
            if (dynamicInput.CurrentInputP != null)
            {
                // A locked or user-edited box keeps its text. Otherwise it shows X with two
                // decimals, so 3.14159 becomes "3.14".
                if (!textboxs[0].GetIsLocked() && !textboxs[0].GetIsEdited())
                {
                    textboxs[0].SetText(dynamicInput.CurrentInputP.X.ToString("0.00"));
                    // The edited flag is cleared after the program writes the text, so the next
                    // update can overwrite it again.
                    textboxs[0].SetIsEdited(false);
                    // Focus is set again on the box being edited, so keyboard input stays there
                    // after its text changes.
                    if (textboxs[0].GetIsEditing())
                        textboxs[0].SetFocus();
                }

                if (!textboxs[1].GetIsLocked() && !textboxs[1].GetIsEdited())
                {
                    textboxs[1].SetText(dynamicInput.CurrentInputP.Y.ToString("0.00"));
                    textboxs[1].SetIsEdited(false);
                    if (textboxs[1].GetIsEditing())
                        textboxs[1].SetFocus();
                }
            }
        }
        public override void OnStart(DynamicInput dynamicInput)
        {
            // Asks the edit control for two boxes, positions and fills them through OnUpdata, and
            // only then shows them.
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(2);
            OnUpdata(dynamicInput);
            foreach (var textbox in dynamicInput.InputTextBoxs)
            {
                textbox.SetVisible(true);
            }
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            string xVal = dynamicInput.InputTextBoxs[0].GetText();
            string yVal = dynamicInput.InputTextBoxs[1].GetText();
            // Falls back to the pointer's world position unless both texts parse as numbers.
            Vector2 res = dynamicInput.MouseWcsPoint;
            double x, y;
            if (double.TryParse(xVal, out x) && double.TryParse(yVal, out y))
            {
                res = new Vector2(x, y);
            }
            return res;
        }
        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            // When the point came from a snap, the snap wins and locked values are ignored.
            if (!isSnapped)
            {
                string xVal = dynamicInput.InputTextBoxs[0].GetText();
                string yVal = dynamicInput.InputTextBoxs[1].GetText();
                bool isXLocked = dynamicInput.InputTextBoxs[0].GetIsLocked();
                bool isYLocked = dynamicInput.InputTextBoxs[1].GetIsLocked();
                // Both texts must parse, even if only one axis is locked. A locked axis overwrites
                // that coordinate of CurrentInputP in place.
                if (double.TryParse(xVal, out var x) && double.TryParse(yVal, out var y))
                {
                    if (isXLocked)
                        dynamicInput.CurrentInputP.X = x;
                    if (isYLocked)
                        dynamicInput.CurrentInputP.Y = y;
                }
            }
            return dynamicInput.CurrentInputP;
        }
    }
}
