/*
 * Connects a component-library panel to the document runtime. ShowControl creates the panel once,
 * wires its events and docks it, and the panel's init event hands it the current DocumentRuntime
 * and ComlibDataManager. Selection events set CurrentDef and CurrentSymbol and raise ConfirmAfter.
 * ComUITimerManager listens for LibChangeAfter and uses a Debouncer to rebuild the panel tree
 * while holding a lock on the manager.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public class ComUITimerManager : IDisposable
    {
        //节流方案
        private ComUIManager comUIManager;
        /// <summary>
        /// The callback locks the ComUIManager it receives, so tree rebuilds run one at a time with
        /// any other code that locks the same manager.
        /// </summary>
        private Debouncer<ComUIManager> debouncer = new Debouncer<ComUIManager>(instance =>
        {
            lock (instance)
            {
                ExecFusion(instance);
            }
        }, 800);
        /// <summary>
        /// Subscribes to both library-change events here; Dispose must run to detach them, or the
        /// manager keeps calling into this instance.
        /// </summary>
        public ComUITimerManager(ComUIManager comUIManager)
        {
            this.comUIManager = comUIManager;
            this.comUIManager.LibChangeBefore += ComUIManager_LibChangeBefore;
            this.comUIManager.LibChangeAfter += ComUIManager_LibChangeAfter;
        }

        private void ComUIManager_LibChangeAfter()
        {
            if (comUIManager != null)
            {
                // Only LibChangeAfter reaches the debouncer; LibChangeBefore does nothing.
                debouncer.Trigger(comUIManager);
            }
        }

        private void ComUIManager_LibChangeBefore()
        {

        }
        public void Dispose()
        {
            // Handlers are detached before the debouncer is disposed, so a late LibChangeAfter
            // cannot trigger it after disposal.
            comUIManager.LibChangeBefore -= ComUIManager_LibChangeBefore;
            comUIManager.LibChangeAfter -= ComUIManager_LibChangeAfter;
            debouncer.Dispose();
        }

        public static void ExecFusion(ComUIManager comUIManager)
        {
            // Needs Control to be set; ShowControl assigns it before it creates the timer manager.
            comUIManager.Control.InitTreeSafe();
        }
    }

    public class ComUIManager
    {
        public IComUIManager Control { get; set; }
        public DocumentRuntime DocRt;
        List<LcComponentDefinition> definitions;

        public LcComponentDefinition CurrentDef;
        public LcComponentSymbol CurrentSymbol;
        public event Action LibChangeAfter;
        public event Action LibChangeBefore;
        public event Action Destroy;
        private ComUITimerManager comUITimerManager;
        ComlibDataManager comlibDataManager;
        public event Action<LcComponentDefinition, LcComponentSymbol> ConfirmAfter;

        #region 构造函数
        public ComUIManager(DocumentRuntime docRt)
        {
            DocRt = docRt;
            comlibDataManager = new ComlibDataManager("");
        }
        public ComUIManager(DocumentRuntime docRt, string code)
        {
            DocRt = docRt;
            comlibDataManager = new ComlibDataManager(code);
        }

        public void Reset(DocumentRuntime documentRuntime, string code = "")
        {
            comlibDataManager= new ComlibDataManager(code);
              
            this.DocRt = documentRuntime;
            // Re-initialises the panel with the new runtime and data manager; Control must already
            // exist, or Control.Init throws a NullReferenceException.
            Control_OnIni();
        }

        #endregion

        #region 显示交互

        public void ShowControl()
        {
            // Only the first call creates, wires and docks the panel; later calls change nothing,
            // so the handlers are attached once.
            if (Control == null)
            {
                Control = AppRuntime.UISystem.ShowComUI();
                comUITimerManager = new ComUITimerManager(this);

                Control.OnIni += Control_OnIni;
                Control.OnClosing += Control_OnClosing;
                Control.SelSelectedDefs += Control_SelSelectedDefs;
                Control.SelectedDef += Control_SelectedDef;
                Control.SelSymbolChange += Control_SelSymbolChange;
                AppRuntime.UISystem.ShowDock(Control, LcDockState.DockLeft, 290);
            }
        }

        private void Control_Collapsed(bool obj)
        {
            Control.InitTree();
        }

        private void Control_OnClosing()
        {
            Destroy?.Invoke();
        }

        private void Control_SelSymbolChange(LcComponentSymbol obj)
        {
            // Keeps the previous definition, so ConfirmAfter pairs the new symbol with the last
            // CurrentDef.
            CurrentSymbol = obj;
            InsertELe();
        }

        private void Control_SelDefChange(LcComponentDefinition obj)
        {
            Control.InitDgvSymbol(obj);
            Control.InitProperty(obj);
            this.CurrentDef = obj;
        }

        private void Control_SelectedDef(LcComponentDefinition obj, LcComponentSymbol symbol)
        {
            this.CurrentDef = obj;
            CurrentSymbol = symbol;
            InsertELe();
        }
        void InsertELe()
        {
            // Fires only when a definition is selected; CurrentSymbol may still be null.
            if (this.CurrentDef != null)
                ConfirmAfter?.Invoke(this.CurrentDef, CurrentSymbol);
        }

        private void Control_SelSelectedDefs(List<LcComponentDefinition> obj)
        {
            // ShowControl builds a timer manager only while Control is null, so after this,
            // library changes no longer rebuild this panel's tree.
            comUITimerManager.Dispose();
        }
        #endregion

        #region 族库交互获取数据源
        private Dictionary<string, List<LcComponentDefinition>> GetDefs(string libraryName, List<string> major, List<string> search)
        {
            return new Dictionary<string, List<LcComponentDefinition>>();
        }
        private void Control_LibChange(string libraryName, List<string> major, List<string> search)
        {
        }
        private void Control_TreeNodeChange(string libraryName, List<string> major, List<string> search)
        {
        }
        #endregion

        private void Control_OnIni()
        {
            Control.Init(DocRt, comlibDataManager);
        }

        public void SetDocRt(DocumentRuntime documentRuntime)
        {
            // Unlike Reset, this replaces only the runtime and does not re-initialise the panel or
            // the data manager.
            this.DocRt = documentRuntime;
        }
    }
}
