/*
 * Finds command methods by reflection and sends typed command-line input to them for one document
 * editor. The static constructor scans the assemblies already loaded and subscribes to later
 * loads. It registers each attributed method of each marked class into the shared AllCommands
 * table under Drawing or Model. Each CommandCenter filters that table by its Usage, resolves input
 * by name or shortcut, and invokes a registered method on an instance shared by its type. Names it
 * cannot resolve are passed to its CommandExecute handler chain. Each execution is recorded
 * through AppDiagnostics before and after it runs. The result, event-argument and
 * command-description types used along that path are defined here too.
 */
using AlbeDor.Compatibility;
using AlbeDor.Core;
using AlbeDor.Diagnostics.Facade;
using AlbeDor.MathLib;
using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Cryptography;
using AlbeDor.Runtime.Diagnostics;


namespace AlbeDor.Runtime
{
    /// <summary>
    /// CAD命令栏的逻辑核心
    /// </summary>
    public class CommandCenter
    {
        #region 静态成员

        /// <summary> 
        /// 由于 C# 新建一个对象后，才取的到对象类型，因此放在这个字典里 （2025-08-14
        /// </summary>
        public static ConcurrentDictionary<Type, object> CmdEntryInstances = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// Each constructed center is added under a lock on this list, and the first one also
        /// becomes ActiveInstance.
        /// </summary>
        public static List<CommandCenter> Instances = new List<CommandCenter>();

        /// <summary>
        /// Null until a center is constructed. After that it is changed only by SetActive.
        /// </summary>
        public static CommandCenter ActiveInstance = null;

        /// <summary>
        /// User-defined shortcut entries. Only GetAllApproximateCommands reads them, and they play
        /// no part in FindCommand.
        /// </summary>
        public static List<ShortcutManageClass> ShortcutManageList = new List<ShortcutManageClass>();

        /// <summary>
        /// Keys are only Drawing or Model. A method whose usage carries both flags is listed under
        /// both keys.
        /// </summary>
        public static Dictionary<CommandUsage, List<LcCommand>> AllCommands { get; } = new Dictionary<CommandUsage, List<LcCommand>>();
        /// <summary>
        /// When true, a command with an AuthKey that moduleAuths does not contain opens the module
        /// authorization dialog before it runs.
        /// </summary>
        public static bool checkModuleAuth = false;
        public static List<string> moduleAuths = new List<string>();

        /// <summary>
        /// Runs once, before the type is first used. Commands from assemblies loaded earlier are
        /// registered at once, and the AssemblyLoad handler picks up later ones.
        /// </summary>
        static CommandCenter()
        {
            LoadInternals();
            LoadAssemblies();
        }

        #endregion

        #region 静态构造函数的实现方法
        private static void LoadInternals()
        {

        }
        private static void LoadAssemblies()
        {
            // 加载所有已加载的程序集
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly asm in loadedAssemblies)
            {
                RegisterAssembly(asm);
            }

            // 监听程序集加载事件
            AppDomain.CurrentDomain.AssemblyLoad += (object s, AssemblyLoadEventArgs a) =>
            {
                RegisterAssembly(a.LoadedAssembly);
            };
        }

