// Host example for the AutoCAD .NET API stand-in (not the real host): runs a script against one drawing.
// A script line that names a command runs it ([CommandMethod] global names of the loaded assemblies and of this
// host); text queued by SendStringToExecute runs next; every other line answers the prompt the running command
// waits on (see the stand-in's Editor). Prompts, answers and messages go to the output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCADHost
{
    public sealed class ScriptRunner : IDisposable
    {
        sealed class Command
        {
            public string Name;
            public MethodInfo Method;
            public CommandFlags Flags;
        }

        readonly Dictionary<string, Command> _commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();
        readonly List<IExtensionApplication> _applications = new List<IExtensionApplication>();
        readonly HashSet<Assembly> _loaded = new HashSet<Assembly>();
        bool _terminated;

        /// <summary>Makes one new drawing current and takes its answers from <paramref name="script"/>.</summary>
        public ScriptRunner(TextReader script, TextWriter output)
        {
            var line = CommandLine.Current;
            line.Script = script;
            line.Output = output;
            line.ClearQueue();
            Document = Application.DocumentManager.Add(null);
            Application.DocumentManager.MdiActiveDocument = Document;
            Load(typeof(ScriptRunner).Assembly);
            // Like AutoCAD, the host takes up every plug-in assembly loaded into the process later (a launcher's
            // Assembly.LoadFrom, a plug-in's dependencies), not only those it is asked to load.
            AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
        }

        void OnAssemblyLoad(object sender, AssemblyLoadEventArgs e)
        {
            var api = typeof(Application).Assembly.GetName().Name;
            if (!_terminated && e.LoadedAssembly.GetReferencedAssemblies().Any(name => name.Name == api)) Load(e.LoadedAssembly);
        }

        public Document Document { get; }

        /// <summary>Names of the commands the host knows.</summary>
        public IEnumerable<string> CommandNames => _commands.Keys;

        public void Load(string path) => Load(Assembly.LoadFrom(Path.GetFullPath(path)));

        /// <summary>Registers the assembly's commands, then starts its extension applications.</summary>
        public void Load(Assembly assembly)
        {
            if (!_loaded.Add(assembly)) return;
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (var type in types)
            {
                // Interfaces hold no commands; and Mono crashes natively reading a generic interface method whose
                // constraint names a WPF type, so they are not read.
                if (type.IsInterface) continue;
                // Under Mono a type or method whose metadata names an assembly that isn't here (WPF) can't be read:
                // it is skipped, the rest of the assembly still registers.
                MethodInfo[] methods;
                try { methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly); }
                catch (System.Exception e) when (IsMissingMetadata(e)) { continue; }
                foreach (var method in methods)
                {
                    object[] attributes;
                    try { attributes = method.GetCustomAttributes(typeof(CommandMethodAttribute), false); }
                    catch (System.Exception e) when (IsMissingMetadata(e)) { continue; }
                    foreach (CommandMethodAttribute attribute in attributes)
                    {
                        if (_commands.ContainsKey(attribute.GlobalName))
                        {
                            CommandLine.Current.WriteLine("Command " + attribute.GlobalName + " is already defined; " + type.FullName + "." + method.Name + " is not loaded.");
                            continue;
                        }
                        _commands[attribute.GlobalName] = new Command { Name = attribute.GlobalName, Method = method, Flags = attribute.Flags };
                    }
                }
            }
            foreach (var type in types.Where(IsApplication))
            {
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                _applications.Add(application);
                application.Initialize();
            }
        }

        static bool IsApplication(Type type)
        {
            try { return typeof(IExtensionApplication).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract; }
            catch (System.Exception e) when (IsMissingMetadata(e)) { return false; }
        }

        static bool IsMissingMetadata(System.Exception e) =>
            e is TypeLoadException || e is FileNotFoundException || e is FileLoadException || e is ReflectionTypeLoadException;

        /// <summary>A window the command would open: WPF's assemblies (or a type of theirs) can't load here.</summary>
        static bool IsWindow(System.Exception e)
        {
            for (; e != null; e = e.InnerException)
            {
                string text = e is FileNotFoundException f ? f.FileName + " " + f.Message : e is FileLoadException l ? l.FileName + " " + l.Message : e is TypeLoadException ? e.Message : null;
                if (text != null && new[] { "PresentationFramework", "PresentationCore", "WindowsBase" }.Any(n => text.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0))
                    return true;
            }
            return false;
        }

        /// <summary>Runs the script to its end. Returns 0, or 1 as soon as a command throws.</summary>
        public int Run()
        {
            var line = CommandLine.Current;
            while (true)
            {
                Application.RaiseIdle();
                line.WritePrompt("Command: ");
                var text = line.Read(false);
                if (text == null) { line.Write("\n"); return 0; }
                var name = text.Trim();
                if (string.Equals(name, CommandLine.Cancel, StringComparison.OrdinalIgnoreCase)) { line.WriteAnswer("*Cancel*"); continue; }
                line.WriteAnswer(text);
                if (name.Length == 0) continue;
                name = name.TrimStart('_', '.', '\'');
                if (!_commands.TryGetValue(name, out var command))
                {
                    line.WriteLine("Unknown command \"" + name.ToUpperInvariant() + "\".");
                    continue;
                }
                if (!Execute(command)) return 1;
            }
        }

        /// <summary>Runs one command; false when it threw (a command stopped where its WPF window would open goes on).</summary>
        bool Execute(Command command)
        {
            var document = Document;
            var editor = document.Editor;
            if ((command.Flags & CommandFlags.UsePickSet) == 0) editor.SetImpliedSelection(new ObjectId[0]);
            document.BeginCommand(command.Name);
            System.Exception failure = null;
            try
            {
                object target = null;
                if (!command.Method.IsStatic && !_instances.TryGetValue(command.Method.DeclaringType, out target))
                    _instances[command.Method.DeclaringType] = target = Activator.CreateInstance(command.Method.DeclaringType, true);
                command.Method.Invoke(target, null);
            }
            catch (TargetInvocationException e) { failure = e.InnerException ?? e; }
            catch (System.Exception e) when (IsMissingMetadata(e)) { failure = e; }
            document.EndCommand(failure != null);
            editor.SetImpliedSelection(new ObjectId[0]);
            if (failure == null) return true;
            if (IsWindow(failure))
            {
                CommandLine.Current.WriteLine("Command " + command.Name + " stops where it opens its window: WPF does not run in this host.");
                return true;
            }
            CommandLine.Current.WriteLine("Command " + command.Name + " failed: " + failure);
            return false;
        }

        /// <summary>Ends the extension applications (once) and closes the drawing.</summary>
        public void Dispose()
        {
            if (_terminated) return;
            _terminated = true;
            AppDomain.CurrentDomain.AssemblyLoad -= OnAssemblyLoad;
            Application.RaiseQuitWillStart();
            foreach (var application in _applications) application.Terminate();
            Application.DocumentManager.Close(Document);
        }
    }
}
