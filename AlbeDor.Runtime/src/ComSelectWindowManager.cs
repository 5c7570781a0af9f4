/*
 * Runs a modal picker for a component definition and its plan, solid and section geometry sources
 * within one category. It is seeded with the previous choices and with the width, height and
 * bottom values shown in the window. Control_SubCategoryChanged is the single refresh path:
 * initialisation, search and source changes all requery the definitions and highlight the previous
 * subcategory and definition again. Picking a definition refreshes the source lists and resets the
 * sources when the definition has changed. After ShowControl returns OK, callers read the Last*
 * properties.
 */
using AlbeDor.Core;
using AlbeDor.WebCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class ComSelectWindowManager
    {
        public readonly DocumentRuntime DocRt;

        public string SearchStr;

        public LcCategory LastCategory { get; set; }

        public Shape2dProviderSource LastShape2dProvder { get; set; }

        public Shape2dProviderSource LastSec2dProvder {  get; set; }

        public LcComponentDefinition LastComDefinition { get; set; }

        public Solid3dProviderSource LastSolid3dProvider { get; set; }

        public string LastSubCategotyName { get; set; }

        public IComSelectWindow Control { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Bottom { get; set; }

        /// <summary>
        /// Set by Control_ComDefsChanged when the newly picked definition's name differs from the
        /// previous one.
        /// </summary>
        public bool DefChanged = false;

        /// <summary>
        /// Last filtered list, reused when only the thumbnail mode changes.
        /// </summary>
        public List<LcComponentDefinition> definitions = new List<LcComponentDefinition>();



        public ComSelectWindowManager(DocumentRuntime docRt, LcCategory category, LcComponentDefinition lastComDef, Shape2dProviderSource lastShape2dProvder, Solid3dProviderSource lastSolid3dProvider, double width, double height, double bottom)
        {
            DocRt = docRt;
            LastCategory = category;
            LastComDefinition = lastComDef;
            LastShape2dProvder = lastShape2dProvder;
            LastSolid3dProvider = lastSolid3dProvider;
            Width = width;
            Height = height;
            Bottom = bottom;
        }
        /// <summary>
        /// Returns None if a window is already open. Otherwise it blocks until the window closes,
        /// then clears Control.
        /// </summary>
        public LcDialogResult ShowControl()
        {
            if (Control == null)
            {
                Control = AppRuntime.UISystem.SelectComWindow();
                Control.LoadSubCategory(LastCategory);
                Control.OnIni += Control_OnIni;
                Control.SubCategoryChanged += Control_SubCategoryChanged;
                Control.ComDefsChanged += Control_ComDefsChanged;
                Control.Confirm += Control_Confirm;
                Control.ChangeSource += Control_ChangeSource;
                Control.ThumModeChaged += Control_ThumModeChaged;
                Control.Cancel += Control_Cancel;
                Control.Search += Control_Search;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                Control = null;
                return result;
            }
            else
                return LcDialogResult.None;
        }

        private void Control_Cancel()
        {
            AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.Cancel);
            AppRuntime.UISystem.Dispose(Control);

        }

        private void Control_Search(string searchStr)
        {
            SearchStr = searchStr;
            Control_SubCategoryChanged();
        }

        private void Control_ChangeSource()
        {
            Control_SubCategoryChanged();
        }


        /// <summary>
        /// The geometry type is reset before listing so the list uses it, and the sizes are loaded
        /// last.
        /// </summary>
        private void Control_OnIni()
        {

            Control.ResetGeometryType(Control.CurrGeometryType);
            Control_SubCategoryChanged();
            Control.LoadParams(Width, Height, Bottom);
            return;
        }

        /// <summary>
        /// Redraws the cached list in the current geometry type without querying again.
        /// </summary>
        private void Control_ThumModeChaged()
        {
            Control.LoadComDefs(definitions, Control.CurrGeometryType);
            // The previous pick is highlighted again only when one has been made.
            if (LastComDefinition != null)
            {
                Control.ResetClickSubCate(LastComDefinition.SubCategoryName);
                Control.ResetClickDef(LastComDefinition);
            }
        }


        /// <summary>
        /// Captures the selected sources and definition, so ShowControl returns OK once the dialog
        /// closes.
        /// </summary>
        private void Control_Confirm()
        {
            AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.OK);
            GetLastProvider();
            LastComDefinition = Control.CurrComponentDefinition;
        }

        private void GetLastProvider()
        {
            LastShape2dProvder = Control.GetShape2dProviderSource();
            LastSolid3dProvider = Control.GetSolid3dProviderSource();
            LastSec2dProvder = Control.GetSec2dProviderSource();
        }

        /// <summary>
        /// Definitions are compared by name. Picking the same definition keeps the chosen sources.
        /// A different one resets them to its first plan and solid sources and to the first plan
        /// source whose text contains 剖面.
        /// </summary>
        private void Control_ComDefsChanged()
        {
            //判断是否切换系列
            DefChanged = false;

            GetLastProvider();

            if (LastComDefinition?.Name != Control.CurrComponentDefinition?.Name)
            {
                DefChanged = true;
            }

            LastComDefinition = Control.CurrComponentDefinition;



            Control.LoadGeometryProviderSource(LastComDefinition?.Shape2dProviders, LastComDefinition?.Solid3dProviders);

            if (DefChanged)
            {
                LastShape2dProvder = LastComDefinition?.Shape2dProviders.First();
                LastSolid3dProvider = LastComDefinition?.Solid3dProviders.First();
                LastSec2dProvder = LastComDefinition?.Shape2dProviders.FirstOrDefault(x=>x.ToString().Contains("剖面"));
            }
            Control.ResetClickShape2dProSour(LastShape2dProvder);
            Control.ResetClickSolid3dProSour(LastSolid3dProvider);
            Control.ResetClickSec2dProSour(LastSec2dProvder);
        }

        /// <summary>
        /// Search matches the name, category key or subcategory name, and an empty search keeps
        /// every definition.
        /// </summary>
        private void Control_SubCategoryChanged()
        {
            LastSubCategotyName = Control.GetSubCategoryName();
            definitions = Control.GetLoadComDefs(DocRt, Control.CurrFromType, LastCategory, LastSubCategotyName);
            definitions = definitions.Where(d => string.IsNullOrEmpty(SearchStr) || d.Name.Contains(SearchStr) || d.Category.Key.Contains(SearchStr) || d.SubCategoryName.Contains(SearchStr)).ToList();
            Control.LoadComDefs(definitions, Control.CurrGeometryType);
            Control.ResetClickSubCate(LastSubCategotyName);
            if (LastComDefinition != null)
            {
                Control.ResetClickDef(LastComDefinition);
            }
        }

    }
}