        /// <summary>
        /// 扫描程序集中带有命令特性的方法并注册
        /// 使用了 Attribute操作
        /// </summary>
        /// <param name="asm"></param>
        internal static void RegisterAssembly(Assembly asm)
        {
            // Any assembly whose simple name is not in LcRuntime.RegistAssemblies is skipped
            // before GetTypes is called.
            string asmName = asm.GetName().Name;
            if (!LcRuntime.RegistAssemblies.Contains(asmName))
            {
                return;
            }

            Type[] types = asm.GetTypes();
            foreach (Type type in types)
            {
                if (type.GetCustomAttribute<CommandClassAttribute>() != null)
                {
                    // GetMethods without binding flags returns only public methods, inherited and
                    // static ones included. An attributed private method is therefore never
                    // registered.
                    MethodInfo[] methods = type.GetMethods();
                    foreach (MethodInfo method in methods)
                    {
                        CommandMethodAttribute mattr = method.GetCustomAttribute<CommandMethodAttribute>();
                        if (mattr != null)
                        {
                            CommandUsage usage = mattr.Usage;

                            // Drawing, Command, Element or Internal all map to the Drawing list,
                            // and Model maps to its own list. Example: usage Drawing|Model
                            // registers two LcCommand objects, one per list, and each keeps the
                            // full Usage value.
                            if (usage.HasFlag(CommandUsage.Drawing)
                                || (usage & (CommandUsage.Command | CommandUsage.Element | CommandUsage.Internal)) != 0)
                            {
                                RegisterCommand(asm, type, method, mattr, CommandUsage.Drawing);
                            }

                            if (usage.HasFlag(CommandUsage.Model))
                            {
                                RegisterCommand(asm, type, method, mattr, CommandUsage.Model);
                            }

                        }

                    }
                }
            }
        }

        /// <summary>
        /// Builds a new LcCommand and LcCommandEntry on each call, so the Drawing and Model lists
        /// never share an entry object. Duplicate names are appended, not merged.
        /// </summary>
        internal static void RegisterCommand(Assembly asm, Type type, MethodInfo method, CommandMethodAttribute mattr, CommandUsage usage)
        {
            if (!AllCommands.ContainsKey(usage))
                AllCommands[usage] = new List<LcCommand>();

            LcCommand LcCommand = new LcCommand
            {
                Name = mattr.Name ?? method.Name,
                Description = mattr.Descr,
                ShortCuts = mattr.ShortCuts == null ? new List<string>() : new List<string>(mattr.ShortCuts.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)),
                Usage = mattr.Usage,
                Entry = new LcCommandEntry(asm, type, method),
                AuthKey = mattr.AuthKey
            };

