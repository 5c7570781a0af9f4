// Host example for the AutoCAD .NET API stand-in (not the real host): the command line program.
// Usage: mono AutoCADHost.exe [plugin.dll ...] [script.scr]   (no script, or "-": the script is read from standard input)
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace AutoCADHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var plugins = args.Where(a => a.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
            var scripts = args.Except(plugins).ToList();
            if (scripts.Count > 1)
            {
                Console.Error.WriteLine("usage: AutoCADHost.exe [plugin.dll ...] [script.scr | -]");
                return 2;
            }
            var script = scripts.Count == 0 || scripts[0] == "-" ? Console.In : new StreamReader(scripts[0], Encoding.UTF8);
            try
            {
                using (var runner = new ScriptRunner(script, output))
                {
                    foreach (var plugin in plugins) runner.Load(plugin);
                    return runner.Run();
                }
            }
            catch (Exception e)
            {
                output.WriteLine("Host failed: " + e);
                return 1;
            }
            finally
            {
                if (script != Console.In) script.Dispose();
            }
        }
    }
}
