/*
 * Draws one of a fixed set of small line-art icons, picked by the Icon string, into the largest
 * square that fits the element's layout size. OnRender centres and scales a 24-unit design grid,
 * then hands a stroke width to Draw. Draw switches on the name and issues drawing calls through
 * the nested IconPen, which holds the drawing context, that width and three brushes (base, accent,
 * point) for one render. KnownIcons holds the names that the switch matches; it is exposed
 * read-only as IconIds and searched by Supports.
 */
namespace SoldaTor.OperateWizard.Toolsets;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

/// <summary>
/// MeasureOverride is not overridden, so the element requests no space of its own and draws only
/// when layout gives it a nonzero size, such as an explicit Width and Height or stretching.
/// </summary>
public sealed class CadCraftIcon : FrameworkElement
{
    /// <summary>
    /// AffectsRender makes any change to Icon invalidate the visual, so OnRender runs again and
    /// redraws with the new name.
    /// </summary>
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(
            nameof(Icon),
            typeof(string),
            typeof(CadCraftIcon),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Supports and the switch in Draw both match names case-sensitively, so this list and the
    /// switch cases must be kept in step when an icon is added.
    /// </summary>
    private static readonly string[] KnownIcons =
    [
        "AddLeader", "AlignLeaders", "Arc", "ArrayPolar", "ArrayRect",
        "AttDef", "BlockCreate", "BlockEdit", "Blocks", "Boundary", "Break", "Chamfer",
        "ChevronDown", "ChevronLeft", "ChevronRight", "Circle", "Coincident",
        "Concentric", "Constraint", "Copy", "DimAligned", "DimAngular", "DimArc",
        "DimBaseline", "DimContinue", "DimDiameter", "DimLinear", "DimOrdinate",
        "DimRadius", "Donut", "Ellipse", "Equal", "Erase", "Explode", "Extend",
        "Fillet", "Gear", "Gradient", "Hatch", "Horizontal", "Insert", "Join",
        "Lengthen", "Line", "MLeader", "MText", "MatchProp", "Mirror", "Move",
        "Offset", "Orbit", "Parallel", "Perpendicular", "Point", "Polygon",
        "Polyline", "QDim", "Ray", "Rectangle", "Region", "RemoveLeader",
        "RevCloud", "Rotate", "Scale", "Search", "Spline", "Stretch", "Table",
        "Tangent", "Text", "Trim", "Vertical", "Wipeout", "XLine", "ZoomExtents",
    ];

    public string Icon
    {
        get => (string)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>
    /// Array.AsReadOnly wraps the same array without copying it, and the wrapper rejects writes, so
    /// callers see the whole list but cannot change it.
    /// </summary>
    public static IReadOnlyList<string> IconIds { get; } = Array.AsReadOnly(KnownIcons);

    /// <summary>
    /// This is a linear search with default string equality, so "circle" does not match "Circle".
    /// </summary>
    public static bool Supports(string icon) => KnownIcons.Contains(icon);

    protected override void OnRender(DrawingContext drawing)
    {
        base.OnRender(drawing);
        // The smaller side sets the icon's size so it stays square; a zero-size layout draws
        // nothing.
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= 0) return;
        // Centres the square on the longer axis; for a 40×24 element the offset is (8, 0).
        drawing.PushTransform(new TranslateTransform((ActualWidth - size) / 2, (ActualHeight - size) / 2));
        // Maps the 24-unit design grid onto the square, so every coordinate in Draw is in 0–24
        // units whatever the real size.
        drawing.PushTransform(new ScaleTransform(size / 24, size / 24));
        // The stroke width is chosen in screen units as size/16 clamped to 1–1.6, then divided by
        // the scale so the ScaleTransform leaves it unchanged. At 24 px this gives 1.5/1 = 1.5
        // units. At 48 px it gives 1.6/2 = 0.8 units, which is still 1.6 px on screen. At 12 px it
        // gives 1/0.5 = 2 units, which is 1 px.
        Draw(drawing, Icon, Math.Max(1, Math.Min(1.6, size / 16)) / (size / 24));
        // These two Pops undo the scale and then the translate; each Push needs its own Pop before
        // OnRender returns.
        drawing.Pop();
        drawing.Pop();
    }

    /// <summary>
    /// A frozen brush is immutable and needs no change tracking. The cast narrows each int to a
    /// byte, so callers keep the values in 0–255.
    /// </summary>
    private static Brush Rgb(int r, int g, int b)
    {
        var c = new SolidColorBrush(Color.FromRgb((byte)r, (byte)g, (byte)b));
        c.Freeze();
        return c;
    }

    /// <summary>
    /// The clone leaves the frozen source brush untouched; the copy's Opacity scales its colour,
    /// and the copy is frozen in turn.
    /// </summary>
    private static Brush Fade(Brush brush, double opacity)
    {
        var b = brush.Clone();
        b.Opacity = opacity;
        b.Freeze();
        return b;
    }

    /// <summary>
    /// width arrives already in design units (see OnRender). The brushes are built afresh on every
    /// call, and the third brush given to IconPen is the point colour. A name with no matching case
    /// falls through the switch and draws nothing.
    /// </summary>
    private static void Draw(DrawingContext drawing, string icon, double width)
    {
        var baseBrush = Rgb(0xcf, 0xd4, 0xdb);
        var accent = Rgb(0x4f, 0xa3, 0xf7);
        var pen = new IconPen(drawing, width, baseBrush, accent, Rgb(0xf0, 0x7a, 0x3a));
        switch (icon)
        {
            // The four leader variants share the leader line, arrowhead and two text strokes. Only
            // AddLeader and RemoveLeader add a badge; AlignLeaders and MLeader draw the shared
            // part alone.
            case "AddLeader":
            case "AlignLeaders":
            case "RemoveLeader":
            case "MLeader":
                // The arrowhead's tip sits at (3,20), the leader's start, and points along (-0.55,
                // 1), down and to the left.
                pen.A(3, 20, 10, 9); pen.A(10, 9, 14, 9); pen.Arrow(3, 20, -0.55, 1, accent); pen.L(15, 6, 22, 6); pen.L(15, 10, 21, 10);
                if (icon == "AddLeader") pen.Text(19, 18, "+", 9, pen.PointBrush);
                else if (icon == "RemoveLeader") pen.Text(19, 18, "−", 9, pen.PointBrush);
                break;
            // The dots mark the arc's ends and top. With centre (12,16), radius 9 and a sweep from
            // 10° to 170°, the arc starts at (20.86, 14.44), peaks at (12, 7) and ends at (3.14,
            // 14.44).
            case "Arc": pen.Arc(12, 16, 9, 10, 170, accent); pen.Dot(3.2, 14.5); pen.Dot(12, 7); pen.Dot(20.8, 14.5); break;
            // Six circles sit at 60° steps on a circle of radius 7.5 around the centre dot. i = 0
            // lands at (19.5, 12) and is drawn in the base colour, the rest in accent.
            case "ArrayPolar": pen.Dot(12, 12); for (var i = 0; i < 6; i++) pen.C(12 + 7.5 * Math.Cos(i * Math.PI / 3), 12 + 7.5 * Math.Sin(i * Math.PI / 3), 2, i == 0 ? baseBrush : accent); break;
            // A 3×3 grid of 4-unit squares at a 7-unit pitch fills 3–21; only the top-left square
            // (col + row == 0) takes the base colour.
            case "ArrayRect": for (var col = 0; col < 3; col++) for (var row = 0; row < 3; row++) pen.Rect(3 + col * 7, 3 + row * 7, 4, 4, col + row == 0 ? baseBrush : accent); break;
            // All four block variants share a box: a closed top face and an open outline of the
            // front sides. The branch below then adds one mark per name.
            case "BlockEdit": case "AttDef": case "Insert": case "BlockCreate":
                pen.Poly([(9,4),(17,8),(9,12),(1,8)], true, baseBrush);
                pen.Poly([(1,8),(1,15),(9,19),(17,15),(17,8)], false, baseBrush);
                if (icon == "BlockCreate") pen.Spark(19, 5);
                else if (icon == "Insert") { pen.A(14,20,22,20); pen.Arrow(13,20,-1,0,accent); }
                else if (icon == "BlockEdit") pen.A(14,22,22,14);
                else pen.Text(19,19,"A",9,accent);
                break;
            case "Blocks": pen.Poly([(12,3),(20,7),(12,11),(4,7)], true, baseBrush); pen.Poly([(4,7),(4,16),(12,20),(20,16),(20,7)],false,baseBrush); pen.L(12,11,12,20); break;
            case "Boundary": pen.Rect(4,4,16,16,baseBrush); pen.C(12,12,6,baseBrush); pen.Poly([(4,4),(20,4),(20,20),(4,20)],true,accent); pen.Dot(6,6); break;
            case "Break": pen.L(3,12,9,12); pen.L(15,12,21,12); pen.Dot(9,12); pen.Dot(15,12); break;
            case "Chamfer": pen.L(4,20,4,10); pen.L(10,4,20,4); pen.A(4,10,10,4); break;
            case "ChevronDown": pen.Poly([(6,9),(12,15),(18,9)],false,baseBrush); break;
            case "ChevronLeft": pen.Poly([(15,6),(9,12),(15,18)],false,baseBrush); break;
            case "ChevronRight": pen.Poly([(9,6),(15,12),(9,18)],false,baseBrush); break;
            case "Circle": pen.C(12,12,8,accent); pen.L(12,12,18,6.5); pen.Dot(12,12); break;
            case "Coincident": pen.L(3,20,12,12); pen.L(12,12,21,18); pen.Fill(12,12,2.5,accent); break;
            case "Concentric": pen.C(12,12,8,baseBrush); pen.C(12,12,4,accent); break;
            case "Constraint": pen.Fill(7,11,10,9,Rgb(0xe6,0xb4,0x3c)); pen.Arc(12,11,4,0,180,Rgb(0xe6,0xb4,0x3c)); break;
            case "Copy": pen.Rect(3,3,11,13,baseBrush); pen.Rect(10,8,11,13,accent); break;
            case "DimLinear": case "DimAligned": case "DimBaseline": case "DimContinue": case "QDim":
                pen.L(4,18,4,5); pen.L(20,18,20,5); pen.A(4,8,20,8); pen.Arrow(4,8,-1,0,accent); pen.Arrow(20,8,1,0,accent);
                // The chain adds at most one extra mark: a second dimension line for DimBaseline,
                // a middle extension line for DimContinue, a "Q" for QDim, and the "1.5" label
                // only for DimLinear, because DimAligned is excluded by the last test.
                if (icon == "DimBaseline") pen.A(4,4,13,4); else if (icon == "DimContinue") pen.L(12,18,12,5); else if (icon == "QDim") pen.Text(12,15,"Q",7,baseBrush); else if (icon != "DimAligned") pen.Text(12,14.5,"1.5",6,baseBrush);
                break;
            case "DimAngular": pen.L(4,20,20,20); pen.L(4,20,16,6); pen.Arc(4,20,11,0,49,accent); break;
            case "DimArc": pen.Arc(12,18,8,20,160,baseBrush); pen.Arc(12,18,12,25,155,accent); break;
            // Each endpoint is 5.6 units from the centre on both axes, about 7.9 along the
            // diagonal, so the line and its arrow tips sit on the radius-8 circle.
            case "DimDiameter": pen.C(12,12,8,baseBrush); pen.A(6.4,17.6,17.6,6.4); pen.Arrow(6.4,17.6,-1,1,accent); pen.Arrow(17.6,6.4,1,-1,accent); break;
            case "DimOrdinate": pen.L(4,20,4,4); pen.L(4,20,20,20); pen.A(10,20,10,8); pen.A(16,20,16,11); break;
            // The same 5.6 offsets as DimDiameter make the line from the centre (12,14) end near
            // the radius-8 arc.
            case "DimRadius": pen.Arc(12,14,8,0,180,baseBrush); pen.A(12,14,17.6,8.4); pen.Arrow(17.6,8.4,1,-1,accent); pen.Dot(12,14); break;
            case "Donut": pen.C(12,12,8,accent); pen.C(12,12,4.5,accent); pen.Fill(12,12,1,baseBrush); break;
            case "Ellipse":
                // 36 points at 10° steps with semi-axes 9 and 5 form the outline, which Poly
                // closes; the dots mark the major-axis ends (3,12) and (21,12).
                var ellipsePoints = Enumerable.Range(0,36).Select(i => (12 + 9 * Math.Cos(i * Math.PI / 18), 12 + 5 * Math.Sin(i * Math.PI / 18))).ToArray(); pen.Poly(ellipsePoints,true,accent); pen.Dot(3,12); pen.Dot(21,12); break;
            case "Equal": pen.L(5,9,19,9); pen.A(5,15,19,15); break;
            case "Erase": pen.Poly([(4,16),(13,7),(19,13),(12,20),(8,20)],true,baseBrush); pen.A(9,11,15,17); pen.L(8,20,20,20); break;
            case "Explode": pen.Poly([(4,9),(9,4)],false,accent); pen.Poly([(15,4),(20,9)],false,accent); pen.Poly([(20,15),(15,20)],false,accent); pen.Poly([(9,20),(4,15)],false,accent); pen.Fill(12,12,2,pen.PointBrush); break;
            case "Extend": pen.L(20,2,20,22); pen.L(3,12,11,12); pen.A(11,12,19,12); pen.Arrow(19.5,12,1,0,accent); break;
            case "Fillet": pen.L(4,20,4,12); pen.L(12,4,20,4); pen.Arc(12,12,8,90,180,accent); break;
            // Eight teeth at 45° steps run from radius 6 to 9. Each is a 2.2-wide stroke drawn
            // through Wide, because L and A use the thin pen width.
            case "Gear": pen.C(12,12,4,baseBrush); for (var i = 0; i < 8; i++) { var angle = i*Math.PI/4; pen.Wide(12+6*Math.Cos(angle),12+6*Math.Sin(angle),12+9*Math.Cos(angle),12+9*Math.Sin(angle),2.2,baseBrush); } pen.C(12,12,6.5,baseBrush); break;
            // Nine 2-unit strips cover x = 3 to 21, each a step lighter than the last: strip 0 is
            // (40,80,160) and strip 8 is (216,208,232). The frame is drawn after them so it sits
            // on top.
            case "Gradient": for (var i = 0; i < 9; i++) pen.Fill(3+i*2,3,2,18,Rgb(40+i*22,80+i*16,160+i*9)); pen.Rect(3,3,18,18,baseBrush); break;
            // offset runs 0, 4.5, 9, 13.5, 18. Each first stroke goes from (3+offset, 21) to (21,
            // 3+offset), a diagonal inside the frame.
            case "Hatch": pen.Rect(3,3,18,18,baseBrush); for (var i = 0; i < 5; i++) { double offset=i*4.5; pen.A(Math.Min(3+offset,21),21,21,Math.Max(21-(18-offset),3)); pen.A(3,21-offset,Math.Min(3+offset,21),21-offset-Math.Min(offset,18)+offset); } break;
            case "Horizontal": pen.A(3,12,21,12); pen.Dot(3,12); pen.Dot(21,12); break;
            case "Join": pen.L(3,16,11,8); pen.A(11,8,21,16); pen.Dot(11,8); break;
            case "Lengthen": pen.L(3,12,13,12); pen.A(13,12,20,12); pen.Arrow(21,12,1,0,accent); break;
            case "Line": pen.A(4,20,20,4); pen.Dot(4,20); pen.Dot(20,4); break;
            case "MText": pen.Text(9,11,"A",15,baseBrush); pen.A(14,15,21,15); pen.A(14,18,21,18); pen.A(14,21,19,21); break;
            case "MatchProp": pen.Rect(4,3,14,6,baseBrush); pen.L(18,6,20,6); pen.Poly([(20,6),(20,11),(11,11),(11,14)],false,baseBrush); pen.Fill(9.5,14,3,8,accent); break;
            // The dashed axis is five 2-unit segments starting at y = 3, 7, 11, 15 and 19.
            case "Mirror": pen.Poly([(3,18),(9,6),(9,18)],true,baseBrush); pen.Poly([(21,18),(15,6),(15,18)],true,accent); foreach(var y in new double[]{3,7,11,15,19}) pen.L(12,y,12,y+2); break;
            case "Move": pen.A(12,3,12,21); pen.A(3,12,21,12); pen.Arrow(12,2,0,-1,accent); pen.Arrow(12,22,0,1,accent); pen.Arrow(2,12,-1,0,accent); pen.Arrow(22,12,1,0,accent); break;
            case "Offset": pen.Arc(14,18,6,90,180,baseBrush); pen.L(14,12,21,12); pen.L(8,18,8,22); pen.Arc(14,18,10,90,180,accent); pen.A(14,8,21,8); pen.A(4,18,4,22); break;
            case "Orbit": pen.C(12,12,4,baseBrush); pen.Arc(12,12,9,20,160,accent); pen.Arc(12,12,9,200,340,accent); pen.Arrow(3.5,9.5,-0.4,1,accent); break;
            case "Parallel": pen.L(4,18,16,4); pen.A(9,20,21,6); break;
            case "Perpendicular": pen.L(4,20,20,20); pen.A(12,20,12,4); pen.Rect(12,16,4,4,baseBrush); break;
            case "Point": pen.Dot(12,12); pen.L(12,5,12,9); pen.L(12,15,12,19); pen.L(5,12,9,12); pen.L(15,12,19,12); break;
            // The six vertices sit at 60° steps on a radius of 8.5, starting from (20.5, 12).
            case "Polygon": var p6 = Enumerable.Range(0,6).Select(i => (12 + 8.5*Math.Cos(i*Math.PI/3), 12 + 8.5*Math.Sin(i*Math.PI/3))).ToArray(); pen.Poly(p6,true,accent); pen.Dot(12,12); break;
            case "Polyline": pen.Poly([(3,19),(8,8),(14,15)],false,accent); pen.Arc(17,11,5,220,380,accent); pen.Dot(3,19); pen.Dot(8,8); pen.Dot(14,15); break;
            case "Ray": pen.A(5,19,23,3); pen.Dot(5,19); break;
            case "Rectangle": pen.Rect(3,6,18,12,accent); pen.Dot(3,18); pen.Dot(21,6); break;
            case "Region": pen.Poly([(4,18),(6,6),(16,4),(20,14),(12,20)],true,accent); pen.Fill(12,12,3,Fade(accent,.5)); break;
            // Six arcs of radius 3.2 have their centres 6 units out at 60° steps, and each sweeps
            // 180°. The angle is negated because the centres use a y-down sine while Arc turns its
            // angles y-up.
            case "RevCloud": for (var i=0;i<6;i++){double degrees=i*60,radians=degrees*Math.PI/180; pen.Arc(12+6*Math.Cos(radians),12+6*Math.Sin(radians),3.2,-degrees-70,-degrees+110,accent);} break;
            // The 280° sweep from 100° to 380° leaves a gap at the top. The arrowhead sits on the
            // 100° start point, (10.6, 4.1), and points left.
            case "Rotate": pen.Arc(12,12,8,100,380,accent); pen.Arrow(10.6,4.1,-1,0.1,accent); pen.Dot(12,12); break;
            case "Scale": pen.Rect(3,11,10,10,baseBrush); pen.Rect(3,3,18,18,accent); pen.A(9,15,18,6); pen.Arrow(19,5,1,-1,accent); break;
            case "Search": pen.C(10,10,6,baseBrush); pen.L(14.5,14.5,20,20); break;
            // 21 samples span one sine period from x = 3 to 21 with amplitude 6. Sample 5 is (7.5,
            // 6) and sample 15 is (16.5, 18), where the middle dots sit.
            case "Spline": var splinePoints = Enumerable.Range(0,21).Select(i => (3+18*i/20.0, 12-6*Math.Sin(i/20.0*Math.PI*2))).ToArray(); pen.Poly(splinePoints,false,accent); pen.Dot(3,12); pen.Dot(7.5,6); pen.Dot(16.5,18); pen.Dot(21,12); break;
            case "Stretch": pen.Poly([(3,18),(3,8),(10,8)],false,baseBrush); pen.Poly([(10,8),(20,8),(20,18),(3,18)],false,accent); foreach(var x in new double[]{12,15,18,21}) pen.L(x,5,x+1.5,5); break;
            case "Table": pen.Rect(3,4,18,16,baseBrush); pen.Fill(3,4,18,4,Fade(accent,.6)); foreach(var y in new double[]{8,12,16}) pen.L(3,y,21,y); pen.L(9,8,9,20); pen.L(15,8,15,20); break;
            case "Tangent": pen.C(10,13,6,baseBrush); pen.A(3,7,21,7); break;
            case "Text": pen.Text(12,12.5,"A",19,baseBrush); break;
            // Three accent strokes, each 1 unit long, sit at x = 9.5, 12 and 14.5 on y = 12,
            // between the two vertical lines. The loop variable is named y but is used as an x.
            case "Trim": pen.L(8,2,8,22); pen.L(16,2,16,22); pen.L(2,12,8,12); pen.L(16,12,22,12); foreach(var y in new double[]{9.5,12,14.5}) pen.A(y,12,y+1,12); pen.Poly([(10,17),(12,15),(14,17)],false,accent); break;
            case "Vertical": pen.A(12,3,12,21); pen.Dot(12,3); pen.Dot(12,21); break;
            case "Wipeout": pen.Rect(3,3,13,13,baseBrush); pen.Fill(8,8,13,13,Rgb(0x3b,0x44,0x53)); pen.Rect(8,8,13,13,accent); break;
            case "XLine": pen.A(1,22,23,2); pen.Dot(12,12); break;
            case "ZoomExtents": pen.C(10,10,6,baseBrush); pen.L(14.5,14.5,20,20); pen.A(7,10,13,10); pen.A(10,7,10,13); break;
        }
    }

    /// <summary>
    /// Holds one render's context, stroke width and brushes so each icon case can use short calls.
    /// L and A stroke in the base and accent colours. C, Rect and Poly stroke in a given brush.
    /// Fill paints with no outline, and Arrow fills a triangle with no stroke.
    /// </summary>
    private sealed class IconPen(
        DrawingContext drawing,
        double width,
        Brush baseColor,
        Brush accent,
        Brush point)
    {
        private readonly DrawingContext _drawing = drawing;
        private readonly double _width = width;
        private readonly Brush _base = baseColor;
        private readonly Brush _accent = accent;
        /// <summary>
        /// PointBrush is internal so Draw can pass it to Text and Fill directly; Dot and Spark use
        /// it too.
        /// </summary>
        internal readonly Brush PointBrush = point;

        internal void L(double x1, double y1, double x2, double y2) => Wide(x1, y1, x2, y2, _width, _base);
        internal void A(double x1, double y1, double x2, double y2) => Wide(x1, y1, x2, y2, _width, _accent);
        /// <summary>
        /// Wide takes its own width, unlike L and A, so callers can draw heavier strokes such as
        /// the gear teeth.
        /// </summary>
        internal void Wide(double x1, double y1, double x2, double y2, double width, Brush brush) =>
            _drawing.DrawLine(new Pen(brush, width), new Point(x1, y1), new Point(x2, y2));
        /// <summary>
        /// C draws an outline only; the null brush leaves the inside transparent.
        /// </summary>
        internal void C(double x, double y, double radius, Brush brush) =>
            _drawing.DrawEllipse(null, new Pen(brush, _width), new Point(x, y), radius, radius);
        internal void Fill(double x, double y, double radius, Brush brush) =>
            _drawing.DrawEllipse(brush, null, new Point(x, y), radius, radius);
        /// <summary>
        /// This is the rectangle overload of Fill, chosen by its five arguments rather than the
        /// circle overload's four.
        /// </summary>
        internal void Fill(double x, double y, double width, double height, Brush brush) =>
            _drawing.DrawRectangle(brush, null, new Rect(x, y, width, height));
        /// <summary>
        /// Rect is built as a closed Poly rather than with DrawRectangle, so it strokes with the
        /// same pen as Poly.
        /// </summary>
        internal void Rect(double x, double y, double width, double height, Brush brush) =>
            Poly([(x, y), (x + width, y), (x + width, y + height), (x, y + height)], true, brush);
        /// <summary>
        /// The dot radius is fixed at 1.6 design units and does not follow the stroke width.
        /// </summary>
        internal void Dot(double x, double y) => Fill(x, y, 1.6, PointBrush);
        /// <summary>
        /// Four 7-unit strokes through (x,y) at 0°, 45°, 90° and 135° make an eight-pointed star.
        /// Their 0.8 width is fixed in design units rather than taken from _width.
        /// </summary>
        internal void Spark(double x, double y)
        {
            for (var i = 0; i < 4; i++)
            {
                var dx = 3.5 * Math.Cos(i * Math.PI / 4);
                var dy = 3.5 * Math.Sin(i * Math.PI / 4);
                Wide(x - dx, y - dy, x + dx, y + dy, .8, PointBrush);
            }
        }
        internal void Poly((double X, double Y)[] points, bool closed, Brush brush) =>
            Geometry(points, closed, null, new Pen(brush, _width));
        /// <summary>
        /// Empty input draws nothing. The figure is filled only when a fill brush is given, so
        /// Poly's null fill gives a bare stroke and Arrow's null pen gives a filled shape with no
        /// edge. The geometry is frozen before it is drawn.
        /// </summary>
        private void Geometry((double X, double Y)[] points, bool closed, Brush fill, Pen stroke)
        {
            if (points.Length == 0) return;
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(new Point(points[0].X, points[0].Y), fill != null, closed);
                for (var i = 1; i < points.Length; i++)
                    context.LineTo(new Point(points[i].X, points[i].Y), true, false);
            }
            geometry.Freeze();
            _drawing.DrawGeometry(fill, stroke, geometry);
        }
        internal void Arc(double x, double y, double radius, double start, double end, Brush brush)
        {
            // Arc uses about one segment per 10° of sweep, with at least 2: a 160° arc gets 16
            // segments and 17 points. Angles are in degrees and may be negative or above 360.
            var n = Math.Max(2, (int)Math.Ceiling(Math.Abs(end - start) / 10));
            var points = Enumerable.Range(0, n + 1).Select(i =>
            {
                var value = (start + (end - start) * i / n) * Math.PI / 180;
                // Subtracting the sine makes growing angles turn counterclockwise on the y-down
                // canvas, so 90° lies above the centre.
                return (x + radius * Math.Cos(value), y - radius * Math.Sin(value));
            }).ToArray();
            Poly(points, false, brush);
        }
        internal void Arrow(double x, double y, double dx, double dy, Brush brush)
        {
            // (x,y) is the tip. The length has a floor of 0.001 so a zero direction does not
            // divide by zero. The base sits 3 units back along the unit direction and 1.4 units to
            // each side, so Arrow(20,8,1,0) gives (20,8), (17,6.6) and (17,9.4).
            var length = Math.Max(.001, Math.Sqrt(dx * dx + dy * dy));
            var ax = dx / length;
            var ay = dy / length;
            Geometry(
                [(x, y), (x - ax * 3 - ay * 1.4, y - ay * 3 + ax * 1.4), (x - ax * 3 + ay * 1.4, y - ay * 3 - ax * 1.4)],
                true,
                brush,
                null);
        }
        internal void Text(double x, double y, string value, double size, Brush brush)
        {
            // The text uses invariant culture, a fixed typeface family and a pixels-per-dip of 1.
            // Its size is in design units like every other coordinate.
            var text = new FormattedText(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface("Segoe UI"),
                size,
                brush,
                1);
            // Subtracting half the measured width and height makes (x,y) the centre of the text's
            // box rather than its top-left corner.
            _drawing.DrawText(text, new Point(x - text.Width / 2, y - text.Height / 2));
        }
    }
}
