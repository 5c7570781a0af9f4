using System;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing.Actions.Action;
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
    public void Import_stops_where_its_file_dialog_would_open() => Sta.Run(() =>
    {
        Open();
        Assert.IsType<NullReferenceException>(Record.Exception(() => Run("IMPORT")).GetBaseException());
        Assert.False(editor.CommandCenter.InAction);
    });
}
