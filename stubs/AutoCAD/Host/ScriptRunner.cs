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
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    foreach (CommandMethodAttribute attribute in method.GetCustomAttributes(typeof(CommandMethodAttribute), false))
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
            foreach (var type in types.Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
            {
                var application = (IExtensionApplication)Activator.CreateInstance(type);
                _applications.Add(application);
                application.Initialize();
            }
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

        /// <summary>Runs one command; false when it threw.</summary>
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
            document.EndCommand(failure != null);
            editor.SetImpliedSelection(new ObjectId[0]);
            if (failure == null) return true;
            CommandLine.Current.WriteLine("Command " + command.Name + " failed: " + failure);
            return false;
        }

        /// <summary>Ends the extension applications (once) and closes the drawing.</summary>
        public void Dispose()
        {
            if (_terminated) return;
            _terminated = true;
            Application.RaiseQuitWillStart();
            foreach (var application in _applications) application.Terminate();
            Application.DocumentManager.Close(Document);
        }
    }
}
