using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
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

    [Fact]
    public void Import_stops_where_its_file_dialog_would_open() => Sta.Run(() =>
    {
        Open();
        Assert.IsType<NullReferenceException>(Record.Exception(() => Run("IMPORT")).GetBaseException());
        Assert.False(editor.CommandCenter.InAction);
    });
}
