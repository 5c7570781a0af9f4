/*
 * Keeps the runtime state for one LcDocument: its editors, property runtime, text-style cache, pen
 * cache, 3D and marking managers, and a shared registry of sync clients keyed by document. Command
 * events reach Instance_CommandExecute, which passes file command names to ExecuteCommand, whose
 * switch starts new, open, save, save-as, close, batch conversion, component-drawing and
 * external-application actions. Save first copies an existing file to a numbered backup, and turns
 * into the save-as dialog path when the file is not on disk yet. The static constructor installs
 * text-measuring delegates on LcTextElement, but only when none are set. Removing the last editor
 * unregisters the runtime from DocumentManager.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Text;
using AlbeDor.MathLib;
using AlbeDor.Runtime.Diagnostics;
using AlbeDor.Runtime.SyncClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using AlbeDor.Runtime.Interface;
using static AlbeDor.Runtime.DocumentAction;
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using AlbeDor.DBHelper;
using AlbeDor.Compatibility;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using ThreeJs4Net;
using Microsoft.Win32;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// Within this class, PropertyChanged is raised only from the ChangeNotSaved setter.
    /// </summary>
    public class DocumentRuntime : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Static, so every runtime in the process shares it. The guards in the isSyncDoc setter
        /// and the constructor create a SyncClientImpl only when the document has no entry, so each
        /// LcDocument key gets at most one client from this class.
        /// </summary>
        public static Dictionary<LcDocument, SyncClientImpl> SyncClientDict = new Dictionary<LcDocument, SyncClientImpl>();
        public event PropertyChangedEventHandler PropertyChanged;
        public LcDocument Document { get; private set; }
        /// <summary>
        /// Declared as IEnumerable but built as a List. AddDocumentEditor and RemoveDocumentEditor
        /// cast it back to List to change it, so this initializer must stay a List.
        /// </summary>
        public IEnumerable<IDocumentEditor> DocEditors { get; } = new List<IDocumentEditor>();
        /// <summary>
        /// A lazy projection, read again from DocEditors on each enumeration, so it always reflects
        /// the current editor set.
        /// </summary>
        public IEnumerable<IDocumentEidtorControl> DocEditorControls => DocEditors.Select(e => e.EidtorControl);
        public ViewPortRenderMap ViewPortRenderMap { get; } = new ViewPortRenderMap();
        /// <summary>
        /// Holds one MathLib.TextStyle object per style name. GetTextStyle reuses that object as
        /// the fill target on every later request for the same name.
        /// </summary>
        internal Dictionary<string, MathLib.TextStyle> TxtStyleCache = new Dictionary<string, MathLib.TextStyle>();
        /// <summary>
        /// Picks the first editor flagged IsActive, or else the first editor. It is null when no
        /// editor is attached, and most methods below write their messages through it.
        /// </summary>
        public IDocumentEditor ActiveEditRt => DocEditors.FirstOrDefault(d => d.IsActive) ?? DocEditors.FirstOrDefault();
        public IAttachXref InsertForm { get; set; }
        public PropertiesRuntime PropertiesRt { get; internal set; }
        public ContainerEditMap ContainerEditMap { get; private set; }
        public Model3dRuntime Document3dManager { get; }
        public ViewBuildManager ViewBuildManager { get; }
        public FusionMarkingManager FusionMarkingManager { get; }
        public OcclusionMarkingManager OcclusionMarkingManager { get; }
        public LayerChangeManager LayerChangeManager { get; }
        /// <summary>
        /// The 'as' cast gives null when the render object is not a Scene. ModelSpace3d goes
        /// through Document3dManager, which is null for runtimes built with a ContainerEditMap.
        /// </summary>
        public ThreeJs4Net.Scene Scene3d => ModelSpace3d.RenderObj as ThreeJs4Net.Scene;
        public ModelSpace ModelSpace3d => Document3dManager.ModelSpace;

        public ConcurrentDictionary<string, LcPaint> DrawPenCache = new ConcurrentDictionary<string, LcPaint>();

        private bool _isSyncDoc = false;
        /// <summary>
        /// Setting true while Document is set creates and connects a sync client for that document
        /// if none is registered. Setting false only clears the flag and leaves any registered
        /// client in SyncClientDict.
        /// </summary>
        public bool isSyncDoc
        {
            get => _isSyncDoc;
            set
            {
                _isSyncDoc = value;
                if (_isSyncDoc && Document != null)
                {
                    if (!SyncClientDict.ContainsKey(Document))
                    {
                        SyncClientImpl tmp = new SyncClientImpl();
                        tmp.InitConnection(Document);
                        SyncClientDict[Document] = tmp;
                    }
                }
            }
        }
        /// <summary>
        /// Each delegate is assigned only when its slot is still null, so a delegate already
        /// installed elsewhere is kept.
        /// </summary>
        static DocumentRuntime()
        {
            if (LcTextElement.GetTextBBox == null)
            {
                // Measures an LcText in its own frame with the pivot at the origin, not at the
                // insertion point. The argument must be an LcText: for any other type the 'as'
                // cast leaves null, and the lock then throws.
                LcTextElement.GetTextBBox = (txtEle) =>
                {
                    var lcTextEle = txtEle as Core.Elements.LcText;
                    // Locking on the element serializes concurrent measurements of the same text
                    // element while its properties are read.
                    lock (lcTextEle)
                    {
                        LcTextStyle txtStyle = txtEle.Document.TextStyles.GetTextStyleByName(lcTextEle.TextStyleName);
                        // Both the main font and the big font are checked. A missing font counts
                        // only when no replacement is allowed, so a missing font with
                        // IsUseReplaceFont set goes on and is measured with the replacement file.
                        if (txtStyle == null || (txtStyle.IsFontMiss && !txtStyle.IsUseReplaceFont)
                            || (txtStyle.IsBigFontMiss && !txtStyle.IsUseReplaceBigFont))//字体缺失，不给添加碰撞点
                            return new Box2(0, 0, 0, 0);
                        Vector2 center = new Vector2();
                        var rotation = MathEx.DegreeToRadian(lcTextEle.Rotation);
                        // A backward style adds half a turn. For example, Rotation 30 gives about
                        // 0.5236 rad, and Backward raises it to about 3.6652 rad.
                        if (txtStyle.Backward)
                            rotation += Math.PI;
                        var oblique = MathEx.DegreeToRadian(lcTextEle.Oblique);
                        double widthRate = lcTextEle.WidthFactor;
                        double size = lcTextEle.Height;
                        // Word spacing is one tenth of the height. A text of height 2.5 gets a
                        // word space of 0.25.
                        double wordSpace = size / 10;
                        // The guard above means a missing font reaches this point only when a
                        // replacement is allowed, so the replacement file name is used exactly in
                        // that case.
                        LcTextParams parameters = new LcTextParams
                        {
                            TextStyleName = txtStyle.IsFontMiss ? txtStyle.ReplaceFontFileName : txtStyle.FontFileName,
                            TextStyleName2 = txtStyle.IsBigFontMiss ? txtStyle.ReplaceBigFontFileName : txtStyle.BigFontFileName,
                            Size = size,
                            Oblique = oblique,
                            WidthFactor = widthRate,
                            WordSpace = wordSpace
                        };
                        var txt = lcTextEle.TextString;
                        // An empty string is measured as a single character, so empty text still
                        // gets a box of one-character height rather than an empty one.
                        if (string.IsNullOrEmpty(lcTextEle.TextString))
                            txt = "1";
                        var bbox = TextManager.GetObliqueBox(parameters, txt);
                        bbox.Translate(center);
                        // The rotation is applied only when it is not zero. The box is turned into
                        // a rotated polygon, and SetFromPoints then takes that polygon's
                        // axis-aligned bounds. For example, a 10 by 2 box rotated by 90 degrees
                        // becomes 2 by 10, and at 45 degrees it grows to about 8.49 by 8.49.
                        if (!MathEx.IsEqualZero(rotation))
                        {
                            Matrix3 matrix = new Matrix3().MakeRotationAround(center, rotation);
                            Vector2[] pts = bbox.ToPolygon(matrix).Points;
                            bbox.SetFromPoints(pts);
                        }
                        return bbox;
                    }
                };
            }
            if (LcTextElement.GetTextBoxPolygon == null)
            {
                // Uses the same guard and parameters as GetTextBBox, with three differences. It
                // returns null instead of a zero box, it measures Contents instead of TextString,
                // and it hands the rotation to TextManager instead of applying a matrix here.
                LcTextElement.GetTextBoxPolygon = (txtEle) =>
                {
                    var lcTextEle = txtEle as Core.Elements.LcText;
                    lock (lcTextEle)
                    {
                        LcTextStyle txtStyle = lcTextEle.Document.TextStyles.GetTextStyleByName(lcTextEle.TextStyleName);
                        if (txtStyle == null || (txtStyle.IsFontMiss && !txtStyle.IsUseReplaceFont)
                            || (txtStyle.IsBigFontMiss && !txtStyle.IsUseReplaceBigFont))//字体缺失，不给添加碰撞点
                            return null;
                        Vector2 center = new Vector2();
                        var rotation = MathEx.DegreeToRadian(lcTextEle.Rotation);
                        if (txtStyle.Backward)
                            rotation += Math.PI;
                        var oblique = MathEx.DegreeToRadian(lcTextEle.Oblique);
                        double widthRate = lcTextEle.WidthFactor;
                        double size = lcTextEle.Height;
                        double wordSpace = size / 10;
                        LcTextParams parameters = new LcTextParams
                        {
                            TextStyleName = txtStyle.IsFontMiss ? txtStyle.ReplaceFontFileName : txtStyle.FontFileName,
                            TextStyleName2 = txtStyle.IsBigFontMiss ? txtStyle.ReplaceBigFontFileName : txtStyle.BigFontFileName,
                            Size = size,
                            Oblique = oblique,
                            WidthFactor = widthRate,
                            WordSpace = wordSpace
                        };
                        var txt = lcTextEle.Contents;
                        if (string.IsNullOrEmpty(lcTextEle.Contents))
                            txt = "1";
                        return TextManager.GetObliqueBoxPolygon(parameters, txt, center, rotation);
                    }
                };
            }
        }
        #region Constructor
        /// <summary>
        /// Without a containerEditMap, the constructor builds the full set of 3D, view and marking
        /// managers. With one, those four managers stay null and only the layer change manager is
        /// created.
        /// </summary>
        internal DocumentRuntime(LcDocument document, ContainerEditMap containerEditMap = null)
        {
            if (document.FilePath != null && isSyncDoc
                && !SyncClientDict.ContainsKey(document))
            {
                SyncClientImpl tmp = new SyncClientImpl();
                tmp.InitConnection(document);
                SyncClientDict[document] = tmp; 
            }
            Document = document;
            // Every new runtime gives the document a fresh DocumentRecord, replacing any record it
            // held before.
            Document.DocRecord = new DocumentRecord();
            // Action is created after Document is set, because DocumentAction receives this
            // runtime.
            Action = new DocumentAction(this);
            this.ContainerEditMap = containerEditMap;
            if (containerEditMap == null)
            {
                Document3dManager = new Model3dRuntime(this);
                ViewBuildManager = new ViewBuildManager(this);
                FusionMarkingManager = new FusionMarkingManager(this);
                OcclusionMarkingManager = new OcclusionMarkingManager(this);
            }
            LayerChangeManager = new LayerChangeManager(Document);
        }
        /// <summary>
        /// The first request for a name adds a new cached object, even when the document has no
        /// style of that name. The cached object is then filled from the document's style of that
        /// name, or from the active text style when the name is not in the document.
        /// </summary>
        public MathLib.TextStyle GetTextStyle(string txtStyleName)
        {
            if (!TxtStyleCache.TryGetValue(txtStyleName, out MathLib.TextStyle txtStyle))
            {
                txtStyle = new MathLib.TextStyle();
                TxtStyleCache[txtStyleName] = txtStyle;
            }
            if (Document.TextStyles.Contains(txtStyleName))
                return Document.TextStyles[txtStyleName].GetTextStyle(txtStyle);
            else
                return Document.ActiveTextStyle.GetTextStyle(txtStyle);
        }
        #endregion

        #region Method
        public Dictionary<string, object> ExtData { get; set; }
        /// <summary>
        /// Duplicates are skipped by List.Contains, so adding the same editor twice keeps one
        /// entry.
        /// </summary>
        public void AddDocumentEditor(IDocumentEditor docEditor)
        {
            List<IDocumentEditor> docEditors = DocEditors as List<IDocumentEditor>;
            if (!docEditors.Contains(docEditor))
                docEditors.Add(docEditor);
        }
        /// <summary>
        /// DocumentManager.RemoveRt runs whenever the list is empty after the removal, including
        /// when the editor was not in the list to begin with.
        /// </summary>
        public void RemoveDocumentEditor(IDocumentEditor docEditor)
        {
            var docEditors = DocEditors as List<IDocumentEditor>;
            docEditors.Remove(docEditor);
            if (DocEditors.Count() == 0)
                DocumentManager.RemoveRt(this);
        }
        public void ForeachDocEditor(Action<IDocumentEditor> action)
        {
            foreach (var docEditor in DocEditors)
            {
                action(docEditor);
            }
        }
        /// <summary>
        /// The predicate is tested once per editor, and RefreshControl runs only where it returns
        /// true.
        /// </summary>
        public void RefreshEditors(Func<IDocumentEditor, bool> needRefresh)
        {
            foreach (var docEditor in DocEditors)
            {
                if (needRefresh(docEditor))
                {
                    docEditor.RefreshControl();
                }
            }
        }
        public void RefreshDrawingEditors()
        {
            RefreshEditors(e => e.EditorType == EditorType.Drawing);
        }
        public void RefreshModel3dEditors()
        {
            RefreshEditors(e => e.EditorType == EditorType.Model3d);
        }
        public void SetInsertionXrefForm(IAttachXref form)
        {
            InsertForm = form;
        }

        /// <summary>
        /// Command names are compared in upper case, so "ucs" and "UCS" act the same.
        /// Coordinate-system commands go to the active editor, and file commands go to
        /// ExecuteCommand. Both set a success result. Names in neither list leave e.Result
        /// untouched for other handlers.
        /// </summary>
        public void Instance_CommandExecute(Object sender, CommandExecuteEventArgs e)
        {
            if (Array.IndexOf(new string[] { "UCS", "WCS", "PLAN", "NOPLAN" }, e.Command.Name.ToUpper()) >= 0)
            {
                this.ActiveEditRt.CommandExecute(e.Command);
                e.Result = CommandResult.Succ();
            }
            if (Array.IndexOf(new string[] { "NEW", "OPEN", "SAVE", "SAVEAS", "CLOSE", "SAVECOM", "OPENCOM", "BATCHFILE", "TZDATA","EXPORTREVIT" }, e.Command.Name.ToUpper()) >= 0)
            {
                // ExecuteCommand is async void, so the success result is set before a save-as
                // dialog or other awaited work has finished.
                ExecuteCommand(e.Command.Name.ToUpper());
                e.Result = CommandResult.Succ();
            }
        }
        /// <summary>
        /// The event is raised only when there is at least one subscriber.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
        bool changeNotSaved = false;
        /// <summary>
        /// Notification fires only when the value really changes, so setting true twice raises
        /// PropertyChanged once.
        /// </summary>
        public bool ChangeNotSaved
        {
            get => changeNotSaved;
            set
            {
                bool isChange = changeNotSaved != value;
                changeNotSaved = value;
                if (isChange)
                {
                    OnPropertyChanged(nameof(ChangeNotSaved));
                }
            }
        }
        public bool IsActive { get; set; }

        public DocumentAction Action { get; set; }

        #endregion
        /// <summary>
        /// A null editor is allowed and is simply not added. PropertiesRt is always created, and is
        /// bound to the given property control.
        /// </summary>
        public void Initilize(IDocumentEditor initDocEditor, IPropertyControl propertyCtrl)
        {
            if (initDocEditor != null)
                AddDocumentEditor(initDocEditor);
            PropertiesRt = new PropertiesRuntime(this, propertyCtrl);
        }
        /// <summary>
        /// 工具栏、上下文-文件操作
        /// </summary>
        /// <param name="cmdName"></param>
        public async void ExecuteCommand(string cmdName)
        {
            switch (cmdName)
            {
                case "NEW"://新建
                    New();
                    break;
                case "OPEN"://打开
                    Open();
                    break;
                case "SAVE"://保存
                    Save();
                    break;
                case "SAVEAS"://另存为
                    await SaveAsAsync();
                    break;
                case "CLOSE"://关闭
                    CloseFile();
                    break;
                case "SAVECOM"://当前图形另存为公用图形
                    SaveCom();
                    break;
                case "OPENCOM"://打开公用图形
                    OpenCom();
                    break;
                case "TZDATA"://自动化天正导入导出
                    OpenTZ();
                    break;
                case "BATCHFILE"://图形文件的批量名称化成或后缀转换
                    BatchImportExport();
                    break;
                case "EXPORTREVIT":
                    ExportLdwgToRevit();
                    break;
                default:
                    break;
            }
        }

        public void New() => DocumentManager.New();

        public async void Open() => await DocumentManager.Open();

        /// <summary>
        /// The checks run in order. First, any document-level dirty flag returns true. Next, a path
        /// not on disk counts as a new drawing, which needs saving only if it has at least one
        /// model-space element. Otherwise the element and table dirty flags are scanned.
        /// </summary>
        public bool HasChangeToSave()
        {
            if (Document.DirtyType != DirtyType.None)
                return true;
            if (!System.IO.File.Exists(Document.FilePath))//新建图纸
                return Document.ModelSpace.Elements.Count > 0;
            else
                return HasCollectionChanges();
        }

        /// <summary>
        /// Short-circuits in this order: elements, layers, text styles, then blocks. It returns
        /// true at the first collection holding any entry whose DirtyType is not None.
        /// </summary>
        private bool HasCollectionChanges()
        {
            if (!Document.ModelSpace.Elements.Any(e => e.DirtyType != DirtyType.None))
                if (!Document.Layers.Any(l => l.DirtyType != DirtyType.None))
                    if (!Document.TextStyles.Any(t => t.DirtyType != DirtyType.None))
                        return Document.Blocks.Any(b => b.DirtyType != DirtyType.None);
                    else return true;
                else return true;
            else return true;
        }

        /// <summary>
        /// When the path exists, the method refuses read-only files, makes a backup copy and then
        /// writes. When the path does not exist, saveAsAsync chooses between the asynchronous and
        /// the blocking save dialog.
        /// </summary>
        public void Save(bool saveAsAsync = true)
        {
            var doc = Document;
            if (System.IO.File.Exists(doc.FilePath))
            {
                FileAttributes attributes = System.IO.File.GetAttributes(doc.FilePath);
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    AppRuntime.UISystem.ShowMessageBox("图形文件被写保护,文件为只读状态！（右击文件属性进行更改）", "消息", LcMessageBoxButtons.OK, LcMessageBoxIcon.None);
                    return;
                }
                //生成备份文件
                string fileFullName = doc.FilePath + ".bak";
                // The backup takes the first free index after ".bak". For example, with
                // a.ldwg.bak0 and a.ldwg.bak1 on disk, the copy goes to a.ldwg.bak2, so every save
                // adds one more backup file.
                int index = 0;
                while (System.IO.File.Exists(fileFullName + index.ToString()))
                {
                    index++;
                }
                string tempPath = fileFullName + index.ToString();
                System.IO.File.Copy(doc.FilePath, tempPath, true);
              
                // The extension test is case-sensitive. For a ".dwg" file, the drawing is written
                // beside it with the same base name and a ".ldwg" extension. For example,
                // D:\p\a.dwg produces D:\p\a.ldwg, and the .dwg itself is left as it was apart
                // from its backup copy.
                if (System.IO.Path.GetExtension(doc.FilePath) == ".dwg")
                {
                    var directoryPath = System.IO.Path.GetDirectoryName(doc.FilePath);
                    string fileName = System.IO.Path.GetFileNameWithoutExtension(doc.FilePath) + ".ldwg";
                    string fullPath = System.IO.Path.Combine(directoryPath, fileName);
                    DocumentUtils.Save(doc, fullPath);
                    SerializationIssueUiNotifier.ShowLastSaveIssues(fullPath);
                }
                else
                {
                    DocumentManager.Save(this);
                }
                // This message is written after either branch and needs an active editor.
                this.ActiveEditRt.CommandCenter.WriteInfo("保存成功！");
            }
            else
            {
                // The task is discarded, so Save returns before the dialog is answered and the
                // write happens.
                if (saveAsAsync)
                    _ = SaveAsAsync(doc.FilePath);
                else
                    SaveAs(doc.FilePath);
            }
        }

        /// <summary>
        /// Builds a default name from the first "*…)" group of the filter. With the default filter,
        /// the regex matches "*.ldwg)", and trimming '*' and ')' gives ".ldwg". That extension is
        /// added after the fixed prefix, or after fileName when one is given. The filter needs at
        /// least one such group, or filters[0] throws.
        /// </summary>
        public async Task SaveAsAsync(string fileName = null)
        {
            string allFilter = InitialFilter();
            string[] filters = (from Match m in Regex.Matches(allFilter, @"\*(.*?)\)") select m.Value).ToArray();
            string defalutName = fileName == null ? "图纸" + filters[0].TrimStart('*').TrimEnd(')') : fileName + filters[0].TrimStart('*').TrimEnd(')');
            string initialDir = null;
            Tuple<string, int> fileInfo = await AppRuntime.UISystem.SaveFileDialogAsync(defalutName, allFilter, initialDir);
            SaveAs(fileInfo);
        }

        /// <summary>
        /// Same default-name logic as SaveAsAsync, but it shows the dialog and blocks until it is
        /// answered.
        /// </summary>
        public void SaveAs(string fileName = null)
        {
            string allFilter = InitialFilter();
            string[] filters = (from Match m in Regex.Matches(allFilter, @"\*(.*?)\)") select m.Value).ToArray();
            string defalutName = fileName == null ? "图纸" + filters[0].TrimStart('*').TrimEnd(')') : fileName + filters[0].TrimStart('*').TrimEnd(')');
            string initialDir = null;
            Tuple<string, int> fileInfo = AppRuntime.UISystem.SaveFileDialog(defalutName, allFilter, initialDir);
            SaveAs(fileInfo);
        }
        /// <summary>
        /// Item1 is the chosen path and Item2 the chosen filter index. A null tuple means the
        /// dialog was cancelled, and nothing is written.
        /// </summary>
        private void SaveAs(Tuple<string, int> fileInfo)
        {
            if (fileInfo == null)
                return;
            string fileFullName = fileInfo.Item1;
            string extension = System.IO.Path.GetExtension(fileFullName);
            var doc = Document;
            // Unlike the check in Save, this extension test ignores case.
            if (extension.ToLower() == ".dwg")
            {
                // Item2 of 3 selects "2007" and 4 selects "2010"; any other index keeps "2013".
                // The write goes through the main UI, and a false result reports failure and skips
                // the success message.
                string version = "2013";
                if (fileInfo.Item2 == 3)
                    version = "2007";
                if(fileInfo.Item2 == 4)
                    version = "2010";
                if (!AppRuntime.ActiveMainUI.SaveDocument(fileFullName, version))
                {
                    this.ActiveEditRt.CommandCenter.WriteInfo("保存失败！");
                    return;
                }
            }
            else
            {
                // A non-.dwg choice is serialized directly, and any recorded serialization issues
                // are shown for that path.
                DocumentUtils.Save(doc, fileFullName);
                SerializationIssueUiNotifier.ShowLastSaveIssues(fileFullName);
                // FilePath and the window title change only for new drawings, whose path is the
                // auto name (DocumentManager.DefaultDrawingName). Saving an already named drawing
                // under a new name leaves the document on its old path. The DWG branch above never
                // changes FilePath either.
                if (doc.FilePath.StartsWith(DocumentManager.DefaultDrawingName))
                {
                    // ResetTitle gets the old path before FilePath is overwritten, so the window
                    // can be matched by its previous title.
                    AppRuntime.ActiveMainUI.ResetTitle(this, doc.FilePath, fileFullName);
                    doc.FilePath = fileFullName;
                }
            }
            this.ActiveEditRt.CommandCenter.WriteInfo("保存成功！");
        }

        /// <summary>
        /// Returns the save-as filter from preferences as it stands at call time, normalized by
        /// ol().
        /// </summary>
        public string InitialFilter()
        {
            string initialFilter = ol();
            OpenSaveSettings.SaveAsTypeChangedEvent +=
                (o, n) =>
                {
                    initialFilter = ol();
                };
            return initialFilter;
        }


        /// <summary>
        /// Works on DocumentManager.Current, which need not be this runtime's Document. A cancelled
        /// dialog returns without saving.
        /// </summary>
        public async void SaveCom()//当前图形另存为公用图形
        {
            var doc = DocumentManager.Current;
            var fileInfo = await AppRuntime.UISystem.SaveFileDialogAsync(null, null, null);
            if (fileInfo == null)
                return;
            string fileFullName = fileInfo.Item1;
            string extension = System.IO.Path.GetExtension(fileFullName);
            DocumentUtils.SaveCom(doc, fileFullName);
        }


        /// <summary>
        /// 检查AutoCAD是否安装
        /// </summary>
        private static bool CheckAutoCADInstallation()
        {
            // Looks under HKLM at both the native and the WOW6432Node path. It returns true only
            // when one of them exists and has at least one subkey, so an empty vendor key counts
            // as not installed.
            string[] autoCADRegistryPaths =
            {
            @"SOFTWARE\Autodesk\AutoCAD",
            @"SOFTWARE\WOW6432Node\Autodesk\AutoCAD"
        };

            foreach (string path in autoCADRegistryPaths)
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (key != null)
                    {
                        var subKeys = key.GetSubKeyNames();
                        if (subKeys.Length > 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;

        }


        /// <summary>
        /// 获取天正CAD可执行文件路径
        /// </summary>
        private static string GetTianzhengExecutablePath()
        {
            // 首先尝试从注册表获取安装路径
            string registryParentSubKeyPath = @"SOFTWARE\Tangent\TArch";
            // Searches in order. First, in the 64-bit view, if the parent key exists, it takes its
            // first subkey name (or the fixed default name) and returns "Location" combined with
            // TGStart.exe. The fixed version subkey is read only when the parent is absent. After
            // that, the 32-bit view's "InstallPath" is returned as a complete path. It returns
            // null when none of these gives a non-empty value.
            string sonSubKeyPath = @"SOFTWARE\Tangent\TArch\20V9";
            //默认为最新版本

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKey = baseKey.OpenSubKey(sonSubKeyPath))
            using (RegistryKey tangentKey = baseKey.OpenSubKey(registryParentSubKeyPath))
            {
                if (tangentKey != null)
                {
                    // 尝试获取某个版本号下的安装路径
                    string version = tangentKey.GetSubKeyNames().FirstOrDefault() ?? "20V9";
                    string tzVersionPath = $"{registryParentSubKeyPath}\\{version}";

                    using (RegistryKey versionKey = baseKey.OpenSubKey(tzVersionPath))
                    {
                        if (versionKey != null)
                        {
                            string installPath = versionKey.GetValue("Location") as string;
                            if (!string.IsNullOrEmpty(installPath))
                            {
                                return Path.Combine(installPath, "TGStart.exe");
                            }
                        }
                    }
                }
                else
                    if (subKey != null)
                    {
                        string installPath = subKey.GetValue("Location") as string;
                        if (!string.IsNullOrEmpty(installPath))
                        {
                            return Path.Combine(installPath, "TGStart.exe");
                        }
                    }
            }

            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey subKey = baseKey.OpenSubKey(sonSubKeyPath))
            {
                if (subKey != null)
                {
                    string installPath = subKey.GetValue("InstallPath") as string;
                    if (!string.IsNullOrEmpty(installPath))
                    {
                        return installPath;
                    }
                }
            }

            return null;
        }


        /// <summary>
        /// Empty or missing input folders end the batch silently. An empty output folder writes
        /// results into the input folder, with "T_" added to each file name.
        /// </summary>
        public void BatchImportExport()
        {
            var dlg = (IBatchImportExport)AppRuntime.UISystem.CreateWindow("BatchImportExportDlg", new object[] { this });
            if (AppRuntime.UISystem.ShowDialog(dlg) == LcDialogResult.OK)
            {
                var mode = dlg.GetMode();
                var inputPath = dlg.GetInputPath();
                var outPath = dlg.GetOutPath();
                var isNameChanged = false; // 添加名称化成开关
                var prefix = "T_";
                if (inputPath.Length == 0 || !Directory.Exists(inputPath))
                    return;
                if (outPath.Length == 0)//路径为空时，输出到源文件目录，并为文件名添加前缀
                {
                    isNameChanged = true;
                    outPath = inputPath;
                }
                // Each converter catches its own per-file errors, so this handler only sees
                // failures outside the per-file loops, such as folder enumeration errors.
                try
                {
                    switch (mode)
                    {
                        case IBatchImportExport.BatchMode.dwg_lcad:
                            ConvertDwgToLdwg(inputPath, outPath, isNameChanged, prefix);
                            break;
                        case IBatchImportExport.BatchMode.lcad_dwg:
                            ConvertLdwgToDwg(inputPath, outPath, isNameChanged, prefix);
                            break;
                        default:
                            this.ActiveEditRt.CommandCenter.WriteInfo("不支持的转换模式");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    this.ActiveEditRt.CommandCenter.WriteInfo("批量转换过程中发生错误: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Searches all subfolders, but every result goes straight into outputPath. For example,
        /// in\sub\x.ldwg becomes out\x.dwg, or out\T_x.dwg when usePrefix is set.
        /// </summary>
        private void ConvertLdwgToDwg(string inputPath, string outputPath, bool usePrefix, string prefix)
        {
            string[] files = Directory.GetFiles(inputPath, "*.ldwg", SearchOption.AllDirectories);
            int totalFiles = files.Length;
            int convertedFiles = 0;
            int failedFiles = 0;

            this.ActiveEditRt.CommandCenter.WriteInfo(string.Format("开始转换{0}个ldwg文件为dwg格式...", totalFiles));

            foreach (string file in files)
            {
                LcDocument doc = null;
                DocumentRuntime docrt = null;
                try
                {
                    // 加载ldwg文件
                    doc = LoadManager.Load(file, false, true);

                    if (doc == null)
                    {
                        failedFiles++;
                        this.ActiveEditRt.CommandCenter.WriteInfo("加载失败: " + Path.GetFileName(file));
                        continue;
                    }

                    // 处理文件名
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    if (usePrefix)
                    {
                        fileName = prefix + fileName;
                    }

                    // 构建输出路径
                    string outputFile = Path.Combine(outputPath, fileName + ".dwg");
                    Directory.CreateDirectory(Path.GetDirectoryName(outputFile));

                    // 保存为dwg格式
                    docrt = new DocumentRuntime(doc);
                    var dwgVersion = "2013"; // 默认使用2013版本
                    var currentMainUI = AppRuntime.ActiveMainUI;
                    var result = currentMainUI.SaveDocument(outputFile, dwgVersion);

                    // The result of SaveDocument alone decides whether the file counts as
                    // converted or failed.
                    if (result == true)
                    {
                        convertedFiles++;
                        this.ActiveEditRt.CommandCenter.WriteInfo("已转换: " + fileName + ".ldwg -> " + fileName + ".dwg");
                    }
                    else
                    {
                        failedFiles++;
                        this.ActiveEditRt.CommandCenter.WriteInfo("转换失败: " + fileName + ".ldwg");
                    }
                }
                catch (Exception ex)
                {
                    new PunchRecordException(ex, "导出dwg文件失败", $"{this}.{MethodBase.GetCurrentMethod().Name}") { OtherRemark = file }.RecordPunch();
                    failedFiles++;
                    this.ActiveEditRt.CommandCenter.WriteInfo("转换失败: " + Path.GetFileName(file) + " - " + ex.Message);
                }
                finally
                {
                    // 确保释放文档资源
                    docrt?.Dispose();
                    docrt = null;
                    doc = null;
                    // 强制垃圾回收
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.Threading.Thread.Sleep(100);
                }
            }

            // 最终垃圾回收
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            this.ActiveEditRt.CommandCenter.WriteInfo(string.Format("ldwg到dwg转换完成! 成功: {0}, 失败: {1}", convertedFiles, failedFiles));
        }

        /// <summary>
        /// Mirrors ConvertLdwgToDwg, but writes with DocumentUtils.Save and builds no
        /// DocumentRuntime, so there is nothing to dispose per file. The pause is 50 ms per file.
        /// </summary>
        private void ConvertDwgToLdwg(string inputPath, string outputPath, bool usePrefix, string prefix)
        {
            // 查找所有dwg文件
            string[] files = Directory.GetFiles(inputPath, "*.dwg", SearchOption.AllDirectories);
            int totalFiles = files.Length;
            int convertedFiles = 0;
            int failedFiles = 0;

            this.ActiveEditRt.CommandCenter.WriteInfo(string.Format("开始转换{0}个dwg文件为ldwg格式...", totalFiles));

            foreach (string file in files)
            {
                LcDocument doc = null;
                try
                {
                    // 加载dwg文件
                    doc = LoadManager.Load(file, false, true);

                    if (doc == null)
                    {
                        failedFiles++;
                        this.ActiveEditRt.CommandCenter.WriteInfo("加载失败: " + Path.GetFileName(file));
                        continue;
                    }

                    // 处理文件名
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    if (usePrefix)
                    {
                        fileName = prefix + fileName;
                    }

                    // 构建输出路径
                    string outputFile = Path.Combine(outputPath, fileName + ".ldwg");
                    // Creates outputPath when it is missing. All output files share this one
                    // folder, whatever the depth of their source files.
                    Directory.CreateDirectory(Path.GetDirectoryName(outputFile));

                    // 保存为ldwg格式
                    DocumentUtils.Save(doc, outputFile);
                    convertedFiles++;
                    this.ActiveEditRt.CommandCenter.WriteInfo("已转换: " + fileName + ".dwg -> " + fileName + ".ldwg");
                }
                catch (Exception ex)
                {
                    new PunchRecordException(ex, "导出ldwg文件失败", $"{this}.{MethodBase.GetCurrentMethod().Name}") { OtherRemark = file }.RecordPunch();
                    failedFiles++;
                    this.ActiveEditRt.CommandCenter.WriteInfo("转换失败: " + Path.GetFileName(file) + " - " + ex.Message);
                }
                finally
                {
                    // 确保释放文档资源
                    doc = null;
                    // 强制垃圾回收
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    System.Threading.Thread.Sleep(50);
                }
            }

            // 最终垃圾回收
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            this.ActiveEditRt.CommandCenter.WriteInfo(string.Format("dwg到ldwg转换完成! 成功: {0}, 失败: {1}", convertedFiles, failedFiles));
        }
        /// <summary>
        /// Saves the current drawing when its file is not read-only. It stops with a message when
        /// the path is empty or not on disk. Otherwise it writes the drawing path to a fixed text
        /// file under the temp folder and starts the first executable found.
        /// </summary>
        private void ExportLdwgToRevit()
        {
            string targetLdwgPath = Document.FilePath;
            FileInfo fileInfo = new FileInfo(targetLdwgPath);
            if (!fileInfo.IsReadOnly)
                Save();
            if (string.IsNullOrEmpty(targetLdwgPath) || !File.Exists(targetLdwgPath))
            {
                this.ActiveEditRt.CommandCenter.WriteInfo("请任意打开一个飞扬文件之后再进行导出！");
                return;
            }

            try
            {
                // 查找所有Revit版本
                List<string> possibleVersions = new List<string> { "2018","2025" };
                List<string> allRevitVersions = GetAllRevitVersions(possibleVersions);
                
                if (allRevitVersions.Count == 0)
                {
                    this.ActiveEditRt.CommandCenter.WriteInfo("导出revit支持以下revit版本，" + String.Join(",", possibleVersions) + " 请检查！");
                    return;
                }

                // Uses the temp folder without a trailing GUID folder, so the exchange file path
                // does not depend on a per-session temp folder.
                string appDataPath = GetWinTempPath();
                string tempFilePath = Path.Combine(appDataPath , "ExportRevitTempFilePath");
                // 确保文件夹存在
                if (!Directory.Exists(tempFilePath))
                {
                    Directory.CreateDirectory(tempFilePath);
                }

                string textTempFilePath = Path.Combine(tempFilePath, "ExportRevitTempFilePath.txt");
                if (!File.Exists(textTempFilePath))
                {
                    File.Create(textTempFilePath).Dispose();
                }
                // The exchange file is overwritten on every export and holds only the absolute
                // drawing path.
                File.WriteAllText(textTempFilePath, targetLdwgPath); //写入目标ldwg路径 

                // 启动找到的首个Revit版本
                Process.Start(allRevitVersions[0]);
            }
            catch (Exception ex)
            {
                new PunchRecordException(ex, "导出revit文件失败", $"{this}.{MethodBase.GetCurrentMethod().Name}") { OtherRemark = targetLdwgPath }.RecordPunch();
                this.ActiveEditRt.CommandCenter.WriteInfo("启动失败: " + ex.Message);
            }
        }
        /// <summary>
        /// 获取Windows系统的真实Temp文件夹路径
        /// 当GetTempPath()返回应用程序特定文件夹时，返回更标准的Temp父文件夹
        /// </summary>
        /// <returns>标准化的Temp父文件夹路径</returns>
        private string GetWinTempPath()
        {
            string tempPath = Path.GetTempPath();

            if (string.IsNullOrEmpty(tempPath))
                return tempPath;

            // 统一路径分隔符为当前系统默认格式（避免混用导致的解析问题）
            string normalizedPath = tempPath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            // 去掉末尾的分隔符，便于统一处理
            normalizedPath = normalizedPath.TrimEnd(Path.DirectorySeparatorChar);

            // 找到最后一个分隔符的位置（目标目录名的起始分隔符）
            int lastDirSeparatorIndex = normalizedPath.LastIndexOf(Path.DirectorySeparatorChar);

            // 没有分隔符时，直接返回原路径
            if (lastDirSeparatorIndex < 0)
                return tempPath;

            // 核心逻辑：提取最后一个目录名，判断是否为GUID
            string lastDirName = normalizedPath.Substring(lastDirSeparatorIndex + 1);
            bool isGuidDir = Guid.TryParse(lastDirName, out _);

            // 是GUID目录：返回去掉GUID的父目录
            if (isGuidDir)
                return normalizedPath.Substring(0, lastDirSeparatorIndex);

            // 非GUID目录（如标准Temp文件夹）：返回原始路径
            return tempPath;
        }
        /// <summary>
        /// Keeps the order of possibleVersions and includes only paths whose executable exists on
        /// disk.
        /// </summary>
        private List<string> GetAllRevitVersions(List<string> possibleVersions)
        {
            List<string> revitVersion = new List<string>();
            foreach (var version in possibleVersions)
            {

                string installPath = GetRevitInstallPath(version);
                if (!string.IsNullOrEmpty(installPath) && File.Exists(installPath))
                {
                    revitVersion.Add(installPath);
                }
            }
            return revitVersion;
        }

        /// <summary>
        /// 根据版本号获取Revit安装路径
        /// </summary>
        private static string GetRevitInstallPath(string version)
        {
            try
            {
                string[] regPaths = new string[]
                {
                    $"SOFTWARE\\Autodesk\\Revit\\{version}\\REVIT-05:0804"
                }; 

                foreach (string regPath in regPaths)
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath))
                    {
                        if (key != null)
                        {
                            object value = key.GetValue("InstallationLocation");
                            if (value != null)
                            {
                                string installPath = Path.Combine(value.ToString(), "Revit.exe");
                                if (File.Exists(installPath))
                                {
                                    return installPath;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("查找Revit " + version + " 失败: " + ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Asks for one .dwg file. It launches only when CheckAutoCADInstallation passes and
        /// GetTianzhengExecutablePath returns a path. The launcher gets the quoted drawing path,
        /// the "/l" switch and the quoted DLL path beside the executing assembly.
        /// </summary>
        public async void OpenTZ()//打开天正工程（auto CAD或天正CAD）
        {
            var fileNames = await AppRuntime.UISystem.OpenFileDialog(false, "图形|*.dwg");
            if (fileNames == null)
                return;
            string fileFullName = fileNames.First();
            // 检查AutoCAD是否安装
            bool tzInstalled = CheckAutoCADInstallation();
            string tzExePath = GetTianzhengExecutablePath();

            if (tzInstalled && !string.IsNullOrEmpty(tzExePath))
            {


                try
                {
                    //// 获取当前程序所在目录的dll
                    string currentAssemblyPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                    //注意dll的路径名，必须为英文
                    string dllPath = System.IO.Path.Combine(currentAssemblyPath, "TZData_src.dll");

                    // 检查天正CAD文件是否存在
                    if (!File.Exists(tzExePath))
                    {
                        throw new FileNotFoundException("TZCAD路径错误！");
                    }
                    // 检查DWG文件是否存在
                    if (!File.Exists(fileFullName))
                    {
                        throw new FileNotFoundException("DWG文件不存在！");
                    }

                    // For example, D:\a b\x.dwg gives "\"D:\a b\x.dwg\" /l \"<assembly
                    // dir>\TZData_src.dll\"", and the quotes keep the spaces inside one argument.
                    string arguments = $"\"{fileFullName}\" /l \"{dllPath}\"";
                    //启动天正CAD图纸
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = tzExePath,
                        Arguments = arguments,
                        UseShellExecute = true
                    });

                }
                catch (Exception ex)
                {
                    this.ActiveEditRt.CommandCenter.WriteInfo("启动失败！");
                }
            }
            else
            {
                this.ActiveEditRt.CommandCenter.WriteInfo("未安装天正CAD或AutoCAD！");
            }
        }
        /// <summary>
        /// The chosen file is loaded into DocumentManager.Current, which need not be this runtime's
        /// Document.
        /// </summary>
        public async void OpenCom()//打開公用圖形
        {
            var fileNames = await AppRuntime.UISystem.OpenFileDialog(false, "图形|*.ldwg|图形|*.dwg");
            if (fileNames == null)
                return;

            string fileFullName = fileNames.First();

            DocumentUtils.LoadCom(DocumentManager.Current, fileFullName);
        }
        /// <summary>
        /// The document is closed and diagnostics updated first, then both handlers are removed
        /// from the static CommonCommandExecute event. Removing a handler that was never added does
        /// nothing.
        /// </summary>
        public void CloseFile()
        {
            AppRuntime.ActiveMainUI.CloseDocument();
            RuntimeDocumentDiagnostics.Update(this, true);
            CommandCenter.CommonCommandExecute -= Instance_CommandExecute;
            CommandCenter.CommonCommandExecute -= Action.Instance_CommandExecute;
        }
        #region 获取构件

        public List<LcComponentDefinition> GetLoadedComDefs(FromType fromType)
            => Document.GetLoadedComDefs(fromType);
        public List<LcComponentDefinition> GetLoadedComDefs(FromType fromType, LcCategory category)
            => Document.GetLoadedComDefs(fromType, category, null);
        /// <summary>
        /// A definition is kept when its Major is an exact entry in the major list.
        /// </summary>
        public List<LcComponentDefinition> GetLoadedComDefsByMajor(FromType fromType, List<string> major)
            => Document.GetLoadedComDefs(fromType).Where(x => major.Contains(x.Major)).ToList();

        /// <summary>
        /// 通过构建库分级显示构件
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="major"></param>
        /// <returns></returns>
        public Dictionary<string, List<LcComponentDefinition>> GetLoadedComDefsByLibrary(FromType fromType, List<string> major, string search)
        {
            var resultDict = new Dictionary<string, List<LcComponentDefinition>>();

            var ll = ComponentDefinitionManager.GetAllLibraryDefs().ToList();
            foreach (var librarykvp in ll)
            {
                var libraryName = librarykvp.Key;

                if (string.IsNullOrEmpty(search))
                {
                    // 根据专业过滤构件
                    var kk = librarykvp.Value.Where(x => major.Contains(x.Major)).ToList();
                    resultDict.Add(libraryName, kk);
                }
                else
                {
                    // 根据搜索关键词过滤构件
                    var kk = librarykvp.Value.Where(x => major.Contains(x.Major)
                    && (x.CategoryName.Contains(search)
                    || x.SubCategoryName.Contains(search)
                    || x.Name.Contains(search))).ToList();
                    resultDict.Add(libraryName, kk);
                }                
            }
            return resultDict;
        }
        /// <summary>
        /// 按构件库分组获取构件，并可按指定键筛选
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="fromType"></param>
        /// <param name="major"></param>
        /// <returns></returns>
        public Dictionary<string, List<LcComponentDefinition>> GetLoadedComDefsByFromtype(string ex, FromType fromType, List<string> major, string search)
        {
            var resultDict = new Dictionary<string, List<LcComponentDefinition>>();
            var dir = GetLoadedComDefsByLibrary(fromType, major, search);

            foreach (var localLibName in dir)
            {
                if (string.IsNullOrEmpty(ex))
                {
                    resultDict.Add(localLibName.Key, localLibName.Value);
                    continue;
                }
                else
                {
                    var tmpDict = ComponentDefinitionManager.LoadSingleLibraryDefs(localLibName.Value, localLibName.Key);
                    tmpDict.TryGetValue(ex, out List<LcComponentDefinition> lislt);
                    resultDict.Add(localLibName.Key, lislt);
                }
            }

            return resultDict;
        }
        /// <summary>
        /// 模糊查询
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="major"></param>
        /// <param name="search"></param>
        /// <returns></returns>
        public List<LcComponentDefinition> GetLoadedComDefs(FromType fromType, List<string> major, string search)
            => GetLoadedComDefsByMajor(fromType, major).Where(x => x.CategoryName.Contains(search) || x.Name.Contains(search)).ToList();
        public List<LcComponentDefinition> GetLoadedComDefs(FromType fromtype, LcCategory category, string subcategoryName)
            => Document.GetLoadedComDefs(fromtype, category, subcategoryName);
        public LcComponentDefinition GetUseComDef(LcCategory category, string subcategory, string name)
            => Document.GetUseComDef(category, subcategory, name);
        public LcComponentDefinition GetUseComDef(string categoryKey, string subcategory, string name)
            => Document.GetUseComDef(categoryKey, subcategory, name);
        /// <summary>
        /// Built-in definitions are returned unchanged, and all others go through
        /// DocumentManager.AddOrOverComdef for this document, with hostWin passed on.
        /// </summary>
        public LcComponentDefinition GetUseComDef(LcComponentDefinition comDef, IWindow hostWin = null)
        {
            if (comDef.FromType == FromType.BuiltIn)
                return comDef;
            return DocumentManager.AddOrOverComdef(Document, comDef, hostWin);
        }
        /// <summary>
        /// 从构件库获取构件使用
        /// </summary>
        /// <param name="comDef"></param>
        /// <param name="hostWin"></param>
        /// <returns></returns>
        public LcComponentDefinition GetUseLibComDef(LcComponentDefinition comDef, IWindow hostWin = null)
        {
            if (comDef.FromType == FromType.BuiltIn)
                return comDef;
            if (Document.UsedComponentDefinitions.Contains(comDef.Key))
                return Document.UsedComponentDefinitions[comDef.Key];
            else
            {
                var newComDef = comDef.Clone();
                Document.UsedComponentDefinitions.Add(newComDef);
                return newComDef;
            }
        }
        #endregion

        public void Dispose()
        {
            // The null-conditional calls cover runtimes built with a ContainerEditMap, which never
            // create these managers.
            Document3dManager?.Dispose();
            ViewBuildManager?.Dispose();
            FusionMarkingManager?.Dispose();
            OcclusionMarkingManager?.Dispose();
        }

        public const string DrawingFileName = "drawing.json";

        /// <summary>
        /// Reads the save-as filter from the open/save preferences and passes it through
        /// NormalizeSaveAsFilter.
        /// </summary>
        internal static string ol()
        {
            return NormalizeSaveAsFilter(AppRuntime.Preferences.OpenSave.SaveAsType);
        }

        /// <summary>
        /// Trims whitespace and trailing semicolons, then falls back to the built-in filter in
        /// three cases: the result is blank, it splits into an odd number of '|' parts
        /// (descriptions and patterns must pair), or it lacks either "*.ldwg" or "*.dwg" (checked
        /// case-insensitively). For example, "A(*.ldwg)|*.ldwg" has two parts but no .dwg pattern,
        /// so the default is returned.
        /// </summary>
        private static string NormalizeSaveAsFilter(string filter)
        {
            filter = filter?.Trim().TrimEnd(';');
            if (string.IsNullOrWhiteSpace(filter))
            {
                return "Drawing files(*.ldwg)|*.ldwg|AutoCAD 2013 图形(*.dwg)|*.dwg|AutoCAD 2007/LT2007 图形(*.dwg)|*.dwg|AutoCAD 2010/LT2010 图形(*.dwg)|*.dwg";
            }
            string[] parts = filter.Split('|');
            if (parts.Length % 2 != 0)
            {
                return "Drawing files(*.ldwg)|*.ldwg|AutoCAD 2013 图形(*.dwg)|*.dwg|AutoCAD 2007/LT2007 图形(*.dwg)|*.dwg|AutoCAD 2010/LT2010 图形(*.dwg)|*.dwg";
            }
            bool hasLdwg = parts.Any(p => p.Contains("*.ldwg", StringComparison.OrdinalIgnoreCase));
            bool hasDwg = parts.Any(p => p.Contains("*.dwg", StringComparison.OrdinalIgnoreCase));
            if (!(hasLdwg && hasDwg))
            {
                return "Drawing files(*.ldwg)|*.ldwg|AutoCAD 2013 图形(*.dwg)|*.dwg|AutoCAD 2007/LT2007 图形(*.dwg)|*.dwg|AutoCAD 2010/LT2010 图形(*.dwg)|*.dwg";
            }
            return filter;
        }
    }


}
