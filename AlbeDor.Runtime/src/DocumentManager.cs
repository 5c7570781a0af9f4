/*
 * Keeps process-wide static state for open drawings: a list of documents, a list of document
 * runtimes, the current document, the active runtime and the active editor. Each of these raises
 * its change event only when the value really changes. Activation cascades: SetActiveDocEditor
 * aborts any running action and activates the editor's runtime, SetActiveRt then makes that
 * runtime's document current, and finally every editor of every runtime is switched on or off.
 * New, Open and the component-edit openers get runtimes from the main UI or from CreateRt.
 * AddOrOverComdef merges a component definition into a document and asks the user how to resolve a
 * key clash.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace AlbeDor.Runtime
{
    public class DocumentManager
    {
        public static string DefaultDrawingName = "图纸";
        public static int DrawingIndex = 1;

        /// <summary>
        /// Holds each document that SetCurrent has made current, added once; RemoveRt takes it out
        /// again.
        /// </summary>
        public static List<LcDocument> Documents = new List<LcDocument>();

        static LcDocument current;


        public static LcDocument Current
        {
            get => current;
            // Private, so only SetCurrent changes it; assigning the same document again fires no
            // ActiveDocumentChanged.
            private set
            {
                if (current!=value)
                {
                    var old=current;
                    current = value;
                    ActiveDocumentChanged?.Invoke(old, value);
                }
            }
        }

        /// <summary>
        /// New adds with PushNoRepeat, while CreateRt adds with Push.
        /// </summary>
        static ListEx<DocumentRuntime> _documentRts= new ListEx<DocumentRuntime>();
        public static IEnumerable<DocumentRuntime> DocumentRts => _documentRts;

        public static event Action<IDocumentEditor> ActiveEditorChanged;
        public static event Action<IDocumentEditor> UnActiveEditorChanged;
        static DocumentRuntime activeRt;

        public static event Action<DocumentRuntime,DocumentRuntime> ActiveRtChanged;
        public static event Action<LcDocument, LcDocument> ActiveDocumentChanged;
        public static ActionExcute ActiveActionExcute { get; internal set; }

        /// <summary>
        /// Reads the counter without changing it, so with index 1 the result is the prefix followed
        /// by "1.ldwg".
        /// </summary>
        public static string GetAutoName()
        {
            return $"{DefaultDrawingName}{DrawingIndex}.ldwg";
        }
        public static DocumentRuntime New()
        {
            var runtime = AppRuntime.ActiveMainUI.NewDocument();
            // The runtime is activated before it is registered, so ActiveRtChanged handlers run
            // before it appears in DocumentRts.
            SetActiveRt(runtime);
            _documentRts.PushNoRepeat(runtime);
            return runtime;
        }

        public static async Task<DocumentRuntime> Open(string filePath = null)
        {
            var runtime = await AppRuntime.ActiveMainUI.OpenDocument(filePath);
            // A null result leaves Current unchanged and is passed back to the caller.
            if (runtime != null)
                SetCurrent(runtime.Document);
            return runtime;
        }
        public static async Task<DocumentRuntime> Open(bool isNeedDrawWin,string filePath = null)
        {
            var runtime = await AppRuntime.ActiveMainUI.OpenDocument(isNeedDrawWin, filePath);
            if (runtime != null)
                SetCurrent(runtime.Document);
            return runtime;
        }
        public static void Save(DocumentRuntime docRt)
        {
            DocumentUtils.Save(docRt.Document, null, false);
            // Must follow the save, because the notifier reads the issues recorded by the most
            // recent save.
            SerializationIssueUiNotifier.ShowLastSaveIssues(docRt.Document.FilePath);
            docRt.ChangeNotSaved = false;
        }
        /// <summary>
        /// Registers the document in Documents before making it current; an already-current
        /// document causes no change and no event.
        /// </summary>
        public static void SetCurrent(LcDocument document)
        {
            if (Current == document) return;

            if (!Documents.Contains(document))
                Documents.Add(document);

            Current=document;
        }
        
        public static DocumentRuntime ActiveRt { get => activeRt;
            internal set
            {
                if (activeRt != value)
                {
                    var old = activeRt;
                    activeRt = value;
                    ActiveRtChanged?.Invoke(old, value);
                }
            } 
        }

        public static DocumentRuntime CreateRt(LcDocument doc, bool isActive = false, ContainerEditMap containerEditMap = null)
        {
            DocumentRuntime runtime = new DocumentRuntime(doc, containerEditMap);

            _documentRts.Push(runtime);

            // Activation is optional, but registration is not; when active, the runtime's document
            // also becomes current.
            if (isActive)
                SetActiveRt(runtime);
            return runtime;
        }
        /// <summary>
        /// When docRt differs from ActiveRt it must be non-null, because its Document is read to
        /// update Current.
        /// </summary>
        public static void SetActiveRt(DocumentRuntime docRt)
        {
            if (ActiveRt != docRt)
            {
                ActiveRt = docRt;
                SetCurrent(docRt.Document);
            }
        }

        static IDocumentEditor _activeDocEditor;
        public static IDocumentEditor ActiveDocEditor => _activeDocEditor;

        public static void SetActiveDocEditor(IDocumentEditor docEditor)
        {
            // Re-activating the same editor returns before any running action is aborted.
            if (_activeDocEditor == docEditor)
                return;
            ActiveActionExcute?.Abort();
            //设置当前绘图区
            SetActiveRt(docEditor.DocRt);

            // Every editor of every runtime is visited, so each receives either OnActive with
            // ActiveEditorChanged or OnInactive with UnActiveEditorChanged. _activeDocEditor is
            // assigned only when ForeachDocEditor reaches the passed editor.
            for (int i = 0; i < _documentRts.Count; i++)
            {
                //切换编辑器
                _documentRts[i].ForeachDocEditor(editor =>
                {
                    var isActiveEditor = editor == docEditor;
                    if (isActiveEditor)
                        editor.OnActive();
                    else
                        editor.OnInactive();

                    //获得激活的编辑器
                    if (isActiveEditor)
                    {
                        _activeDocEditor = editor;
                        ActiveEditorChanged?.Invoke(_activeDocEditor);
                    }
                    else
                        UnActiveEditorChanged?.Invoke(editor);
                });
            }
            // Runs last, after all editors have been switched.
            docEditor.CommandCenter.SetActive();
        }
        /// <summary>
        /// Disposes first, then drops the document and the runtime. Returns whether the runtime was
        /// in the list; Current and ActiveRt are left as they are.
        /// </summary>
        public static bool RemoveRt(DocumentRuntime docRt)
        {
            docRt.Dispose();
            Documents.Remove(docRt.Document);
            return _documentRts.Remove(docRt);
        }

        /// <summary>
        /// Returns true only when an existing runtime already edits this definition with an equal
        /// provider source, in which case that runtime is activated. Otherwise a new 2D or 3D
        /// editor is opened by provider type and false is returned; any other provider type opens
        /// nothing.
        /// </summary>
        public static bool FindOrOpenComEdit(LcComponentDefinition comDef,GeometryProviderSource geoPro, OpenType openType)
        {
            foreach (var docRt in _documentRts)
            {
                if (docRt.ContainerEditMap != null && docRt.ContainerEditMap.ComDef.Equals(comDef)
                    && docRt.ContainerEditMap.ProviderSource != null && docRt.ContainerEditMap.ProviderSource.Equals(geoPro))
                {
                    SetActiveDocEditor(docRt.ActiveEditRt);
                    return true;
                }
            }

            var shape2dPorvider = geoPro as Shape2dProviderSource;
            if (shape2dPorvider != null)
            {
                OpenComEdit2d(comDef, shape2dPorvider, openType);
            }
            else
            {
                var solid3dProvider = geoPro as Solid3dProviderSource;
                if (solid3dProvider != null)
                {
                    OpenComEdit3d(comDef, solid3dProvider, openType);
                }
            }
            return false;
        }

        public static void OpenComEdit2d(LcComponentDefinition comDef, Shape2dProviderSource shapeProvider, OpenType openType)
        {
            var embedDoc = shapeProvider.EmbedDoc;

            LcDocument doc = LcDocument.Create();
            doc.GlobalDef = ParamExecutor.BuildDefinitionGlobalDef(comDef, null);
            // `??` binds looser than `+`, so a provider named "X" gives "X", while a null name
            // with definition "Beam" gives "Beam_2D".
            doc.FilePath = shapeProvider.Name??comDef.Name + "_2D";

            var editMap = new ContainerEditMap(null, embedDoc.ModelSpace, doc, comDef);
            editMap.ProviderSource = shapeProvider;
            // Only the 2D component editor sets Close on its edit map.
            editMap.Close = true;

            // Elements of the embedded model space are initialised against the new document before
            // editMap.Init runs.
            foreach (var element in embedDoc.ModelSpace.Elements)
                element.Initilize(doc); //必须要初始化

            editMap.Init();
            var editRt = CreateRt(doc, true, editMap);
            AppRuntime.ActiveMainUI.OpenDrawWindow(editRt, false, openType);
        }

        public static LcDialogResult OpenTempEditPlane(LcComponentDefinition comDef, Shape2dProviderSource shapeProvider, OpenType openType,out LcDocument tmpDoc)
        {
            // A missing definition is replaced by a new one from the first category, and the
            // passed shapeProvider is replaced by a fresh embedded-document provider.
            if (comDef == null)
            {
                comDef = ComponentDefinitionManager.CreateComDef(LcCategoryManager.AllCategories.FirstOrDefault());
                shapeProvider = GeometryProviderSource.CreateEmbedDocProvider(GeometryType.Shape2d) as Shape2dProviderSource; //数据不会返回，只有临时编辑，可以返回geoproity的数据
            }
            tmpDoc = LcDocument.Create();
            tmpDoc.GlobalDef = ParamExecutor.BuildDefinitionGlobalDef(comDef, null);

            var embeddoc = shapeProvider.EmbedDoc;
            var editMap = new ContainerEditMap(null, embeddoc.ModelSpace, tmpDoc, comDef);
            editMap.ProviderSource = shapeProvider;
            editMap.Init();

            var editRt = CreateRt(tmpDoc, true, editMap);
            // Returns the temporary window's dialog result; tmpDoc lets the caller read the edited
            // document afterwards.
            return AppRuntime.ActiveMainUI.OpenTempDrawWindow(editRt, false, openType);
        }

        public static void OpenComEdit3d(LcComponentDefinition comDef, Solid3dProviderSource solidProvider, OpenType openType, bool startEditPlane = false)
        {
            LcDocument doc = LcDocument.Create();
            // Same precedence as the 2D case: a null provider name with definition "Beam" gives
            // "Beam_3D".
            doc.FilePath = solidProvider.Name??comDef.Name + "_3D"; 
            doc.GlobalDef = ParamExecutor.BuildDefinitionGlobalDef(comDef, null);

            var editMap = new ContainerEditMap(null, solidProvider.EmbedDoc.ModelSpace, doc, comDef);
            editMap.ProviderSource = solidProvider;
            editMap.Init();

            var editRt = CreateRt(doc, true, editMap);
            // startEditPlane is only forwarded to the component edit window.
            AppRuntime.ActiveMainUI.OpenComEditWin(comDef, editRt, openType, startEditPlane);
        }

        public static void GetCurrEditCom(out IDocumentEditor docEdtor, out LcComponentDefinition comDef,out GeometryProviderSource providerSrc)
        {
            // Needs either an active editor or an active runtime with at least one editor;
            // otherwise reading DocRt fails.
            docEdtor = ActiveDocEditor;
            if(docEdtor == null)
                docEdtor = ActiveRt.DocEditors.FirstOrDefault();
            var editMap = docEdtor.DocRt.ContainerEditMap;
            // When the editor's runtime is not editing a component, all three outputs are null,
            // including the editor.
            if (editMap != null && editMap.ComDef!=null)
            {
                comDef = docEdtor.DocRt.ContainerEditMap.ComDef;
                providerSrc = editMap.ProviderSource;
            }
            else
            {
                docEdtor = null;
                comDef = null;
                providerSrc = null;
            }

        }
        public static List<(IDocumentEditor, LcComponentDefinition)> GetAllEditCom()
        {
            var result = new List<(IDocumentEditor, LcComponentDefinition)>();
            foreach (var docRt in _documentRts)
            {
                if (docRt.ContainerEditMap != null && docRt.ContainerEditMap.ComDef!=null)
                {
                    var comDef = docRt.ContainerEditMap.ComDef;
                    // Yields one pair per editor, so a runtime with two editors adds two entries
                    // with the same definition.
                    foreach (var docEdtor in docRt.DocEditors)
                    {
                        result.Add((docEdtor, comDef));
                    }
                }
            }
            return result;
        }

        public static LcComponentDefinition AddOrOverComdef(LcDocument doc, LcComponentDefinition comDef, IWindow hostWin = null)
        {
            // The key decides whether the definition is new; Equals then decides whether the
            // stored one differs.
            if (doc.UsedComponentDefinitions.Contains(comDef.Key))
            {
                var oldDef = doc.UsedComponentDefinitions[comDef.Key];


                if(!comDef.Equals(oldDef))
                {
                    var conflict = AppRuntime.UISystem.CreateComConflictBox();
                    AppRuntime.UISystem.ShowDialog(conflict, hostWin ?? AppRuntime.UISystem.MainWindow);

                    switch (conflict.ConflictResolve)
                    {
                        case ComConflictResolve.Override:
                            // The stored instance is overwritten in place and returned, so
                            // existing references to it see the new content.
                            oldDef.Copy(comDef);
                            break;

                        case ComConflictResolve.ReName:
                            if (AppRuntime.UISystem.ShowInputWin("组件新名字", "输入新名字", comDef.DisplayName, out var newName)
                                == LcDialogResult.OK)
                            {
                                // Renaming stores a clone with the typed name and a fresh Uuid;
                                // cancelling the input returns null.
                                var newDef = comDef.Clone();
                                newDef.DisplayName = newName;
                                oldDef = newDef;
                                oldDef.Uuid = Guid.NewGuid().ToString();
                                doc.UsedComponentDefinitions.Add(oldDef);
                            }
                            else
                                return null;
                            break;
                        case ComConflictResolve.None:
                            // Declining the conflict returns null and leaves the document
                            // unchanged.
                            return null;
                    }
                }
                return oldDef;
            }
            else
            {
                // A clone is stored, so the caller's object is never placed in the document.
                var edef= comDef.Clone();
                doc.UsedComponentDefinitions.Add(edef);
                return edef;
            }
        }
    }
}
