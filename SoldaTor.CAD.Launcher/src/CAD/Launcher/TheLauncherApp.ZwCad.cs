/*
 * Acts as the ZWCAD extension entry point that loads the product's native modules and managed
 * plugin assemblies, then sets up the classic menu and a status-bar button. Initialize records one
 * LoadStatus per file in a shared static list, and the first Idle event prints that list to the
 * command line. The classic menu is toggled by sending a LISP script, built from an embedded
 * template, to a document. If no document exists yet, the startup choice is kept in a field and
 * applied when the first document is created. Terminate drops that pending choice and its
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using SoldaTor.CAD.Launcher.Internal;
using System.Windows.Forms;
using ZwSoft.ZwCAD.Runtime;
using SoldaTor.ProductSettings;
using ZwSoft.ZwCAD.ApplicationServices;
using ZwSoft.ZwCAD.EditorInput;
using Application = ZwSoft.ZwCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace SoldaTor.CAD.Launcher;

public class TheLauncherApp : IExtensionApplication
{
    const string ProfileName = "ZalriZo_LtCAD";
    const string StatusBarText = " ⚡ 闪电围护 ";

    const string CommandName = "_SoldaTorToggleOperateWizard";
    const string MenuGroupName = "SoldaTorGroup";
    const string CuiFileName_Default = "Lt.cuix";
    const string CuiFileName_Z25 = "Lt_z25.cuix";

    /// <summary>
    /// Native modules are loaded before the managed assemblies, in the order listed.
    /// </summary>
    static readonly string[] ArxDll = { "FsCadCore.zrx", "FsAecBase.zrx" };
    static readonly string[] NetDll = { "FsAecBaseMgd.dll", "SoldaTor.CAD.Main.dll" };

    /// <summary>
    /// Static and only ever appended to. IdleHandlerOnce reports every entry in insertion order.
    /// </summary>
    static readonly List<LoadStatus> LoadStatusLst = new();

    /// <summary>
    /// Holds the startup menu choice while no document is open. Null means nothing is pending.
    /// </summary>
    bool? _pendingClassicMenuStartup;

    static TheLauncherApp()
    {
        LaunchLogger.Info("TheLauncherApp静态构造函数初始化");
    }

    public void Initialize()
    {
        LaunchLogger.Info("Initialize");
        // Registered before the loads start, so the one-time idle report sees the statuses those
        // loads fill in.
        Application.Idle += IdleHandlerOnce;
        LaunchLogger.Info("注册空闲事件完成");
        LoadArxFiles(ArxDll);
        LoadPluginDlls(NetDll);

        AddMenu();
        AddStatusBar();
    }

    public void Terminate()
    {
        Application.DocumentManager.DocumentCreated -= ApplyPendingClassicMenuStartup;
        _pendingClassicMenuStartup = null;
        LaunchLogger.Info("Terminate");
    }

    void IdleHandlerOnce(object sender, EventArgs e)
    {
        LaunchLogger.Info("空闲事件执行");
        // Unsubscribing first makes this a one-shot handler, even if writing to the editor throws
        // afterwards.
        Application.Idle -= IdleHandlerOnce;
        // Without an active document the statuses are not printed anywhere, but each load has
        // already logged its own result.
        if (Application.DocumentManager.MdiActiveDocument?.Editor is { } ed)
        {
            LaunchLogger.Info("当前存在活动文档");

            ed.WriteMessage("\n「闪电围护」已加载\n");
            foreach (LoadStatus status in LoadStatusLst)
            {
                ed.WriteMessage(status.FailureReason == null
                    ? $"{status.FullPath}: {status.LoadResult}\n"
                    : $"{status.FullPath}: {status.LoadResult}, 原因: {status.FailureReason}\n");
            }

            ed.WriteMessage("Enjoy~ \n");
        }
        else
        {
            LaunchLogger.Info("当前无活动文档");
        }
    }

    // Helper method to get the full path to an ARX file
    string GetFullPath(string fileName)
    {
        // Rooted names are used unchanged. A bare name such as FsCadCore.zrx resolves to the
        // launcher assembly's folder.
        if (Path.IsPathRooted(fileName))
        {
            return fileName;
        }
        string directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        return Path.Combine(directory, fileName);
    }

    static string GetResourceText(string resourceName)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        // Takes the first manifest resource whose name ends with the given name, ignoring case, so
        // a namespace-prefixed name like X.Resources.SoldaTorToggleOperateWizard_ZW.lsp matches. A
        // missing resource or stream yields an empty string.
        string manifestName = assembly.GetManifestResourceNames()
            .FirstOrDefault(r => r.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase));
        if (manifestName == null)
            return string.Empty;
        using Stream stream = assembly.GetManifestResourceStream(manifestName);
        if (stream == null)
            return string.Empty;
        using StreamReader reader = new(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    static string BuildMenuLispCommand(string resourceName, string cuiFilePath, bool loadMenu)
    {
        string text = GetResourceText(resourceName);
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Fills the template placeholders. The path's backslashes become forward slashes, so
        // C:\A\Lt.cuix is inserted as C:/A/Lt.cuix. The load flag becomes the LISP value T or nil.
        text = text
            .Replace("{MenuGroupName}", MenuGroupName)
            .Replace("{CuiFilePath}", cuiFilePath.Replace("\\", "/"))
            .Replace("{LoadMenu}", loadMenu ? "T" : "nil");
        // Comments and blank lines are removed and the rest is joined with spaces inside one
        // progn. This turns a multi-line script into a single line ending in a newline. An empty
        // or blank resource gives an empty string, which QueueClassicMenu treats as an error.
        IEnumerable<string> lines = text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None)
            .Select(RemoveLispComment)
            .Select(line => line.Trim())
            .Where(line => line.Length > 0);
        return "(progn " + string.Join(" ", lines) + ")\n";
    }

    /// <summary>
    /// Cuts a line at the first semicolon outside a double-quoted string. Backslash escapes are
    /// honoured only inside strings. For example, (princ "a;b") ; note becomes (princ "a;b")
    /// followed by a space, which the caller trims.
    /// </summary>
    static string RemoveLispComment(string line)
    {
        if (string.IsNullOrEmpty(line))
            return string.Empty;

        bool inString = false;
        bool escaping = false;
        for (int index = 0; index < line.Length; index++)
        {
            char character = line[index];
            if (escaping)
            {
                escaping = false;
                continue;
            }
            if (character == '\\' && inString)
            {
                escaping = true;
                continue;
            }
            if (character == '"')
            {
                inString = !inString;
                continue;
            }
            if (character == ';' && !inString)
                return line.Substring(0, index);
        }
        return line;
    }

    /// <summary>
    /// Fills in the status's LoadResult, plus FailureReason when an exception occurs, and never
    /// throws. A missing file, an already loaded module and a non-success code are all recorded
    /// rather than raised.
    /// </summary>
    void LoadArxFile(LoadStatus status)
    {
        try
        {
            // 检查文件是否存在
            if (!File.Exists(status.FullPath))
            {
                LaunchLogger.Error($"ARX 文件不存在: {status.FullPath}");
                status.LoadResult = "文件不存在";
                return;
            }

            // 检查是否已经加载
            // 方法:在 LoadModuleList 列表进行模块名(file name)检查
            // 列出内存中已经加载的所有模块
            var loadedModuleList = SystemObjects.DynamicLinker.GetLoadedModules().Cast<string>().ToList();
            // Only file names are compared, ignoring case, so a module with the same name loaded
            // from another folder counts as already loaded.
            bool isLoaded = loadedModuleList.Any(m => Path.GetFileName(m).Equals(Path.GetFileName(status.FullPath), StringComparison.OrdinalIgnoreCase));

            if (isLoaded)
            {
                LaunchLogger.Info($"ARX 文件已加载: {status.FullPath}");
                status.LoadResult = "已加载";
            }
            else
            {
                // 尝试加载 ARX 文件
                LaunchLogger.Info($"尝试加载 ARX 文件: {status.FullPath}");
                var result = appLoad(status.FullPath);
                // the ‘zcedZrxLoad’ function will return a value of 5100 if successful
                if (result == 5100)
                {
                    LaunchLogger.Info($"成功加载 ARX 文件: {status.FullPath}");
                    status.LoadResult = "加载成功";
                }
                else
                {
                    LaunchLogger.Error($"加载 ARX 文件 {status.FullPath} 失败，错误码: {result}");
                    status.LoadResult = $"加载失败，错误码: {result}";
                }
            }
        }
        catch (Exception e)
        {
            LaunchLogger.Error($"加载 ARX 文件失败: {e.Message}");
            status.LoadResult = "加载失败";
            status.FailureReason = e.Message;
        }
    }

    /// <summary>
    /// P/Invoke into the host executable. The path is marshalled as a Unicode string.
    /// </summary>
    [DllImport("ZWCAD.exe", CharSet = CharSet.Unicode, EntryPoint = "zcedZrxLoad")]
    static extern int appLoad(string app);

    void LoadArxFiles(string[] dlls)
    {
        foreach (var dll in dlls)
        {
            // Each entry is added to the list before loading, so it is reported even if loading
            // fails.
            var fullPath = GetFullPath(dll);
            var status = new LoadStatus(Path.GetFileName(dll), fullPath);
            LoadStatusLst.Add(status);

            LoadArxFile(status);
        }
    }

    void LoadPluginDlls(string[] dlls)
    {
        try
        {
            // The editor is null when no document is open. Per-file messages then go only to the
            // log and the status list.
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            LaunchLogger.Info("准备加载dll");

            foreach (var dll in dlls)
            {
                var fullPath = GetFullPath(dll);
                var status = new LoadStatus(Path.GetFileName(dll), fullPath);
                LoadStatusLst.Add(status);

                LoadPluginDll(fullPath, ed, status);
            }
            LaunchLogger.Info("dll加载完成");
        }
        catch (Exception e)
        {
            LaunchLogger.Error(e.ToString());
        }
    }

    /// <summary>
    /// Loads the assembly with Assembly.LoadFrom and records the outcome in the status. Every
    /// exception is caught here, so one bad plugin does not stop the remaining files from loading.
    /// </summary>
    void LoadPluginDll(string dllPath, Editor ed, LoadStatus status)
    {
        try
        {
            LaunchLogger.Info("准备加载Dll:" + dllPath);

            // 检查文件是否存在
            if (!File.Exists(dllPath))
            {
                var msg = "加载失败,文件不存在:" + dllPath;
                LaunchLogger.Error(msg);
                ed?.WriteMessage(msg + "\n");
                status.LoadResult = "文件不存在";
                return;
            }
            
            // 加载程序集
            Assembly.LoadFrom(dllPath);
            ed?.WriteMessage("\nSuccess to load DLL: " + dllPath);
            status.LoadResult = "加载成功";
        }
        catch (ReflectionTypeLoadException e)
        {
            // Joins the loader exceptions one per line. If LoaderExceptions is null, it falls back
            // to the exception's own text.
            string msg = "加载失败,原因:" + Environment.NewLine +
                         string.Join(Environment.NewLine, 
                                     e.LoaderExceptions?.Select(ex => ex.ToString()) ?? 
                                                        new[] { e.ToString() });
            LaunchLogger.Error(msg);
            ed?.WriteMessage(dllPath + msg + "\n");
            status.LoadResult = "加载失败";
            status.FailureReason = msg;
        }
        catch (Exception e)
        {
            LaunchLogger.Error($"加载dll失败,原因:{e}");
            ed?.WriteMessage("加载失败: " + dllPath + "\n");
            status.LoadResult = "加载失败";
            status.FailureReason = e.Message;
        }
    }

    void AddMenu()
    {
        // Reads the stored startup choice, whose read failures fall back to loading. With a
        // document open it is applied at once. Otherwise it is deferred to the first
        // DocumentCreated event.
        CadMenuStartupSnapshot cadMenuStartup = new ProductSettings.CadMenuStartupPreferences(message => LaunchLogger.Info(message)).Read();
        Document document = Application.DocumentManager.MdiActiveDocument;
        if (document != null)
        {
            QueueClassicMenu(document, cadMenuStartup.LoadClassicMenu);
            return;
        }

        _pendingClassicMenuStartup = cadMenuStartup.LoadClassicMenu;
        Application.DocumentManager.DocumentCreated += ApplyPendingClassicMenuStartup;
        LaunchLogger.Info($"经典菜单启动动作等待首张图纸: load={cadMenuStartup.LoadClassicMenu}");
    }

    void ApplyPendingClassicMenuStartup(object sender, DocumentCollectionEventArgs e)
    {
        // Unsubscribes before acting, so only the first created document receives the startup menu
        // action. Clearing the field keeps Terminate from finding a stale value.
        Application.DocumentManager.DocumentCreated -= ApplyPendingClassicMenuStartup;
        bool? loadMenu = _pendingClassicMenuStartup;
        _pendingClassicMenuStartup = null;
        if (loadMenu != null && e.Document != null)
            QueueClassicMenu(e.Document, loadMenu.Value);
    }

    /// <summary>
    /// Entry point for the development commands. It needs an active document, because the script is
    /// sent to a document's command line.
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
    /// Builds the menu script and sends it to the document. The outcome appears only later in the
    /// command output, because the string is queued for execution. Failures while building or
    /// sending are logged and echoed instead of being thrown.
    /// </summary>
    static void QueueClassicMenu(Document document, bool loadMenu)
    {
        string action = loadMenu ? "加载" : "卸载";
        string cuiFileName = CuiFileName_Default;
        // Host major version 25 and above uses the z25 CUIX file, and older hosts use the default
        // one. The file is expected next to the launcher assembly.
        if (Application.Version.Major >= 25)
            cuiFileName = CuiFileName_Z25;
        const string classicMenuScriptResourceName = "SoldaTorToggleOperateWizard_ZW.lsp";
        string runningAssemblyPath = Assembly.GetExecutingAssembly().Location;
        string cuiFilePath = Path.Combine(Path.GetDirectoryName(runningAssemblyPath) ?? string.Empty, cuiFileName);
        try
        {
            // Only loading is gated: it is skipped unless MENUBAR equals exactly 1. Unloading
            // skips both this check and the file check below.
            if (loadMenu && Convert.ToInt32(Application.GetSystemVariable("MENUBAR"), CultureInfo.InvariantCulture) != 1)
            {
                LaunchLogger.Info($"跳过经典菜单加载: MENUBAR=0, group={MenuGroupName}, Launcher={runningAssemblyPath}");
                document.Editor.WriteMessage("\n[闪电经典菜单] 已跳过加载：CAD 菜单栏隐藏（MENUBAR=0）。\n");
                return;
            }

            if (loadMenu && !File.Exists(cuiFilePath))
            {
                LaunchLogger.Error($"经典菜单加载失败，菜单文件不存在: {cuiFilePath}");
                document.Editor.WriteMessage($"\n[闪电经典菜单] 加载失败，菜单文件不存在: {cuiFilePath}\n");
                return;
            }

            string lispScript = BuildMenuLispCommand(classicMenuScriptResourceName, cuiFilePath, loadMenu);
            if (string.IsNullOrEmpty(lispScript))
                throw new InvalidOperationException($"嵌入的菜单脚本为空: {classicMenuScriptResourceName}");

            LaunchLogger.Info($"提交经典菜单{action}: group={MenuGroupName}, Launcher={runningAssemblyPath}, CUIX={cuiFilePath}");
            document.Editor.WriteMessage($"\n[闪电经典菜单] 提交{action}，执行结果见后续输出。\nLauncher: {runningAssemblyPath}\nCUIX: {cuiFilePath}\n");
            // Activates the document, does not wrap up an inactive document, and does not echo the
            // long progn text on the command line.
            document.SendStringToExecute(lispScript, true, false, false);
        }
        catch (Exception exception)
        {
            LaunchLogger.Error($"经典菜单{action}提交失败: group={MenuGroupName}, CUIX={cuiFilePath}, {exception}");
            document.Editor.WriteMessage($"\n[闪电经典菜单] {action}提交失败: {exception.Message}\n");
        }
    }

    void AddStatusBar()
    {
        try
        {
            // 检查当前的 CAD 环境是否为目标环境
            object cprofile = Application.GetSystemVariable("CPROFILE");
            // Under the product's own profile no button is added. The comparison is ordinal and
            // ignores case.
            if (cprofile != null && string.Equals(cprofile.ToString(), ProfileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            var pane = new ZwSoft.ZwCAD.Windows.Pane()
            {
                Style = ZwSoft.ZwCAD.Windows.PaneStyles.Stretch,
                Text = StatusBarText
            };
            const char charQuotMark = (char)3;
            // Only a left click acts. It sends the toggle command to whichever document is active
            // at click time, or does nothing when none is.
            pane.MouseDown += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                Application.DocumentManager.MdiActiveDocument?
                    .SendStringToExecute($"{charQuotMark}{charQuotMark}{CommandName}\n", true, false, true);
            };
            Application.StatusBar.Panes.Add(pane);
        }
        catch (System.Exception e)
        {
            // Errors while building the pane are only logged, so a failed button does not abort
            // Initialize.
            LaunchLogger.Error($"AddStatusBar error: {e.Message}");
        }
    }

    /// <summary>
    /// One entry per attempted file. LoadResult starts as 未加载 and is overwritten by the load
    /// routine. FailureReason stays null unless an exception was caught.
    /// </summary>
    class LoadStatus(string fileName, string fullPath)
    {
        string FileName { get; } = fileName;
        public string FullPath { get; } = fullPath;
        public string LoadResult { get; set; } = "未加载";
        public string FailureReason { get; set; }

        public override string ToString()
        {
            return FailureReason == null
                ? $"{FileName}: {LoadResult}"
                : $"{FileName}: {LoadResult}, 原因: {FailureReason}";
        }
    }
}
