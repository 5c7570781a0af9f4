using System.IO;
using System.Linq;
using Alrato.CAD.Kit.Runtime;
using AutoCADHost;
using Xunit;

namespace Alrato.CAD.Kit.Tests
{
    // The kit's commands run in the host example from a script, on input drawn with the host's own
    // commands, and their results are read from LIST or the command line. One class: the host's
    // application and command line are process-wide, so these run one after another.
    public partial class HostCommandTests
    {
        static HostCommandTests()
        {
            // The host resolves fonts beside the application; text measuring needs the style's
            // font file to exist (its content is not read).
            var font = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "txt.shx");
            if (!File.Exists(font)) File.WriteAllBytes(font, new byte[0]);
        }

        static (int Code, string Output, string[] Commands) Run(string script)
        {
            var output = new StringWriter();
            using (var runner = new ScriptRunner(new StringReader(script), output))
            {
                runner.Load(typeof(CadKitApplication).Assembly);
                return (runner.Run(), output.ToString(), runner.CommandNames.ToArray());
            }
        }

        const string TwoTexts = "TEXT\n0,0\n2.5\n0\nA1\nTEXT\n3,10\n2.5\n0\nB22\n";

        static string After(string output, string command) => output.Substring(output.LastIndexOf("Command: " + command));

        [Fact]
        public void Kit_loads_with_every_command_including_the_toolbox_only_ones()
        {
            var (code, output, commands) = Run("FsCadKitInfo\n");

            Assert.Equal(0, code);
            Assert.Contains("Alrato.CAD.Kit 1.0.0.0 [AC_2025] | CAD API: AutoCAD", output);
            Assert.Subset(commands.ToHashSet(), new[] { "FsCadTextSequence", "FsCadTextSequenceWpf", "FsCadDimChainMerge", "FsCadBlockNormalize" }.ToHashSet());
            Assert.Equal(108, commands.Count(name => name.StartsWith("FsCad")));
        }

        [Fact]
        public void Text_alignment_moves_the_target_to_the_reference_left_edge()
        {
            var (code, output, _) = Run(TwoTexts + "FsCadTextAlign\n21\n20\nLeft\nApply\nLIST\n");

            Assert.Equal(0, code);
            Assert.Contains("21 TEXT layer=0 at 0,10,0 height 2.5", After(output, "LIST"));
        }

        [Fact]
        public void Text_sequence_numbers_texts_top_row_first()
        {
            var (code, output, _) = Run(TwoTexts + "FsCadTextSequence\nALL\n1\n1\n3\nN-\n\n0\nApply\nLIST\n");

            Assert.Equal(0, code);
            var list = After(output, "LIST");
            Assert.Contains("21 TEXT layer=0 at 3,10,0 height 2.5 rotation 0° \"N-001\"", list);
            Assert.Contains("20 TEXT layer=0 at 0,0,0 height 2.5 rotation 0° \"N-002\"", list);
        }

        [Fact]
        public void Font_audit_reports_the_standard_style_without_writing()
        {
            var (code, output, _) = Run(TwoTexts + "FsCadFontAudit\nLocal\n");

            Assert.Equal(0, code);
            Assert.Contains("Standard", output);
            Assert.Contains("检查结束，未写入图纸、字体文件或搜索路径。", output);
        }

        [Fact]
        public void Polyline_cleanup_removes_the_collinear_vertex()
        {
            var (code, output, _) = Run("PLINE\n0,0\n50,0\n100,0\n100,50\n\nFsCadPolylineClean\n20\n\n\nLIST\n");

            Assert.Equal(0, code);
            Assert.Contains("修改 1 个，删除 1 个顶点", output);
            Assert.Contains("20 LWPOLYLINE layer=0 open (0,0) (100,0) (100,50)", After(output, "LIST"));
        }

        [Fact]
        public void Layer_isolation_turns_other_layers_off_and_restore_ends_the_session()
        {
            var (code, output, _) = Run("LAYER\nA\nLINE\n0,0\n10,0\n\nLAYER\nB\nLINE\n0,5\n10,5\n\nFsCadLayerIsolate\n21\nApply\nFsCadLayerRestore\nApply\n");

            Assert.Equal(0, code);
            Assert.Contains("已关闭 1 层", output);
            Assert.Contains("已恢复 1 层，会话已结束", output);
        }

