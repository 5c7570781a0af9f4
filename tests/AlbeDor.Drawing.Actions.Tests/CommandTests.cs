using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDorEditorHost;
using DwgPreview.AlbeDor;
using DwgPreview.AlbeDor.Tests;
using Xunit;

namespace AlbeDor.Drawing.Actions.Tests;

/// <summary>
/// Commands typed into the editor's command bar on a drawing open in the editor's window; points
/// and values are typed as the command line takes them, selections made before the command.
/// </summary>
public sealed partial class CommandTests : IDisposable
{
    private readonly UiLoop loop = new();
    private DrawingWindow window = null!;
    private CommandBar bar = null!;
    private DrawingEditRuntime editor = null!;
    private LcDocument document = null!;

    /// <summary>A new drawing opened in a drawing window, which starts the editor on its GL context.</summary>
    private void Open()
    {
        RuntimeBootstrap.InitializeSdk();
        document = LcDocument.CreateByTemplate();
        window = new DrawingWindow(document, 800, 600);
        bar = window.CommandBar;
        editor = window.Editor;
        SynchronizationContext.SetSynchronizationContext(loop);
    }

    /// <summary>Closes the drawing as a window would: a command still running is abandoned first.</summary>
    public void Dispose() => Sta.Run(() =>
    {
        DocumentManager.ActiveActionExcute?.ExcuteAction.Abort();
        window?.Dispose();
    });

    /// <summary>Types a line into the command bar and presses Enter, then lets the command take it.</summary>
    private void Type(string text) => Press(text, 13);

    private void Press(string text, int key)
    {
        bar.SetInputText(text);
        bar.PressKey(new KeyEventRuntime { KeyCode = key });
        AwaitPrompt(text);
        loop.RunNext(0);
    }

    /// <summary>
    /// The command goes on when its awaited input is given; it is done or waiting again when the
    /// editor is out of action or shows the next prompt.
    /// </summary>
    private void AwaitPrompt(string after)
    {
        while (editor.CommandCenter.InAction && bar.GetPrompt().Length == 0)
            if (!loop.RunNext(10000)) throw new TimeoutException("No prompt after " + after + ":\n" + bar.GetAllInfos());
    }

