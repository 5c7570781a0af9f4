using System.IO;
using System.Linq;
using Alrato.CAD.Kit.Runtime;
using Alrato.CAD.Kit.Text.Editing.Models;
using Alrato.CAD.Kit.Text.Editing.Services;
using Autodesk.AutoCAD.DatabaseServices;
using AutoCADHost;
using Xunit;

namespace Alrato.CAD.Kit.Tests
{
    public partial class HostCommandTests
    {
        static ObjectId[] ModelSpace(Database db)
        {
            using (var tr = db.TransactionManager.StartTransaction())
                return ((BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead)).Cast<ObjectId>().Where(id => !id.IsErased).ToArray();
        }

        // The text structure window's Preview and Apply, on a text drawn in the host (the window itself
        // does not open here).
        [Fact]
        public void Text_conversion_apply_replaces_the_text_by_an_mtext()
        {
            using (var runner = new ScriptRunner(new StringReader("TEXT\n0,0\n2.5\n0\nA1\n"), new StringWriter()))
            {
                runner.Load(typeof(CadKitApplication).Assembly);
                Assert.Equal(0, runner.Run());
                var db = runner.Document.Database;
                var service = new TextConversionService();

                var result = service.Apply(db, service.Prepare(db, ModelSpace(db), new TextConversionOptions(TextConversionTarget.MText)));

                Assert.Equal(new TextEditingApplyResult(0, 1, 1), result);
                using (var tr = db.TransactionManager.StartTransaction())
                    Assert.Equal("A1", ((MText)tr.GetObject(ModelSpace(db).Single(), OpenMode.ForRead)).Contents);
            }
        }

        [Fact]
        public void Crossing_dimensions_with_a_total_set_it_off_by_the_given_spacing()
        {
            var (code, output, _) = Run("LINE\n0,0\n0,20\n\nLINE\n10,0\n10,20\n\nLINE\n25,0\n25,20\n\n" +
                "FsCadDimCrossing\n20 21 22\n-5,10\n30,10\n\n\n4\n5,30\nApply\nLIST\n");

            Assert.Equal(0, code);
            var list = After(output, "LIST");
            Assert.Contains("24 DIMENSION layer=0 extents 10,10,0 to 25,30,0", list);
            Assert.Contains("25 DIMENSION layer=0 extents 0,10,0 to 25,34,0", list);
        }
    }
}
