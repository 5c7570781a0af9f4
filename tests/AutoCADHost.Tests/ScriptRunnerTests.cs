using System.IO;
using AutoCADHost;
using AutoCADHost.TestPlugin;
using Xunit;

namespace AutoCADHost.Tests
{
    // One class: the stand-in's application and command line are process-wide, so these run one after another.
    public class ScriptRunnerTests
    {
        static (int Code, string Output) Run(string script)
        {
            var output = new StringWriter();
            using (var runner = new ScriptRunner(new StringReader(script), output))
            {
                runner.Load(typeof(FilletCommands).Assembly);
                return (runner.Run(), output.ToString());
            }
        }

        [Fact]
        public void Script_draws_with_host_and_plugin_commands_and_LIST_shows_them()
        {
            var (code, output) = Run("LAYER\nOutline\nPLINE\n0,0\n100,0\n100,60\n0,60\nC\nLINE\n0,0\n@10,0\n\nFILLETPL\n21\n10\nLIST\n");

            Assert.Equal(0, code);
            Assert.Contains("22 LINE layer=Outline from 0,0,0 to 10,0,0", output);
            Assert.Contains("23 LWPOLYLINE layer=Outline closed (0,10 bulge 0.4142) (10,0) (90,0 bulge 0.4142)", output);
            Assert.DoesNotContain("21 LWPOLYLINE", output.Substring(output.LastIndexOf("Command: LIST")));
            Assert.Contains("2 entities in model space.", output);
        }

        [Fact]
        public void Command_that_throws_stops_the_script_with_a_nonzero_result()
        {
            // A radius of zero is refused by the polyline geometry of part 004 with an exception.
            var (code, output) = Run("PLINE\n0,0\n100,0\n100,60\nC\nFILLETPL\n20\n0\nLIST\n");

            Assert.Equal(1, code);
            Assert.Contains("Command FILLETPL failed: System.ArgumentOutOfRangeException", output);
            Assert.DoesNotContain("Command: LIST", output);
        }

        [Fact]
        public void Cancel_ends_the_prompt_and_the_next_line_runs_as_a_command()
        {
            var (code, output) = Run("CIRCLE\n5,5\n*CANCEL*\nLIST\n");

            Assert.Equal(0, code);
            Assert.Contains("Specify radius of circle: *Cancel*", output);
            Assert.Contains("0 entities in model space.", output);
        }
    }
}