            AllCommands[usage].Add(LcCommand);
        }
        #endregion

        #region 属性
        //这个命令中心所属的绘制的Commands
        private List<LcCommand> _commands = null;
        /// <summary>
        /// 当前用途下可用的命令
        /// </summary>
        public List<LcCommand> Commands
        {
            get
            {
                // The list is built on first read, after a Usage change, or whenever it is empty.
                // Example: Usage Drawing|Model appends the Drawing list and then the Model list,
                // so a command registered under both appears twice.
                if (_commands == null || _commands.Count == 0)
                {
                    _commands = new List<LcCommand>();

                    if (Usage.HasFlag(CommandUsage.Drawing))
                    {
                        AddUsageCommands(CommandUsage.Drawing);
                    }

                    if (Usage.HasFlag(CommandUsage.Model))
                    {
                        AddUsageCommands(CommandUsage.Model);
                    }
                }

                return _commands;

                // Creates an empty list for a missing usage key so AddRange cannot fail. It copies
                // references, so commands registered after the build show up only once the cache
                // is rebuilt.
                void AddUsageCommands(CommandUsage usage)
                {
                    if (!AllCommands.ContainsKey(usage))
                    {
                        AllCommands[usage] = new List<LcCommand>();
                    }

                    _commands.AddRange(AllCommands[usage]);
                }
            }
        }

        //属性总会导致指令中心跟着激活状态的切换一起切换命令集
        private CommandUsage _usage = CommandUsage.Drawing;
       

        /// <summary>
        /// 命令用途，可按位组合
        /// </summary>
        public CommandUsage Usage
        {
            get
            {
                return _usage;
            }
            set
            {
                // Only a real change clears the cache, and Commands is rebuilt for the new usage
                // on its next read.
                if (_usage != value)
                {
                    _commands = null;//这样就刷新了get方法
                    _usage = value;
                }
            }
        }


        //所属的编辑image
        public IDocumentEditor DocumentEditor { get; private set; }

        /// <summary>
        /// Static event fed by every instance's CommandExecute chain, so one handler can see
        /// commands from all editors.
        /// </summary>
        public static event CommandExecuteEventHandler CommonCommandExecute;

        public event CommandExecuteEventHandler CommandExecute;

        //命令中心的命令行让出来，各尽其用
        public ICommandControl Commander { get; private set; }

        //命令执行
        private List<string> _cmdInfos = new List<string>();//写一次就清空。
        #endregion

        /// <summary>
        /// docEditor must not be null, and its DocRt and DocRt.Action must be set, since all three
        /// are dereferenced here. Handlers are attached in this order: cancel handling, the static
        /// relay, the document action, then the document runtime. Each one sees the shared Result
        /// as the earlier handlers left it.
        /// </summary>
        public CommandCenter(IDocumentEditor docEditor, ICommandControl commander)
        {
            DocRt = docEditor.DocRt;
            DocumentEditor = docEditor;
            Commander = commander;

            CommandExecute += CommandCenter_CommandExecute;
            CommandExecute += delegate (object obj, CommandExecuteEventArgs args)
            {
                CommonCommandExecute?.Invoke(obj, args);
            };

            CommandExecute += DocRt.Action.Instance_CommandExecute;//3d
            CommandExecute += DocRt.Instance_CommandExecute;//3d

            // The add and the first-active check share one lock, so two centers constructed at the
            // same time cannot both take ActiveInstance.
            lock (Instances) {
                Instances.Add(this);
                //自动设定焦点（2025-11-11）
                if (ActiveInstance == null)
                {
                    ActiveInstance = this;
                }
            }
        }

        public void SetActive()
        {
            ActiveInstance = this;
        }

        /// <summary>
        /// Input events are attached only on the first call. Later calls just resend the command
        /// names for the current Usage.
        /// </summary>
        public void Initilize()
        {
            if (!IsInited)
                AttachEvents();

            Commander.SetAllCommonds(Commands.Select(C => C.Name).ToList());

            IsInited = true;
        }

        /// <summary>
        /// Reached through RaiseCommand. Only the exact, case-sensitive name "Cancel" is handled
        /// and marked successful; the Result of any other command is left for later handlers.
        /// </summary>
        private void CommandCenter_CommandExecute(object sender, CommandExecuteEventArgs e)
        {
            if (e.Command.Name == "Cancel")
            {
                DocumentEditor.CancelAll();

                e.Result.Success = true;
            }

        }

        //取消所有操作
        public void Cancel()
        {
            DocumentEditor.CancelAll();
        }

        public void Prompt(string prompt)
        {
            Commander.Prompt(prompt);
        }

        public void Prompt(string oldString, string prompt, List<string> stepString)
        {
            Commander.Prompt(oldString, prompt, stepString);
        }

        public bool InAction { get; set; }

        public DocumentRuntime DocRt { get; private set; }

        /// <summary>
        /// 初始化过的标记（2025-11-11） 
        /// </summary>
        public bool IsInited { get; private set; }

        public void AttachEvents()
        {
            Commander.AttachInputEvent(OnInputKeyDown, OnInputKeyUp, OnInputGotFocus, OnInputLossFocus);

        }

        public void DetachEvents()
        {
            Commander.DetachInputEvent(OnInputKeyDown, OnInputKeyUp, OnInputGotFocus, OnInputLossFocus);
        }

        public void ClearInput()
        {
            Commander.SetInputText(string.Empty);
        }

        /// <summary>
        /// Unlike WriteInfo, this also buffers the text until GetCommandInfos drains it.
        /// </summary>
        public void WriteCmdInfo(string info)
        {
            Commander.WriteInfo(info);
            _cmdInfos.Add(info);
        }

        public void WriteInfo(string info, bool clearInput = false)
        {
            Commander.WriteInfo(info);

            if (clearInput)
            {
                Commander.SetInputText(string.Empty);
            }
        }
        /// <summary>
        /// Returns a copy and empties the buffer, so each message is returned only once.
        /// </summary>
        public List<string> GetCommandInfos()
        {
            var list = new List<string>(_cmdInfos);
            _cmdInfos.Clear();
            return list;
        }


        /// <summary>
        /// Ignored while InAction is set. Key code 13 (Enter) reads the input, clears the box
        /// before running it, and on success records and echoes the text.
        /// </summary>
        public void OnInputKeyDown(KeyEventRuntime e)
        {
            if (InAction)
                return;

            if (e.KeyCode == 13)
            {
                var cmdString = Commander.GetInputText();

                ClearInput();

                var cmdResult = Execute(cmdString);

                // Success is null when no handler claimed the command and false on error. Both
                // cases skip the history echo.
                if (cmdResult.Success??false)
                {
                    Commander.AddHistoryCmd(cmdString);
                    WriteInfo("命令: " + cmdString);
                }
            }
            
        }
        
        public void OnInputKeyUp(KeyEventRuntime e)
        {
            if (InAction)
                return;

        }

        public void OnInputGotFocus(ICommandControl control, EventArgs args)
        {
        }

        public void OnInputLossFocus(ICommandControl control, EventArgs args)
        {
        }

        /// <summary>
        /// Splits on underscores when the text has one, otherwise on single spaces. The first part
        /// is the command and the rest are its arguments. Example: "OFFSET_10_2" gives "OFFSET"
        /// with ["10","2"], while "LINE  5" gives "LINE" with ["", "5"] because a double space
        /// leaves an empty entry. Null input throws.
        /// </summary>
        public string ParseCommandString(string cmdString, out string[] args)
        {
            string[] strArrays;
            if (cmdString.Contains("_"))
            {
                strArrays = cmdString.Split(new char[] { '_' });
            }
            else
            {
                strArrays = cmdString.Split(new char[] { ' ' });
            }
            // Split always returns at least one element, so a bare command gets an empty args
            // array.
            args = new string[strArrays.Length - 1];
            if (args.Length > 0)
            {
                for (int i = 1; i < strArrays.Length; i++)
                {
                    args[i - 1] = strArrays[i];
                }
            }
            return strArrays[0];

        }

        /// <summary>
        /// Handles the document commands that need no editor. The input is trimmed and upper-cased
        /// first, so " new " matches NEW, and any other text returns an error result. The start and
        /// the result are both recorded against DocumentManager.ActiveRt. Null input throws.
        /// </summary>
        public static async Task<CommandResult> ExcuteStaticCmd(string cmdStr)
        {
            cmdStr = cmdStr.Trim().ToUpper();
            TrackStaticCommandStart(cmdStr);
            CommandResult result;

            switch (cmdStr)
            {
                case "NEW":
                    {
                        var documentRt = DocumentManager.New();

                        result = CommandResult.Succ();
                        result.Data = documentRt;
                        break;
                    }
                case "OPEN":
                    {
                        var documentRt = await DocumentManager.Open();

                        result = CommandResult.Succ();
                        result.Data = documentRt;
                        break;
                    }
                default:
                    result = CommandResult.GetError("无效命令！");
                    break;
            }
            return TrackStaticCommandResult(cmdStr, result);


        }
        /// <summary>
        /// 指令解析
        /// </summary>
        /// <param name="cmdString"></param>
        /// <returns></returns>
        public CommandResult Execute(string cmdString)
        {
            // The raw text goes into history before parsing, whether or not the command exists.
            Commander.AddHistoryCmd(cmdString);

            string cmd = ParseCommandString(cmdString, out string[] args);

            // The normalized form is used only for diagnostics. Lookup uses cmd from
            // ParseCommandString.
            var normalizedCmdString = cmdString?.Trim()?.ToUpperInvariant() ?? string.Empty;
            TrackCommandStart(cmdString, normalizedCmdString);

            var localCmd = FindCommand(cmd);

            // This comparison is case-sensitive and runs after FindCommand, so only lowercase
            // "copy" drops a registered match. That input is then passed to the handlers as COPY,
            // keeping the parsed args.
            if (cmd == "copy")//一些cmd系统指令
            {
                localCmd = null;
                cmd = "COPY";
                cmdString = "COPY";
            }

            // An unresolved name goes to the CommandExecute handlers as a bare LcCommand. If no
            // handler sets Success, a warning toast names the current usage and the input is
            // cleared.
            if (localCmd == null)
            {
                WriteInfo("命令：" + cmdString);
                var result =  RaiseCommand(new LcCommand { Name = cmd, Args = args });

                if (result.Success == null)
                {
                    WriteInfo("无效命令！");

                    AppRuntime.UISystem.ShowWarningToast($"[{cmd}]命令无效!",
                        $"请检查命令拼写和编辑环境，当前编辑环境：{EnumExtend<CommandUsage>.GetDescriptionByEnum(Usage)}", 5000);
                    Commander.SetInputText(string.Empty);
                }
                return TrackCommandResult(cmdString, normalizedCmdString, result);
            }
            else if (localCmd.Entry != null)
            {
                // The first run of any command from a type creates one instance through its
                // parameterless constructor and caches it per Type. Later commands of that class,
                // including its Drawing and Model entries, reuse the same object and its fields.
                if (localCmd.Entry.Instance == null)
                {
                    //这里涉及到泛型类的注册。相当于进行了享元控制
                    //Dictionary方阵更慢
                    object obj = CmdEntryInstances.GetOrAdd(localCmd.Entry.Type, key => Activator.CreateInstance(localCmd.Entry.Type));
                    localCmd.Entry.Instance = obj;
                }

                // The dialog opens only when checkModuleAuth is on and moduleAuths lacks the
                // command's AuthKey, and the key is passed to ModuleAuthForm. If the dialog does
                // not return OK, the method is not invoked and the command goes to the event
                // handlers instead.
                if (!string.IsNullOrEmpty(localCmd.AuthKey)
                    && checkModuleAuth
                    && !moduleAuths.Contains(localCmd.AuthKey))
                {
                    object[] objs = new object[1] { localCmd.AuthKey };
                    var win = AppRuntime.UISystem.CreateWindow("ModuleAuthForm", objs);
                    var ret = AppRuntime.UISystem.ShowDialog(win);
                    if (ret != LcDialogResult.OK)
                        return TrackCommandResult(cmdString, normalizedCmdString, RaiseCommand(localCmd));
                }

                // The command method must be an instance method taking (IDocumentEditor, string[])
                // and returning CommandResult; a mismatch gives an exception result here.
                CommandResult result;
                try
                {
                    // Example: "MOVE 10 20" invokes Method(DocumentEditor, ["10","20"]) on the
                    // cached instance.
                    result = (CommandResult)localCmd.Entry.Method.Invoke(localCmd.Entry.Instance, new object[] { DocumentEditor, args });
                }
                catch (Exception ex)
                {
                    // Reflection wraps the method's own exception in TargetInvocationException.
                    // Unwrapping it puts the real error into the result.
                    result = CommandResult.GetException(ex is TargetInvocationException tie && tie.InnerException != null ? tie.InnerException : ex);
                }

                return TrackCommandResult(cmdString, normalizedCmdString, result);
            }
            else
            {
                // A command without an Entry goes to the event handlers unchanged.
                var result = RaiseCommand(localCmd);
                return TrackCommandResult(cmdString, normalizedCmdString, result);
            }
        }

        private static void TrackStaticCommandStart(string command)
        {
            AppDiagnostics.RecordCommandExecutionStart(
                "StaticCommand",
                command,
                command,
                null);
            RuntimeDocumentDiagnostics.Update(DocumentManager.ActiveRt);
        }

        /// <summary>
        /// The error text falls back to the exception message. The result is returned unchanged, so
        /// a return statement can wrap this call.
        /// </summary>
        private static CommandResult TrackStaticCommandResult(string command, CommandResult result)
        {
            AppDiagnostics.RecordCommandExecutionResult(
                "StaticCommandResult",
                command,
                command,
                result?.Success,
                null,
                result?.Error ?? result?.Execption?.Message);
            RuntimeDocumentDiagnostics.Update(DocumentManager.ActiveRt);
            return result;
        }

        /// <summary>
        /// The instance versions record the current Usage and refresh diagnostics for this editor's
        /// DocRt rather than the active document.
        /// </summary>
        private void TrackCommandStart(string rawCommand, string normalizedCommand)
        {
            AppDiagnostics.RecordCommandExecutionStart(
                "CommandCenter",
                rawCommand,
                normalizedCommand,
                Usage.ToString());
            RuntimeDocumentDiagnostics.Update(DocRt);
        }

        private CommandResult TrackCommandResult(string rawCommand, string normalizedCommand, CommandResult result)
        {
            AppDiagnostics.RecordCommandExecutionResult(
                "CommandCenterResult",
                rawCommand,
                normalizedCommand,
                result?.Success,
                Usage.ToString(),
                result?.Error ?? result?.Execption?.Message);
            RuntimeDocumentDiagnostics.Update(DocRt);
            return result;
        }
        /// <summary>
        /// Case-insensitive. Each command's name is checked before its shortcuts, in list order, so
        /// an earlier command's shortcut beats a later command's name. Empty Commands returns null,
        /// and null input throws.
        /// </summary>
        private LcCommand FindCommand(string cmdToJudge)
        {
            if (Commands == null || Commands.Count == 0)
                return null;

            foreach (var item in Commands)
            {

                string cmdStr = cmdToJudge.ToLower();

                if (cmdStr.Equals(item.Name.ToLower()))
                {
                    return item;
                }

                //不是所有的都加入了别名
                foreach (var shortCut in item.ShortCuts)
                {
                    if (cmdStr.Equals(shortCut.ToLower()))
                    {
                        return item;
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// All handlers share one args object holding a new CommandResult with Success null, and
        /// the result is what they leave in it. Returns null only when no handler is attached.
        /// </summary>
        private CommandResult RaiseCommand(LcCommand command)
        {
            if (CommandExecute != null)
            {
                var eventArgs = new CommandExecuteEventArgs()
                {
                    Command = command,
                    Result = new CommandResult()
                };

                CommandExecute.Invoke(this, eventArgs);

                return eventArgs.Result; 
            }
            return null;
        }

        //用于指令行下方的近似命令提示
        public List<string> GetAllApproximateCommands(string inputTxt)
        {
            // Builds suggestions. Shortcut entries whose key starts with the input come first,
            // sorted by key and shown as key(command). Then come command names containing the
            // input that no matching shortcut already names. Empty input returns an empty list.
            if (string.IsNullOrEmpty(inputTxt))
                return new List<string>();

            var ignorCase = System.StringComparison.CurrentCultureIgnoreCase;
            var orderBySOS = ShortcutManageList.Where(s => {
                // The == true test drops entries with a null ShortcutKey before the sort reads
                // their keys.
                return s.ShortcutKey?.StartsWith(inputTxt, ignorCase) == true;
            }).ToList();

            // 排序：按快捷键值 A-Z 升序
            orderBySOS.Sort((a, b) => a.ShortcutKey.CompareTo(b.ShortcutKey));

            //过滤已定义的快捷键的命令
            var orderByCommand = new List<string>();
            foreach (var cmd in Commands)
            {
                var cmdName = cmd.Name;
                if (!orderBySOS.Any(s => s.CommandName.Equals(cmdName, ignorCase))
                    && cmdName.Contains(inputTxt, ignorCase))
                    orderByCommand.Add(cmdName);
            }

            // 命令名称排序：优先匹配位置靠前的，然后字母序（忽略大小写）
            // 自定义比较器：先比较 IndexOf 的差值（靠前的优先），再按字母序比较（忽略大小写）
            orderByCommand.Sort((a, b) =>
            {
                int indexA = a.IndexOf(inputTxt, ignorCase);
                int indexB = b.IndexOf(inputTxt, ignorCase);

                if (indexA == indexB)
                    return a.CompareTo(b);

                // Int32.CompareTo yields -1 or 1 here, and the factor of 1000 lets match position
                // outweigh the alphabetical result. Example: for input "li", "LINE" (index 0)
                // sorts before "POLYLINE" (index 4).
                return indexA.CompareTo(indexB) * 1000 + a.CompareTo(b);
            });
           
            // Shortcut suggestions are placed ahead of the name matches.
            orderByCommand.InsertRange(0, orderBySOS.Select(s => s.ShortcutKey + "(" + s.CommandName + ")"));
            return orderByCommand;
        }

    }

    /// <summary>
    /// 自定义快捷键管理类
    /// </summary>
    public class ShortcutManageClass
    {
        /// <summary>
        /// 快捷键
        /// </summary>
        private string shortcutKey;
        /// <summary>
        /// 命令名称
        /// </summary>
        private string commandName;
        /// <summary>
        /// 快捷键内容
        /// </summary>
        private string commandNote;
        public string ShortcutKey
        {
            get { return shortcutKey; }
            set { shortcutKey = value; }
        }

        public string CommandName
        {
            get { return commandName; }
            set { commandName = value; }
        }

        public string CommandNote
        {
            get { return commandNote; }
            set { commandNote = value; }
        }
        public ShortcutsTypeEnum ShortcutsType { get; set; }
    }

    /// <summary>
    /// One instance is shared by all handlers of a raise, and they report back by changing Result.
    /// </summary>
    public class CommandExecuteEventArgs : EventArgs
    {
        public LcCommand Command { get; set; }
        public CommandResult Result { get; set; }
    }
    /// <summary>
    /// 命令执行结果
    /// </summary>
    public class CommandResult
    {
        /// <summary>
        /// Succ sets Success to true, and GetError and GetException set it to false. A plain new
        /// CommandResult leaves it null, which IsExecuted treats as not handled.
        /// </summary>
        public static CommandResult Succ(object data = null)
        {
            return new CommandResult { Success = true, Data = data };
        }

        public static CommandResult GetError(string error, object data = null)
        {
            return new CommandResult
            {
                Success = false,
                Error = error,
                Data = data
            };
        }
        public static CommandResult GetException(Exception exception, object data = null)
        {
            return new CommandResult
            {
                Success = false,
                Execption = exception,
                Data = data
            };
        }

        /// <summary>
        /// 是否命令执行成功
        /// </summary>
        public bool? Success { get; set; }
        /// <summary>
        /// 命令执行异常
        /// </summary>
        public Exception Execption { get; set; }
        /// <summary>
        /// 命令执行无效
        /// </summary>
        public string Error { get; set; }
      
        public Object Data { get; set; }

        // 是否已处理命令（被Editor忽略的命令）
        public bool IsExecuted => Success != null;
    }

    /// <summary>
    /// Instance starts null. Execute fills it on first run from the per-type cache.
    /// </summary>
    public class LcCommandEntry
    {
        public Assembly Assembly { get; set; } //程序集
        public Type Type { get; set; } //类型

        public MethodInfo Method { get; set; } //方法
        public object Instance { get; set; } //实例

        public LcCommandEntry(Assembly assembly, Type type, MethodInfo method)
        {
            Assembly = assembly;
            Type = type;
            Method = method;
            Instance = null;
        }
    }

    // 命令描述
    public class LcCommand
    {
        /// <summary>
        /// Matched case-insensitively by FindCommand. Registration does not check names for
        /// duplicates.
        /// </summary>
        public string Name; //名称 unique
        public string Description; //显示
        public CommandUsage Usage; //模型与预览的过滤
        /// <summary>
        /// RegisterCommand leaves this unset, and only ShortCuts takes part in lookup.
        /// </summary>
        public string HotKey; //快捷键
        public List<string> ShortCuts = new List<string>(); //快捷键
        public LcCommandEntry Entry; //程序性指令
        /// <summary>
        /// Set only on the commands Execute builds for the event handlers. Registered commands
        /// leave it null.
        /// </summary>
        public string[] Args; //参数集
        public string AuthKey;  //授权key
    }
}