    /// <summary>The mouse handlers attached to the window, which it calls for an event in the drawing.</summary>
    private Action<string, MouseEventRuntime> WindowMouse =>
        (Action<string, MouseEventRuntime>)typeof(DrawingWindow).GetField("mouse", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;

    /// <summary>
    /// The UI thread's loop: it runs the commands' continuations in order on this thread, and a
    /// command's failure fails the test.
    /// </summary>
    private sealed class UiLoop : SynchronizationContext
    {
        private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> work = new();

        public override void Post(SendOrPostCallback d, object state) => work.Add((d, state));

        public bool RunNext(int wait)
        {
            if (!work.TryTake(out var next, wait)) return false;
            next.Callback(next.State);
            while (work.TryTake(out next)) next.Callback(next.State);
            return true;
        }
    }

    private IEnumerable<LcElement> Elements => document.ModelSpace.Elements;

    private void Run(params string[] inputs)
    {
        foreach (var input in inputs) Type(input);
    }

    private LcLine Line(double x1, double y1, double x2, double y2) =>
        document.ModelSpace.AddLine(new Vector2(x1, y1), new Vector2(x2, y2));

    /// <summary>Selects as a click before the command does, then runs the command with its input.</summary>
    private void RunOn(LcElement element, params string[] inputs)
    {
        editor.DocRt.Action.SelectElements(editor, new List<LcElement> { element });
        Run(inputs);
    }

    /// <summary>An element's extent as "minX,minY,maxX,maxY", to six decimals.</summary>
    private static string Box(LcElement element)
    {
        var box = element.BoundingBox;
        return string.Join(",", new[] { box.Min.X, box.Min.Y, box.Max.X, box.Max.Y }.Select(value => Math.Round(value, 6)));
    }

    [Fact]
    public void Every_command_method_is_registered_for_the_drawing_editor()
    {
        var actions = typeof(Loader).Assembly;
        var methods = actions.GetTypes().SelectMany(type => type.GetMethods()).Where(method => method.GetCustomAttribute<CommandMethodAttribute>() != null);

        Assert.Equal(methods.Count(), CommandCenter.AllCommands[CommandUsage.Drawing].Count(command => command.Entry.Assembly == actions));
    }

    [Fact]
    public void Draw_commands_add_their_elements() => Sta.Run(() =>
    {
        Open();
        Run("LINE", "0,0", "100,0", "E", "CIRCLE", "50,50", "10", "PLINE", "0,0", "10,0", "10,10", "", "RECTANG", "20,20", "30,40");

        Assert.Equal("0,0,100,0", Box(Elements.OfType<LcLine>().Single()));
        var circle = Elements.OfType<LcCircle>().Single();
        Assert.Equal((50.0, 50.0, 10.0), (circle.Center.X, circle.Center.Y, circle.Radius));
        var polylines = Elements.OfType<LcPolyLine>().ToArray();
        Assert.Equal(new[] { (false, 2), (true, 4) }, polylines.Select(p => (p.IsClosed, p.GetCurves().Length)));
        Assert.Equal(new[] { "0,0,10,10", "20,20,30,40" }, polylines.Select(Box));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Modify_commands_change_their_elements() => Sta.Run(() =>
    {
        // A pick takes what lies within 50 units at this zoom, so the lines stand far apart.
        Open();
        var moved = Line(0, 0, 1000, 0);
        var rotated = Line(0, 10000, 1000, 10000);
        var scaled = Line(0, 20000, 1000, 20000);
        var mirrored = Line(0, 30000, 1000, 31000);
        var offset = Line(0, 40000, 1000, 40000);
        var edge = Line(500, 50000, 500, 51000);
        var trimmed = Line(0, 50500, 1000, 50500);
        var boundary = Line(2000, 60000, 2000, 61000);
        var extended = Line(0, 60500, 1000, 60500);
        var first = Line(0, 70000, 1000, 70000);
        var second = Line(0, 70000, 0, 71000);
        RunOn(moved, "MOVE", "0,0", "500,500");
        RunOn(moved, "COPY", "0,0", "0,2000", "E");
        RunOn(rotated, "ROTATE", "0,10000", "90");
        RunOn(scaled, "SCALE", "0,20000", "2");
        RunOn(mirrored, "MIRROR", "0,0", "0,1", "N");
        Run("OFFSET", "100", "500,40000", "500,40500", "E");
        RunOn(edge, "TRIM", "F", "800,50000", "800,51000");
        RunOn(boundary, "EXTEND", "F", "900,60000", "900,61000", "");
        Run("FILLET", "900,70000", "0,70900", "100");

        Assert.Equal(new[]
        {
            "500,500,1500,500", "0,10000,0,11000", "0,20000,2000,20000", "0,30000,1000,31000", "0,40000,1000,40000",
            "500,50000,500,51000", "2000,60000,2000,61000", "0,60500,2000,60500", "100,70000,1000,70000", "0,70100,0,71000",
            "500,2500,1500,2500", "-1000,30000,0,31000", "0,40100,1000,40100", "0,50500,500,50500", "0,70000,100,70100",
        }, Elements.Select(Box));
        Assert.Equal(new[] { "LcArc" }, Elements.Where(e => e is not LcLine).Select(e => e.GetType().Name));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Pline_undo_with_no_segment_yet_asks_again_and_draws_on() => Sta.Run(() =>
    {
        // Arc option, then back to lines: the next-point prompt with nothing drawn yet.
        Open();
        Run("PLINE", "0,0", "A", "L", "U", "100,0", "");

        Assert.Equal("0,0,100,0", Box(Elements.OfType<LcPolyLine>().Single()));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Rectang_cancelled_gives_back_orthogonal_mode() => Sta.Run(() =>
    {
        Open();
        var before = ViewportRuntime.IsOrthogonality;
        try
        {
            ViewportRuntime.IsOrthogonality = true;
            Run("RECTANG");
            Press("", 27);
            Assert.True(ViewportRuntime.IsOrthogonality);
            Run("RECTANG", "0,0");
            Press("", 27);
            Assert.True(ViewportRuntime.IsOrthogonality);
            Assert.Empty(Elements);
        }
        finally
        {
            ViewportRuntime.IsOrthogonality = before;
        }
    });

    [Fact]
    public void Rotated_and_scaled_copies_of_an_elliptical_arc_keep_its_angles() => Sta.Run(() =>
    {
        Open();
        var arc = document.ModelSpace.AddEllipse(new Vector2(0, 0), 0, 1000, 500, 0, Math.PI / 2);
        // The shared ellipse action gets its viewport as the view's draw of the arc gives it.
        ((ElementAction)arc.RtAction).SetViewport(editor.ActiveViewportRt);
        RunOn(arc, "ROTATE", "0,0", "C", "90");
        RunOn(arc, "SCALE", "0,0", "C", "2");

        Assert.Equal(new[] { (1000.0, 0.0, Math.PI / 2), (2000.0, 0.0, Math.PI / 2) },
            Elements.OfType<LcEllipse>().Skip(1).Select(e => (e.RadiusX, e.StartAngle, e.EndAngle)));
    });

    [Fact]
    public void Annotation_commands_add_a_dimension_and_a_text() => Sta.Run(() =>
    {
        Open();
        Run("DIMLINEAR", "0,0", "1000,0", "500,300", "TEXT", "0,2000", "");

        var dimension = Elements.OfType<DimRotated>().Single();
        Assert.Equal(((0.0, 0.0), (1000.0, 0.0), 1000.0), ((dimension.XLine1Point.X, dimension.XLine1Point.Y), (dimension.XLine2Point.X, dimension.XLine2Point.Y), dimension.Length));
        var text = Elements.OfType<LcText>().Single();
        Assert.Equal((0.0, 2000.0), (text.Location.X, text.Location.Y));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Insert_places_a_block_and_block_and_layer_stop_where_their_window_would_open() => Sta.Run(() =>
    {
        Open();
        var line = Line(0, 0, 1000, 0);
        var door = document.CreateObject<LcBlock>();
        door.Name = "Door";
        door.BasePoint = Vector2.Zero;
        door.InsertElement(document.CreateObject<LcLine>(new Vector2(0, 0), new Vector2(0, 100)));
        document.Blocks.Add(door);
        Run("INSERT", "door", "5000,0", "INSERT", "Window");

        var placed = Elements.OfType<LcBlockRef>().Single();
        Assert.Equal((door, "5000,0,5000,100"), (placed.Block, Box(placed)));
        Assert.EndsWith("未找到块：Window", bar.GetAllInfos());
        Assert.IsType<NullReferenceException>(editor.CommandCenter.Execute("LAYER").Execption);
        Assert.IsType<NullReferenceException>(Record.Exception(() => RunOn(line, "BLOCK")).GetBaseException());
        Assert.Equal(new LcElement[] { line, placed }, Elements);
        Assert.Same(door, document.Blocks.Single());
    });

    [Fact]
    public void Rename_block_for_the_current_references_copies_the_definition_under_the_new_name() => Sta.Run(() =>
    {
        Open();
        var door = document.CreateObject<LcBlock>();
        door.Name = "Door";
        door.BasePoint = Vector2.Zero;
        door.InsertElement(document.CreateObject<LcLine>(new Vector2(0, 0), new Vector2(0, 100)));
        document.Blocks.Add(door);
        Run("INSERT", "door", "5000,0", "INSERT", "door", "8000,0");
        var placed = Elements.OfType<LcBlockRef>().ToList();

        // What RENAMEBLOCK does in its "current" mode with these two references picked.
        Assert.Equal(2, new RenameBlockAction(editor).DuplicateBlockDefinitionForMultipleRefs(placed, "Door2"));

        Assert.Equal(new[] { "Door", "Door2" }, document.Blocks.Select(b => b.Name));
        Assert.Equal(new[] { ("Door2", "5000,0,5000,100"), ("Door2", "8000,0,8000,100") }, placed.Select(p => (p.Block.Name, Box(p))));
    });

    [Fact]
    public void Spline_undo_at_the_second_point_keeps_the_first_point() => Sta.Run(() =>
    {
        Open();
        Run("SPLINE", "0,0", "100,0", "U", "U", "U", "200,0");
        // With two points, a cancel at this prompt creates the spline.
        Press("", 27);

        var spline = Elements.OfType<LcSpline>().Single();
        Assert.Equal(new[] { (0.0, 0.0), (200.0, 0.0) }, spline.ControlPoints.Select(p => (p.X, p.Y)));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Stretch_cancelled_at_the_base_point_ends_the_command_and_enter_in_the_drawing_takes_the_displacement() => Sta.Run(() =>
    {
        Open();
        var line = Line(0, 0, 1000, 0);
        var area = new Box2().SetFromPoints(new Vector2(900, -100), new Vector2(1100, 100));
        editor.ActiveViewportRt.StretchElements[line] = area;
        Run("STRETCH");
        Press("", 27);
        Assert.False(editor.CommandCenter.InAction);
        Assert.Equal("0,0,1000,0", Box(line));

        // Enter pressed in the drawing, not in the bar, comes back from the input as a cancel.
        editor.ActiveViewportRt.StretchElements[line] = area;
        Run("STRETCH");
        var keyDown = (Action<KeyEventRuntime>)typeof(DrawingWindow).GetField("keyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        keyDown(new KeyEventRuntime { KeyCode = 13 });
        AwaitPrompt("Enter");
        Run("500,0");
        Assert.False(editor.CommandCenter.InAction);
        Assert.Equal("0,0,1500,0", Box(line));
    });

    [Fact]
    public void Stretched_arc_moves_the_end_in_its_window_and_keeps_its_height() => Sta.Run(() =>
    {
        Open();
        // A half circle from (1000,0) through (0,1000) to (-1000,0), its start in the window.
        var arc = new Arc2d(0, Math.PI, new Vector2(0, 0), 1000, false);
        var window = new Box2(new Vector2(900, -100), new Vector2(1100, 100));
        var stretched = new Action.StretchAction(editor).StretchArc(arc, new Vector2(1000, 0), window);

        // Through (2000,0), (500,1000) and (-1000,0).
        Assert.Equal((2000.0, 0.0, -1000.0, 0.0, 500.0, -625.0, 1625.0), (Math.Round(stretched.Startp.X, 6), Math.Round(stretched.Startp.Y, 6),
            Math.Round(stretched.Endp.X, 6), Math.Round(stretched.Endp.Y, 6), Math.Round(stretched.Center.X, 6), Math.Round(stretched.Center.Y, 6), Math.Round(stretched.Radius, 6)));
    });

    [Fact]
    public void Unknown_command_and_cancelled_input_leave_the_drawing_as_it_was() => Sta.Run(() =>
    {
        Open();
        var line = Line(0, 0, 1000, 0);

        Assert.IsType<NullReferenceException>(Record.Exception(() => Run("NOSUCH")));
        Assert.EndsWith("无效命令！", bar.GetAllInfos());
        // An empty line is no command: "" declared as a command's shortcuts names none.
        Assert.IsType<NullReferenceException>(Record.Exception(() => Run("")));
        Assert.False(editor.CommandCenter.InAction);
        Run("CIRCLE", "5000,5000");
        Press("", 27);
        RunOn(line, "MOVE", "0,0");
        Press("", 27);

        Assert.Equal("0,0,1000,0", Box(Elements.Single()));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Ordinate_cancelled_at_the_point_pick_ends_the_command() => Sta.Run(() =>
    {
        Open();
        Run("DIMORDINATE");
        Press("", 27);

        Assert.False(editor.CommandCenter.InAction);
        Assert.Empty(Elements);
    });

    [Fact]
    public void Jogged_dimension_with_its_center_picked_inside_the_circle_or_at_its_center_is_added() => Sta.Run(() =>
    {
        Open();
        document.ModelSpace.AddCircle(new Vector2(0, 0), 1000);
        Run("DIMJOGGED", "1000,0", "300,0", "0,1500", "100,500");
        Run("DIMJOGGED", "1000,0", "0,0", "0,1500", "100,500");

        Assert.Equal(new[] { ("300,650", "0,350"), ("0,0", "0,0") },
            Elements.OfType<DimRadialLarge>().Select(d => ($"{d.BendingPoint1.X},{d.BendingPoint1.Y}", $"{d.BendingPoint2.X},{d.BendingPoint2.Y}")));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Linear_dimension_asks_again_for_the_line_location_after_a_keyword() => Sta.Run(() =>
    {
        Open();
        Run("DIMLINEAR", "0,0", "1000,0", "X", "500,300");

        var dimension = Elements.OfType<DimRotated>().Single();
        Assert.Equal((1000.0, 300.0), (dimension.DimLinePoint.X, dimension.DimLinePoint.Y));
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Point_by_point_dimension_answered_with_enter_at_the_next_point_is_added() => Sta.Run(() =>
    {
        Open();
        Run("DIMPOINTBYPOINT", "0,0", "1000,0", "500,300", "");

        Assert.False(editor.CommandCenter.InAction);
        Assert.Equal("0,0 1000,0", string.Join(" ", Elements.OfType<DimPointByPoint>().Single().DimPoints.Select(p => p.X + "," + p.Y)));
    });

    [Fact]
    public void Point_by_point_edit_answered_with_enter_at_its_first_prompt_ends() => Sta.Run(() =>
    {
        Open();
        // A cancel at the next-point prompt creates the dimension.
        Run("DIMPOINTBYPOINT", "0,0", "1000,0", "500,300");
        Press("", 27);
        var dimension = Elements.OfType<DimPointByPoint>().Single();
        RunOn(dimension, "DIMPOINTBYPOINTEDIT", "");

        Assert.False(editor.CommandCenter.InAction);
        Assert.Equal((true, "0,0 1000,0"), (dimension.Visible, string.Join(" ", dimension.DimPoints.Select(p => p.X + "," + p.Y))));
    });

    [Fact]
    public void Point_by_point_edit_on_a_selected_line_ends_and_leaves_the_line() => Sta.Run(() =>
    {
        Open();
        var line = Line(0, 0, 1000, 0);
        RunOn(line, "DIMPOINTBYPOINTEDIT");

        Assert.False(editor.CommandCenter.InAction);
        Assert.Equal(new LcElement[] { line }, Elements);
    });

    [Fact]
    public void Rotated_and_scaled_copies_of_a_ray_keep_it_pointing_from_its_moved_start() => Sta.Run(() =>
    {
        Open();
        var ray = document.CreateObject<LcRay>(new Vector2(100, 100), new Vector2(1, 0));
        document.ModelSpace.InsertElement(ray);
        // The shared ray action gets its viewport as the view's draw of the ray gives it.
        ((ElementAction)ray.RtAction).SetViewport(editor.ActiveViewportRt);
        RunOn(ray, "ROTATE", "0,0", "C", "90");
        RunOn(ray, "SCALE", "0,0", "C", "2");

        Assert.Equal(new[] { (-100.0, 100.0, 0.0, 1.0), (200.0, 200.0, 1.0, 0.0) }, Elements.OfType<LcRay>().Skip(1)
            .Select(r => (Math.Round(r.StartPoint.X, 6), Math.Round(r.StartPoint.Y, 6), Math.Round(r.Direction.X, 6), Math.Round(r.Direction.Y, 6))));
    });

    [Fact]
    public void Measure_answered_with_enter_at_the_first_point_goes_on_without_one() => Sta.Run(() =>
    {
        Open();
        // Distance: back to the mode prompt; area: the points picked next make the polygon.
        Run("MEASURE", "L", "");
        Assert.StartsWith("NAVIGATE", bar.GetPrompt());
        Run("E", "", "0,0", "100,0", "100,100", "G");
        Assert.StartsWith("NAVIGATE", bar.GetPrompt());
        Press("", 27);
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Break_at_one_point_on_a_circle_warns_and_leaves_the_circle() => Sta.Run(() =>
    {
        Open();
        var circle = document.ModelSpace.AddCircle(new Vector2(0, 0), 1000);
        Run("BREAK", "1000,0", "@");

        Assert.Contains("圆弧不能是 360 度", bar.GetAllInfos());
        Assert.Equal(new LcElement[] { circle }, Elements);
        Assert.Equal(1000.0, circle.Radius);
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Arc_area_in_the_properties_is_the_area_between_the_arc_and_its_chord() => Sta.Run(() =>
    {
        Open();
        var arc = document.ModelSpace.AddArc(new Vector2(0, 0), 10, 0, Math.PI, new Vector2(10, 0), new Vector2(-10, 0), new Vector2(0, 10));

        // A half circle of radius 10: half of the circle's area.
        var area = (double)new ArcAction(editor).GetPropertyObservers().Single(o => o.Name == "Area").Getter(arc);
        Assert.Equal(Math.Round(50 * Math.PI, 6), Math.Round(area, 6));
    });

    [Fact]
    public void Group_of_a_selection_holding_a_group_takes_that_group_out_of_model_space() => Sta.Run(() =>
    {
        Open();
        var first = Line(0, 0, 1000, 0);
        var second = Line(0, 1000, 1000, 1000);
        RunOn(first, "GROUP");
        var inner = Elements.OfType<LcGroup>().Single();
        editor.DocRt.Action.SelectElements(editor, new List<LcElement> { inner, second });
        Run("GROUP");

        var outer = Elements.OfType<LcGroup>().Single();
        Assert.Equal(new LcElement[] { outer }, Elements);
        Assert.Equal(new LcElement[] { inner, second }, outer.Elements);
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Matchprop_ended_keeps_the_source_picked_during_it_selected() => Sta.Run(() =>
    {
        Open();
        var source = Line(0, 0, 1000, 0);
        Run("MATCHPROP", "500,0");
        Press("", 27);

        Assert.False(editor.CommandCenter.InAction);
        Assert.True(source.IsSelected);
        Assert.Equal(new LcElement[] { source }, editor.DocRt.Action.SelectedElements);
    });

    [Fact]
    public void Ungroup_and_groupedit_ask_again_for_a_group_when_given_another_element() => Sta.Run(() =>
    {
        Open();
        var line = Line(0, 0, 1000, 0);
        RunOn(line, "UNGROUP", "500,0");
        Press("", 27);
        Run("GROUPEDIT", "500,0");
        Press("", 27);

        Assert.Equal(new LcElement[] { line }, Elements);
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Addgroup_and_removegroup_with_no_group_selected_end_and_leave_the_drawing_as_it_was() => Sta.Run(() =>
    {
        Open();
        var at = editor.ActiveViewportRt.ConvertScrToWcs(new Vector2(400, 300));
        var line = Line(at.X - 100, at.Y, at.X + 100, at.Y);
        // The line is then picked at the center of the window, where the command would ask for it.
        Run("ADDGROUP");
        Click(400, 300);
        Run("REMOVEGROUP");
        Click(400, 300);

        Assert.Equal(new LcElement[] { line }, Elements);
        Assert.False(editor.CommandCenter.InAction);
    });

    [Fact]
    public void Break_undo_at_the_fence_prompt_ends_the_command() => Sta.Run(() =>
    {
        Open();
        Line(0, 0, 1000, 0);
        Run("BREAK", "F", "500,-500", "U");
        Assert.False(editor.CommandCenter.InAction);
        Assert.Equal("", bar.GetPrompt());

        // The next command takes its answers alone: no window prompt of BREAK is left waiting.
        Run("LINE", "0,1000", "1000,1000", "E");
        Assert.DoesNotContain("窗口说明无效。", bar.GetAllInfos());
        Assert.Equal(new[] { "0,0,1000,0", "0,1000,1000,1000" }, Elements.Select(Box));
        Assert.False(editor.CommandCenter.InAction);

        // BREAKATPOINT's fence ends the same way, and asks for no fence point again.
        Run("BREAKATPOINT", "F", "500,-500", "U");
        Assert.False(editor.CommandCenter.InAction);
        Assert.Equal("", bar.GetPrompt());
    });
}
