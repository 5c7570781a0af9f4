using System.Diagnostics;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SoldaTor.CAD.AecEntity.Utils;
using SoldaTor.CAD.Kit.JigItems;
using SoldaTor.CAD.Kit.ViewModels;
using SoldaTor.CAD.Main.OperateWizard;
using SoldaTor.Infrastructure.CadInterop;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Kit.Tests;

// One class: the stand-in's application and command line are process-wide, so these run one after another.
// The kit's windows are WPF, which does not load under Mono: their jobs are run through the view models
// and services the windows bind.
public class KitHostTests
{
    const string TwoAxisLines = "SoldaTorHuiZhiZhouXian\n1\n0,0\n0,5000\n1000,0\n1000,5000\n*CANCEL*\n";

    [Fact]
    public void Loading_the_launcher_loads_the_modules_and_reports_them()
    {
        var (code, output) = Host.Run("");

        Assert.Equal(0, code);
        Assert.Contains("」已加载", output);
        Assert.Contains("FsCadCore.arx: 加载成功", output);
        Assert.Contains("FsAecBase.dbx: 加载失败", output);
        Assert.Contains("FsAecBaseMgd.dll: 加载成功", output);
        Assert.Contains("SoldaTor.CAD.Main.dll: 加载成功", output);
        Assert.Contains("Alrato.CAD.Kit.dll: 加载成功", output);
        Assert.True(KitApp.IsInitialized);
    }

    [Fact]
    public void Dev_commands_queue_the_classic_menu_script()
    {
        var (code, output) = Host.Run("SoldaTorDevLoadClassicMenu\nSoldaTorDevUnloadClassicMenu\n",
            before: _ => AcApp.SetSystemVariable("MENUBAR", (short)1));

        Assert.Equal(0, code);
        Assert.Contains("经典菜单] 提交加载", output);
        Assert.Contains("经典菜单] 提交卸载", output);
        Assert.Contains("_.CUILOAD", output);
        Assert.Contains(Path.Combine(Host.Folder, "Lt.cuix").Replace("\\", "/"), output);
    }

    [Fact]
    public void Axis_lines_are_drawn_with_numbers_counting_on()
    {
        var (code, output) = Host.Run(TwoAxisLines + "LIST\n");

        Assert.Equal(0, code);
        Assert.Contains("成功绘制轴线, 轴号: 1", output);
        Assert.Contains("成功绘制轴线, 轴号: 2", output);
        // The line stops one bubble radius (400) short of the end picked; the bubble sits there.
        Assert.Contains("LINE layer=轴线 from 1000,0,0 to 1000,4600,0", output);
        Assert.Contains("INSERT layer=轴号 extents 600,4600,0 to 1400,5400,0", output);
    }

    [Fact]
    public void Axis_line_shorter_than_its_bubble_is_refused()
    {
        var (code, output) = Host.Run("SoldaTorHuiZhiZhouXian\n1\n0,0\n0,300\nLIST\n");

        Assert.Equal(0, code);
        Assert.Contains("轴线长度不能小于轴号圆的半径!", output);
        Assert.Contains("0 entities in model space.", output);
    }

    [Fact]
    public void Axis_line_is_defined_from_a_number_text_and_lines()
    {
        var (code, output) = Host.Run(
            "TEXT\n0,6000\n350\n0\nA\nLINE\n0,0\n0,5500\n\nLINE\n3000,0\n3000,5500\n\nSoldaTorDingYiZhouXian\n20\n21 22\nLIST\n");

        Assert.Equal(0, code);
        Assert.Contains("成功定义轴线: 1 条", output);
        Assert.Contains("21 LINE layer=轴线 from 0,0,0 to 0,5500,0", output);
        Assert.Contains("22 LINE layer=0", output);
        // The text became a bubble one radius beyond the line's end near it.
        Assert.Contains("INSERT layer=轴号 extents -400,5500,0 to 400,6300,0", output);
        Assert.DoesNotContain("TEXT layer", output.Substring(output.LastIndexOf("Command: LIST")));
    }

    [Fact]
    public void Axis_grid_numbers_and_spacings_follow_its_dialog_defaults()
    {
        // The grid dialog (WPF) numbers X axes from "1" and Y axes from "A" and reads spacings as text.
        Assert.Equal(new[] { 3000d, 1500, 1500 }, AxisLineHelper.ParseSpacings("3000, 2*1500"));
        Assert.Equal("3", AxisLineHelper.GetAxisNumber(AxisNumberingMode.Numbers, "1", 2));
        Assert.Equal("AB", AxisLineHelper.GetAxisNumber(AxisNumberingMode.Letters, "Z", 2));
        Assert.Throws<FormatException>(() => AxisLineHelper.ParseSpacings("3000,-5"));
    }

