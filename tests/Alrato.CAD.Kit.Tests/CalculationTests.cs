using System;
using System.Linq;
using Alrato.CAD.Kit.Hatches.Tools.Calculation;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Alrato.CAD.Kit.Review.Annotations.Calculation;
using Alrato.CAD.Kit.Review.Annotations.Models;
using DocumentFormat.OpenXml.Packaging;
using Alrato.CAD.Kit.Selection.Query.Calculation;
using Alrato.CAD.Kit.Selection.Query.Models;
using Alrato.CAD.Kit.Text.Alignment.Calculation;
using Alrato.CAD.Kit.Text.Alignment.Models;
using Alrato.CAD.Kit.Text.Editing.Calculation;
using Alrato.CAD.Kit.Text.Fonts.Calculation;
using Alrato.CAD.Kit.Text.Fonts.Models;
using Alrato.CAD.Kit.Text.Sequence.Calculation;
using Alrato.CAD.Kit.Text.Sequence.Models;
using Xunit;

namespace Alrato.CAD.Kit.Tests
{
    // The rules in */Calculation/ that the commands rest on, without a drawing.
    public class CalculationTests
    {
        static HatchRing Square(double min, double max) => new HatchRing(new[]
        {
            new HatchVertex(min, min), new HatchVertex(max, min), new HatchVertex(max, max), new HatchVertex(min, max)
        });

        [Fact]
        public void Sequence_keeps_rows_within_tolerance_together_and_pads_negative_numbers()
        {
            var plan = TextSequencePlanner.Build(new[]
            {
                new TextSequenceInput("B", 5, 10.2, 0, "x"),
                new TextSequenceInput("A", 0, 10, 0, "y"),
                new TextSequenceInput("C", 0, 0, 0, "z"),
            }, new TextSequenceOptions(-1, 1, 3, "P", "", 0.5));

            Assert.Equal(new[] { "A", "B", "C" }, plan.Changes.Select(c => c.Key));
            Assert.Equal(new[] { "P-001", "P000", "P001" }, plan.Changes.Select(c => c.NewText));
        }

        [Fact]
        public void Sequence_refuses_numbers_beyond_the_integer_range()
        {
            var inputs = new[] { new TextSequenceInput("A", 0, 1, 0, ""), new TextSequenceInput("B", 0, 0, 0, "") };

            Assert.Throws<ArgumentOutOfRangeException>(() => TextSequencePlanner.Build(inputs, new TextSequenceOptions(long.MaxValue, 1, 1)));
        }

        [Fact]
        public void Alignment_moves_targets_to_the_reference_right_edge_and_counts_aligned_ones_unchanged()
        {
            var reference = new TextAlignmentInput("R", new TextAlignmentBounds(0, 0, 10, 2));
            var plan = TextAlignmentPlanner.CreatePlan(reference, new[]
            {
                new TextAlignmentInput("T1", new TextAlignmentBounds(3, 5, 7, 7)),
                new TextAlignmentInput("T2", new TextAlignmentBounds(8, 9, 10, 11)),
            }, new TextAlignmentOptions(TextAlignmentMode.Right, 1e-8));

            Assert.Equal(3, plan.Changes.Single(c => c.Key == "T1").DeltaX);
            Assert.Equal(1, plan.ChangedCount);
        }

        [Fact]
        public void Hatch_topology_fills_a_hole_with_its_islands_and_areas_follow_the_island_style()
        {
            var rings = new[] { Square(0, 10), Square(2, 8), Square(4, 6) };
            var topology = new HatchTopology(new[] { -1, 0, 1 }, rings.Select(r => Math.Abs(HatchRingGeometry.SignedArea(r))).ToArray());

            Assert.Equal(100 - 36 + 4, topology.Area(HatchIslandStyle.Normal), 9);
            Assert.Equal(100 - 36, topology.Area(HatchIslandStyle.Outer), 9);
            Assert.Equal(new[] { 0 }, topology.RetainedAfterFill(1, HatchIslandStyle.Normal));
            Assert.Throws<NotSupportedException>(() => topology.RetainedAfterFill(2, HatchIslandStyle.Normal));
            Assert.Equal(2, topology.SeparationLoops(HatchIslandStyle.Normal).Count);
        }

        [Fact]
        public void Ring_with_a_bulge_counts_its_arc_area_and_locates_points_on_the_arc()
        {
            // A half disc of radius 1 above the chord from (1,0) to (-1,0).
            var half = new HatchRing(new[] { new HatchVertex(1, 0, 1), new HatchVertex(-1, 0) });

            Assert.Equal(Math.PI / 2, HatchRingGeometry.SignedArea(half), 9);
            Assert.Equal(HatchPointLocation.Inside, HatchRingGeometry.Locate(half, new HatchPoint(0, 0.5), 1e-6));
            Assert.Equal(HatchPointLocation.Boundary, HatchRingGeometry.Locate(half, new HatchPoint(0, 1), 1e-3));
            Assert.Equal(HatchPointLocation.Outside, HatchRingGeometry.Locate(half, new HatchPoint(0, -0.5), 1e-6));
        }

