using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.DriveEngine;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Elements.Basic;
using AlbeDor.Core.Elements.Dim;
using AlbeDor.Core.Enums;
using AlbeDor.MathLib;
using Xunit;

namespace AlbeDor.Core.Tests
{
    public sealed class DocumentTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "AlbeDorCoreTests_" + Guid.NewGuid().ToString("N"));

        static DocumentTests()
        {
            // What the host does at start (029 DocUtils.InitDocEnv): element types are known only once registered.
            if (!LcDocument.ElementTypes.Contains(BuiltinElementType.Line))
                LcDocument.RegistElementTypes(BuiltinElementType.All);
        }

        public DocumentTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private static LcDocument NewDrawing()
        {
            return LcDocument.CreateByTemplate();
        }

        [Fact]
        public void Chain_dimension_turned_after_a_label_reset_puts_a_reset_label_back_beside_its_turned_line()
        {
            var doc = NewDrawing();
            var dim = doc.CreateObject<DimPointByPoint>(new List<Vector2> { new Vector2(0, 0), new Vector2(1000, 0) }, new Vector2(0, 500), doc);
            dim.ResetTextsLocation();
            dim.Rotate(new Vector2(0, 0), Math.PI / 3);
            var turned = dim.DimTexts[0].Location.Clone();

            dim.UpdateDimTextLocation(0, new Vector2(0, 0));
            dim.ResetTextsLocation();

            Assert.Equal(turned.X, dim.DimTexts[0].Location.X, 6);
            Assert.Equal(turned.Y, dim.DimTexts[0].Location.Y, 6);
        }

        [Fact]
        public void Aligned_3d_dimension_set_longer_moves_its_start_element_back_when_that_element_drives_less()
        {
            var doc = NewDrawing();
            var endSolid = doc.CreateObject<LcSolid3d>();
            var startSolid = doc.CreateObject<LcSolid3d>();
            endSolid.Transform3d = new Transform3d(position: new Vector3(1000, 0, 0));
            startSolid.Transform3d = new Transform3d();
            var dim = doc.CreateObject<LcAlignmentDimension3>();
            dim.Curve = new Line3d(new Vector3(0, 0, 0), new Vector3(1000, 0, 0));
            dim.ReferenceArray = new LcList<LcReference> { new LcReference { Ele = startSolid }, new LcReference { Ele = endSolid } };

            dim.ExcuteLabelChange(1200);

            Assert.Equal(-200, startSolid.Transform3d.Position.X, 6);
            Assert.Equal(1000, endSolid.Transform3d.Position.X, 6);
            Assert.Equal(-200, ((Line3d)dim.Curve).Start.X, 6);
        }

        [Fact]
        public void Chained_3d_dimension_set_longer_keeps_the_work_plane_it_starts_from_in_place()
        {
            var doc = NewDrawing();
            var firstWall = doc.CreateObject<LcSolid3d>();
            var secondWall = doc.CreateObject<LcSolid3d>();
            var plane = doc.CreateObject<LcWorkPlane3d>();
            firstWall.Transform3d = new Transform3d(position: new Vector3(500, 0, 0));
            secondWall.Transform3d = new Transform3d(position: new Vector3(1000, 0, 0));
            var dim = doc.CreateObject<LcAlignmentDimension3>();
            dim.Curve = new Line3d(new Vector3(0, 0, 0), new Vector3(1000, 0, 0));
            dim.ReferenceArray = new LcList<LcReference> { new LcReference { Ele = plane }, new LcReference { Ele = firstWall }, new LcReference { Ele = secondWall } };
            dim.Segments = new LcList<LcDimensionSegement> { new LcDimensionSegement { Value = 500 }, new LcDimensionSegement { Value = 500 } };

            dim.ExcuteLabelChange(600);

            Assert.Equal(0, plane.Transform3d.Position.X, 6);
            Assert.Equal(600, firstWall.Transform3d.Position.X, 6);
            Assert.Equal(1200, secondWall.Transform3d.Position.X, 6);
        }

        [Fact]
        public void Drawing_saved_as_ldwg_loads_back_with_its_elements()
        {
            var doc = NewDrawing();
            using (var tr = doc.StartTransaction())
            {
                doc.ModelSpace.AddLine(new Vector2(0, 0), new Vector2(100, 50));
                doc.ModelSpace.AddCircle(new Vector2(10, 20), 5);
                var text = new LcText("Plan A", doc.ActiveTextStyle.StyleName, 2.5, 1) { Location = new Vector2(3, 4) };
                doc.ModelSpace.InsertElement(text);
                var block = doc.CreateObject<LcBlock>();
                block.Name = "Mark";
                block.BasePoint = new Vector2();
                block.InsertElement(new LcLine(0, 0, 1, 1));
                doc.Blocks.Add(block);
                var blockRef = new LcBlockRef(block);
                doc.ModelSpace.InsertElement(blockRef);
                blockRef.InsertPoint = new Vector2(7, 8);
                tr.Commit();
            }

            var path = Path.Combine(folder, "plan.ldwg");
            Assert.True(SaveManager.Save(doc, path));
            Assert.Empty(SaveManager.LastSerializationIssues);

            var loaded = LoadManager.Load(path, false, false);
            Assert.NotNull(loaded);
            var line = loaded.ModelSpace.Elements.OfType<LcLine>().Single();
            Assert.Equal(100, line.End.X, 6);
            Assert.Equal(50, line.End.Y, 6);
            var circle = loaded.ModelSpace.Elements.OfType<LcCircle>().Single();
            Assert.Equal(5, circle.Radius, 6);
            Assert.Equal(20, circle.Center.Y, 6);
            var loadedText = loaded.ModelSpace.Elements.OfType<LcText>().Single();
            Assert.Equal("Plan A", loadedText.TextString);
            Assert.Equal(4, loadedText.Location.Y, 6);
            var loadedRef = loaded.ModelSpace.Elements.OfType<LcBlockRef>().Single();
            Assert.Equal("Mark", loadedRef.BlockName);
            Assert.Equal(8, loadedRef.InsertPoint.Y, 6);
        }

        [Fact]
        public void Block_group_reopened_from_a_drawing_keeps_its_elements_and_still_updates_from_its_block()
        {
            var doc = NewDrawing();
            var block = doc.CreateObject<LcBlock>();
            block.Name = "Door";
            block.BasePoint = new Vector2();
            block.InsertElement(new LcLine(0, 0, 0, 100));
            doc.Blocks.Add(block);
            var group = new LcBlockGroup();
            group.Block = block;
            group.Initilize(doc);
            group.Init();
            group.UpdateSettings = UpdateSettings.OverrideNewEles;
            doc.ModelSpace.InsertElement(group);
            var path = Path.Combine(folder, "groups.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false);
            Assert.Empty(LoadManager.LastSerializationIssues);
            var loadedGroup = loaded.ModelSpace.Elements.OfType<LcBlockGroup>().Single();
            Assert.Equal(100, loadedGroup.Elements.OfType<LcLine>().Single().End.Y, 6);
            loadedGroup.Block.InsertElement(new LcLine(0, 0, 50, 0));
            loadedGroup.UpdateFromBlock();

            Assert.Equal(UpdateSettings.OverrideNewEles, loadedGroup.UpdateSettings);
            Assert.Equal(new[] { 100.0, 0.0 }, loadedGroup.Elements.OfType<LcLine>().Select(l => l.End.Y).OrderByDescending(y => y));
        }

        // As the text editor of MTEXT and MLEADER leaves it: one fragment a typed character, styled from the
        // editor window, Enter as a "\P" fragment after which the text wraps onto a new line.
        private static void Type(LcMText text, string chars, bool bold, double height)
        {
            if (text.MTextLines.Count == 0)
                text.AddLine(new LcMTextLine());
            foreach (char c in chars)
            {
                text.MTextLines.Last().TextLists.Add(new LcMTextFragment(c == '\n' ? "\\P" : c.ToString())
                {
                    LineBreak = c == '\n', FontName = text.TextStyle.FontFileName, Bold = bold, Height = height,
                    WidthFactor = text.TextStyle.WidthFactor, ObliqueAngle = text.TextStyle.ObliqueAngle,
                });
                if (c == '\n')
                    text.AddLine(new LcMTextLine());
            }
        }

        [Fact]
        public void Multiline_text_saved_in_a_drawing_loads_back_with_its_lines_and_styles()
        {
            var doc = NewDrawing();
            // As MTEXT builds it.
            var mText = new LcMText(new Vector2(0, 100), new Vector2(500, 0));
            mText.Initilize(doc);
            mText.TextStyle = doc.ActiveTextStyle;
            Type(mText, "Ab", false, 2.5);
            Type(mText, "cd", true, 5);
            Type(mText, "\nE", false, 2.5);
            doc.ModelSpace.InsertElement(mText);
            var path = Path.Combine(folder, "mtext.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false);

            Assert.Empty(LoadManager.LastSerializationIssues);
            var fragments = loaded.ModelSpace.Elements.OfType<LcMText>().Single().MTextLines.SelectMany(l => l.TextLists).ToList();
            Assert.Equal(new[] { "A", "b", "c", "d", "\\P", "E" }, fragments.Select(f => f.Text));
            Assert.True(fragments[4].LineBreak);
            Assert.Equal(new[] { false, false, true, true, false, false }, fragments.Select(f => f.Bold));
            Assert.Equal(new[] { 2.5, 2.5, 5, 5, 2.5, 2.5 }, fragments.Select(f => f.Height));
        }

        [Fact]
        public void Multileader_saved_in_a_drawing_loads_back_with_its_text()
        {
            var doc = NewDrawing();
            // As MLEADER builds it: the text box starts 8 right of and 250 above the landing point.
            var mText = new LcMText(new Vector2(18, 260), new Vector2(5018, -1990));
            mText.Initilize(doc);
            var leader = new LcMLeader { ToleranceLocation = new Vector2(0, 0), DoglegLength = 8, TextLocation = new Vector2(18, 10), TextHeight = 4, Text = mText, TextStyle = doc.ActiveTextStyle };
            leader.Initilize(doc);
            doc.ModelSpace.InsertElement(leader);
            mText.TextStyle = doc.ActiveTextStyle;
            Type(mText, "Note", false, 2.5);
            var path = Path.Combine(folder, "leader.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false);

            Assert.Empty(LoadManager.LastSerializationIssues);
            var loadedLeader = loaded.ModelSpace.Elements.OfType<LcMLeader>().Single();
            Assert.Equal(18, loadedLeader.TextLocation.X, 6);
            Assert.Equal(8, loadedLeader.DoglegLength, 6);
            Assert.Equal(doc.ActiveTextStyle.StyleName, loadedLeader.TextStyle.StyleName);
            Assert.Equal("Note", string.Concat(loadedLeader.Text.MTextLines.SelectMany(l => l.TextLists).Select(f => f.Text)));
            Assert.Equal(260, loadedLeader.Text.Location.Y, 6);
        }

        [Fact]
        public void Jogged_dimension_saved_in_a_drawing_or_copied_keeps_its_bend_points()
        {
            var doc = NewDrawing();
            // As DIMJOGGED builds it.
            var dim = doc.CreateObject<DimRadialLarge>();
            dim.DimText = doc.CreateObject<LcText>();
            dim.CenterPosition = new Vector2(0, -40);
            dim.FarChordPoint = new Vector2(30, 40);
            dim.ChordPoint = new Vector2(0, 0);
            dim.BendingPosition = new Vector2(10, 0);
            dim.BendingPoint1 = new Vector2(8, -5);
            dim.BendingPoint2 = new Vector2(12, 5);
            dim.TextLocation = new Vector2(20, 20);
            dim.ArcPoints = new List<Vector2> { new Vector2(50, 0), new Vector2(0, 50) };
            dim.DimText.TextStyleName = dim.TextStyle;
            doc.ModelSpace.AddLcDim(dim);
            var path = Path.Combine(folder, "jogged.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false);

            Assert.Empty(LoadManager.LastSerializationIssues);
            var loadedDim = loaded.ModelSpace.Elements.OfType<DimRadialLarge>().Single();
            Assert.Equal(-5, loadedDim.BendingPoint1.Y, 6);
            Assert.Equal(12, loadedDim.BendingPoint2.X, 6);
            Assert.Equal(-40, loadedDim.CenterPosition.Y, 6);
            Assert.Equal(50, loadedDim.ArcPoints[1].Y, 6);
            Assert.Equal(20, loadedDim.TextLocation.X, 6);
            var copy = (DimRadialLarge)dim.Clone();
            Assert.Equal((8.0, -5.0, 0.0), (copy.BendingPoint1.X, copy.BendingPoint1.Y, copy.ArcPoints[1].X));
            Assert.NotSame(dim.BendingPoint1, copy.BendingPoint1);
        }

        [Fact]
        public void Diameter_dimension_with_its_text_outside_the_circle_saved_in_a_drawing_is_still_hit_along_its_diameter()
        {
            var doc = NewDrawing();
            // As DIMDIAMETER builds it for a circle of radius 50 at (50,0) with the text picked at (150,0).
            var dim = doc.CreateObject<DimDiametric>(new Vector2(100, 0), new Vector2(0, 0), new Vector2(150, 0));
            dim.DimText = doc.CreateObject<LcText>();
            dim.LeaderLenth = 50;
            doc.ModelSpace.AddLcDim(dim);
            var path = Path.Combine(folder, "diameter.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false).ModelSpace.Elements.OfType<DimDiametric>().Single();

            Assert.True(loaded.IntersectWithBox(new Box2(20, -5, 30, 5).ToPolygon()));
        }

        [Fact]
        public void Diameter_dimension_of_an_arc_saved_in_a_drawing_loads_back_with_the_arc_ends()
        {
            var doc = NewDrawing();
            // As DIMDIAMETER builds it for an arc from (100,0) to (0,0) round (50,0).
            var dim = doc.CreateObject<DimDiametric>(new Vector2(50, 50), new Vector2(50, -50), new Vector2(50, 20));
            dim.DimText = doc.CreateObject<LcText>();
            dim.ArcPoints = new List<Vector2> { new Vector2(100, 0), new Vector2(0, 0) };
            doc.ModelSpace.AddLcDim(dim);
            var path = Path.Combine(folder, "diameter.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false).ModelSpace.Elements.OfType<DimDiametric>().Single();

            Assert.Equal(new[] { (100.0, 0.0), (0.0, 0.0) }, loaded.ArcPoints.Select(p => (p.X, p.Y)));
        }

        [Fact]
        public void North_arrow_copied_keeps_its_label_position()
        {
            var doc = NewDrawing();
            // As the north arrow command builds it.
            var compass = new DimCompass(new Vector2(100, 200), 90);
            compass.Initilize(doc);
            doc.ModelSpace.InsertElement(compass);

            var copy = (DimCompass)compass.Clone();

            Assert.Equal(compass.DimText.Location.Y, copy.DimText.Location.Y, 6);
            Assert.Equal(200, copy.Location.Y, 6);
        }

        [Fact]
        public void Leader_copied_keeps_its_path_and_arrow_settings()
        {
            var doc = NewDrawing();
            var leader = doc.CreateObject<DimArrow>();
            leader.DimPoints = new List<Vector2> { new Vector2(0, 0), new Vector2(10, 10), new Vector2(30, 10) };
            leader.ArrowSize = 5;

            var copy = (DimArrow)leader.Clone();

            Assert.Equal(30, copy.TextEndPoint.X, 6);
            Assert.Equal(("箭头", 5.0, "线尾"), (copy.ArrowStyle, copy.ArrowSize, copy.TextAlign));
        }

        [Fact]
        public void Metro_exit_point_is_made_at_the_given_point()
        {
            var point = new LcMetroBasePoint(new Vector2(5, 6));

            Assert.Equal(6, point.Point.Y, 6);
        }

        [Fact]
        public void Element_put_in_place_of_another_is_found_by_its_id()
        {
            var doc = NewDrawing();
            var first = doc.CreateObject<LcLine>();
            var second = doc.CreateObject<LcLine>();
            var elements = new ElementCollection { first };

            elements[0] = second;

            Assert.Same(second, elements[second.Id]);
            Assert.Null(elements[first.Id]);
        }

        [Fact]
        public void Point_index_at_a_drawing_scale_saved_in_a_drawing_loads_back_with_its_scale_and_numbers()
        {
            var doc = NewDrawing();
            // As the point-index command builds it, then set to a 1:50 drawing scale in its properties.
            var number = new LcText("1", doc.ActiveTextStyle.StyleName, 500, 1);
            var symbol = new LcText("-", doc.ActiveTextStyle.StyleName, 500, 1);
            var index = doc.CreateObject<DimPointIndex>(DimPointIndexType.Circle, new Vector2(0, 0), new Vector2(100, 0),
                new Vector2(1000, 1000), new Vector2(2000, 1000), "1", number, "-", symbol);
            doc.ModelSpace.InsertElement(index);
            index.DimScale = 50;
            var path = Path.Combine(folder, "index.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false).ModelSpace.Elements.OfType<DimPointIndex>().Single();

            Assert.Equal(50, loaded.DimScale);
            // The number sits in the middle of the first 500 wide cell, a quarter cell above the row.
            Assert.Equal((2250.0, 1125.0), (loaded.TextIndexNumber.Location.X, loaded.TextIndexNumber.Location.Y));
        }

        [Fact]
        public void Ordinate_dimension_moved_carries_its_defining_and_leader_points()
        {
            var doc = NewDrawing();
            var dim = doc.CreateObject<DimOrdinate>(true, new Vector2(100, 0), new Vector2(100, 50), new Vector2(100, 60), "");
            dim.DimText = doc.CreateObject<LcText>();
            doc.ModelSpace.AddLcDim(dim);

            dim.Translate(1000, 0);

            // Read as drawing reads them: the leader before the extension line.
            Assert.Equal((1100.0, 45.0), (dim.LeaderStart.X, dim.LeaderStart.Y));
            Assert.Equal((1100.0, 40.0), (dim.DefEnd.X, dim.DefEnd.Y));
            Assert.Equal(1100, dim.DefiningPoint.X, 6);
        }

        [Fact]
        public void Linear_dimension_with_one_extension_line_in_a_selection_window_is_not_inside_it()
        {
            var doc = NewDrawing();
            // As DIMLINEAR builds it from (0,0) and (1000,0) with the line picked at height 300.
            var dim = doc.CreateObject<DimRotated>(new Vector2(0, 0), new Vector2(1000, 0), new Vector2(1000, 300));
            dim.DimText = doc.CreateObject<LcText>();
            dim.TextLocation = (dim.DimStartPoint + dim.DimLinePoint) / 2;
            doc.ModelSpace.AddLcDim(dim);

            Assert.False(dim.IncludedByBox(new Box2(-100, -100, 100, 400).ToPolygon()));
            Assert.True(dim.IncludedByBox(new Box2(-100, -100, 1100, 400).ToPolygon()));
        }

        private static LcBlock Block(LcDocument doc, string name, LcElement element)
        {
            var block = doc.CreateObject<LcBlock>();
            block.Name = name;
            block.BasePoint = new Vector2();
            block.InsertElement(element);
            doc.Blocks.Add(block);
            return block;
        }

        [Fact]
        public void Line_of_a_block_reference_turned_45_degrees_is_found_by_a_box_around_it()
        {
            var doc = NewDrawing();
            var line = new LcLine(48, 3, 52, 3);
            var blockRef = new LcBlockRef(Block(doc, "Mark", line));
            doc.ModelSpace.InsertElement(blockRef);
            blockRef.Matrix = Matrix3.RotateInRadian(Math.PI / 4);
            // A 10 wide box around the line's middle, (50,3) turned by 45 degrees.
            var middle = blockRef.Matrix.MultiplyPoint(new Vector2(50, 3));

            var found = blockRef.GetChildElementsBybox(new Box2(null, null).SetFromCenterAndSize(middle, new Vector2(10, 10)));

            Assert.True(found.ContainsKey(line));
            var end = found[line].MultiplyPoint(line.End.Clone());
            Assert.Equal(middle.X + Math.Sqrt(2), end.X, 6);
            Assert.Equal(middle.Y + Math.Sqrt(2), end.Y, 6);
        }

        [Fact]
        public void Line_of_a_block_nested_in_a_turned_block_reference_is_placed_by_both_references()
        {
            var doc = NewDrawing();
            var line = new LcLine(0, 0, 10, 0);
            var inner = new LcBlockRef(Block(doc, "Mark", line));
            inner.InsertPoint = new Vector2(100, 0);
            var outer = new LcBlockRef(Block(doc, "Outer", inner));
            doc.ModelSpace.InsertElement(outer);
            outer.Matrix = Matrix3.RotateInRadian(Math.PI / 2);

            var found = outer.GetChildElementsBybox(new Box2(-5, 95, 5, 115));

            // The line runs from (100,0) to (110,0) in the outer block, so from (0,100) to (0,110) once turned.
            var start = found[line].MultiplyPoint(new Vector2(0, 0));
            Assert.Equal(0, start.X, 6);
            Assert.Equal(100, start.Y, 6);
        }

        [Fact]
        public void Copy_of_a_3d_dimension_is_put_in_a_drawing_and_deleted()
        {
            var doc = NewDrawing();
            var dim = doc.CreateObject<LcLinearDimension3>();
            dim.Curve = new Line3d(new Vector3(0, 0, 0), new Vector3(100, 0, 0));

            var copy = dim.Clone();
            doc.ModelSpace.InsertElement(copy);

            Assert.Contains(copy, doc.ModelSpace.Elements);
            Assert.True(doc.ModelSpace.RemoveElement(copy));
        }

        [Fact]
        public void Element_put_in_a_group_is_reported_by_the_group()
        {
            var doc = NewDrawing();
            var group = doc.CreateObject<LcGroup>();
            doc.ModelSpace.InsertElement(group);
            var changes = new List<ObjectChangeType>();
            group.ObjectChangedAfter += (sender, e) => changes.Add(e.Type);

            var quiet = doc.CreateObject<LcLine>();
            quiet.IsFireChangedEvent = false;

            group.InsertElement(new LcLine(0, 0, 1, 1));
            group.InsertElement(quiet);

            Assert.Equal(new[] { ObjectChangeType.Insert, ObjectChangeType.Insert }, changes.ToArray());
        }

        [Fact]
        public void Model_curve_copied_keeps_its_curve()
        {
            var doc = NewDrawing();
            var curve = doc.CreateObject<LcCurve3d>();
            curve.Curve3d = new Line3d(new Vector3(0, 0, 0), new Vector3(10, 0, 0));

            var copy = (LcCurve3d)curve.Clone();

            Assert.Equal(10, ((Line3d)copy.Curve3d).End.X, 6);
            Assert.NotSame(curve.Curve3d, copy.Curve3d);
        }

        [Fact]
        public void Elevation_mark_with_a_base_line_copied_or_saved_in_a_drawing_keeps_its_base_line()
        {
            var doc = NewDrawing();
            // As the elevation command builds it with its base line option on.
            var mark = doc.CreateObject<LcDimElevation>();
            mark.TextStyleName = doc.ActiveTextStyle.StyleName;
            mark.Accuracy = "0.000";
            mark.TextHeight = 130;
            mark.MarkInsertPoint = new Vector2(0, 0);
            mark.TextInsertPoint = new Vector2(0, 0);
            mark.SecondPoint = new Vector2(1000, 1000);
            mark.MarkTextContent = "3.000";
            mark.IsHasBaseLine = true;
            mark.SetGripPiont(new Vector2(-300, 300), null, new Vector2(0, 300), new Vector2(300, 300));
            doc.ModelSpace.InsertElement(mark);
            var path = Path.Combine(folder, "elevation.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false).ModelSpace.Elements.OfType<LcDimElevation>().Single();

            Assert.True(loaded.IsHasBaseLine);
            Assert.True(((LcDimElevation)mark.Clone()).IsHasBaseLine);
        }

        [Fact]
        public void Section_made_from_its_segments_is_inside_a_window_only_when_the_window_encloses_it()
        {
            var square = new List<Curve2d> { new Line2d(new Vector2(0, 0), new Vector2(100, 0)), new Line2d(new Vector2(100, 0), new Vector2(100, 100)),
                new Line2d(new Vector2(100, 100), new Vector2(0, 100)), new Line2d(new Vector2(0, 100), new Vector2(0, 0)) };
            var section = new LcSection(true, square);

            Assert.True(section.IncludedByBox(new Box2(-10, -10, 110, 110).ToPolygon()));
            Assert.False(section.IncludedByBox(new Box2(-10, -10, 50, 110).ToPolygon()));
        }

        [Fact]
        public void Solid_moved_after_a_hit_test_is_hit_at_its_new_place()
        {
            var solid = new LcSolid(new Vector2(0, 0), new Vector2(10, 0), new Vector2(0, 10), new Vector2(10, 10));
            Assert.True(solid.IntersectWithBox(new Box2(5, -5, 15, 5).ToPolygon()));

            solid.Translate(100, 0);

            Assert.True(solid.IntersectWithBox(new Box2(105, -5, 115, 5).ToPolygon()));
            Assert.False(solid.IntersectWithBox(new Box2(5, -5, 15, 5).ToPolygon()));
        }

        [Fact]
        public void Rectangle_in_a_turned_block_is_bounded_by_all_its_turned_corners()
        {
            var doc = NewDrawing();
            var rect = doc.CreateObject<LcRec2d>();
            rect.Min = new Vector2(0, 0);
            rect.Max = new Vector2(200, 100);
            var plane = new LcWorkPlane3d { Bound = new Rect2d(new Vector2(0, 0), new Vector2(200, 100)) };
            var turn = Matrix3.RotateInRadian(Math.PI / 2, new Vector2(0, 0));

            foreach (var box in new[] { rect.GetBoundingBox(turn), plane.GetBoundingBox(turn) })
            {
                Assert.Equal((-100.0, 0.0), (Math.Round(box.Min.X, 6), Math.Round(box.Min.Y, 6)));
                Assert.Equal((0.0, 200.0), (Math.Round(box.Max.X, 6), Math.Round(box.Max.Y, 6)));
            }
        }

        [Fact]
        public void Rectangle_given_a_colour_keeps_it()
        {
            var doc = NewDrawing();
            var rect = doc.CreateObject<LcRec2d>();

            rect.Color = "1";

            Assert.Equal("1", rect.Color);
        }

        [Fact]
        public void Text_copied_after_a_mirror_keeps_its_backward_and_upside_down_flags()
        {
            var doc = NewDrawing();
            var text = new LcText("AB", doc.ActiveTextStyle.StyleName, 10, 1);
            text.Initilize(doc);
            text.IsBackward = true;
            text.IsUpsideDown = true;

            var copy = (LcText)text.Clone();

            Assert.True(copy.IsBackward);
            Assert.True(copy.IsUpsideDown);
        }

        [Fact]
        public void Radius_dimension_scaled_by_separate_x_and_y_factors_moves_its_points()
        {
            var doc = NewDrawing();
            // As DIMRADIUS builds it on a circle of radius 100 about (100,100).
            var dim = doc.CreateObject<DimRadial>(new Vector2(100, 100), new Vector2(200, 100), new Vector2(300, 100));
            dim.DimText = doc.CreateObject<LcText>();
            doc.ModelSpace.AddLcDim(dim);

            // As a dynamic block's scale action with X and Y factors scales the elements it drives.
            dim.Scale(new Vector2(0, 0), new Vector2(2, 3));

            Assert.Equal((200.0, 300.0), (dim.Center.X, dim.Center.Y));
            Assert.Equal((400.0, 300.0), (dim.ChordPoint.X, dim.ChordPoint.Y));
        }

        [Fact]
        public void Block_cloned_keeps_its_name_base_point_and_description()
        {
            var doc = NewDrawing();
            var block = doc.CreateObject<LcBlock>();
            block.Name = "Door";
            block.BasePoint = new Vector2(5, 0);
            block.Description = "single leaf";
            block.InsertElement(new LcLine(0, 0, 0, 100));

            var copy = block.Clone();

            Assert.Equal(("Door", 5.0, "single leaf"), (copy.Name, copy.BasePoint.X, copy.Description));
            Assert.Single(copy.Elements);
        }

        [Fact]
        public void Buildings_cloned_keep_each_building_and_its_name()
        {
            var doc = NewDrawing();
            foreach (var name in new[] { "A", "B" })
            {
                var building = doc.CreateObject<LcBuilding>();
                building.Name = name;
                doc.Buildings.Add(building);
            }

            var copy = doc.Buildings.Clone();

            Assert.Equal(new[] { "A", "B" }, copy.Select(b => b.Name));
        }

        [Fact]
        public void Line_type_pattern_keeps_a_short_last_dash_or_gap()
        {
            var lineType = new LcLineTypeCommonDefinition("*BORDER1,__ . __", "A,1,-1");

            Assert.Equal(new[] { "1", "-1" }, lineType.Descriptors);
        }

        [Fact]
        public void Hatch_pattern_file_ending_in_a_blank_line_keeps_its_last_pattern()
        {
            var path = Path.Combine(folder, "site.pat");
            File.WriteAllText(path, "*BRICK,Brick\n0, 0,0, 0,6\n*ANSI31,Iron\n45, 0,0, 0,3.175\n\n");

            var patterns = new HatchPatternParser().ParseFile(path);

            Assert.Equal(new[] { "BRICK", "ANSI31" }, patterns.Select(p => p.PatternName));
        }

        private sealed class UnsavableLine : LcLine
        {
            public UnsavableLine() : base(new Vector2(0, 0), new Vector2(1, 0)) { }

            public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
            {
                throw new InvalidOperationException("cannot be written");
            }
        }

        [Fact]
        public void Element_that_fails_to_save_is_reported_and_the_rest_of_the_drawing_still_loads()
        {
            var doc = NewDrawing();
            doc.ModelSpace.InsertElement(new UnsavableLine());
            doc.ModelSpace.AddCircle(new Vector2(1, 1), 3);
            var path = Path.Combine(folder, "partial.ldwg");

            Assert.True(SaveManager.Save(doc, path));
            var issue = Assert.Single(SaveManager.LastSerializationIssues);
            Assert.Equal("ModelSpace", issue.Section);
            Assert.Equal(0, issue.Index);
            Assert.Equal("cannot be written", issue.Message);

            var loaded = LoadManager.Load(path, false, false);
            Assert.Empty(loaded.ModelSpace.Elements.OfType<LcLine>());
            Assert.Equal(3, loaded.ModelSpace.Elements.OfType<LcCircle>().Single().Radius, 6);
        }

        [Fact]
        public void Axis_grid_saved_loads_back_with_its_axis_lines()
        {
            var doc = NewDrawing();
            doc.ModelSpace.InsertElement(new LcAxisLine(new Vector2(0, 0), new Vector2(0, 60)));
            var path = Path.Combine(folder, "grid.json");

            Assert.True(SaveManager.SaveAxis(doc, path));

            var axis = Assert.Single(LoadManager.LoadAxis(path).ModelSpace.Elements.OfType<LcAxisLine>());
            Assert.Equal(60, axis.End.Y, 6);
        }

        [Fact]
        public void List_of_self_converting_values_saved_in_a_dictionary_reads_back()
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Points", new List<IConvertDictionary> { new ParamVector("1", "2", "3") });

            var point = Assert.Single(dict.GetObjects<List<ParamVector>, ParamVector>("Points"));
            Assert.Equal("2", point.Y);
        }

        [Fact]
        public void Clockwise_arc_given_a_new_radius_keeps_its_start_direction_and_sweep()
        {
            // Quarter arc from (0,10) clockwise to (10,0) about the origin.
            var arc = new Arc2d(Math.PI / 2, 0, new Vector2(0, 0), 10, true);
            var param = new ParamPolyLineCArr();
            param.Curves.Add(new ParamPLineArc { Radius = "20", Clockwise = true });

            param.Execute(new ParamExecutor(), arc);

            Assert.Equal(0, arc.Startp.X, 6);
            Assert.Equal(10, arc.Startp.Y, 6);
            Assert.Equal(20, arc.Endp.X, 6);
            Assert.Equal(-10, arc.Endp.Y, 6);
        }

        [Fact]
        public void Component_formula_parameter_drives_the_size_of_its_geometry()
        {
            var definition = new GeneralComponentDefinition { Name = "Plate" };
            definition.PropertyDefs2.Add(new ParameterDefinition { Name = "W", DataType = StorageType.Double, Value = 10.0 });
            definition.PropertyDefs2.Add(new ParameterDefinition { Name = "L", DataType = StorageType.Double, Formula = "W*2", Value = 0.0 });
            var geometry = LcDocument.Create();
            var label = new LcText("L", geometry.ActiveTextStyle.StyleName, 1, 1);
            geometry.ModelSpace.InsertElement(label);
            label.BindParams(LcText.PN_Height, "L/10");
            var instanceValues = new LcParameterSet(definition.PropertyDefs2);
            instanceValues["W"] = 40.0;

            ParamExecutor.ApplyComponentInstanceParameters(geometry, definition, instanceValues);

            Assert.Equal(80.0, Convert.ToDouble(geometry.GlobalDef["L"].Value), 6);
            Assert.Equal(8, label.Height, 6);
        }

        [Fact]
        public void Component_with_no_solid_shape_gives_no_solids()
        {
            var definition = new GeneralComponentDefinition { Name = "Sign" };
            var instance = new GeneralComponentInstance(definition);

            Assert.Null(instance.GetSolids());
        }

        [Fact]
        public void Arc_or_circle_whose_radius_formula_fails_keeps_its_centre()
        {
            var arc = Arc2d.CreatePCE(new Vector2(5, 0), new Vector2(0, 0), new Vector2(0, 5));
            var circle = new Circle2d(new Vector2(0, 0), 5);
            var centreAt10 = new ParamVector { X = "10", Y = "0" };

            Assert.ThrowsAny<Exception>(() => new ParamArcCRAA { Center = centreAt10, Radius = "Missing*2" }.Execute(new ParamExecutor(), arc));
            Assert.ThrowsAny<Exception>(() => new ParamCircle { Center = centreAt10, Radius = "Missing*2" }.Execute(new ParamExecutor(), circle));

            Assert.Equal((0.0, 5.0), (arc.Center.X, arc.Startp.X));
            Assert.Equal(0, circle.Center.X, 6);
        }

        [Fact]
        public void Clockwise_arc_given_a_new_centre_keeps_its_sweep()
        {
            var arc = Arc2d.CreatePCE(new Vector2(5, 0), new Vector2(0, 0), new Vector2(0, 5), true);

            new ParamArcCRAA { Center = new ParamVector { X = "10", Y = "0" } }.Execute(new ParamExecutor(), arc);

            Assert.True(arc.IsClockwise);
            Assert.Equal(15, arc.Startp.X, 6);
            Assert.Equal(10, arc.Endp.X, 6);
        }

        [Fact]
        public void Blend_parameters_read_back_through_the_solid_parameter_base_keep_their_height()
        {
            var saved = new AlbeDor.Core.Params.Solid3d.ParamBlend { BotProfile = new ParamProfile(), TopProfile = new ParamProfile(), Depth = "H*2" };
            ParamSolid loaded = new AlbeDor.Core.Params.Solid3d.ParamBlend();

            loaded.FromDictionary(saved.ToDictionary());

            Assert.Equal("H*2", ((AlbeDor.Core.Params.Solid3d.ParamBlend)loaded).Depth);
        }

        [Fact]
        public void Mass_copied_is_a_mass_with_its_height()
        {
            var outline = new Polyline2d { Curve2ds = Rect2d.TPRectang(new Vector2(0, 0), new Vector2(100, 50)) };
            var mass = new LcMass(outline, new LcMassDef()) { Height = 3000 };

            var copy = Assert.IsType<LcMass>(mass.Clone());

            Assert.Equal(3000, copy.Height, 6);
        }

        [Fact]
        public void Layout_viewport_copied_after_a_move_clips_where_it_stands_and_is_not_inside_a_window_it_only_crosses()
        {
            var doc = NewDrawing();
            var viewport = doc.CreateObject<LcPViewport>();
            viewport.Move(new Vector2(0, 0), new Vector2(5000, 0));

            var copy = (LcPViewport)viewport.Clone();

            // The default outline is 1200 square about the origin, so after the move it spans 4400..5600.
            var clip = copy.ClipRegion.Region.ComputeBoundingBox();
            Assert.Equal((4400.0, 5600.0), (clip.Min.X, clip.Max.X));
            Assert.False(viewport.IncludedByBox(new Box2(4000, -1000, 5000, 1000).ToPolygon()));
            Assert.True(viewport.IncludedByBox(new Box2(4000, -1000, 6000, 1000).ToPolygon()));
        }

        private static DriveModel TwoPlanes(params (string id, string value)[] dimensions)
        {
            var model = new DriveModel { GraphId = "g" };
            model.Nodes.Add(new DriveNode { NodeId = "A", Kind = DriveNodeKind.ReferencePlane, Data = new Dictionary<string, string> { ["NormalX"] = "1", ["OriginX"] = "0", ["IsFixed"] = "true" } });
            model.Nodes.Add(new DriveNode { NodeId = "B", Kind = DriveNodeKind.ReferencePlane, Data = new Dictionary<string, string> { ["NormalX"] = "1", ["OriginX"] = "100" } });
            model.Nodes.Add(new DriveNode { NodeId = "Parameter:Width", Kind = DriveNodeKind.Parameter, Name = "Width", Data = new Dictionary<string, string> { ["Value"] = "100" } });
            foreach (var (id, value) in dimensions)
            {
                model.Nodes.Add(new DriveNode { NodeId = id, Kind = DriveNodeKind.LabeledDimension, Data = new Dictionary<string, string> { ["RefNodeIds"] = "A,B", ["Value"] = value } });
            }
            model.Edges.Add(new DriveEdge { EdgeId = "e1", Kind = DriveEdgeKind.DimensionLabel, FromNodeId = "Parameter:Width", ToNodeId = dimensions[0].id });
            return model;
        }

        [Fact]
        public void Drive_graph_moves_the_driven_plane_to_the_dimension_value()
        {
            var result = new DriveModelExecutor(NewDrawing()).Execute(TwoPlanes(("D", "100")), new Dictionary<string, object> { ["Width"] = 250.0 });

            Assert.True(result.Success);
            Assert.Equal(0, result.ResolvedPlanePositions["A"], 6);
            Assert.Equal(250, result.ResolvedPlanePositions["B"], 6);
        }

        [Fact]
        public void Conflicting_dimension_is_reported_and_the_run_fails()
        {
            var result = new DriveModelExecutor(NewDrawing()).Execute(TwoPlanes(("D", "100"), ("D2", "300")), new Dictionary<string, object> { ["Width"] = 250.0 });

            Assert.False(result.Success);
            Assert.Contains(result.Diagnostics, d => d.StartsWith("[Error] Overconstrained", StringComparison.Ordinal));
            Assert.False(result.ResolvedPlanePositions.ContainsKey("B"));
        }

        // The sketch solver is internal; these cases reach it by reflection.
        private static (bool ok, Dictionary<string, Vector3> points) SolveSketch(params (string kind, string basePoint, string point, double value)[] rules)
        {
            var core = typeof(ParamVector).Assembly;
            object Make(string name) => Activator.CreateInstance(core.GetType("AlbeDor.Core." + name, true), true);
            void Set(object o, string name, object value) => o.GetType().GetProperty(name).SetValue(o, value);
            object Get(object o, string name) => o.GetType().GetProperty(name).GetValue(o);
            var input = Make("SketchSolveInput");
            var dofs = (System.Collections.IDictionary)Get(input, "PointDofs");
            foreach (var (key, x) in new[] { ("A", 0.0), ("B", 1.0), ("C", 2.0), ("D", 3.0) })
            {
                var dof = Make("SketchPointDofSolveState");
                Set(dof, "DofKey", key);
                Set(dof, "Position", new Vector3(x, x, 0));
                dofs[key] = dof;
            }
            var constraints = (System.Collections.IList)Get(input, "Constraints");
            foreach (var (kind, basePoint, point, value) in rules)
            {
                var rule = Make("SketchConstraintSolveState");
                Set(rule, "ConstraintKey", kind + ":" + point);
                Set(rule, "ConstraintKind", Enum.Parse(core.GetType("AlbeDor.Core.SketchConstraintKind", true), kind));
                Set(rule, "PointDofKeys", basePoint == null ? new List<string> { "D", point } : new List<string> { point });
                Set(rule, "BasePointDofKey", basePoint);
                Set(rule, "TargetValue", basePoint == null ? (double?)null : value);
                constraints.Add(rule);
            }
            var solver = Make("SketchConstraintSolver");
            var result = solver.GetType().GetMethod("Solve").Invoke(solver, new[] { input });
            return ((bool)Get(result, "Succeeded"), (Dictionary<string, Vector3>)Get(result, "PointDofPositions"));
        }

        [Fact]
        public void Sketch_with_chained_distances_listed_last_first_is_solved()
        {
            var (ok, points) = SolveSketch(("DistanceX", "B", "C", 3), ("DistanceX", "A", "B", 5));

            Assert.True(ok);
            Assert.Equal(5, points["B"].X, 6);
            Assert.Equal(8, points["C"].X, 6);
        }

        [Fact]
        public void Sketch_with_an_equality_listed_before_the_distance_that_pins_its_point_is_solved()
        {
            // Horizontal (D, C) comes first, then C is set 5 above A.
            var (ok, points) = SolveSketch(("Horizontal", null, "C", 0), ("DistanceY", "A", "C", 5));

            Assert.True(ok);
            Assert.Equal(5, points["C"].Y, 6);
            Assert.Equal(5, points["D"].Y, 6);
        }

        [Fact]
        public void Drive_template_projected_again_keeps_one_relation_per_sketch()
        {
            var template = new DriveGraphTemplate { GraphId = "g" };
            template.Nodes.Add(new DriveNodeTemplate { NodeId = "h", NodeType = DriveNodeType.SketchHost, SourceKey = "host" });
            template.Nodes.Add(new DriveNodeTemplate { NodeId = "w", NodeType = DriveNodeType.GeometryHost, SourceKey = "wall" });
            template.Sketches.Add(new SketchTemplate { SketchId = "s", SketchHostKey = "host", GeometryHostKey = "wall" });
            var store = new DocumentDriveGraphStore();

            store.UpsertTemplateProjection(template);
            store.UpsertTemplateProjection(template);

            Assert.Single(store.Relations, r => r.RelationId == "rel:g:sketch:s");
        }

        [Fact]
        public void Xref_is_attached_from_a_saved_drawing_and_detached()
        {
            var source = NewDrawing();
            source.ModelSpace.AddLine(new Vector2(0, 0), new Vector2(10, 0));
            var path = Path.Combine(folder, "site.ldwg");
            Assert.True(SaveManager.Save(source, path));

            var doc = NewDrawing();
            var xref = doc.AttachXref(path, false);

            Assert.Equal(XrefStatus.Resolved, xref.xrefStatus);
            Assert.Contains(xref, doc.Xrefs);
            Assert.Single(xref.XrefDoc.ModelSpace.Elements.OfType<LcLine>());

            doc.DetachXref(xref);
            Assert.DoesNotContain(xref, doc.Xrefs);
        }

        [Fact]
        public void Xref_with_a_defpoints_layer_adds_that_layer_once()
        {
            var source = NewDrawing();
            var defpoints = source.CreateObject<LcLayer>();
            defpoints.Name = "Defpoints";
            defpoints.SetLineType(source.LineTypes["Continuous"]);
            source.Layers.Add(defpoints);
            source.ModelSpace.AddLine(new Vector2(0, 0), new Vector2(10, 0));
            var path = Path.Combine(folder, "dims.ldwg");
            Assert.True(SaveManager.Save(source, path));

            var doc = NewDrawing();
            doc.AttachXref(path, false);

            Assert.Single(doc.Layers, l => l.IsDefpoints);
        }

        [Fact]
        public void Component_file_that_fails_to_load_is_reported_and_the_rest_of_its_library_is_read()
        {
            string lib = Path.Combine(Path.GetDirectoryName(typeof(ComponentDefinitionManager).Assembly.Location),
                ComponentDefinitionManager.ComLibRootName, "TestLib_" + Guid.NewGuid().ToString("N"));
            string subCategory = Path.Combine(lib, "建筑", "Door", "SingleDoor");
            Directory.CreateDirectory(subCategory);
            File.WriteAllText(Path.Combine(subCategory, "door.lcpt"), "{\"Uuid\":\"door-lib-1\",\"Name\":\"Door\"}");
            File.WriteAllText(Path.Combine(subCategory, "broken.lcpt"), "{\"Uuid\":");
            // A definition of no known category takes the default one of this namespace (as the host's category config gives it).
            string nsPath = Path.Combine(folder, "ns.json");
            File.WriteAllText(nsPath, "{\"Name\":\"建筑施工图设计\",\"DisplayName\":\"\",\"Description\":\"\",\"Categories\":[],\"MajorInfos\":[]}");
            LcCategoryManager.LoadConfig(nsPath);
            try
            {
                ComponentDefinitionManager.RefreshLocalComponentIndex(true);

                Assert.Contains("broken.lcpt", ComponentDefinitionManager.GetComponentLoadFailures());
                var def = Assert.Single(ComponentDefinitionManager.GetAllLibraryDefs()[Path.GetFileName(lib)]);
                Assert.Equal("door-lib-1", def.Uuid);
                Assert.Same(def, ComponentDefinitionManager.Get("door-lib-1"));
            }
            finally
            {
                Directory.Delete(lib, true);
            }
        }

        [Fact]
        public void Round_ended_line_copied_keeps_its_own_segments()
        {
            var doc = NewDrawing();
            var line = doc.CreateObject<LcRoLine>();
            line.Segments = new List<LcRoLine.RolineSegment> { new LcRoLine.RolineSegment { Start = new Vector2(0, 0), End = new Vector2(10, 0), Second = new Vector2(5, 2) } };

            var copy = (LcRoLine)line.Clone();
            copy.Segments.Add(new LcRoLine.RolineSegment { Start = new Vector2(10, 0), End = new Vector2(20, 0), Second = new Vector2(15, 2) });
            copy.Segments[0].End.X = 8;

            Assert.Single(line.Segments);
            Assert.Equal(10, line.Segments[0].End.X, 6);
        }

        [Fact]
        public void Vertical_opening_written_and_read_back_stays_vertical()
        {
            var doc = NewDrawing();
            var opening = new LcVoidElement(new LcVoidElementDef());
            opening.Initilize(doc);
            var outline = new Polyline2d();
            outline.Curve2ds.Add(new Line2d(new Vector2(0, 0), new Vector2(100, 0)));
            outline.Curve2ds.Add(new Line2d(new Vector2(100, 0), new Vector2(100, 50)));
            outline.Curve2ds.Add(new Line2d(new Vector2(100, 50), new Vector2(0, 0)));
            opening.Outloop = outline;
            opening.WorkPlane = new WorkPlane();
            opening.VoidType = VoidTypeEnum.Vertical;
            opening.Height = 300;

            var read = new LcVoidElement(new LcVoidElementDef());
            read.FromDictionary(opening.ToDictionary());

            Assert.Equal(VoidTypeEnum.Vertical, read.VoidType);
            Assert.Equal(300, read.Height, 6);
        }

        [Fact]
        public void Built_in_work_plane_cloned_keeps_its_name()
        {
            var plane = LcWorkPlane3d.GetXZBasePLane();

            var copy = (LcWorkPlane3d)plane.Clone();

            Assert.Equal(LcWorkPlane3d.BASE_WP_NAME_XZ, copy.Name);
        }

        [Fact]
        public void Line_type_given_a_new_dash_length_reports_and_saves_the_new_pattern()
        {
            var lineType = new LcLineType(new LcLineTypeCommonDefinition("CENTER2", "____ _ ____", 0, new[] { .5, -.25 }));

            lineType.SetDashLengthAt(0, 1);

            Assert.Equal(1.25, lineType.PatternLength, 6);
            Assert.Contains("A,1.0,-.25", lineType.ToDictionary().GetString("Definition"));
        }

        [Fact]
        public void Hatch_style_asked_for_a_material_name_not_listed_is_a_hatch_style_name()
        {
            var saved = MaterialInfo2dManager.MaterialInfo2Ds;
            MaterialInfo2dManager.MaterialInfo2Ds = new List<MaterialInfo2d>
            {
                new MaterialInfo2d { Uuid = "mat-1", MaterialName = "Concrete", ScaleHatchInfos = new List<ScaleHatchInfo> { new ScaleHatchInfo("1:100", "AR-CONC", "Hatch") } },
            };
            try
            {
                Assert.Equal("AR-CONC", MaterialInfo2dManager.GetHatchStyleByName("Glass", 100));
            }
            finally
            {
                MaterialInfo2dManager.MaterialInfo2Ds = saved;
            }
        }

        [Fact]
        public void Polar_array_parameters_copied_and_given_a_new_centre_leave_the_original_centre_until_set()
        {
            var provider = new ArrayParameterProvider(new LcArrayPolar());
            var copy = (ArrayParameterProvider)provider.Clone();
            var centre = System.ComponentModel.TypeDescriptor.GetProperties(copy.ParamArray)["CenterPoint"];

            ((ParamVector)centre.GetValue(copy.ParamArray)).X = "500";

            Assert.Null(((ParamVector)centre.GetValue(provider.ParamArray)).X);
            Assert.False(provider.Set(copy));
            Assert.Equal("500", ((ParamVector)centre.GetValue(provider.ParamArray)).X);
        }

        [Fact]
        public void Polar_array_with_a_fractional_angle_keeps_it_when_its_parameters_run()
        {
            var doc = NewDrawing();
            var block = new LcBlock();
            block.Elements.Add(new LcLine(0, 0, 10, 0));
            block.BasePoint = Vector2.Zero;
            var array = doc.CreateObject<LcArrayPolar>();
            array.BaseLcBlock = block;
            array.BasePoint = new Vector2(100, 0);
            array.PolarNumber = 16;
            array.PolarUnitAngle = 22.5;
            array.CenterPoint = new Vector2(0, 0);
            array.ResAllElements();
            doc.ModelSpace.InsertElement(array);
            array.ParameterProvider = new ArrayParameterProvider(array);

            array.ExcuteParam(new ParamExecutor());

            Assert.Equal(22.5, array.PolarUnitAngle, 6);
        }

        [Fact]
        public void Linear_continuous_3d_dimension_saved_in_a_drawing_loads_back_as_that_dimension()
        {
            var doc = NewDrawing();
            var dim = doc.CreateObject<LcDimLineArray3>();
            dim.Curve = new Line3d(new Vector3(0, 0, 0), new Vector3(100, 0, 0));
            dim.Distance = 300;
            doc.ModelSpace.InsertElement(dim);
            var path = Path.Combine(folder, "dims3.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false);

            var loadedDim = Assert.Single(loaded.ModelSpace.Elements.OfType<LcDimLineArray3>());
            Assert.Equal(300, loadedDim.Distance, 6);
        }

        [Fact]
        public void Elements_picked_by_id_leave_out_an_id_not_in_the_collection()
        {
            var line = new LcLine(0, 0, 1, 1) { Id = 5 };
            var elements = new ElementCollection { line };

            var picked = elements.GetElementCollectionById(new double[] { 5, 6 });

            Assert.Same(line, Assert.Single(picked));
        }

        [Fact]
        public void Table_with_a_merge_over_a_taller_row_loads_back_with_the_merged_text_in_the_middle()
        {
            var doc = NewDrawing();
            var table = new LcTable(new Vector2(), "Doors", 3, 3, 10, 20);
            table.SetRowHeight(1, 15);
            table.MergeCell(0, 0, 1, 0);
            table.Cells[0, 0].SetString("D1");
            doc.ModelSpace.InsertElement(table);
            var path = Path.Combine(folder, "table.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false);

            var merged = Assert.IsType<LcMergedCell>(loaded.ModelSpace.Elements.OfType<LcTable>().Single().Cells[0, 0]);
            Assert.Equal(25, merged.Height, 6);
            Assert.Equal(-12.5, merged.Text.Location.Y, 6);
        }

        [Fact]
        public void Chain_dimension_gap_with_a_typed_and_moved_label_split_in_two_labels_each_half()
        {
            var doc = NewDrawing();
            var dim = doc.CreateObject<DimPointByPoint>(new List<Vector2> { new Vector2(0, 0), new Vector2(1000, 0) }, new Vector2(0, 500), doc);
            dim.ResetTextsLocation();
            dim.UpdateDimTextString(0, "Gap");
            dim.UpdateDimTextLocation(0, new Vector2(2000, 2000));

            dim.AverageInterval(0, 2);

            Assert.Equal(new[] { "500", "500" }, dim.DimTexts.Select(t => t.TextString));
            Assert.Equal(250, dim.DimTexts[0].Location.X, 6);
            Assert.Equal(750, dim.DimTexts[1].Location.X, 6);
        }

        [Fact]
        public void Chain_dimension_point_put_in_a_moved_label_gap_and_in_a_typed_label_gap_measures_only_the_default_texts()
        {
            var doc = NewDrawing();
            var dim = doc.CreateObject<DimPointByPoint>(new List<Vector2> { new Vector2(0, 0), new Vector2(1000, 0), new Vector2(2000, 0) }, new Vector2(0, 500), doc);
            dim.UpdateDimTextLocation(0, new Vector2(500, 2000));
            dim.UpdateDimTextString(1, "Gap");

            dim.Create(new Vector2(400, 0));
            dim.Create(new Vector2(1400, 0));

            Assert.Equal(new[] { "400", "600", "Gap", "600" }, dim.DimTexts.Select(t => t.TextString));
            Assert.Equal(2000, dim.DimTexts[0].Location.Y, 6);
        }

        [Fact]
        public void Axis_dimension_given_a_new_bubble_radius_after_it_was_drawn_draws_and_is_hit_at_the_new_circles()
        {
            var doc = NewDrawing();
            // As the axis dimension command builds it: two axes, bubbles 4 units round at scale 100, below and above.
            var dim = doc.CreateObject<DimAxis>(new List<(Vector2, Vector2)> { (new Vector2(0, 0), new Vector2(0, 10000)), (new Vector2(6000, 0), new Vector2(6000, 10000)) },
                new List<(bool, bool)> { (true, true), (true, true) }, new List<string> { "1", "2" }, new Vector2(0, -10), new Vector2(0, 10010), 4.0);
            dim.GetCurves();
            Assert.False(dim.IntersectWithBox(new Box2(-50, -5650, 50, -5550).ToPolygon()));

            dim.Radius = 8;

            Assert.All(dim.GetCurves().OfType<Circle2d>(), c => Assert.Equal(800, c.Radius, 6));
            Assert.True(dim.IntersectWithBox(new Box2(-50, -5650, 50, -5550).ToPolygon()));
        }

        [Fact]
        public void Axis_dimension_in_a_drawing_given_a_new_scale_is_bounded_by_its_moved_bubbles()
        {
            var doc = NewDrawing();
            var dim = doc.CreateObject<DimAxis>(new List<(Vector2, Vector2)> { (new Vector2(0, 0), new Vector2(0, 10000)), (new Vector2(6000, 0), new Vector2(6000, 10000)) },
                new List<(bool, bool)> { (true, true), (true, true) }, new List<string> { "1", "2" }, new Vector2(0, -10), new Vector2(0, 10010), 4.0);
            doc.ModelSpace.InsertElement(dim);

            dim.DimScale = 200;

            // The lower bubbles now sit (40 + 4) * 200 below their axes and are 4 * 200 round.
            Assert.Equal(-8800 - 800, dim.BoundingBox.Min.Y, 6);
        }

        [Fact]
        public void Dimension_style_saved_in_a_drawing_loads_back_with_its_prefix_suffix_rounding_and_separator()
        {
            var doc = NewDrawing();
            var style = doc.DimStyles["ISO-25"];
            style.Prefix = "L=";
            style.Suffix = "mm";
            style.Round = 5;
            style.Separator = '.';
            var path = Path.Combine(folder, "dimstyle.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false).DimStyles["ISO-25"];

            Assert.Equal("L=", loaded.Prefix);
            Assert.Equal("mm", loaded.Suffix);
            Assert.Equal(5, loaded.Round, 6);
            Assert.Equal('.', loaded.Separator);
        }

        [Fact]
        public void Linear_3d_size_and_measuring_line_saved_in_a_drawing_load_back_with_their_placement()
        {
            var doc = NewDrawing();
            var size = doc.CreateObject<LcLinearSize3d>();
            size.Start = new Vector3(0, 0, 0);
            size.End = new Vector3(100, 0, 0);
            size.TextPos = new Vector3(50, 10, 0);
            size.Text = "100";
            size.Transform3d = new Transform3d(position: new Vector3(0, 0, 300));
            doc.ModelSpace.InsertElement(size);
            var line = doc.CreateObject<LcMeasuringLine3d>();
            line.Start = new Vector3(0, 0, 0);
            line.End = new Vector3(0, 100, 0);
            line.Transform3d = new Transform3d(position: new Vector3(0, 0, 200));
            doc.ModelSpace.InsertElement(line);
            var path = Path.Combine(folder, "size3d.ldwg");
            Assert.True(SaveManager.Save(doc, path));

            var loaded = LoadManager.Load(path, false, false);

            var loadedSize = Assert.Single(loaded.ModelSpace.Elements.OfType<LcLinearSize3d>());
            Assert.NotNull(loadedSize.Transform3d);
            Assert.Equal(300, loadedSize.Transform3d.Position.Z, 6);
            var loadedLine = Assert.Single(loaded.ModelSpace.Elements.OfType<LcMeasuringLine3d>());
            Assert.NotNull(loadedLine.Transform3d);
            Assert.Equal(200, loadedLine.Transform3d.Position.Z, 6);
        }

        [Fact]
        public void Door_window_table_loaded_from_a_drawing_takes_a_new_code_row()
        {
            var doc = NewDrawing();
            var building = doc.CreateObject<LcBuilding>();
            building.Name = "A";
            doc.Buildings.Add(building);
            var codes = new DoorWindowCodeCollection
            {
                new DoorWindowCode { Code = "M1", Type = "Door", Width = 900, Height = 2100, AllStats = new Dictionary<string, int> { { "1F", 2 } } },
            };
            var levels = new List<List<string>> { new List<string> { "1F" } };
            doc.ModelSpace.InsertElement(new LcDoorWindowTable(new Vector2(), building, codes, levels, doc));
            var path = Path.Combine(folder, "doors.ldwg");
            Assert.True(SaveManager.Save(doc, path));
            var table = LoadManager.Load(path, false, false).ModelSpace.Elements.OfType<LcDoorWindowTable>().Single();

            var window = new DoorWindowCode { Code = "C1", Type = "Window", Width = 1500, Height = 1200, AllStats = new Dictionary<string, int> { { "1F", 4 } } };
            table.InsertCode(2, new DoorWindowCodeCollection { window }, false);

            Assert.Equal(new[] { "M1", "C1" }, table.DoorWindowCodes.Select(c => c.Code));
            Assert.Equal(2, table.DoorWindowCodes["M1"].AllStats["1F"]);
            Assert.Equal("4", table.Cells[3, 3].GetString());
            Assert.Equal("4", table.Cells[3, 4].GetString());
        }
    }
}
