using System;
using System.Linq;
using System.Reflection;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Elements.Basic;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using DwgPreview.AlbeDor.Tests;
using Xunit;

namespace AlbeDor.Drawing.Actions.Tests;

public sealed partial class CommandTests
{
    [Fact]
    public void Arc_through_three_points_drawn_clockwise_is_the_half_arc_through_them() => Sta.Run(() =>
    {
        Open();
        Run("ARC", "5000,0", "5500,500", "6000,0");

        var arc = Elements.OfType<LcArc>().Single();
        Assert.Equal("5000,0,6000,500", Box(arc));
        Assert.Equal((6000.0, 0.0, 5000.0, 0.0), (Math.Round(arc.Startp.X, 6), Math.Round(arc.Startp.Y, 6), Math.Round(arc.Endp.X, 6), Math.Round(arc.Endp.Y, 6)));
    });

    [Fact]
    public void Dragging_an_arc_start_grip_turns_the_arc_to_it() => Sta.Run(() =>
    {
        Open();
        Run("ARC", "5000,0", "5500,500", "6000,0");
        var arc = Elements.OfType<LcArc>().Single();
        var action = new ArcAction(editor);
        var grip = action.GetControlGrips(arc).Single(g => g.Name == "Start");
        action.SetDragGrip(arc, grip, new Vector2(5500, -500), false);
        action.SetDragGrip(arc, grip, new Vector2(5500, -500), true);

        Assert.Equal("5000,-500,6000,500", Box(arc));
    });

    [Fact]
    public void A_vertex_added_at_the_end_grip_of_an_open_polyline_extends_its_end() => Sta.Run(() =>
    {
        Open();
        Run("PLINE", "0,0", "1000,0", "1000,1000", "");
        var polyline = Elements.OfType<LcPolyLine>().Single();
        var end = new PolyLineAction(editor).GetControlGrips(polyline).Single(g => g.Name.EndsWith("1End"));
        editor.ActiveViewportRt.HoveredGrips = new ListEx<ControlGrip> { end };
        Run("ADDPOINT", "2000,1000");

        Assert.Equal(new[] { "0,0,1000,0", "1000,0,1000,1000", "1000,1000,2000,1000" },
            polyline.Curve2ds.Cast<Line2d>().Select(l => $"{l.Start.X},{l.Start.Y},{l.End.X},{l.End.Y}"));
    });

    /// <summary>Drags the element's grip of that name to a point and lets it go there.</summary>
    private static void DragGrip(ElementAction action, LcElement element, string name, Vector2 to)
    {
        var grip = action.GetControlGrips(element).Single(g => g.Name == name);
        action.SetDragGrip(element, grip, to, false);
        action.SetDragGrip(element, grip, to, true);
    }

    [Fact]
    public void Dragging_an_image_corner_outward_enlarges_the_image() => Sta.Run(() =>
    {
        Open();
        var action = new RasterImageAction(editor);
        (double, double) Drag(string corner, Vector2 to)
        {
            var image = document.CreateObject<LcRasterImage>();
            image.Set(new Vector2(0, 0), new Vector2(200, 100), 200, 100, 0, 1, "a.png");
            DragGrip(action, image, corner, to);
            return (image.Width, image.Height);
        }

        // A 200 x 100 image: down from its right-bottom corner, on the height side, and left from
        // its left-top corner, on the width side.
        Assert.Equal((300.0, 150.0), Drag("RightBottom", new Vector2(200, -50)));
        Assert.Equal((250.0, 125.0), Drag("LeftTop", new Vector2(-50, 100)));
    });

    [Fact]
    public void Second_point_typed_in_the_properties_turns_a_construction_line_and_a_ray_toward_it() => Sta.Run(() =>
    {
        Open();
        var xline = document.CreateObject<LcXLine>(new Vector2(100, 100), new Vector2(1, 0));
        var ray = document.CreateObject<LcRay>(new Vector2(100, 100), new Vector2(1, 0));
        new XLineAction(editor).GetPropertyObservers().Single(o => o.Name == "SecondPointY").Setter(xline, 101.0);
        new RayAction(editor).GetPropertyObservers().Single(o => o.Name == "SecondPointY").Setter(ray, 101.0);

        // From the base point (100,100) through (101,101): a unit direction at 45 degrees.
        var d = Math.Round(Math.Sqrt(0.5), 6);
        Assert.Equal((d, d), (Math.Round(xline.Direction.X, 6), Math.Round(xline.Direction.Y, 6)));
        Assert.Equal((d, d), (Math.Round(ray.Direction.X, 6), Math.Round(ray.Direction.Y, 6)));
    });

