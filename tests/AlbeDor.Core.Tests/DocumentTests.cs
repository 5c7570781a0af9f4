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
    }
}
