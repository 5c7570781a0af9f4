/*
 * AutoCAD extension entry point. On Initialize it loads the native ARX/DBX modules and then the
 * .NET plugin assemblies, resolving names against the launcher's folder. It records one LoadStatus
 * per file in a static list and prints that list to the command line on the first idle event. It
 * then reads the classic-menu startup preference and turns it into an embedded Lisp script sent to
 * a document, waiting for the first created document when none is open. It also adds a status-bar
 * pane that sends a fixed command on a left click. Failures are logged and echoed rather than
 * thrown, so one bad file does not stop the others.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using SoldaTor.CAD.Launcher.Internal;
using SoldaTor.ProductSettings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SoldaTor.CAD.Launcher
{
    /// <summary>
    /// AutoCAD creates this through IExtensionApplication and calls Initialize on load and
    /// Terminate on shutdown.
    /// </summary>
    public class TheLauncherApp : IExtensionApplication
    {
        const string ProfileName = "ZalriZo_LtCAD";
        const string StatusBarText = " ⚡ 闪电围护 ";
        const string CommandName = "_SoldaTorToggleOperateWizard";
        const string MenuGroupName = "SoldaTorGroup";
        const string CuiFileName_Default = "Lt.cuix";
        const string CuiFileName_Z25 = "Lt_z25.cuix";

        /// <summary>
        /// Loaded in this order, before NetDll; relative names are resolved against the launcher's
        /// folder.
        /// </summary>
        static readonly string[] ArxDll = new[] { "FsCadCore.arx", "FsAecBase.dbx" };
        static readonly string[] NetDll = new[] { "FsAecBaseMgd.dll", "SoldaTor.CAD.Main.dll", "Alrato.CAD.Kit.dll" };
        /// <summary>
        /// Static and filled in load order, ARX entries first; IdleHandlerOnce prints it.
        /// </summary>
        static readonly List<LoadStatus> LoadStatusLst = new List<LoadStatus>();
        /// <summary>
        /// Holds the menu choice that AddMenu saves when no document is open; null means nothing is
        /// waiting.
        /// </summary>
        bool? _pendingClassicMenuStartup;
        static TheLauncherApp()
        {
            LaunchLogger.Info("TheLauncherApp静态构造函数初始化");
        }

        public void Initialize()
        {
            LaunchLogger.Info("Initialize");
            // Hooked before loading; the list it prints is filled by the calls that follow.
            Application.Idle += IdleHandlerOnce;
            LaunchLogger.Info("注册空闲事件完成");
            LoadArxFiles(ArxDll);
            LoadPluginDlls(NetDll);
            // AddMenu may defer its work to the first DocumentCreated event.
            AddMenu();
            AddStatusBar();
        }

        public void Terminate()
        {
            // Drops a startup menu action that is still pending if no document was created before
            // unload.
            Application.DocumentManager.DocumentCreated -= ApplyPendingClassicMenuStartup;
            _pendingClassicMenuStartup = null;
            LaunchLogger.Info("Terminate");
        }
        private void IdleHandlerOnce(object sender, EventArgs e)
        {
            LaunchLogger.Info("空闲事件执行");
            // Unsubscribes first, so the report is printed on only one idle event.
            Application.Idle -= IdleHandlerOnce;
            Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (editor != null)
            {
                LaunchLogger.Info("当前存在活动文档");
                editor.WriteMessage("\n「闪电围护」已加载\n");
                foreach (LoadStatus item in LoadStatusLst)
                {
                    // FailureReason is appended only when set, which happens only in the exception
                    // handlers.
                    editor.WriteMessage(item.FailureReason == null ? $"{item.FullPath}: {item.LoadResult}\n" : $"{item.FullPath}: {item.LoadResult}, 原因: {item.FailureReason}\n");
                }
                editor.WriteMessage("Enjoy~ \n");
            }
            else
            {
                LaunchLogger.Info("当前无活动文档");
            }
        }

        /// <summary>
        /// For example, "FsCadCore.arx" becomes the launcher DLL's folder joined with
        /// "FsCadCore.arx"; rooted paths pass through unchanged.
        /// </summary>
        private string GetFullPath(string fileName)
        {
            if (Path.IsPathRooted(fileName))
            {
                return fileName;
            }
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            return Path.Combine(folder, fileName);
        }

        static string GetResourceText(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Matches by suffix, ignoring case, because manifest names carry a namespace prefix;
            // the first match wins.
            string manifestResourceName = assembly.GetManifestResourceNames().FirstOrDefault(r =>
                r.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
            if (manifestResourceName == null)
            {
                // A missing resource gives an empty string, which BuildMenuLispCommand turns into
                // an empty command.
                return string.Empty;
            }

            using (Stream stream = assembly.GetManifestResourceStream(manifestResourceName))
            {
                if (stream == null)
                {
                    return string.Empty;
                }
                using (StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        static string BuildMenuLispCommand(string resourceName, string cuiFilePath, bool loadMenu)
        {
            string script = GetResourceText(resourceName);
            if (string.IsNullOrWhiteSpace(script))
            {
                return string.Empty;
            }

            // Backslashes become forward slashes so the path needs no escaping inside a Lisp
            // string, and loadMenu becomes T or nil.
            script = script
                .Replace("{MenuGroupName}", MenuGroupName)
                .Replace("{CuiFilePath}", cuiFilePath.Replace("\\", "/"))
                .Replace("{LoadMenu}", loadMenu ? "T" : "nil");

            // Each line loses its ; comment and padding, and blank lines are dropped, because once
            // the lines are joined a comment would hide everything after it.
            IEnumerable<string> lines = script
                .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
                .Select(RemoveLispComment)
                .Select(line => line.Trim())
                .Where(line => line.Length > 0);

            // For example, "(setq a 1) ; note", "" and "(princ)" give "(progn (setq a 1)
            // (princ))\n"; the newline submits the command.
            return "(progn " + string.Join(" ", lines) + ")\n";
        }

        /// <summary>
        /// Cuts a line at the first semicolon outside a double-quoted string. Inside a string a
        /// backslash skips the next character, so \" does not close it. For example, (princ "a;b")
        /// ; c becomes (princ "a;b") plus a trailing space that the caller trims.
        /// </summary>
        static string RemoveLispComment(string line)
        {
            if (string.IsNullOrEmpty(line))
            {
                return string.Empty;
            }

            bool inString = false;
            bool escaping = false;
            for (int i = 0; i < line.Length; i++)
            {
                char current = line[i];
                if (escaping)
                {
                    escaping = false;
                    continue;
                }
                if (current == '\\' && inString)
                {
                    escaping = true;
                    continue;
                }
                if (current == '"')
                {
                    inString = !inString;
                    continue;
                }
                if (current == ';' && !inString)
                {
                    return line.Substring(0, i);
                }
            }
            return line;
        }

        /// <summary>
        /// Binds to the native acedArxLoad in accore.dll, passing the path as a Unicode string and
        /// returning a status code.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("accore.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "acedArxLoad")]
        static extern int appLoad(string app);

        /// <summary>
        /// Fills status in place; every path through this method sets LoadResult, and none of them
        /// rethrows.
        /// </summary>
        void LoadArxFile(LoadStatus status)
        {
            try
            {
                if (!File.Exists(status.FullPath))
                {
                    LaunchLogger.Error("ARX 文件不存在: " + status.FullPath, false);
                    status.LoadResult = "文件不存在";
                    return;
                }

                // 检查文件名是否重复
                bool isDuplicate = Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.GetLoadedModules().Cast<string>().Any(m =>
                    Path.GetFileName(m).Equals(Path.GetFileName(status.FullPath), StringComparison.OrdinalIgnoreCase));
                // Compares file names only, ignoring case, against the modules the dynamic linker
                // already holds, so a module with the same name from another folder also counts as
                // loaded.
                if (isDuplicate)
                {
                    LaunchLogger.Info("ARX 文件已加载: " + status.FullPath);
                    status.LoadResult = "已加载";
                    return;
                }

                LaunchLogger.Info("尝试加载 ARX 文件: " + status.FullPath);
                int loadResult = appLoad(status.FullPath);
                // Only a return of 5100 counts as success; any other value is logged and stored in
                // LoadResult.
                if (loadResult == 5100)
                {
                    LaunchLogger.Info("成功加载 ARX 文件: " + status.FullPath);
                    status.LoadResult = "加载成功";
                }
                else
                {
                    LaunchLogger.Error($"加载 ARX 文件 {status.FullPath} 失败，错误码: {loadResult}", false);
                    status.LoadResult = $"加载失败，错误码: {loadResult}";
                }
            }
            catch (System.Exception ex)
            {
                LaunchLogger.Error("加载 ARX 文件失败: " + ex.Message, false);
                status.LoadResult = "加载失败";
                status.FailureReason = ex.Message;
            }
        }

        void LoadArxFiles(string[] dlls)
        {
            foreach (string dll in dlls)
            {
                string dllPath = GetFullPath(dll);
                // The entry is added before loading so that a failed file still appears in the
                // report.
                LoadStatus status = new LoadStatus(Path.GetFileName(dll), dllPath);
                LoadStatusLst.Add(status);
                LoadArxFile(status);
            }
        }

        void LoadPluginDlls(string[] dlls)
        {
            try
            {
                // At startup there may be no active document; every write below uses ?., so a null
                // editor only skips the console output.
                Editor editor = Application.DocumentManager.MdiActiveDocument?.Editor;
                LaunchLogger.Info("准备加载dll");
                foreach (string dll in dlls)
                {
                    string dllPath = GetFullPath(dll);
                    LoadStatus status = new LoadStatus(Path.GetFileName(dll), dllPath);
                    LoadStatusLst.Add(status);
                    LoadPluginDll(dllPath, editor, status);
                }
                LaunchLogger.Info("dll加载完成");
            }
            catch (System.Exception ex)
            {
                // Reached only by errors raised outside LoadPluginDll, and it ends the loop for
                // the remaining files.
                LaunchLogger.Error(ex.ToString(), false);
            }
        }

        void LoadPluginDll(string dllPath, Editor ed, LoadStatus status)
        {
            try
            {
                LaunchLogger.Info("准备加载Dll:" + dllPath);
                if (!File.Exists(dllPath))
                {
                    string message = "加载失败,文件不存在:" + dllPath;
                    LaunchLogger.Error(message, false);
                    ed?.WriteMessage(message + "\n");
                    status.LoadResult = "文件不存在";
                    return;
                }
                Assembly.LoadFrom(dllPath);
                ed?.WriteMessage("\nSuccess to load DLL: " + dllPath);
                status.LoadResult = "加载成功";
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Joins one line per loader failure, or uses the exception itself when
                // LoaderExceptions is null.
                string errorMessage = "加载失败,原因:" + Environment.NewLine + string.Join(Environment.NewLine, ex.LoaderExceptions?.Select(ex => ex.ToString()) ?? new[] { ex.ToString() });
                LaunchLogger.Error(errorMessage, false);
                ed?.WriteMessage(dllPath + errorMessage + "\n");
                status.LoadResult = "加载失败";
                status.FailureReason = errorMessage;
            }
            catch (System.Exception ex)
            {
                // The log keeps the full exception text, while FailureReason keeps only the
                // message.
                LaunchLogger.Error($"加载dll失败,原因:{ex}", false);
                ed?.WriteMessage("加载失败: " + dllPath + "\n");
                status.LoadResult = "加载失败";
                status.FailureReason = ex.Message;
            }
        }

        /// <summary>
        /// One row of the load report: IdleHandlerOnce reads FullPath and the results, and FileName
        /// appears only in ToString.
        /// </summary>
        class LoadStatus
        {
            public LoadStatus(string fileName, string fullPath)
            {
                FileName = fileName;
                FullPath = fullPath;
                // Every entry starts in the not-loaded state until a loader sets it.
                LoadResult = "未加载";
            }

            string FileName { get; }
            public string FullPath { get; }
            public string LoadResult { get; set; }
            public string FailureReason { get; set; }

            public override string ToString()
            {
                return FailureReason == null ? $"{FileName}: {LoadResult}" : $"{FileName}: {LoadResult}, 原因: {FailureReason}";
            }
        }

        void AddMenu()
        {
            // Registry access errors come back as defaults in the snapshot, with LoadClassicMenu
            // false.
            CadMenuStartupSnapshot preferences = new ProductSettings.CadMenuStartupPreferences(message => LaunchLogger.Info(message)).Read();
            bool loadMenu = preferences.LoadClassicMenu;
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                // With a document open, the menu action is queued at once; otherwise it waits for
                // DocumentCreated below.
                QueueClassicMenu(document, loadMenu);
                return;
            }

            _pendingClassicMenuStartup = loadMenu;
            Application.DocumentManager.DocumentCreated += ApplyPendingClassicMenuStartup;
            LaunchLogger.Info($"经典菜单启动动作等待首张图纸: load={loadMenu}");
        }

        void ApplyPendingClassicMenuStartup(object sender, DocumentCollectionEventArgs e)
        {
            // Runs once: it unsubscribes and clears the pending value before acting, so later
            // documents are not affected.
            Application.DocumentManager.DocumentCreated -= ApplyPendingClassicMenuStartup;
            bool? loadMenu = _pendingClassicMenuStartup;
            _pendingClassicMenuStartup = null;
            // Nothing happens if Terminate has already cleared the value or the event carries no
            // document.
            if (loadMenu.HasValue && e.Document != null)
            {
                QueueClassicMenu(e.Document, loadMenu.Value);
            }
        }

        /// <summary>
        /// Entry point for the dev commands; unlike startup, it does not wait for a document but
        /// alerts and returns.
        /// </summary>
        internal static void QueueClassicMenu(bool loadMenu)
        {
            Document document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                Application.ShowAlertDialog("请先打开一张图纸，再执行经典菜单测试命令。");
                return;
            }
            QueueClassicMenu(document, loadMenu);
        }

        /// <summary>
        /// Always uses the default CUIX beside the launcher DLL and the AC Lisp resource, whether
        /// loading or unloading.
        /// </summary>
        static void QueueClassicMenu(Document document, bool loadMenu)
        {
            string action = loadMenu ? "加载" : "卸载";
            string cuiFile = CuiFileName_Default;
            string resourceName = "SoldaTorToggleOperateWizard_AC.lsp";
            string launcherPath = Assembly.GetExecutingAssembly().Location;
            string cuiFilePath = Path.Combine(Path.GetDirectoryName(launcherPath) ?? string.Empty, cuiFile);
            try
            {
                // Loading needs MENUBAR to equal 1; unloading skips this check and the file check
                // below.
                if (loadMenu && Convert.ToInt32(Application.GetSystemVariable("MENUBAR"), System.Globalization.CultureInfo.InvariantCulture) != 1)
                {
                    LaunchLogger.Info($"跳过经典菜单加载: MENUBAR=0, group={MenuGroupName}, Launcher={launcherPath}");
                    document.Editor.WriteMessage("\n[闪电经典菜单] 已跳过加载：CAD 菜单栏隐藏（MENUBAR=0）。\n");
                    return;
                }
                if (loadMenu && !File.Exists(cuiFilePath))
                {
                    LaunchLogger.Error("经典菜单加载失败，菜单文件不存在: " + cuiFilePath, false);
                    document.Editor.WriteMessage("\n[闪电经典菜单] 加载失败，菜单文件不存在: " + cuiFilePath + "\n");
                    return;
                }
                string command = BuildMenuLispCommand(resourceName, cuiFilePath, loadMenu);
                if (string.IsNullOrEmpty(command))
                {
                    // Caught by the handler below, so an empty script ends as a logged and echoed
                    // failure instead of an exception for the caller.
                    throw new InvalidOperationException("嵌入的菜单脚本为空: " + resourceName);
                }
                LaunchLogger.Info($"提交经典菜单{action}: group={MenuGroupName}, Launcher={launcherPath}, CUIX={cuiFilePath}");
                document.Editor.WriteMessage($"\n[闪电经典菜单] 提交{action}，执行结果见后续输出。\nLauncher: {launcherPath}\nCUIX: {cuiFilePath}\n");
                // SendStringToExecute only queues the Lisp text on the document's command line, so
                // its result arrives later, as the message above says, and errors inside the
                // script never reach this catch.
                document.SendStringToExecute(command, echoCommand: true, noUndoMark: false, wrapUpInactiveDoc: false);
            }
            catch (System.Exception ex)
            {
                LaunchLogger.Error($"经典菜单{action}提交失败: group={MenuGroupName}, CUIX={cuiFilePath}, {ex}", false);
                document.Editor.WriteMessage("\n[闪电经典菜单] " + action + "提交失败: " + ex.Message + "\n");
            }
        }

        void AddStatusBar()
        {
            try
            {
                // The pane is skipped when the current profile name equals ProfileName, ignoring
                // case.
                var profile = Application.GetSystemVariable("CPROFILE");
                if (profile != null && string.Equals(profile.ToString(), ProfileName, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                Pane pane = new Pane
                {
                    Text = StatusBarText,
                    Style = PaneStyles.Stretch
                };
                // Each click sends two copies of this character ahead of CommandName.
                char escapeChar = '\u0003';
                pane.MouseDown += delegate (object sender, StatusBarMouseDownEventArgs e)
                {
                    if (e.Button != MouseButtons.Left)
                    {
                        return;
                    }
                    // Nothing is sent when no document is active.
                    Application.DocumentManager.MdiActiveDocument?.SendStringToExecute($"{escapeChar}{escapeChar}{CommandName}\n", echoCommand: true, noUndoMark: false, wrapUpInactiveDoc: true);
                };
                // Inserted at index 0, which makes it the first pane on the status bar.
                Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.Panes.Insert(0, pane);
            }
            catch (System.Exception ex)
            {
                LaunchLogger.Error("AddStatusBar error: " + ex.Message, false);
            }
        }
    }
}
