using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using DwgPreview.AlbeDor.Tests;
using Xunit;

namespace AlbeDor.Drawing.Actions.Tests;

/// <summary>The editor runtime's own work under the commands: its view, its arrow heads and its edit sessions.</summary>
public sealed partial class CommandTests
{
    /// <summary>
    /// Calls the mouse handler that the view's 2D camera attached to the window, as the window does
    /// for an event at the given pixel.
    /// </summary>
    private void CameraMouse(string type, float x, float y, float wheel = 0)
    {
        var camera = WindowMouse.GetInvocationList().Single(handler => handler.Target is Camera2dControl);
        camera.DynamicInvoke(type, new MouseEventRuntime { X = x, Y = y, DeltaWheel = wheel });
    }

    [Fact]
    public void Wheel_zoom_keeps_the_drawing_point_under_the_cursor() => Sta.Run(() =>
    {
        Open();
        CameraMouse("Move", 700, 100);
        var before = editor.ActiveViewportRt.PointerMovedWorldPosition.Clone();
        CameraMouse("Wheel", 700, 100, 120);
        CameraMouse("Wheel", 700, 100, 120);
        var after = editor.ActiveViewportRt.PointerMovedWorldPosition;

        Assert.Equal((Math.Round(before.X, 6), Math.Round(before.Y, 6)), (Math.Round(after.X, 6), Math.Round(after.Y, 6)));
    });

    [Fact]
    public void A_click_on_a_line_selects_it() => Sta.Run(() =>
    {
        Open();
        var at = editor.ActiveViewportRt.ConvertScrToWcs(new Vector2(400, 300));
        var line = Line(at.X - 100, at.Y, at.X + 100, at.Y);
        var mouse = WindowMouse;

        mouse("Down", new MouseEventRuntime { X = 400, Y = 300, Button = LcMouseButtons.Left, Clicks = 1 });
        mouse("Up", new MouseEventRuntime { X = 400, Y = 300, Button = LcMouseButtons.Left, Clicks = 1 });

        Assert.Equal(new LcElement[] { line }, editor.DocRt.Action.SelectedElements);
    });

    [Fact]
    public void A_second_click_on_a_selected_line_leaves_it_not_dragging() => Sta.Run(() =>
    {
        Open();
        var at = editor.ActiveViewportRt.ConvertScrToWcs(new Vector2(400, 300));
        var line = Line(at.X - 100, at.Y, at.X + 100, at.Y);
        // The click that selects the line, then a press and release in the same place on it,
        // which starts and ends a drag of the selection without moving it.
        foreach (var type in new[] { "Down", "Up", "Down", "Up" })
            WindowMouse(type, new MouseEventRuntime { X = 400, Y = 300, Button = LcMouseButtons.Left, Clicks = 1 });

        Assert.Equal(new LcElement[] { line }, editor.DocRt.Action.SelectedElements);
        Assert.False(line.IsDragging());
    });

    [Fact]
    public void Component_outline_edit_refuses_a_circle_or_a_closed_polyline_in_its_chain() => Sta.Run(() =>
    {
        Open();
        Run("RECTANG", "0,0", "1000,1000");
        var rectangle = Elements.OfType<LcPolyLine>().Single();
        // A line goes on from the corner where the closed polyline starts and ends.
        var corner = LcPolyLine.GetStart(rectangle.Curve);
        var edit = new ComponentEditingObject(editor.ActiveViewportRt, null);
        edit.Initilize(document);
        edit.InsertElement(rectangle.Clone());
        edit.InsertElement(document.CreateObject<LcLine>(corner.Clone(), new Vector2(corner.X - 1000, corner.Y)));
        var withCircle = new ComponentEditingObject(editor.ActiveViewportRt, null);
        withCircle.Initilize(document);
        withCircle.InsertElement(document.CreateObject<LcLine>(new Vector2(0, 0), new Vector2(-1000, 0)));
        withCircle.InsertElement(document.CreateObject<LcCircle>(new Vector2(0, 0), 500.0));

        Assert.False(edit.CheckExit(out _));
        Assert.False(withCircle.CheckExit(out _));
    });

    [Fact]
    public void Component_outline_edit_chains_a_tail_and_a_loop_through_their_junction() => Sta.Run(() =>
    {
        Open();
        // The tail to (-1000,0) is listed first at the junction (0,0), where the walk starts, and
        // ends there; the chain goes round the loop first. Its upright side is drawn downwards.
        var edit = new ComponentEditingObject(editor.ActiveViewportRt, null);
        edit.Initilize(document);
        edit.InsertElement(document.CreateObject<LcLine>(new Vector2(0, 0), new Vector2(-1000, 0)));
        edit.InsertElement(document.CreateObject<LcLine>(new Vector2(0, 0), new Vector2(1000, 0)));
        edit.InsertElement(document.CreateObject<LcLine>(new Vector2(1000, 1000), new Vector2(1000, 0)));
        edit.InsertElement(document.CreateObject<LcLine>(new Vector2(1000, 1000), new Vector2(0, 0)));

        Assert.True(edit.CheckExit(out _));
        Assert.Equal("0,0>1000,0 1000,0>1000,1000 1000,1000>0,0 0,0>-1000,0",
            string.Join(" ", edit.Elements.Cast<LcLine>().Select(l => l.Start.X + "," + l.Start.Y + ">" + l.End.X + "," + l.End.Y)));
    });

    [Fact]
    public void Arrow_heads_on_level_and_upright_axes_point_along_the_axis()
    {
        string Head(Vector2 tip, Vector2 toward, bool reverse) => string.Join(" ",
            ElementAction.CreateTriangle(tip, toward, 6, reverse).Points.Select(p => Math.Round(p.X, 6) + "," + Math.Round(p.Y, 6)));

        Assert.Equal("6,1 6,-1 0,0", Head(new Vector2(0, 0), new Vector2(-100, 0), false));
        Assert.Equal("6,1 6,-1 0,0", Head(new Vector2(0, 0), new Vector2(100, 0), true));
        Assert.Equal("-1,6 1,6 0,0", Head(new Vector2(0, 0), new Vector2(0, -100), false));
        Assert.Equal("-1,6 1,6 0,0", Head(new Vector2(0, 0), new Vector2(0, 100), true));
    }

    [Fact]
    public void A_snapped_point_wins_over_a_locked_angle_in_the_ray_input() => Sta.Run(() =>
    {
        Open();
        var snap = new Vector2(30, 40);
        editor.ActiveViewportRt.SnapRt = new SnapRuntime(editor.ActiveViewportRt) { Current = new SnapResult { SnapPoint = snap, HasSnaped = true } };
        var input = editor.InputSystem.DynamicInput;
        input.SetInputEditLengthAngle();
        input.InputTextBoxs = new IInputTextBox[] { new AlbeDorEditorHost.InputBox(), new AlbeDorEditorHost.InputBox() };
        input.InputTextBoxs[1].SetText("0");
        input.InputTextBoxs[1].SetIsLocked(true);

        var point = input.PostProcessInputP(new Vector2(1, 1));

        Assert.Equal((30d, 40d, 30d, 40d), (point.X, point.Y, snap.X, snap.Y));
    });
}
