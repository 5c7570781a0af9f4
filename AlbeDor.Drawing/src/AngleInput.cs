/*
 * Drives an angle-only dynamic input box that follows the cursor around a previous point. OnStart
 * creates one text box, fills and places it with OnUpdata, then shows it. On each update, OnUpdata
 * measures the angle from PrePoint to the cursor and writes it into InputTextBoxs[0] unless the
 * user has edited or locked it. It then moves the box near the auxiliary arc's midpoint in screen
 * coordinates. OnEnterCoordinate turns a typed angle into a point, and OnMoveCoordinate forces
 * CurrentInputP onto a locked angle; both keep the cursor's distance from the base point.
 */
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing
{
    /// <summary>
    ///  角度输入
    /// </summary>
    public class AngleInput: DynamicModule
    {
        public AngleInput() {  }

        /// <summary>
        /// Does nothing unless an auxiliary arc with a midpoint exists, so the box keeps its last
        /// text and position until the arc appears.
        /// </summary>
        public override void OnUpdata(DynamicInput dynamicInput)
        {
            IInputTextBox[] txtboxs = dynamicInput.InputTextBoxs;
            Arc2d auxArc2D = dynamicInput.AuxiliaryArc2D;
            if(auxArc2D!=null&& auxArc2D.Midp!=null)
            {
                // A missing previous point falls back to a default Vector2, so the angle is then
                // measured from it.
                Vector2 prept = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
                // Ortho mode measures from the constrained input point instead of the raw mouse
                // world point, so the sector matches the drawn direction.
                Vector2 curpt = dynamicInput.IsOrthogonality ? dynamicInput.CurrentInputP : dynamicInput.MouseWcsPoint;
                Vector2 xaxdir = curpt - prept;
                // Direction of the cursor from the previous point, measured against the +X axis,
                // in degrees.
                double angle = Vector2.GetAngle(new Vector2(prept.X + 1, prept.Y) - prept, xaxdir) * 180 / Math.PI;
                // The arc midpoint and base point are converted to screen space because the text
                // box is placed in screen pixels.
                Vector2 scrMidp = dynamicInput.ViewportRuntime.
                    ConvertWcsToSrc(auxArc2D.Midp);
                Vector2 scrprept = dynamicInput.ViewportRuntime.
                    ConvertWcsToSrc(prept);
                Vector2 newTextLocation = new Vector2();
                if (dynamicInput.IsOrthogonality)
                {
                    // Ortho shows only the fixed axis angle. The downward sector still reads "90°"
                    // because only the size is shown.
                    if ((angle >= 0 && angle <= 45) || (angle > 315 && angle < 360))
                    {
                        // Fixed text is written only while the box is unedited, so a value the
                        // user typed survives pointer moves.
                        if (!txtboxs[0].GetIsEdited())
                            txtboxs[0].SetText("0°");
                        //修改边界蛇皮问题
                        double minDis = 5;//小于这个间隔，显示方式改变
                        double maxDis = 80;//大于这个距离输入显示方式改变
                        // The box follows the cursor only when the cursor is 5 to 80 screen px
                        // below the base point. Otherwise it sits 30 px under the base point, so
                        // it does not jump near the axis.
                        double MouseScrAndPrePointsDis = Math.Abs(scrprept.Y - dynamicInput.MouseSrcPoint.Y);
                        // Example: base at screen Y 200 and mouse at Y 240 gives distance 40,
                        // which is inside 5..80, so the box goes to Y 270. With the mouse at Y 300
                        // the distance is 100, so the box goes to Y 230.
                        if (MouseScrAndPrePointsDis > minDis && MouseScrAndPrePointsDis < maxDis &&
                            dynamicInput.MouseSrcPoint.Y>scrprept.Y)
                        {
                            newTextLocation = new Vector2(
                                dynamicInput.MouseSrcPoint.X,
                                dynamicInput.MouseSrcPoint.Y + 30);
                        }
                        else
                        {
                            newTextLocation = new Vector2(dynamicInput.MouseSrcPoint.X, 
                                (int)scrprept.Y + 30);
                        }
                    }
                    else if (angle > 45 && angle <= 135)
                    {
                        if (!txtboxs[0].GetIsEdited())
                            txtboxs[0].SetText("90°");
                        // Centers the box on the arc midpoint, e.g. midpoint (400,300) with a
                        // 60×20 box gives (370,290).
                        newTextLocation = new Vector2((int)scrMidp.X - txtboxs[0].GetWidth() / 2,
                                                          (int)scrMidp.Y - txtboxs[0].GetHeight() / 2);

                    }
                    else if (angle > 135 && angle <= 225)
                    {
                        if (!txtboxs[0].GetIsEdited())
                            txtboxs[0].SetText("180°");
                        newTextLocation = new Vector2((int)scrMidp.X - txtboxs[0].GetWidth() / 2,
                                                            (int)scrMidp.Y - txtboxs[0].GetHeight() / 2);
                    }
                    else if (angle > 225 && angle <= 315)
                    {

                        if (!txtboxs[0].GetIsEdited())
                            txtboxs[0].SetText("90°");
                        newTextLocation = new Vector2((int)scrMidp.X - txtboxs[0].GetWidth() / 2,
                                                            (int)scrMidp.Y - txtboxs[0].GetHeight() / 2);
                    }
                }
                else
                {
                    // Free mode always measures against the raw mouse world point, and the
                    // absolute value drops the sign.
                    double angle2 = Vector2.GetAngle(new Vector2(prept.X + 1, prept.Y) - prept, dynamicInput.MouseWcsPoint - prept);
                    angle2 = Math.Abs(angle2 * 180 / Math.PI);
                    // Folded into 0..180 so the shown value is a size, with side given by the
                    // cursor.
                    if(angle2> 180)    //第五第六象限为了水平对齐
                    {
                        angle2 = 360 - angle2; 
                    }
                    // A locked box is skipped as well as an edited one, so a fixed angle is never
                    // replaced by the live value.
                    if (!txtboxs[0].GetIsLocked() && !txtboxs[0].GetIsEdited())
                    {
                        txtboxs[0].SetText((angle2).ToString("0.00") + "°");
                        // Writing the live value must not count as a user edit, or the box would
                        // stop updating.
                        txtboxs[0].SetIsEdited(false);
                        // Focus moves to the box only when it is already in editing state, so the
                        // live update does not take focus otherwise.
                        if (txtboxs[0].GetIsEditing()) //通过判断if (txtboxs[0].GetIsEditing())决定是否把焦点给数值框
                        {
                            txtboxs[0].SetFocus();
                        }
                    }
                    // Within 80 screen px vertically of the base, the box drops 30 px below the
                    // cursor. Farther away, it is centered on the arc midpoint.
                    if (Math.Abs(scrprept.Y - dynamicInput.MouseSrcPoint.Y) < 80)
                        newTextLocation = new Vector2((int)scrMidp.X - txtboxs[0].GetWidth() / 2,
                                                     dynamicInput.MouseSrcPoint.Y + 30);
                    else
                        newTextLocation = new Vector2((int)scrMidp.X - txtboxs[0].GetWidth() / 2,
                                                    (int)scrMidp.Y - txtboxs[0].GetHeight() / 2);
                }
                // If no ortho sector matches the angle, the box is placed at a default Vector2.
                txtboxs[0].SetLocation(newTextLocation);
            }
        }

        public override void OnStart(DynamicInput dynamicInput)
        {
            // One box is requested. OnUpdata runs before SetVisible so the box already has text
            // and a position when shown.
            dynamicInput.InputTextBoxs = dynamicInput.DrawingEditControl.AddInputControls(1);
            OnUpdata(dynamicInput);
            foreach (IInputTextBox tb in dynamicInput.InputTextBoxs)
                tb.SetVisible(true);
        }

        public override Vector2 OnEnterCoordinate(DynamicInput dynamicInput)
        {
            // Text that does not parse as a double, such as one ending in '°', returns the
            // unchanged mouse point.
            string txt = dynamicInput.InputTextBoxs[0].GetText();
            Vector2 mousePoint = dynamicInput.MouseWcsPoint;
            if (double.TryParse(txt, out double tar))
            {
                Vector2 prept = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;
                // Despite its name, xaxdir is a point one unit along +X from the base. Rotating it
                // around the base by tar gives the unit direction.
                Vector2 xaxdir = new Vector2(prept.X + 1, prept.Y);
                // The typed angle is mirrored when the cursor is below the base point. The
                // cursor's distance is kept. E.g. base (0,0), cursor (0,-5), "90" gives (0,-5).
                if (dynamicInput.MouseWcsPoint.Y < prept.Y)
                    tar = -tar * Math.PI / 180;
                else
                    tar = (tar * Math.PI / 180);
                Vector2 direction = ((xaxdir.RotateAround(prept, tar) - prept).Normalize());
                mousePoint = prept + direction * Vector2.Distance(dynamicInput.MouseWcsPoint, prept);
                return mousePoint;
            }
            return dynamicInput.MouseWcsPoint;
        }

        public override Vector2 OnMoveCoordinate(DynamicInput dynamicInput)
        {
            Vector2 prept = dynamicInput.PrePoint == null ? new Vector2() : dynamicInput.PrePoint;

            // The '°' that OnUpdata appends is trimmed so the number can be parsed.
            string txt = dynamicInput.InputTextBoxs[0].GetText().TrimEnd('°');
            // The override applies only when the box is locked, isSnapped is false and the text
            // parses.
            if (dynamicInput.InputTextBoxs[0].GetIsLocked() && !isSnapped && double.TryParse(txt, out double angle2))
            {
                double dis = Vector2.Distance(prept, dynamicInput.CurrentInputP);
                // A locked angle keeps the cursor's distance and side of the base point. Only the
                // direction is forced, e.g. 60° at distance 2 gives (+1, ±1.732).
                if (dynamicInput.CurrentInputP.Y >= prept.Y)
                {
                    // The cosine keeps its sign, so angles above 90 place the point left of the
                    // base, e.g. 120° at distance 2 gives X offset -1.
                    dynamicInput.CurrentInputP.X = prept.X + dis * Math.Cos(angle2 * Math.PI / 180);
                    dynamicInput.CurrentInputP.Y = prept.Y + Math.Abs(dis * Math.Sin(angle2 * Math.PI / 180));
                }
                else
                {
                    dynamicInput.CurrentInputP.X = prept.X + dis * Math.Cos(angle2 * Math.PI / 180);
                    dynamicInput.CurrentInputP.Y = prept.Y - Math.Abs(dis * Math.Sin(angle2 * Math.PI / 180));
                }
            }
            // The same CurrentInputP object is returned, changed in place when the lock applied.
            return dynamicInput.CurrentInputP;
        }
    }
}