    [Fact]
    public void Erase_then_undo_and_redo_take_the_element_out_and_back() => Sta.Run(() =>
    {
        Open();
        var line = Line(0, 0, 1000, 0);
        RunOn(line, "ERASE");
        Assert.Empty(Elements);
        Run("UNDO");
        Assert.Equal(new LcElement[] { line }, Elements);
        Run("REDO");
        Assert.Empty(Elements);
        Assert.False(editor.CommandCenter.InAction);
    });

    /// <summary>A two-line multiline text in the template's style, measured and laid out into its lines, as the editor's draw of it does.</summary>
    private LcMText TwoLineText()
    {
        var text = new LcMText(new Vector2(0, 3000), new Vector2(2000, 2000)) { TextStyle = document.ActiveTextStyle, TextHeight = 100, Contents = @"FIRST LINE\PSECOND LINE" };
        text.Initilize(document);
        text.ExplainToFragment();
        document.ModelSpace.InsertElement(text);
        MTextAction.GetCharsWidth(new ThreeJs4Net.LcCanvasGlobal(), text);
        int row = -1, col = -1;
        MTextAction.ExplainMTextLines(text, ref row, ref col);
        return text;
    }

    /// <summary>Each line's start, its fragments' boxes and its text, less (dx, dy), to six decimals.</summary>
    private static string[] Layout(LcMText text, double dx = 0, double dy = 0) => text.MTextLines.Select(line =>
        string.Join(" ", line.TextLists.SelectMany(f => new[] { f.BoundingBox.Min, f.BoundingBox.Max }).Prepend(line.LineLocation)
            .Select(p => Math.Round(p.X - dx, 6) + "," + Math.Round(p.Y - dy, 6))) + " " + string.Concat(line.TextLists.Select(f => f.Text))).ToArray();

    [Fact]
    public void Copy_of_a_multiline_text_holds_its_text_and_lines_at_the_offset() => Sta.Run(() =>
    {
        Open();
        var text = TwoLineText();
        var before = Layout(text);
        RunOn(text, "COPY", "0,0", "0,-200", "E");

        var copy = Elements.OfType<LcMText>().Last();
        Assert.Equal((text.Contents, text.TextStyle, "0,1800,2000,2800"), (copy.Contents, copy.TextStyle, Box(copy)));
        Assert.Equal(before, Layout(copy, 0, -200));
        Assert.Equal("0,2000,2000,3000", Box(text));
        Assert.Equal(before, Layout(text));
    });

    [Fact]
    public void Move_of_a_multiline_text_carries_its_lines_and_fragments_with_its_corners() => Sta.Run(() =>
    {
        Open();
        var text = TwoLineText();
        var before = Layout(text);
        RunOn(text, "MOVE", "0,0", "100,50");

        Assert.Equal("100,2050,2100,3050", Box(text));
        Assert.Equal(before, Layout(text, 100, 50));
    });

    [Fact]
    public void Justified_multiline_text_is_laid_out_the_same_on_each_redraw() => Sta.Run(() =>
    {
        Open();
        var text = TwoLineText();
        foreach (var line in text.MTextLines) line.Alignment = Core.Enums.ParagraphAlignment.Justified;
        int row = -1, col = -1;
        MTextAction.ExplainMTextLines(text, ref row, ref col);
        var first = Layout(text);
        MTextAction.ExplainMTextLines(text, ref row, ref col);

        Assert.Equal(first, Layout(text));
    });

    [Fact]
    public void Multiline_text_in_a_box_narrower_than_a_letter_puts_one_letter_on_each_line() => Sta.Run(() =>
    {
        Open();
        var text = new LcMText(new Vector2(0, 3000), new Vector2(20, 2000)) { TextStyle = document.ActiveTextStyle, TextHeight = 100, Contents = "AB" };
        text.Initilize(document);
        text.ExplainToFragment();
        MTextAction.GetCharsWidth(new ThreeJs4Net.LcCanvasGlobal(), text);
        text.IsChange = true;
        int row = -1, col = -1;
        MTextAction.ExplainMTextLines(text, ref row, ref col);

        Assert.Equal(new[] { "A", "B" }, text.MTextLines.Select(line => string.Concat(line.TextLists.Select(f => f.Text))));
    });

