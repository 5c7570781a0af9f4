/*
 * Drives the component selection window, modeless or modal, listing definitions loaded in a
 * document. The list is filtered by source type, category and subcategory, search text, and the
 * geometry sources allowed by SourceFilter. Every filter change, search, document switch and load
 * of new definition files ends in ReLoadDefs, which recomputes the list from scratch. Confirmation
 * stores the chosen definition and symbol and raises ConfirmAfter without closing the window,
 * while the associative-style action builds an instance and closes it. When the window is
 * destroyed, Control is reset so the next Show creates a new one, and Destroy is raised.
 */
using AlbeDor.Core;
using AlbeDor.WebCore;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlbeDor.Runtime
{
    public partial class ComSelectRuntime
    {
        DocumentRuntime DocRt;

        public string SearchStr;

        public LcComponentDefinition ConfirmComDef;

        public Shape2dProviderSource Shape2dProvder;
        public Solid3dProviderSource Solid3dProvider;

        public LcComponentSymbol ConfirmSymbol;


        public IComponentInstance ConfirmInstance;

        /// <summary>
        /// 锁定类别（类别，子类项名）
        /// </summary>
        public (LcCategory, string) LockCategory;

        /// <summary>
        /// Geometry source types that a definition's solid providers must include for it to be
        /// listed. Only Standard by default.
        /// </summary>
        public GeometrySouceType[] SourceFilter = new GeometrySouceType[]
        {
            GeometrySouceType.Standard
        };

        public IComponentSelectWindow Control { get; set; }

        public event Action<ComSelectRuntime> ConfirmAfter;
        public event Action<ComSelectRuntime> Destroy;


        public ComSelectRuntime()
        {
        }

        /// <summary>
        /// Only a different runtime triggers a reload and gives the window the new document.
        /// Passing the same one just returns this for chaining.
        /// </summary>
        public ComSelectRuntime SetDocRt(DocumentRuntime docRt)
        {
            if (DocRt != docRt)
            {
                DocRt = docRt;

                ReLoadDefs();
                Control.InitDocument(DocRt.Document);
            }
            return this;
        }


        /// <summary>
        /// Lets the user choose several files and loads them on a background task behind a loading
        /// window. Paths ending in lclib go through LoadLibraryZip, and every other path, including
        /// lcpt and lczlib, goes through Load. Load's stage callback posts status text to the
        /// window with BeginInvoke while the window is visible. The finally block closes and
        /// disposes the loading window even when loading throws. Categories and definitions are
        /// refreshed only after a normal finish.
        /// </summary>
        public async void LoadComDef()
        {
            string[] paths = await AppRuntime.UISystem.OpenFileDialog(true,
                "构件定义|*.lcpt|构件库|*.lclib|构件库|*.lczlib");

            if (paths == null || paths.Length == 0)
                return;

            var loadingWindow = AppRuntime.UISystem.CreateLoadingWindow("正在打开文件...");
            try
            {
                AppRuntime.UISystem.ShowWindow(loadingWindow, AppRuntime.App.ActiveWindow);

                await Task.Run(() =>
                {
                    foreach (var path in paths)
                    {
                        if (path.EndsWith("lclib"))
                        {
                            loadingWindow.BeginInvoke(() =>
                            {
                                loadingWindow.SetStatus("正在读取构件库...");
                            });
                            ComponentDefinitionManager.LoadLibraryZip(path);
                        }
                        else
                        {
                            ComponentDefinitionManager.Load(path, stage =>
                            {
                                if (loadingWindow.Visible)
                                {
                                    loadingWindow.BeginInvoke(() =>
                                    {
                                        loadingWindow.SetStatus(stage);
                                    });
                                }
                            });
                        }
                    }
                });
            }
            finally
            {
                AppRuntime.UISystem.CloseWindow(loadingWindow);
                AppRuntime.UISystem.Dispose(loadingWindow); // ✅ 釋放視窗資源
            }

            Control.LoadCategory(LcCategoryManager.AllCategories);

            ReLoadDefs();


        }
        /// <summary>
        /// Does nothing until both the window and the document exist. A definition stays when all
        /// its FromType flags lie in the window's current selection: Standard passes under
        /// Standard|AddDefine, but not under AddDefine alone. Its category must also match, and its
        /// subcategory must match unless none is chosen. If there is search text, it must occur in
        /// the name, category key or subcategory name. Last, it needs a solid provider whose
        /// SourceType is in SourceFilter, and a null provider list drops it.
        /// </summary>
        public void ReLoadDefs()
        {
            if (Control == null || DocRt == null)
                return;

            if (LockCategory.Item1 != null)
            {
                Control.LockCategory(LockCategory.Item1, LockCategory.Item2);
            }
            else
            {
                Control.UnLockCategory();
            }

            var defs = DocRt.GetLoadedComDefs(FromType.Standard | FromType.AddDefine);
            var currCate = Control.CurrCategory;

            defs = defs.Where(d => (d.FromType & Control.CurrFromType) == d.FromType && d.Category == currCate.Item1 &&
            (d.SubCategoryName == currCate.Item2 || (currCate.Item2 == null))).
                Where(d => string.IsNullOrEmpty(SearchStr) || d.Name.Contains(SearchStr) || d.Category.Key.Contains(SearchStr) || d.SubCategoryName.Contains(SearchStr)).ToList();
            defs = defs.Where(def => def.Solid3dProviders?.Any(p => SourceFilter.Any(x => x == p?.SourceType)) == true).ToList();
            Control.ReLoadDefs(defs);
        }

        /// <summary>
        /// Creates and shows the window modeless, or just activates the one already open.
        /// </summary>
        public void ShowControl()
        {
            if (Control == null)
            {
                InitControl();
                AppRuntime.UISystem.ShowWindow(Control, AppRuntime.App.ActiveWindow);
            }
            else
            {
                AppRuntime.UISystem.ActiveWindow(Control);
            }
        }
        /// <summary>
        /// Same as ShowControl but modal, so the call returns only when the window closes.
        /// </summary>
        public void ShowDialogControl()
        {
            if (Control == null)
            {
                InitControl();
                AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
            }
            else
            {
                AppRuntime.UISystem.ActiveWindow(Control);
            }
        }

        /// <summary>
        /// The window's OnInit runs ReLoadDefs, so the list is filled once the window is ready.
        /// </summary>
        private void InitControl()
        {

            Control = AppRuntime.UISystem.CreateComSelectWindow();
            Control.LoadCategory(LcCategoryManager.AllCategories);
            Control.OnInit += ReLoadDefs;
            Control.SelectChanged += Control_SelectChanged;
            Control.FromTypeChanged += Control_FromTypeChanged;
            Control.CategoryChanged += Control_CategoryChanged;
            Control.Confirm += Control_Confirm;
            Control.Cancel += Control_Cancel;
            Control.LoadDef += LoadComDef;
            Control.EditDef += Control_EditComDef;
            Control.Search += Control_Search;
            Control.OnDestory += Control_OnDestory;
            Control.ShowUnEditCom += Control_ShowUnEditCom;
            Control.AssociativeStyle += Control_AssociativeStyle;
            return;
        }

        /// <summary>
        /// Builds an instance from the document's copy of the selected definition. It uses the
        /// stored plan and solid sources when they are set, and the definition's first ones
        /// otherwise. The instance goes into ConfirmInstance and the window is closed. With nothing
        /// selected, ConfirmComDef becomes null and the window stays open.
        /// </summary>
        private void Control_AssociativeStyle()
        {
            var def = Control.GetCurrSelectedDefinition();
            ConfirmComDef = def;
            if (def != null)
            {
                var newDef = DocRt.GetUseComDef(def);
                var s2d = this?.Shape2dProvder ?? newDef.Shape2dProviders.FirstOrDefault();
                var s3d = this?.Solid3dProvider ?? newDef.Solid3dProviders.FirstOrDefault();
                if (newDef.CreateInstance() is LcComponentInstance inst)
                {
                    inst.ShapeName = s2d.Name;
                    inst.SolidName = s3d.Name;

                    ConfirmInstance = inst;
                }
                AppRuntime.UISystem.Dispose(Control);
            }
        }

        /// <summary>
        /// Resetting Control lets ShowControl create a fresh window next time.
        /// </summary>
        private void Control_OnDestory()
        {
            Control = null;
            Destroy?.Invoke(this);
        }

        private void Control_Cancel()
        {
            AppRuntime.UISystem.Dispose(Control);
        }

        private void Control_Search(string searchStr)
        {
            SearchStr = searchStr;
            ReLoadDefs();
        }

        /// <summary>
        /// Only Standard sources can be edited; showing the uneditable components widens the
        /// source filter to every source type.
        /// </summary>
        private void Control_ShowUnEditCom(bool show)
        {
            SourceFilter = show
                ? (GeometrySouceType[])System.Enum.GetValues(typeof(GeometrySouceType))
                : new[] { GeometrySouceType.Standard };
            ReLoadDefs();
        }

        /// <summary>
        /// The window stays open, and ConfirmAfter listeners read ConfirmComDef and ConfirmSymbol.
        /// </summary>
        private void Control_Confirm()
        {
            var def = Control.GetCurrSelectedDefinition();

            ConfirmComDef = def;
            ConfirmSymbol = Control.GetLcComponentSymbol();
            ConfirmAfter?.Invoke(this);
        }
        /// <summary>
        /// Opens the selected definition in the 3D editor with its first Standard solid source.
        /// Does nothing when no definition is selected.
        /// </summary>
        private void Control_EditComDef()
        {
            var def = Control.GetCurrSelectedDefinition();
            if (def == null)
                return;

            var shape = def.Shape2dProviders.FirstOrDefault(x => x.SourceType == GeometrySouceType.Standard);
            var solid = def.Solid3dProviders.FirstOrDefault(x => x.SourceType == GeometrySouceType.Standard);

            DocumentManager.OpenComEdit3d(def, solid, OpenType.ByPermutation, false);
            return;


        }
        /// <summary>
        /// Takes effect at the next ReLoadDefs.
        /// </summary>
        public void SetLockCategory(LcCategory category, string subCategory)
        {
            LockCategory = (category, subCategory);
        }

        private void Control_CategoryChanged(LcCategory arg1, string arg2)
        {
            ReLoadDefs();
        }

        private void Control_FromTypeChanged(FromType obj)
        {
            ReLoadDefs();
        }

        private void Control_SelectChanged(LcComponentDefinition obj)
        {
            Control.GetCurrSelectedDefinition();
        }
    }
}