        [Fact]
        public void Curve_join_makes_one_polyline_of_the_ordered_lines_and_keeps_the_sources()
        {
            var (code, output, _) = Run("LINE\n0,0\n10,0\n\nLINE\n10,0\n10,10\n\nFsCadCurveJoin\n20\n\n21\n\n\n\n\n\nApply\nLIST\n");

            Assert.Equal(0, code);
            var list = After(output, "LIST");
            Assert.Contains("22 LWPOLYLINE layer=0 open (0,0) (10,0) (10,10)", list);
            Assert.Contains("3 entities in model space.", list);
        }

        [Fact]
        public void Curve_break_splits_crossing_lines_at_their_intersection()
        {
            var (code, output, _) = Run("LINE\n0,0\n10,0\n\nLINE\n5,-5\n5,5\n\nFsCadCurveBreak\n20 21\n0\nDelete\nApply\nLIST\n");

            Assert.Equal(0, code);
            var list = After(output, "LIST");
            Assert.Contains("LINE layer=0 from 0,0,0 to 5,0,0", list);
            Assert.Contains("LINE layer=0 from 5,0,0 to 5,5,0", list);
            Assert.Contains("4 entities in model space.", list);
        }

        [Fact]
        public void Object_align_moves_each_object_so_its_near_edge_meets_the_base_line()
        {
            var (code, output, _) = Run("CIRCLE\n0,0\n1\nCIRCLE\n10,3\n2\nFsCadObjectAlign\n20 21\nNear\n0,-5\n10,-5\nApply\nLIST\n");

            Assert.Equal(0, code);
            var list = After(output, "LIST");
            Assert.Contains("20 CIRCLE layer=0 center 0,-4,0 radius 1", list);
            Assert.Contains("21 CIRCLE layer=0 center 10,-3,0 radius 2", list);
        }

        const string ContinuousDimensions = "FsCadDimCreate\nProjection\nCurrent\nHorizontal\n0,0\n10,0\n25,0\n\n10,5\nApply\n";

        [Fact]
        public void Continuous_dimensions_are_created_through_the_picked_points()
        {
            var (code, output, _) = Run(ContinuousDimensions + "LIST\n");

            Assert.Equal(0, code);
            Assert.Contains("段 2：(10, 0, 0) → (25, 0, 0)；尺寸线点 (17.5, 5, 0)；几何长度 15", output);
            Assert.Contains("20 DIMENSION layer=0 extents 0,0,0 to 10,5,0", After(output, "LIST"));
        }

        [Fact]
        public void Text_override_audit_reports_default_measurements_and_writes_nothing()
        {
            var (code, output, _) = Run(ContinuousDimensions + "FsCadDimTextAudit\nALL\n");

            Assert.Equal(0, code);
            Assert.Contains("覆盖检查：对象 2，支持 2，不支持 0，读取失败 0，可复位候选 0。", output);
            Assert.Contains("只读检查结束，未修改图纸", output);
        }

        [Fact]
        public void Chain_merge_replaces_a_collinear_chain_by_one_dimension()
        {
            var (code, output, _) = Run(ContinuousDimensions + "FsCadDimChainMerge\nALL\n20\nApply\nLIST\n");

            Assert.Equal(0, code);
            Assert.Contains("预期测量值 25", output);
            var list = After(output, "LIST");
            Assert.Contains("22 DIMENSION layer=0 extents 0,0,0 to 25,5,0", list);
            Assert.Contains("1 entities in model space.", list);
        }

        [Fact]
        public void Dependency_audit_of_a_drawing_without_references_reports_none()
        {
            var (code, output, _) = Run("LINE\n0,0\n10,0\n\nFsCadDependencyAudit\n");

            Assert.Equal(0, code);
            Assert.Contains("外部依赖 0 项；读取完整", output);
        }
    }
}
