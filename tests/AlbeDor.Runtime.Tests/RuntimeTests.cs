using System;
using System.Collections.Generic;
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

        [Fact]
        public void A_global_parameter_edited_in_the_edit_document_is_written_back_to_the_container()
        {
            var container = LcDocument.Create();
            container.GlobalDef.Add(new ParameterDefinition { Name = "W", DataType = StorageType.Double, Value = 900.0 });
            var tmp = LcDocument.Create();
            var map = new ContainerEditMap(null, container.ModelSpace, tmp);
            map.Init();
            tmp.GlobalDef["W"].Value = 1200.0;

            map.ApplyChange();
            Assert.Equal(1200.0, container.GlobalDef["W"].Value);
        }

        [Fact]
        public async Task Paste_after_the_source_drawing_is_closed_brings_the_layer_of_the_copy()
        {
            var source = DocumentManager.New();
            var walls = source.Document.CreateObject<LcLayer>();
            walls.Name = "Walls";
            source.Document.Layers.Add(walls);
            var line = source.Document.ModelSpace.AddLine(new Vector2(0, 0), new Vector2(30, 40));
            line.Layer = "Walls";
            object copied = null;
            ui.Setup(u => u.SetClipboardData(It.IsAny<object>(), "AlbeDor_Copy_Data", It.IsAny<object>())).Callback((object o, string f, object v) => copied = v);
            ui.Setup(u => u.GetClipboardData("AlbeDor_Copy_Data")).Returns(() => Task.FromResult(copied));
            source.Action.SelectElements(source.ActiveEditRt, new System.Collections.Generic.List<LcElement> { line });
            source.Action.Copy();
            DocumentManager.RemoveRt(source);

            var target = DocumentManager.New().Document;
            var pasted = await DocumentAction.GetPastingElements(target);

            Assert.Equal("Walls", pasted.Value.Elements.Single().Layer);
            Assert.NotNull(target.Layers.GetByName("Walls"));
        }

        [Fact]
        public void A_restore_point_restored_while_an_action_is_open_undoes_back_to_it()
        {
            var doc = DocumentManager.New().Document;
            var record = doc.DocRecord;
            var point = record.CreateRestorePoint("start");
            record.BeginActionRecord("LINE");
            doc.ModelSpace.InsertElement(new LcLine(0, 0, 10, 0));
            record.EndActionRecord();
            record.BeginActionRecord("LINE");
            doc.ModelSpace.InsertElement(new LcLine(0, 10, 10, 10));

            Assert.True(Task.Run(() => point.Restore()).Wait(5000));
            Assert.Empty(doc.ModelSpace.Elements);
        }

        [Fact]
        public void Basements_inserted_without_a_reference_go_between_the_old_basements_and_the_floors()
        {
            var doc = DocumentManager.New().Document;
            var building = doc.CreateObject<LcBuilding>();
            doc.Buildings.Add(building);
            var helper = new LcDocumentBuildingHelper(doc);

            helper.InsertLevels(building, LcLevelType.Floor, 1, 3000);
            helper.InsertLevels(building, LcLevelType.BFloor, 1, 3000);
            helper.InsertLevels(building, LcLevelType.BFloor, 1, 3000);

            Assert.Equal(new[] { "B2F", "B1F", "1F" }, building.Levels.Select(l => l.Name));
        }

        [Fact]
        public void A_material_set_by_name_gives_back_its_uuid_as_the_2d_material_id()
        {
            var saved = MaterialInfo2dManager.MaterialInfo2Ds;
            MaterialInfo2dManager.MaterialInfo2Ds = new List<MaterialInfo2d> { new MaterialInfo2d { Uuid = "mat-1", MaterialName = "Brick" } };
            try
            {
                var poly = new Polygon(new ListEx<Vector3>());
                poly.SetExtMaterial("Brick");
                Assert.Equal("mat-1", poly.GetMaterial2dId());
            }
            finally
            {
                MaterialInfo2dManager.MaterialInfo2Ds = saved;
            }
        }

        [Fact]
        public void Inserting_an_item_selects_it_and_keeps_earlier_deselections()
        {
            var items = new SelectedItemsCollection<string>(new[] { "a", "b" });
            items.DeselectItem("b");

            items.SourceCollection.Insert(0, "c");

            Assert.True(items.IsSelected("c"));
            Assert.False(items.IsSelected("b"));
        }

        [Fact]
        public void A_self_built_search_leaves_out_system_components_of_the_system_and_a_local_library()
        {
            string runtimeDir = Path.GetDirectoryName(typeof(ComlibDataManager).Assembly.Location);
            string libName = "TestLib_" + Guid.NewGuid().ToString("N");
            string lib = Path.Combine(runtimeDir, ComponentDefinitionManager.ComLibRootName, libName);
            var major = ComponentDefinitionManager.MajorCodeDic.First();
            string category = "Door_" + Guid.NewGuid().ToString("N");
            string systemCategory = Path.Combine(runtimeDir, ComponentDefinitionManager.ComLibRootName, "系统构件", major.Value, category);
            foreach (var (dir, uuid) in new[] { (Path.Combine(lib, major.Value, category), "door-58"), (systemCategory, "door-58-sys") })
            {
                Directory.CreateDirectory(Path.Combine(dir, "SingleDoor"));
                File.WriteAllText(Path.Combine(dir, "SingleDoor", "door.lcpt"),
                    "{\"Uuid\":\"" + uuid + "\",\"Major\":\"" + major.Key + "\",\"Name\":\"Door\",\"Category\":\"" + category + ".SingleDoor\"}");
            }
            try
            {
                var manager = new ComlibDataManager();

                Assert.Equal("door-58", manager.GetComInfo("系统." + libName).Single().LcComDefDataInfo.Uuid);
                Assert.Contains(manager.GetComInfo("所有系统构件库"), m => m.LcComDefDataInfo?.Uuid == "door-58-sys");
                Assert.Empty(manager.GetComInfo("自建." + libName));
                Assert.DoesNotContain(manager.GetComInfo("所有自建构件库"), m => m.LcComDefDataInfo?.Uuid == "door-58-sys");
            }
            finally
            {
                Directory.Delete(lib, true);
                Directory.Delete(systemCategory, true);
            }
        }

        [Fact]
        public void A_model_area_marked_erased_leaves_the_scene_and_stays_erased_after_the_update()
        {
            var rt = DocumentManager.New();
            rt.Document3dManager.TriggerForceUpdate();
            var area = rt.ModelSpace3d.Areas.Single();
            var areaGroup = area.RenderObj as ThreeJs4Net.Object3D;
            Assert.Contains(areaGroup, rt.Scene3d.children);

            area.MarkErase();
            rt.Document3dManager.TriggerForceUpdate();

            Assert.True(area.Erased);
            Assert.DoesNotContain(areaGroup, rt.Scene3d.children);
        }
    }
}
