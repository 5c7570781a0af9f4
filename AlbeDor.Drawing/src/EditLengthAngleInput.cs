/*
 * Polar input relative to the document's previous snap point: box 0 holds a length and box 1 an
 * angle in degrees measured from the +X direction. OnUpdata positions the boxes and shows the
 * distance and angle from the previous point to the pointer; in orthogonal mode it first projects
 * the pointer onto the nearer axis. OnEnterCoordinate builds a point from the typed values, and
 * OnMoveCoordinate applies a locked length or angle to the current input point. A missing previous
 * point is treated as the origin.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class EditLengthAngleInput : DynamicModule
    {
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            var tipW = dynamicInput.TipLabelWidth;
            var textboxs = dynamicInput.InputTextBoxs;
            var location = dynamicInput.MouseSrcPoint;

            // Same layout as the other modes: 20 units from the pointer, past the tip label, with
            // 5-unit gaps.
            double width = location.X + 20;
            double height = location.Y + 20;

            width += (int)(tipW + 5);
            for (int i = 0; i < textboxs.Length; i++)
            {
                textboxs[i].SetLocation(new Vector2(width, height));
                width += textboxs[i].GetWidth() + 5;
            }
            if (dynamicInput.MouseWcsPoint != null)
            {
                Vector2 mouseP = dynamicInput.MouseWcsPoint;
                var newPrePoint = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
                if (dynamicInput.IsOrthogonality)
                {
                    // Orthogonal mode keeps the axis with the larger movement. With the previous
                    // point at (0,0) and the pointer at (10,3), |3| < |10|, so the pointer becomes
                    // (10,0).
                    if (System.Math.Abs(mouseP.Y - newPrePoint.Y) < System.Math.Abs(mouseP.X - newPrePoint.X))
                    {
                        mouseP = mouseP.Clone().SetY(newPrePoint.Y);
                        // With integer snapping, the distance along the axis is cut to a multiple
                        // of SnapIntLength, toward the previous point. With a step of 5, 12
                        // becomes 12 - 2 = 10 and -12 becomes -12 - (-2) = -10.
                        if (SnapSettings.SnapInt) mouseP.X -= (mouseP.X - newPrePoint.X) % System.Convert.ToDouble(SnapSettings.SnapIntLength);
                    }
                    else
                    {
                        mouseP = mouseP.Clone().SetX(newPrePoint.X);
                        if (SnapSettings.SnapInt) mouseP.Y -= (mouseP.Y - newPrePoint.Y) % System.Convert.ToDouble(SnapSettings.SnapIntLength);
                    }
                }

                double length = mouseP.DistanceTo(newPrePoint);
                // The angle between the +X unit vector and the pointer direction, converted from
                // radians to degrees.
                double angle = Vector2.GetAngle(new Vector2(newPrePoint.X + 1, newPrePoint.Y) - newPrePoint, mouseP - newPrePoint) * 180 / System.Math.PI;

                // As in coordinate mode, a locked or edited box keeps its text.
                if (!textboxs[0].GetIsLocked() && !textboxs[0].GetIsEdited())
                {
                    textboxs[0].SetText(length.ToString("0.00"));
                    textboxs[0].SetIsEdited(false);
                    if (textboxs[0].GetIsEditing())
                        textboxs[0].SetFocus();
                }

                if (!textboxs[1].GetIsLocked() && !textboxs[1].GetIsEdited())
                {
                    textboxs[1].SetText(angle.ToString("0.00"));
                    textboxs[1].SetIsEdited(false);
                    if (textboxs[1].GetIsEditing())
                        textboxs[1].SetFocus();
                }
            }
        }
        public override void OnStart(DynamicInput dynamicInput)
        {
            // Creates two boxes, fills them, then shows them.
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(2);
            OnUpdata(dynamicInput);

            foreach (var textbox in dynamicInput.InputTextBoxs)
            {
                textbox.SetVisible(true);
            }
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            string strLen = dynamicInput.InputTextBoxs[0].GetText();
            string strAngle = dynamicInput.InputTextBoxs[1].GetText();
            // Falls back to the pointer position unless both length and angle parse.
            Vector2 res = dynamicInput.MouseWcsPoint;

            if (double.TryParse(strLen, out double len) && double.TryParse(strAngle, out double angle))
            {
                var prePoint = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
                Vector2 lengthP2 = new Vector2(prePoint.X + 1, prePoint.Y);
                // An angle below 180 takes the pointer's side: if the pointer is below the
                // previous point, the angle is negated, so a typed 30 becomes -30°. An angle of
                // 180 or more is used as typed.
                if (angle < 180)
                {
                    angle = dynamicInput.MouseWcsPoint.Y < prePoint.Y ? -angle * System.Math.PI / 180 : angle * System.Math.PI / 180;
                }
                else angle = angle * System.Math.PI / 180;

                // Rotating the point one unit right of the previous point gives the direction. For
                // example, previous point (0,0), length 10, angle 90 and pointer above give
                // (0,10).
                Vector2 unitVec = (lengthP2.RotateAround(prePoint, angle) - prePoint).Normalize();
                res = prePoint + unitVec * len;
            }
            return res;
        }

        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            var prePoint = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
            var vec = dynamicInput.CurrentInputP - prePoint;
            var angle = Vector2.GetAngle(new Vector2(prePoint.X + 1, prePoint.Y) - prePoint, vec) * (180 / System.Math.PI);
            string strLen = dynamicInput.InputTextBoxs[0].GetText();
            string strAngle = dynamicInput.InputTextBoxs[1].GetText();
            bool isLenLocked = dynamicInput.InputTextBoxs[0].GetIsLocked();
            bool isAngLocked = dynamicInput.InputTextBoxs[1].GetIsLocked();

            // A locked length keeps the direction and moves the point to that distance. A snapped
            // point wins over locked values, so locks are applied only when no snap was taken.
            if (isLenLocked && !isSnapped)
            {
                // An unparsable length leaves the point unchanged.
                if (double.TryParse(strLen, out double len))
                {
                    var unitVec = (dynamicInput.CurrentInputP - prePoint).Normalize();
                    var movePoint = prePoint + unitVec * len;
                    dynamicInput.CurrentInputP = movePoint;
                }
            }

            if (isAngLocked && !isSnapped)
            {
                if (double.TryParse(strAngle, out double ang))
                {
                    // The distance is kept. X uses the cosine of the typed angle, and Y uses the
                    // sine's magnitude on whichever side of the previous point the current point
                    // already lies. Length 10 and angle 60 with the point below give an offset of
                    // (5, -8.66). Because this runs after the length lock, both locks together
                    // give the typed length at the typed angle.
                    double length = Vector2.Distance(prePoint, dynamicInput.CurrentInputP);
                    if (dynamicInput.CurrentInputP.Y >= prePoint.Y)
                    {
                        dynamicInput.CurrentInputP.X = prePoint.X + length * System.Math.Cos(ang * System.Math.PI / 180);
                        dynamicInput.CurrentInputP.Y = prePoint.Y + System.Math.Abs(length * System.Math.Sin(ang * System.Math.PI / 180));
                    }
                    else
                    {
                        dynamicInput.CurrentInputP.X = prePoint.X + length * System.Math.Cos(ang * System.Math.PI / 180);
                        dynamicInput.CurrentInputP.Y = prePoint.Y - System.Math.Abs(length * System.Math.Sin(ang * System.Math.PI / 180));
                    }
                }
            }
            return dynamicInput.CurrentInputP;
        }
    }
}