    [Fact]
    public void Property_palette_reads_the_number_of_an_axis_line()
    {
        string? number = null;
        Host.Run(TwoAxisLines, after: runner =>
        {
            // What AxisLineEntityPropertyListContext.Create shows as the number (its view is WPF).
            var db = runner.Document.Database;
            using var tr = db.TransactionManager.StartTransaction();
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            var line = space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<Line>().Last();
            Assert.True(AxisLineHelper.IsAxisLineEntity(line, tr, "轴线"));
            number = AxisLineHelper.GetAxisNumberValue(line, tr, AxisLineHelper.CollectAxisNumberBlocks(tr, db));
        });

        Assert.Equal("2", number);
    }

    [Fact]
    public void Edge_jig_cancelled_before_the_cursor_moves_cancels()
    {
        SamplerStatus? status = null;
        Host.Run("*CANCEL*\n", before: runner =>
        {
            using var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0);
            polyline.AddVertexAt(1, new Point2d(100, 0), 0, 0, 0);
            using var jig = new EdgeJigProbe(polyline);
            // The stand-in's Drag ends on the answer's own status, so the sampler is asked directly.
            var prompts = (JigPrompts)Activator.CreateInstance(typeof(JigPrompts), BindingFlags.Instance | BindingFlags.NonPublic,
                null, new object[] { runner.Document.Editor }, null);
            status = jig.Sample(prompts);
        });

        Assert.Equal(SamplerStatus.Cancel, status);
    }

    sealed class EdgeJigProbe : HighlightPolylineEdgesJig
    {
        public EdgeJigProbe(Polyline polyline) : base(polyline, []) { }
        public SamplerStatus Sample(JigPrompts prompts) => Sampler(prompts);
    }

    [Fact]
    public void Viewport_bookmark_is_saved_and_restored()
    {
        Point2d restored = default;
        Host.Run("", after: runner =>
        {
            var editor = runner.Document.Editor;
            var view = editor.GetCurrentView();
            view.CenterPoint = new Point2d(100, 200);
            editor.SetCurrentView(view);
            var vm = new ViewportNavigationViewModel(runner.Document) { BookmarkName = "A" };
            vm.SaveBookmarkCommand.Execute(null);
            view = editor.GetCurrentView();
            view.CenterPoint = new Point2d(-5, -5);
            editor.SetCurrentView(view);
            vm.RestoreBookmarkCommand.Execute("A");
            restored = editor.GetCurrentView().CenterPoint;
            Assert.Contains("A", vm.Bookmarks);
        });

        Assert.Equal(new Point2d(100, 200), restored);
    }

    [Fact]
    public void Operate_wizard_dispatches_its_command_to_the_drawing()
    {
        var (code, output) = Host.Run("A\n0,0\n0,5000\n*CANCEL*\n",
            before: _ => Assert.True(new AcadCommandDispatcher().Dispatch("SoldaTorHuiZhiZhouXian").IsSuccess));

        Assert.Equal(0, code);
        Assert.Contains("成功绘制轴线, 轴号: A", output);
    }

    [Fact]
    public void Desktop_client_finds_this_cad_and_hands_it_drawings_over_the_host_pipe()
    {
        var pid = Process.GetCurrentProcess().Id;
        var answers = new List<CadHostPipeResponse>();
        Host.Run("", before: runner =>
        {
            CadHostPipeResponse Send(string command, string? path)
            {
                var task = new CadHostPipeClient().SendAsync(pid,
                    new CadHostPipeRequest { Command = command, DrawingPath = path }, TimeSpan.FromSeconds(10));
                // The test is the host's main thread here: it goes idle until the answer comes.
                while (!task.Wait(10)) AcApp.RaiseIdle();
                return task.Result;
            }
            answers.Add(Send(CadHostPipeProtocol.DescribeCommand, null));
            answers.Add(Send(CadHostPipeProtocol.OpenDrawingCommand, runner.Document.Name));
            answers.Add(Send(CadHostPipeProtocol.OpenDrawingCommand, Path.Combine(Host.Folder, "other.dwg")));
            answers.Add(Send(CadHostPipeProtocol.OpenDrawingCommand, " "));
            runner.Document.BeginCommand("LINE");
            answers.Add(Send(CadHostPipeProtocol.OpenDrawingCommand, runner.Document.Name));
            runner.Document.EndCommand(false);
        });
        // Terminate stopped the server: nobody answers any more.
        Assert.ThrowsAny<Exception>(() => new CadHostPipeClient().SendAsync(pid,
            new CadHostPipeRequest { Command = CadHostPipeProtocol.DescribeCommand }, TimeSpan.FromMilliseconds(300)).GetAwaiter().GetResult());

        Assert.Equal((CadHostPipeProtocol.ReadyStatus, pid), (answers[0].Status, answers[0].ProcessId));
        Assert.True(answers[0].Success);
        Assert.Equal(CadHostPipeProtocol.ActivatedStatus, answers[1].Status);
        // The stand-in has no DWG reading: its refusal comes back as the failure.
        Assert.Equal(CadHostPipeProtocol.FailedStatus, answers[2].Status);
        Assert.Contains("no DWG reading", answers[2].Message);
        Assert.Equal(CadHostPipeProtocol.RejectedStatus, answers[3].Status);
        Assert.Equal(CadHostPipeProtocol.BusyStatus, answers[4].Status);
    }
}