        [Fact]
        public void Selection_values_are_parsed_in_the_snapshot_spelling()
        {
            Assert.Equal("ACI:7", SelectionValueParser.Parse(SelectionField.Color, "7").Text);
            Assert.Equal("RGB:255,0,10", SelectionValueParser.Parse(SelectionField.Color, "rgb: 255, 0 ,10").Text);
            Assert.Equal("LINE", SelectionValueParser.Parse(SelectionField.EntityType, " line ").Text);
            Assert.Equal(2.5, SelectionValueParser.Parse(SelectionField.TextHeight, "2.5").Number);
            Assert.Throws<ArgumentException>(() => SelectionValueParser.Parse(SelectionField.Color, "256"));
            Assert.Throws<ArgumentException>(() => SelectionValueParser.Parse(SelectionField.TextHeight, "2.5*", SelectionOperator.Glob));
        }

        [Fact]
        public void Simple_filter_ors_values_of_one_field_and_joins_fields()
        {
            var red = new SelectionCondition(SelectionField.Color, SelectionOperator.Equal, SelectionValueParser.Parse(SelectionField.Color, "1"));
            var blue = new SelectionCondition(SelectionField.Color, SelectionOperator.Equal, SelectionValueParser.Parse(SelectionField.Color, "5"));
            var line = new SelectionCondition(SelectionField.EntityType, SelectionOperator.Equal, SelectionValueParser.Parse(SelectionField.EntityType, "LINE"));

            var filter = (SelectionGroup)SelectionSimpleFilterBuilder.Build(new[] { red, line, blue }, SelectionJunction.And, true);

            Assert.Equal(SelectionJunction.Not, filter.Junction);
            var and = (SelectionGroup)filter.Children.Single();
            Assert.Equal(2, and.Children.Count);
            Assert.Equal(SelectionJunction.Or, ((SelectionGroup)and.Children[0]).Junction);
        }

        [Fact]
        public void Note_navigation_orders_handles_by_value_and_wraps()
        {
            var handles = new[] { "1A", "A", "10" };

            Assert.Equal("10", NoteNavigation.Next(handles, "A", 1));
            Assert.Equal("A", NoteNavigation.Next(handles, "1A", 1));
            Assert.Equal("A", NoteNavigation.Next(handles, "B", -1));
        }

        [Fact]
        public void Note_report_without_template_lists_each_note_with_its_picture_and_attachments()
        {
            // A 1x1 PNG: the writer reads the picture size from its header.
            var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
            var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "notes-" + Guid.NewGuid().ToString("N") + ".xlsx");
            try
            {
                NoteWorkbookWriter.Write(path, new[]
                {
                    new NoteReportRow(1, "文字", "门洞尺寸待核", "Model", "2A", png, new[] { new NoteAttachment("现场.png", "照片", "image/png", png) }),
                });

                using var document = SpreadsheetDocument.Open(path, false);
                var sheets = document.WorkbookPart!.WorksheetParts.ToArray();
                Assert.Equal(2, sheets.Length);
                Assert.Contains(sheets, part => part.Worksheet.InnerText.Contains("门洞尺寸待核") && part.DrawingsPart!.ImageParts.Count() == 1);
                Assert.Contains(sheets, part => part.Worksheet.InnerText.Contains("现场.png") && part.DrawingsPart!.ImageParts.Count() == 1);
            }
            finally
            {
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
            }
        }

        [Fact]
        public void Pat_text_round_trips_through_writer_and_parser()
        {
            var pattern = HatchPatParser.Parse("*ROWS,Rows\n45,0,0,0,3.175,2,-1\n").Single();

            var again = HatchPatParser.Parse(HatchPatWriter.Write(pattern)).Single();

            Assert.Equal("ROWS", again.Name);
            Assert.Equal(new[] { 2.0, -1.0 }, again.Lines.Single().Dashes);
            Assert.Throws<FormatException>(() => HatchPatParser.Parse("45,0,0,0,3.175\n"));
        }

        [Fact]
        public void Shx_shapes_file_with_shape_0_is_a_text_font_and_without_it_a_shape_file()
        {
            // The signature, then the first, last and count words and the index: shape 0 (the font
            // header) and 'A' in txt.shx's layout; shapes 130 and 131 in a symbol file's.
            static byte[] Header(params int[] words) => System.Text.Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n\x1A")
                .Concat(words.SelectMany(w => new[] { (byte)(w & 0xFF), (byte)(w >> 8) })).ToArray();

            Assert.Equal(ShxFontKind.TextFont, ShxFontClassifier.Classify(Header(0, 'A', 2, 0, 12, 'A', 20)));
            Assert.Equal(ShxFontKind.Shape, ShxFontClassifier.Classify(Header(130, 131, 2, 130, 12, 131, 20)));
        }

        [Fact]
        public void Text_boundaries_end_an_indic_syllable_after_its_vowel_sign_but_not_after_a_virama()
        {
            // कि|क: two syllables; क्ष: one conjunct.
            Assert.Equal(new[] { 2 }, TextBoundaries.Internal("\u0915\u093F\u0915"));
            Assert.Empty(TextBoundaries.Internal("\u0915\u094D\u0937"));
        }
    }
}
