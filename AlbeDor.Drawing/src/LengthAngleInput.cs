/*
 * Dynamic input with two text boxes: index 0 is a length and index 1 is an angle. OnStart creates
 * the boxes, runs OnUpdata once and shows them. Each update centres the length box on the
 * auxiliary line, in screen coordinates, and places the angle box near the auxiliary arc or the
 * cursor. In orthogonal mode the angle text snaps to 0°, 90° or 180°; in free mode it shows the
 * measured angle. OnMoveCoordinate pulls the moving point onto a locked length or angle, and
 * OnEnterCoordinate builds the final point from the typed values.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing
{
    public class LengthAngleInput : DynamicModule
    {
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            var InputTextBoxs = dynamicInput.InputTextBoxs;

            var AuxiliaryLine2D = dynamicInput.AuxiliaryLine2D;
            if (AuxiliaryLine2D != null && AuxiliaryLine2D.Start != null && AuxiliaryLine2D.End != null)
            {
                var start = dynamicInput.ViewportRuntime.ConvertWcsToSrc(AuxiliaryLine2D.Start);
                var end = dynamicInput.ViewportRuntime.ConvertWcsToSrc(AuxiliaryLine2D.End);
                var midP = new Vector2((start.X + end.X) / 2, (start.Y + end.Y) / 2);
                // Offsets by half the box size so the box is centred on the midpoint; e.g.
                // midpoint (200,100) and a 60×20 box give top-left (170,90).
                var pos = new Vector2(midP.X - InputTextBoxs[0].GetWidth() / 2, midP.Y - InputTextBoxs[0].GetHeight() / 2);
                InputTextBoxs[0].SetLocation(pos);
                // A locked or user-edited box keeps its text; otherwise it follows the live line
                // length.
                if (!InputTextBoxs[0].GetIsLocked() && !InputTextBoxs[0].GetIsEdited())
                {
                    InputTextBoxs[0].SetText(AuxiliaryLine2D.Length.ToString("0.00"));
                    // Clears the edited flag right after SetText, so the condition above stays
                    // true next time and the value keeps tracking the line.
                    InputTextBoxs[0].SetIsEdited(false);
                    if (InputTextBoxs[0].GetIsEditing())
                    {
                        // Keeps keyboard focus on the box while it is being edited, because its
                        // text was just replaced.
                        InputTextBoxs[0].SetFocus();
                    }
                }
            }
            var AuxiliaryArc2D = dynamicInput.AuxiliaryArc2D;
            if (AuxiliaryArc2D != null && AuxiliaryArc2D.Midp != null)
            {
                // Without a previous point, a default-constructed Vector2 is used as the vertex.
                var start = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
                // In orthogonal mode the snapped input point gives the direction; otherwise the
                // raw mouse point does.
                var end = dynamicInput.IsOrthogonality == true ? dynamicInput.CurrentInputP : dynamicInput.MouseWcsPoint;
                // Angle between the +X direction and start→end, in degrees; the branches below
                // split it into sectors of 0–360.
                var angle = Vector2.GetAngle(new Vector2(start.X + 1, start.Y) - start, end - start) * 180 / Math.PI;
                var midP = dynamicInput.ViewportRuntime.ConvertWcsToSrc(AuxiliaryArc2D.Midp);
                var startP = dynamicInput.ViewportRuntime.ConvertWcsToSrc(start);
                Vector2 pos = new Vector2();
                //以startP为圆心，30为半径，分四个象限放置输入框
                if (dynamicInput.IsOrthogonality == true)
                {
                    //正交状态下，需要判断光标位于哪个象限
                    if ((angle >= 0 && angle <= 45) || (angle > 315 && angle < 360))
                    {
                        if (!InputTextBoxs[1].GetIsEdited())
                        {
                            InputTextBoxs[1].SetText("0°");
                        }
                        // Rule for the 0° sector: the box follows the mouse only when the mouse
                        // lies 5 to 80 pixels from startP along Y, on the larger-Y side. Otherwise
                        // it is pinned at startP.Y + 30. E.g. startP.Y = 100 and mouse Y = 140
                        // gives buffer 40 and a box at Y = 170; mouse Y = 60 fails the side test
                        // and gives Y = 130.
                        double barDistance = 5;//选项条和磁吸线的距离
                        double buffer_1 = 80;//选项条和磁吸线之间的缓冲区V1
                        double buffer_2 = Math.Abs(startP.Y - dynamicInput.MouseSrcPoint.Y);//选项条和磁吸线之间的缓冲区V2

                        if (buffer_2 > barDistance && buffer_2 < buffer_1 && dynamicInput.MouseSrcPoint.Y > startP.Y)
                        {
                            pos = new Vector2(dynamicInput.MouseSrcPoint.X, dynamicInput.MouseSrcPoint.Y+30);//跟随鼠标
                        }
                        else
                        {
                            pos = new Vector2(dynamicInput.MouseSrcPoint.X, startP.Y + 30);
                        }                      
                    }
                    else if (angle > 45 && angle <= 135)
                    {
                        if (!InputTextBoxs[1].GetIsEdited())
                        {
                            InputTextBoxs[1].SetText("90°");
                        }
                        // In the vertical and 180° sectors the box is centred on the arc midpoint
                        // instead of following the mouse.
                        pos = new Vector2(midP.X - InputTextBoxs[1].GetWidth()/2, midP.Y - InputTextBoxs[1].GetHeight() / 2);
                    }
                    else if (angle > 135 && angle <= 225)
                    {
                        if (!InputTextBoxs[1].GetIsEdited())
                        {
                            InputTextBoxs[1].SetText("180°");
                        }
                        pos = new Vector2(midP.X - InputTextBoxs[1].GetWidth() / 2, midP.Y - InputTextBoxs[1].GetHeight() / 2);
                    }
                    else if (angle > 225 && angle <= 315)
                    {
                        if (!InputTextBoxs[1].GetIsEdited())
                        {
                            // This sector also shows 90°; OnEnterCoordinate restores the downward
                            // sign from the mouse lying below the start point.
                            InputTextBoxs[1].SetText("90°");
                        }
                        pos = new Vector2(midP.X - InputTextBoxs[1].GetWidth() / 2, midP.Y - InputTextBoxs[1].GetHeight() / 2);
                    }
                }
                else//自由状态
                {
                    // Free mode uses the raw mouse point and folds the result into 0–180 degrees;
                    // e.g. 270 becomes 90. Which side the point lies on is again recovered in
                    // OnEnterCoordinate.
                    var freeAngle = Vector2.GetAngle(new Vector2(start.X + 1, start.Y) - start, dynamicInput.MouseWcsPoint - start);
                    freeAngle = Math.Abs(freeAngle * 180 / Math.PI);
                    if (freeAngle > 180)
                    {
                        freeAngle = 360 - freeAngle;
                    }
                    if(!InputTextBoxs[1].GetIsLocked() && !InputTextBoxs[1].GetIsEdited())
                    {
                        InputTextBoxs[1].SetText(freeAngle.ToString("0.00")+"°");
                        InputTextBoxs[1].SetIsEdited(false);
                        if (InputTextBoxs[1].GetIsEditing())
                        {
                            InputTextBoxs[1].SetFocus();
                        }
                    }
                    // Vertical screen distance between start and mouse: under 80 pixels the box
                    // drops to 30 pixels past the mouse Y, keeping the arc midpoint's X; otherwise
                    // it is centred on the arc midpoint.
                    double buffer = Math.Abs(startP.Y - dynamicInput.MouseSrcPoint.Y);//选项条和磁吸线之间的缓冲区

                    if (buffer < 80)
                    {
                        pos = new Vector2(midP.X - InputTextBoxs[1].GetWidth() / 2, dynamicInput.MouseSrcPoint.Y + 30);
                    }
                    else
                    {
                        pos = new Vector2(midP.X - InputTextBoxs[1].GetWidth() / 2, midP.Y - InputTextBoxs[1].GetHeight() / 2);
                    }
                }

                InputTextBoxs[1].SetLocation(pos);
            }
        }

        public override void OnStart(DynamicInput dynamicInput)
        {
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(2);///放在OnUpdate前面，不然OnUpdate没法使用数组赋值
            OnUpdata(dynamicInput);
            foreach (var item in dynamicInput.InputTextBoxs)
            {
                item.SetVisible(true);
            }
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            var dynamicInputLength = dynamicInput.InputTextBoxs[0].GetText();
            // The angle text carries a trailing degree sign, which must be trimmed before it can
            // parse.
            var dynamicInputangle = dynamicInput.InputTextBoxs[1].GetText().TrimEnd('°');
            var pos = dynamicInput.MouseWcsPoint;
            // Both texts must parse; otherwise the raw mouse point is returned unchanged.
            if (Double.TryParse(dynamicInputLength, out double length) && Double.TryParse(dynamicInputangle, out double angle))
            {
                var start = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
                var end = new Vector2(start.X + 1, start.Y);
                //获得临时线的方向向量
                angle = dynamicInput.MouseWcsPoint.Y < start.Y ?-angle * Math.PI / 180 : angle * Math.PI / 180;
                // Rotates the point one unit along +X around start to get the direction; e.g.
                // angle 0 and length 10 from (0,0) give (10,0).
                var dir = (end.RotateAround(start, angle) - start).Normalize();
                //得到了进入点位置
                pos = start + dir * length;
            }
            return pos;
        }
        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            var start = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
            var end = dynamicInput.CurrentInputP;
            var angle = Vector2.GetAngle(new Vector2(start.X + 1, start.Y) - start, end - start) * 180 / Math.PI;
            var dynamicInputLength = dynamicInput.InputTextBoxs[0].GetText();
            var dynamicInputangle = dynamicInput.InputTextBoxs[1].GetText().TrimEnd('°');
            var length_isLocked = dynamicInput.InputTextBoxs[0].GetIsLocked();
            var angle_isLocked = dynamicInput.InputTextBoxs[1].GetIsLocked();
            // Locks are skipped while isSnapped is set, so a snap takes precedence. A locked
            // length keeps the current direction and rescales it; e.g. start (0,0), current (3,4)
            // and length 10 give (6,8).
            if (length_isLocked && !isSnapped && Double.TryParse(dynamicInputLength, out var length))
            {
                //设置最终点的位置
                var dir = (dynamicInput.CurrentInputP - start).Normalize();
                var tmpEnd = start + dir * length;
                dynamicInput.CurrentInputP = tmpEnd;
            }
            // A locked angle keeps the current distance and which side of start the point is on,
            // and replaces only the direction; e.g. start (0,0), current (6,-8) and 30° give
            // (8.66,-5). Because this runs after the length lock, the distance already equals the
            // locked length when both boxes are locked.
            if (angle_isLocked && !isSnapped && Double.TryParse(dynamicInputangle, out var deg))
            {
                var length_1 = Vector2.Distance(start, dynamicInput.CurrentInputP);
                if (dynamicInput.CurrentInputP.Y >= start.Y)//临时点在上边
                {
                    dynamicInput.CurrentInputP.X = start.X + length_1 * Math.Cos(deg * Math.PI / 180);
                    dynamicInput.CurrentInputP.Y = start.Y + Math.Abs(length_1 * Math.Sin(deg * Math.PI / 180));
                }
                else
                {
                    dynamicInput.CurrentInputP.X = start.X + length_1 * Math.Cos(deg * Math.PI / 180);
                    dynamicInput.CurrentInputP.Y = start.Y - Math.Abs(length_1 * Math.Sin(deg * Math.PI / 180));
                }
            }
            return dynamicInput.CurrentInputP;
        }
    }
}
