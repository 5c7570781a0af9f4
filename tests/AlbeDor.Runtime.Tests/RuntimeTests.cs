using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.DBHelper;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using Moq;
using Xunit;

namespace AlbeDor.Runtime.Tests
{
    [CommandClass]
    public class TestCommands
    {
        public static int Runs;

        [CommandMethod("TESTCOUNT", shortCuts: "TCT")]
        public CommandResult Count(IDocumentEditor editor, string[] args)
        {
            Runs++;
            return CommandResult.Succ();
        }
    }

    /// <summary>
    /// The runtime as the drawing preview starts it: element types and this assembly's commands
    /// registered, the host's main UI and UI system handed in (as mocks), documents made through
    /// DocumentManager. One class, so the static runtime is used by one test at a time.
    /// </summary>
    public sealed class RuntimeTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "AlbeDorRuntimeTests_" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IUISystem> ui = new Mock<IUISystem>();
        private readonly Mock<IMainUI> mainUI = new Mock<IMainUI>();
        private readonly Mock<ICommandControl> commander = new Mock<ICommandControl>();

        static RuntimeTests()
        {
            if (!LcDocument.ElementTypes.Contains(BuiltinElementType.Line))
                LcDocument.RegistElementTypes(BuiltinElementType.All);
            LcRuntime.RegistAssemblies.Add(typeof(RuntimeTests).Assembly.GetName().Name);
        }

        public RuntimeTests()
        {
            Directory.CreateDirectory(folder);
            // What the host's main UI does: a new drawing under the auto name, an opened one loaded
            // from its file, each with a drawing editor and its command line.
            mainUI.Setup(m => m.NewDocument()).Returns(() =>
            {
                var doc = LcDocument.Create();
                doc.FilePath = DocumentManager.GetAutoName();
                return WithEditor(DocumentManager.CreateRt(doc));
            });
            mainUI.Setup(m => m.OpenDocument(It.IsAny<string>()))
                .Returns((string path) => Task.FromResult(WithEditor(DocumentManager.CreateRt(LoadManager.Load(path, false, false)))));
            AppRuntime.InitUiSystem(ui.Object);
            AppRuntime.Initilize(new Mock<IApp>().Object, mainUI.Object, new string[0]);
        }

        public void Dispose()
        {
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private DocumentRuntime WithEditor(DocumentRuntime rt)
        {
            var editor = new Mock<IDocumentEditor>();
            editor.SetupGet(e => e.DocRt).Returns(rt);
            editor.SetupGet(e => e.IsActive).Returns(true);
            var commandCenter = new CommandCenter(editor.Object, commander.Object);
            editor.SetupGet(e => e.CommandCenter).Returns(commandCenter);
            rt.AddDocumentEditor(editor.Object);
            return rt;
        }

        [Fact]
        public void DocumentManager_creates_a_document_and_makes_it_current()
        {
            var rt = DocumentManager.New();

            Assert.Same(rt, DocumentManager.ActiveRt);
            Assert.Same(rt.Document, DocumentManager.Current);
            Assert.Contains(rt, DocumentManager.DocumentRts);
            Assert.StartsWith(DocumentManager.DefaultDrawingName, rt.Document.FilePath);
        }

        [Fact]
        public async Task SaveAs_then_Save_write_ldwg_and_Open_reads_it_back()
        {
            var rt = DocumentManager.New();
            using (var tr = rt.Document.StartTransaction())
            {
                rt.Document.ModelSpace.AddLine(new Vector2(0, 0), new Vector2(30, 40));
                tr.Commit();
            }
            var path = Path.Combine(folder, "plan.ldwg");
            ui.Setup(u => u.SaveFileDialog(It.IsAny<string>(), It.IsAny<string>(), It.IsAny<string>())).Returns(Tuple.Create(path, 1));

            rt.SaveAs();
            Assert.True(File.Exists(path));
            Assert.Equal(path, rt.Document.FilePath);

            rt.Save();
            Assert.True(File.Exists(path + ".bak0"));

            var opened = await DocumentManager.Open(path);
            var line = opened.Document.ModelSpace.Elements.OfType<LcLine>().Single();
            Assert.Equal(40, line.End.Y, 6);
            Assert.Same(opened.Document, DocumentManager.Current);
        }

        [Fact]
        public void CommandCenter_finds_commands_by_name_and_shortcut_and_reports_an_unknown_one()
        {
            var cc = DocumentManager.New().ActiveEditRt.CommandCenter;
            int before = TestCommands.Runs;

            Assert.True(cc.Execute("testcount").Success);
            Assert.True(cc.Execute("TCT").Success);
            Assert.Equal(before + 2, TestCommands.Runs);

            var unknown = cc.Execute("NOSUCHCOMMAND");
            Assert.Null(unknown.Success);
            commander.Verify(c => c.WriteInfo("无效命令！"));
        }

        [Fact]
        public void The_component_library_index_is_built_into_its_SQLite_file_and_read_back()
        {
            string runtimeDir = Path.GetDirectoryName(typeof(ComlibDataManager).Assembly.Location);
            string lib = Path.Combine(runtimeDir, ComponentDefinitionManager.ComLibRootName, "TestLib_" + Guid.NewGuid().ToString("N"));
            var major = ComponentDefinitionManager.MajorCodeDic.First();
            string subCategory = Path.Combine(lib, "Sys", major.Value, "SingleDoor");
            Directory.CreateDirectory(subCategory);
            File.WriteAllText(Path.Combine(subCategory, "door.lcpt"),
                "{\"Uuid\":\"door-1\",\"Major\":\"" + major.Key + "\",\"Name\":\"Door\",\"Category\":\"Arch.Door\"}");
            try
            {
                new ComlibDataManager().SyncLocalDb();

                using (var helper = new SQLiteHelper(Path.Combine(lib, "ComLib.db")))
                {
                    var row = new SQLiteRepository<Com_Category>(helper, ComponentDefinitionManager.ComEleTableName).GetAll().Single();
                    Assert.Equal("door-1", row.ComDefUUid);
                    Assert.Equal("Door", row.Name);
                    Assert.Equal(major.Value, row.MajorName);
                    Assert.Equal("door.lcpt", row.FileName);
                }
            }
            finally
            {
                Directory.Delete(lib, true);
            }
        }

        [Fact]
        public void A_recorded_change_is_undone_and_redone()
        {
            var doc = DocumentManager.New().Document;
            var record = doc.DocRecord;
            var line = new LcLine(0, 0, 10, 0);

            record.BeginActionRecord("LINE");
            doc.ModelSpace.InsertElement(line);
            record.EndActionRecord();
            Assert.Contains(line, doc.ModelSpace.Elements);

            record.Undo();
            Assert.DoesNotContain(line, doc.ModelSpace.Elements);

            record.Redo();
            Assert.Contains(line, doc.ModelSpace.Elements);
        }
    }
}
