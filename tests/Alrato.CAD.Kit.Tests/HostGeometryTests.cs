using System;
using System.IO;
using System.Linq;
using Alrato.CAD.Kit.Hatches.Tools.Models;
using Alrato.CAD.Kit.Hatches.Tools.Services;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Statistics.Quantities.Models;
using Alrato.CAD.Kit.Statistics.Quantities.Services;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AutoCADHost;
using Xunit;

namespace Alrato.CAD.Kit.Tests
{
    // Kit jobs that rest on what the host keeps: a block's draw order table, a hatch's pattern scale, and the exact
    // area of regions bounded by arcs. The drawing is made by a host script; what the commands here can't make (a
    // block, a hatch: the hatch command stops at its window) is made through the API or the kit's own service.
    public class HostGeometryTests
    {
        /// <summary>Runs <paramref name="drawing"/>, then the script <paramref name="prepare"/> returns, then <paramref name="check"/>.</summary>
        static string Run(string drawing, Func<Database, string> prepare, Action<Database> check)
        {
            var output = new StringWriter();
            using (var runner = new ScriptRunner(new StringReader(drawing), output))
            {
                runner.Load(typeof(CadKitApplication).Assembly);
                Assert.Equal(0, runner.Run());
                CommandLine.Current.Script = new StringReader(prepare(runner.Document.Database));
                Assert.Equal(0, runner.Run());
                check(runner.Document.Database);
            }
            return output.ToString();
        }

        const string Square = "PLINE\n0,0\n20,0\n20,20\n0,20\nC\n";

        static ObjectId Hatch(Database database, params ObjectId[] boundaries)
        {
            var service = new HatchToolsService();
            return service.ApplyCreate(database, service.PrepareCreate(database, boundaries, new HatchCreateOptions())).HatchId;
        }

        static ObjectId Id(Database database, long handle) => database.GetObjectId(false, new Handle(handle), 0);

        [Fact]
        public void Block_background_adds_its_mask_to_the_block_definition()
        {
            ObjectId definition = ObjectId.Null;
            var output = Run("", database =>
            {
                using (var tr = database.TransactionManager.StartTransaction())
                {
                    var record = new BlockTableRecord { Name = "B1" };
                    ((BlockTable)tr.GetObject(database.BlockTableId, OpenMode.ForWrite)).Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                    var square = new Polyline { Closed = true };
                    foreach (var (x, y) in new[] { (0, 0), (10, 0), (10, 10), (0, 10) }) square.AddVertexAt(square.NumberOfVertices, new Point2d(x, y), 0, 0, 0);
                    record.AppendEntity(square);
                    tr.AddNewlyCreatedDBObject(square, true);
                    // A definition with its draw order table (as DRAWORDER leaves one).
                    _ = record.DrawOrderTableId;
                    var reference = new BlockReference(Point3d.Origin, record.ObjectId);
                    ((BlockTableRecord)tr.GetObject(database.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(reference);
                    tr.AddNewlyCreatedDBObject(reference, true);
                    tr.Commit();
                    definition = record.ObjectId;
                    return "FsCadBlockBackground\n" + reference.Handle + "\nPreserve\n0.01\n0.001\n\nApply\n";
                }
            }, database =>
            {
                using (var tr = database.TransactionManager.StartTransaction())
                    Assert.Single(((BlockTableRecord)tr.GetObject(definition, OpenMode.ForRead)).Cast<ObjectId>(), id => tr.GetObject(id, OpenMode.ForRead) is Wipeout);
            });

            Assert.Contains("已向共享定义添加 1 个背景遮罩", output);
        }

        [Fact]
        public void Hatch_edit_changes_the_pattern_scale()
        {
            ObjectId hatch = ObjectId.Null;
            var output = Run(Square, database =>
            {
                hatch = Hatch(database, Id(database, 0x20));
                return "FsCadHatchEdit\n" + hatch.Handle + "\nScale\n2\nReview\nApply\n";
            }, database => Assert.Equal(2, new HatchToolsService().Inspect(database, hatch).Scale));

            Assert.Contains("已修改 1 个填充", output);
        }

        [Fact]
        public void Hatch_of_a_circle_has_the_circle_area()
        {
            Run("CIRCLE\n0,0\n5\n", database =>
            {
                var created = Hatch(database, Id(database, 0x20));
                Assert.Equal(Math.PI * 25, new HatchToolsService().Inspect(database, created).Area, 12);
                return "";
            }, database => { });
        }

        [Fact]
        public void Area_statistics_of_a_circle_give_its_exact_area_and_length()
        {
            Run("CIRCLE\n0,0\n5\n", database =>
            {
                var record = new StatisticsService().MeasureAreas(database, new[] { Id(database, 0x20) },
                    new QuantityOptions(QuantityUnit.Undefined, QuantityUnit.Undefined, Tolerance.Global.EqualPoint));
                Assert.True(record.IsUsable, string.Join(" ", record.Diagnostics));
                Assert.Equal(Math.PI * 25, record.Loops.Single().RawArea, 12);
                Assert.Equal(Math.PI * 10, record.Loops.Single().RawPerimeter, 12);
                return "";
            }, database => { });
        }

        [Fact]
        public void Outline_of_separate_lines_and_arcs_keeps_the_arcs_and_the_exact_area()
        {
            // Picked from the top line, so the right arc, the bottom line and the left arc join it reversed.
            var output = Run("LINE\n0,0\n20,0\n\nLINE\n0,10\n20,10\n\nARC\n20,0\n25,5\n20,10\nARC\n0,10\n-5,5\n0,0\n" +
                "FsCadObjectOutline\n21 20 22 23\nPolyline\nPreserve\n0.01\n0.001\n\nApply\nLIST\n", _ => "", _ => { });

            Assert.Contains("净面积 278.5398163397448", output);
            Assert.Contains("24 LWPOLYLINE layer=0 closed (0,10 bulge 1) (0,0) (20,0 bulge 1) (20,10)", output);
        }
    }
}