    [Fact]
    public void Lengthen_keeps_a_vertical_line_or_polyline_segment_upright() => Sta.Run(() =>
    {
        static string Ends(Line2d line) => Math.Round(line.Start.X, 6) + "," + Math.Round(line.Start.Y, 6) + " " + Math.Round(line.End.X, 6) + "," + Math.Round(line.End.Y, 6);

        // The cursor lies just left of the picked end.
        Assert.Equal("0,-10 0,100", Ends(LengthenAction.LineLengthen(10, new Line2d(new Vector2(0, 0), new Vector2(0, 100)), new Vector2(-1, 5))));
        Assert.Equal("0,0 0,110", Ends(LengthenAction.LineLengthen(10, new Line2d(new Vector2(0, 0), new Vector2(0, 100)), new Vector2(-1, 95))));
        Assert.Equal("0,0 0,110", Ends(LengthenAction.PolyLineLineLengthen(10, null, new Line2d(new Vector2(0, 0), new Vector2(0, 100)), new Vector2(-1, 95))));
    });

    [Fact]
    public void Import_stops_where_its_file_dialog_would_open() => Sta.Run(() =>
    {
        Open();
        Assert.IsType<NullReferenceException>(Record.Exception(() => Run("IMPORT")).GetBaseException());
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Copy_asks_again_for_the_base_point_after_an_unknown_keyword() => Sta.Run(() =>
    {
        Open();
        var line = Line(0, 0, 1000, 0);
        RunOn(line, "COPY", "X", "0,0", "0,2000", "E");

        Assert.Equal(new[] { "0,0,1000,0", "0,2000,1000,2000" }, Elements.Select(Box));
        Assert.False(editor.CommandCenter.InAction);
    });

    /// <summary>Runs ARRAY on a line at the view's center, picked by a click, then types the inputs.</summary>
    private LcArray ArrayOfLine(params string[] inputs)
    {
        var at = editor.ActiveViewportRt.ConvertScrToWcs(new Vector2(400, 300));
        Line(at.X - 100, at.Y, at.X + 100, at.Y);
        Run("ARRAY");
        // The handlers as the command's selection input left them attached.
        var mouse = WindowMouse;
        mouse("Down", new MouseEventRuntime { X = 400, Y = 300, Button = LcMouseButtons.Left, Clicks = 1 });
        mouse("Up", new MouseEventRuntime { X = 400, Y = 300, Button = LcMouseButtons.Left, Clicks = 1 });
        loop.RunNext(10000);
        Run(inputs);
        return Elements.OfType<LcArray>().Single();
    }

    [Fact]
    public void Array_polar_option_builds_six_items_around_the_typed_center() => Sta.Run(() =>
    {
        Open();
        var array = (LcArrayPolar)ArrayOfLine("PO", "0,0");

        Assert.Equal((6, 0.0, 0.0), (array.PolarNumber, array.CenterPoint.X, array.CenterPoint.Y));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Dragging_an_array_end_grip_back_past_the_base_leaves_one_column_or_item() => Sta.Run(() =>
    {
        Open();
        var rect = (LcArrayRect)ArrayOfLine("R");
        DragGrip(new ArraysAction(editor), rect, "XEndPoint", rect.BasePoint - rect.XVector * 2);

        Assert.Equal((1, 3), (rect.XNumber, rect.YNumber));
    });

    [Fact]
    public void Circle_by_diameter_takes_half_the_picked_distance_and_remembers_the_radius() => Sta.Run(() =>
    {
        Open();
        Run("CIRCLE", "0,0", "D", "30,40", "CIRCLE", "5000,0", "D", "20", "CIRCLE", "9000,0", " ");

        Assert.Equal(new[] { 25.0, 10.0, 10.0 }, Elements.OfType<LcCircle>().Select(c => Math.Round(c.Radius, 6)));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Arrow_leader_ended_with_enter_is_added_with_its_points() => Sta.Run(() =>
    {
        Open();
        Run("DIMARROW", "0,0", "1000,0", "L", "2000,1000", "", "");

        var arrow = Elements.OfType<DimArrow>().Single();
        Assert.Equal(new[] { "0,0", "1000,0", "2000,1000" }, arrow.DimPoints.Select(p => p.X + "," + p.Y));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Dragging_an_aligned_dimension_second_point_moves_it_there() => Sta.Run(() =>
    {
        Open();
        Run("DIMALIGNED", "0,0", "1000,0", "500,300");
        var dim = Elements.OfType<DimAligned>().Single();
        DragGrip(new DimAlignedAction(editor), dim, nameof(dim.XLine2Point), new Vector2(2000, 0));

        Assert.Equal((2000.0, 0.0, 2000.0, 300.0), (dim.XLine2Point.X, dim.XLine2Point.Y, Math.Round(dim.DimLinePoint.X, 6), Math.Round(dim.DimLinePoint.Y, 6)));
    });

    [Fact]
    public void Scale_by_reference_takes_the_new_length_over_the_reference_length() => Sta.Run(() =>
    {
        Open();
        var typed = Line(0, 0, 1000, 0);
        var picked = Line(0, 10000, 1000, 10000);
        // Reference 500 and new length 1000, both typed; then reference (0,0)-(500,0) and a new
        // length picked 1000 from the base point.
        RunOn(typed, "SCALE", "0,0", "R", "500", "1000");
        RunOn(picked, "SCALE", "0,10000", "R", "0,0", "500,0", "1000,10000");

        Assert.Equal(new[] { "0,0,2000,0", "0,10000,2000,10000" }, Elements.Select(Box));
        Assert.False(editor.CommandCenter.InAction);
    });

    /// <summary>Clicks the drawing at a point of the window, then lets the command take it.</summary>
    private void Click(int x, int y)
    {
        var mouse = WindowMouse;
        mouse("Move", new MouseEventRuntime { X = x, Y = y });
        mouse("Down", new MouseEventRuntime { X = x, Y = y, Button = LcMouseButtons.Left, Clicks = 1 });
        mouse("Up", new MouseEventRuntime { X = x, Y = y, Button = LcMouseButtons.Left, Clicks = 1 });
        AwaitPrompt("a click");
        loop.RunNext(0);
    }

    [Fact]
    public void Offset_distance_clicked_after_the_erase_or_layer_option_is_that_between_the_two_points() => Sta.Run(() =>
    {
        // The window's center (400,300) is the origin and a pixel is 10 units.
        Open();
        Line(0, 40000, 1000, 40000);
        Run("OFFSET", "E", "Y");
        Click(400, 300);
        Click(400, 200);
        Run("500,40000", "500,40500", "E", "OFFSET", "L", "C");
        Click(400, 300);
        Click(400, 250);
        Run("500,41000", "500,40000", "E");

        Assert.Equal(new[] { "0,41000,1000,41000", "0,40500,1000,40500" }, Elements.Select(Box));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Offset_of_a_polyline_in_multiple_mode_adds_the_offset_copy_only() => Sta.Run(() =>
    {
        Open();
        Run("PLINE", "-1000,-1000", "1000,-1000", "1000,1000", "", "OFFSET", "100", "1000,0", "M");
        // Inside the corner, at (500,0).
        Click(450, 300);
        Run("E");

        Assert.Equal(new[] { "-1000,-1000,1000,1000", "-1000,-900,900,1000" }, Elements.Select(Box));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Line_undo_after_an_undone_segment_takes_back_one_segment_each() => Sta.Run(() =>
    {
        // The first segment is undone and drawn anew, then both new segments are undone.
        Open();
        Run("LINE", "0,0", "100,0", "U", "0,100", "100,100", "U", "U", "100,0", "E");

        Assert.Equal(new[] { "0,0,100,0" }, Elements.Select(Box));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Extend_fence_leaves_a_line_already_crossing_the_boundary_as_it_is() => Sta.Run(() =>
    {
        // The fence crosses a line that is extended to the boundary, then one that already crosses it.
        Open();
        var boundary = Line(2000, 0, 2000, 10000);
        Line(0, 1000, 1500, 1000);
        Line(1000, 3000, 2200, 3000);
        RunOn(boundary, "EXTEND", "F", "1200,500", "1200,3500", "");

        Assert.Equal(new[] { "2000,0,2000,10000", "0,1000,2000,1000", "1000,3000,2200,3000" }, Elements.Select(Box));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Rotated_copy_of_a_wipeout_is_a_wipeout_with_its_frame_mode() => Sta.Run(() =>
    {
        Open();
        var wipeOut = document.ModelSpace.AddWipeOut(new Polygon2d { Points = new[] { new Vector2(0, 0), new Vector2(1000, 0), new Vector2(1000, 500) } }, LcWipeOut.BorderStyle.Off);
        // The shared wipeout action gets its viewport as the view's draw of the wipeout gives it.
        ((ElementAction)wipeOut.RtAction).SetViewport(editor.ActiveViewportRt);
        RunOn(wipeOut, "ROTATE", "0,0", "C", "90");

        var copy = Elements.OfType<LcWipeOut>().Skip(1).Single();
        Assert.Equal(("-500,0,0,1000", LcWipeOut.BorderStyle.Off), (Box(copy), copy.borderStyle));
    });

    [Fact]
    public void Text_selection_ending_at_the_start_of_the_next_line_is_drawn_and_removed_with_its_count() => Sta.Run(() =>
    {
        Open();
        var text = TwoLineText();
        // A drag from before "LINE" on the first line to the start of the second.
        var edit = new TextEditAction(editor) { CurMTextEle = text, curRow = 0, curCol = 6, postRow = 1 };
        typeof(TextEditAction).GetField("postCol", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(edit, 0);
        typeof(TextEditAction).GetField("isSelected", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(edit, true);
        var canvas = new ThreeJs4Net.LcCanvasGlobal();
        edit.DrawEditingTemp1(canvas);
        var count = text.CharCount;
        edit.RemoveSelectedChar();
        edit.DrawEditingTemp1(canvas);

        Assert.Equal((count - 5, "FIRST SECOND LINE"), (text.CharCount, string.Concat(text.MTextLines.SelectMany(line => line.TextLists).Select(f => f.Text))));
    });

    [Fact]
    public void Vertical_layout_puts_each_view_below_the_one_before() => Sta.Run(() =>
    {
        Open();
        var views = new[] { 1000.0, 3000.0 }.Select(height =>
        {
            var view = new LcViewDef();
            view.InsertElement(document.CreateObject<LcLine>(new Vector2(0, 0), new Vector2(500, height)));
            return view;
        }).ToList();
        var layout = typeof(ViewAction).GetMethod("CalculateViewPositions", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var placed = (System.Collections.Generic.List<(LcViewDef view, Vector2 position)>)layout.Invoke(new ViewAction(editor), new object[] { views, ViewInsertLayoutType.Vertical, new Vector2(0, 0), 100.0, 100.0 })!;

        // The first view hangs from the base point, the second starts 100 below its bottom.
        Assert.Equal(new[] { "0,-1000", "0,-4100" }, placed.Select(p => p.position.X + "," + p.position.Y));
    });

    [Fact]
    public void Rotated_copy_of_a_hatch_is_a_hatch_turned_about_the_base_point() => Sta.Run(() =>
    {
        Open();
        var hatch = document.CreateObject<LcHatch>();
        hatch.BoundaryLoops.appendLoop(new System.Collections.Generic.List<Curve2d> { new Line2d(new Vector2(0, 0), new Vector2(1000, 0)), new Line2d(new Vector2(1000, 0), new Vector2(1000, 500)), new Line2d(new Vector2(1000, 500), new Vector2(0, 0)) }, 1);
        document.ModelSpace.InsertElement(hatch);
        // The shared hatch action gets its viewport as the view's draw of the hatch gives it.
        ((ElementAction)hatch.RtAction).SetViewport(editor.ActiveViewportRt);
        RunOn(hatch, "ROTATE", "0,0", "C", "90");

        Assert.Equal(new[] { "0,0,1000,500", "-500,0,0,1000" }, Elements.OfType<LcHatch>().Select(Box));
    });

    [Fact]
    public void Layer_isolation_cancelled_at_its_prompt_leaves_the_earlier_isolation_to_be_undone() => Sta.Run(() =>
    {
        Open();
        var other = document.CreateObject<LcLayer>();
        other.Name = "Other";
        document.Layers.Add(other);
        RunOn(Line(0, 0, 1000, 0), "LAYISO");
        Assert.True(other.IsLocked);
        Run("LAYISO");
        Press("", 27);
        Run("LAYUNISO");

        Assert.False(other.IsLocked);
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Multileader_adds_the_leader_and_starts_the_text_editor_on_its_text() => Sta.Run(() =>
    {
        Open();
        // Drawn in a block's space, as in the block editor: in model space a leader is also a 3D
        // element, which only the editor application's 3D actions (not here) can draw.
        var note = document.CreateObject<LcBlock>();
        note.Name = "Note";
        document.Blocks.Add(note);
        editor.ActiveViewportRt.ActiveElementSet = note;
        // The text editor stops where its window would open.
        Assert.IsType<NullReferenceException>(Record.Exception(() => Run("MLEADER", "0,0", "1000,1000")).GetBaseException());

        Assert.Contains("命令：TextEdit", bar.GetAllInfos());
        var leader = note.Elements.OfType<LcMLeader>().Single();
        Assert.Equal((0.0, 0.0), (leader.ToleranceLocation.X, leader.ToleranceLocation.Y));
    });

    [Fact]
    public void Multileader_answered_with_a_keyword_at_the_first_landing_point_ends_without_a_leader() => Sta.Run(() =>
    {
        Open();
        Run("MLEADER", "0,0", "X");

        Assert.Empty(Elements);
        Assert.False(editor.CommandCenter.InAction);
    });
}
