using System.IO;
using System.Reflection;
using AutoCADHost;

namespace SoldaTor.CAD.Kit.Tests;

/// <summary>Runs a script in the AutoCAD host example with the launcher (009) loaded from the test folder.</summary>
internal static class Host
{
    internal static string Folder => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Loads the launcher, which loads the native modules and the plug-ins beside it; the plug-ins it
    /// loaded are handed to the host like AutoCAD does with every extension assembly. <paramref name="before"/>
    /// runs before the script, <paramref name="after"/> after it while the drawing is still open.
    /// Returns the script's result and the command line output.
    /// </summary>
    internal static (int Code, string Output) Run(string script, Action<ScriptRunner>? before = null, Action<ScriptRunner>? after = null)
    {
        // The native modules are not part of the build: the core module is a bare Windows image header, which the
        // host's loader takes; the AEC module is an empty file, which it refuses.
        File.WriteAllBytes(Path.Combine(Folder, "FsCadCore.arx"), new[] { (byte)'M', (byte)'Z' });
        File.WriteAllBytes(Path.Combine(Folder, "FsAecBase.dbx"), Array.Empty<byte>());
        var output = new StringWriter();
        using var runner = new ScriptRunner(new StringReader(script), output);
        runner.Load(Path.Combine(Folder, "SoldaTor.CAD.Launcher.dll"));
        foreach (var name in new[] { "SoldaTor.CAD.Main", "SoldaTor.CAD.Kit" })
        {
            var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                           ?? Assembly.LoadFrom(Path.Combine(Folder, name + ".dll"));
            runner.Load(assembly);
        }
        before?.Invoke(runner);
        var code = runner.Run();
        after?.Invoke(runner);
        return (code, output.ToString());
    }
}
