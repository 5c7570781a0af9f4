/*
 * Runs the modal dialog for picking a component definition and its parameters within one category.
 * It remembers the last definition, plan and solid geometry sources and parameter values between
 * openings. ShowControl creates the window and subscribes the handlers, and Control_OnInit fills
 * in a default definition and sources. Control_DefChanged opens a ComSelectWindowManager
 * sub-dialog whose choices replace the stored ones and are pushed back into the window. Parameters
 * travel as dictionaries from display name to value, built by GetParamValueByComDef or
 * GetParamValueByParamSet and turned back into a parameter set by LastLcParameterSet.
 */
using AlbeDor.Core;
using AlbeDor.WebCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Runtime
{
    public class ComSelectManager
    {
        public readonly DocumentRuntime DocRt;
        /// <summary>
        /// Set only while the dialog is open, because ShowControl clears it after ShowDialog
        /// returns.
        /// </summary>
        public IComSelectManager Control { get; set; }

        public LcCategory Category { get; set; }

        public double StackWidth { get; set; }

        //记录上次
        public Dictionary<string,object> LastDefParams { get; set; }

        public Shape2dProviderSource LastShape2dProSour {get;set;}

        public Solid3dProviderSource LastSolid3dProSour { get; set; }

        public LcComponentDefinition LastComDef { get; set; }

        public string LastNumberType { get; set; }

        public string ShapeName { get; set; }

        /// <summary>
        /// Builds a fresh parameter set from LastComDef's property definitions and assigns each
        /// stored value by display name. Returns null when no values are stored.
        /// </summary>
        public LcParameterSet LastLcParameterSet
        {
            get
            {
                var parameterSet = LastComDef?.PropertyDefs2.New();
                if (LastDefParams != null)
                {
                    foreach (var dict in LastDefParams)
                    {
                        parameterSet.SetValueByDisPlayName(dict.Key, dict.Value);
                    }

                    return parameterSet;
                }

                return null;
            }
        }

        /// <summary>
        /// A null lcParameterSet gives an empty dictionary here, so Control_OnInit later fills the
        /// values from the definition.
        /// </summary>
        public ComSelectManager(DocumentRuntime docRt, LcCategory category, LcParameterSet lcParameterSet, LcComponentDefinition lastComDef, string shapeName)
        {
            DocRt = docRt;
            Category = category;
            LastComDef = lastComDef;
            LastDefParams = GetParamValueByParamSet(lcParameterSet);
            ShapeName = shapeName;

        }

        /// <summary>
        /// Returns None without opening anything when a window is already open. Otherwise it blocks
        /// until the dialog closes and returns its result.
        /// </summary>
        public LcDialogResult ShowControl()
        {

            if (Control == null)
            {
                Control = AppRuntime.UISystem.ComSelectManagerWindow();
                Control.OnInit += Control_OnInit;
                Control.Confirm += Control_Confirm;
                Control.DefChanged += Control_DefChanged;
                Control.ConfirmByDK += Control_ConfirmByDK;
                var result = AppRuntime.UISystem.ShowDialog(Control, AppRuntime.App.ActiveWindow);
                // Cleared so that the next call opens a new window.
                Control = null;
                return result;
            }
            else
                return LcDialogResult.None;
        }


        /// <summary>
        /// This confirm path also reads a stack width. Text that parses to a negative number shows
        /// a message and leaves the dialog open. Text that fails to parse leaves stackWidth at 0
        /// through the out parameter, and that is accepted. The dialog closes with Yes, or with
        /// Cancel when the document gives no usable definition.
        /// </summary>
        private void Control_ConfirmByDK()
        {
            if (DocRt.GetUseComDef(LastComDef) != null)
            {
                LastDefParams = Control.GetLastDefParams();
                LastNumberType = Control.GetNumberType();
                double stackWidth;
                if (double.TryParse(Control.GetStackWidth(), out stackWidth))
                {
                    if (stackWidth < 0)
                    {
                        AppRuntime.UISystem.ShowMessageBox("请设置垛宽！");
                        return;
                    }
                }
                StackWidth = stackWidth;
                AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.Yes);
            }
            else
            {
                AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.Cancel);
            }

        }
        /// <summary>
        /// Takes width, height and bottom height from the 宽度, 高度 and 底高度 entries, using 600, 0 and
        /// 0 when a key is absent. It then opens the geometry picker seeded with these values and
        /// the current sources. Only an OK result replaces the stored definition and sources. In
        /// that case the parameters are rebuilt for the new definition, with the current values
        /// taking precedence, and both are reloaded into the window.
        /// </summary>
        private void Control_DefChanged()
        {
            LastDefParams = Control.GetLastDefParams();
            double width = 600;
            double height = 0;
            double bottom = 0;
            if (LastDefParams.TryGetValue("宽度", out var valueWidth))
            {
                width = double.Parse(LastDefParams["宽度"].ToString());
            }
            if (LastDefParams.TryGetValue("高度", out var valueHeight))
            {
                height = double.Parse(LastDefParams["高度"].ToString());
            }
            if (LastDefParams.TryGetValue("底高度", out var valueBottom))
            {
                bottom = double.Parse(LastDefParams["底高度"].ToString());
            }

            ComSelectWindowManager comSelectWinManager = new ComSelectWindowManager(DocRt, Category, LastComDef, LastShape2dProSour, LastSolid3dProSour, width, height, bottom);
            if (comSelectWinManager.ShowControl() == LcDialogResult.OK)
            {
                LastShape2dProSour = comSelectWinManager.LastShape2dProvder;
                LastSolid3dProSour = comSelectWinManager.LastSolid3dProvider;
                LastComDef = comSelectWinManager.LastComDefinition;
                var defParams = GetParamValueByComDef(LastComDef, LastDefParams);
                Control.LoadParams(defParams);
                Control.LoadGeoSource(LastShape2dProSour, LastSolid3dProSour, LastComDef);
            }


            return;
        }

        /// <summary>
        /// Closes with OK after capturing the parameters and number type. Closes with Cancel when
        /// DocRt.GetUseComDef gives null for LastComDef.
        /// </summary>
        private void Control_Confirm()
        {
            if (DocRt.GetUseComDef(LastComDef) != null)
            {
                LastDefParams = Control.GetLastDefParams();
                LastNumberType = Control.GetNumberType();
                AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.OK);
            }
            else
            {
                AppRuntime.UISystem.SetDialogResult(Control, LcDialogResult.Cancel);
            }

            return;
        }

        /// <summary>
        /// Collects the Double, String and Bool properties of the definition into a dictionary
        /// keyed by display name. For the 门 and 窗 categories, the 厚度 and 墙厚度 entries are left out
        /// entirely. Null width, height and bottom values get defaults written back into the
        /// property: 900, 2200 and 0 for doors, 1000, 1500 and 900 for windows. A matching preVals
        /// entry then overrides the value and is also written into the property. Example: a window
        /// with a null 宽度 and preVals 宽度 = 1200 gets 1000 first, then 1200.
        /// </summary>
        public static Dictionary<string, object> GetParamValueByComDef(LcComponentDefinition lastDef, Dictionary<string,object> preVals = null)
        {
            Dictionary<string, object> paramList = new Dictionary<string, object>();

            for (int i = 0; i < lastDef.PropertyDefs2.Count; i++)
            {
                var p = lastDef.PropertyDefs2[i];
                if (p.DataType == StorageType.Double || p.DataType == StorageType.String || p.DataType == StorageType.Bool)
                {
                    if (lastDef.CategoryName == "门")
                    {
                        var v = p.Value as string;
                        switch (p.DisplayName)
                        {
                            case "厚度": continue;
                            case "墙厚度": continue;
                            case "宽度": p.Value = (p.Value != null ? double.Parse(p.Value.ToString()) : 900); break;
                            case "高度": p.Value = (p.Value != null ? double.Parse(p.Value.ToString()) : 2200); break;
                            case "底高度": p.Value = (p.Value != null ? double.Parse(p.Value.ToString()) : 0); break;
                        }

                    }
                    else if (lastDef.CategoryName == "窗")
                    {
                        var v = p.Value as string;
                        switch (p.DisplayName)
                        {
                            case "厚度": continue;
                            case "墙厚度": continue;
                            case "宽度": p.Value = (p.Value != null ? double.Parse(p.Value.ToString()) : 1000); break;
                            case "高度": p.Value = (p.Value != null ? double.Parse(p.Value.ToString()) : 1500); break;
                            case "底高度": p.Value = (p.Value != null ? double.Parse(p.Value.ToString()) : 900); break;
                        }
                    }

                    if(preVals?.ContainsKey(p.DisplayName) == true)
                    {
                        p.Value = preVals[p.DisplayName];
                    }

                    paramList.Add(p.DisplayName, p.Value);
                }
            }

            return paramList;
        }
        /// <summary>
        /// Copies Double, String and Bool values by position from the set into a dictionary keyed
        /// by display name. With a null set the lifted comparison i &lt; null is false, so the loop
        /// never runs and an empty dictionary is returned.
        /// </summary>
        public Dictionary<string, object> GetParamValueByParamSet(LcParameterSet parameterSet)
        {
            Dictionary<string, object> paramList = new Dictionary<string, object>();
            object value = null;
            for (int i = 0; i < parameterSet?.Definition.Count; i++)
            {
                var p = parameterSet.Definition[i];
                if (p.DataType == StorageType.Double || p.DataType == StorageType.String || p.DataType == StorageType.Bool)
                {
                    value = parameterSet[i];
                    paramList.Add(p.DisplayName, value);
                }
            }

            return paramList;
        }
        /// <summary>
        /// Fills gaps before the window shows anything. Without a definition, it takes the last
        /// Standard definition loaded for Category, otherwise the first AddDefine one. The plan
        /// source is the one named ShapeName, falling back to the first, and the solid source is
        /// the first. Stored parameters are kept unless empty; then they come from the definition,
        /// or stay empty if there is none. Geometry is loaded before parameters.
        /// </summary>
        public void Control_OnInit()
        {
            if (LastComDef == null)
            {
                //先找门，窗有没有
                var doors = DocRt.GetLoadedComDefs(FromType.Standard, Category);
                if (doors != null && doors.Count > 0)
                {
                    LastComDef = doors.Last();
                }
                else
                {
                    var standras = DocRt.GetLoadedComDefs(FromType.AddDefine, Category);
                    LastComDef = standras?.FirstOrDefault();
                }
            }
            if (LastShape2dProSour == null)
            {
                if (LastComDef != null)
                {
                    if (ShapeName == null)
                    {
                        LastShape2dProSour = LastComDef.Shape2dProviders[0];
                    }
                    else
                    {
                        LastShape2dProSour= LastComDef.Shape2dProviders.FirstOrDefault(x => x.Name == ShapeName);
                        if(LastShape2dProSour == null)
                        {
                            LastShape2dProSour = LastComDef.Shape2dProviders[0];
                        }
                    }
                }
                else
                {
                    LastShape2dProSour = null;
                }
            }
            if (LastSolid3dProSour == null)
            {
                if (LastComDef != null)
                {
                    LastSolid3dProSour = LastComDef.Solid3dProviders[0];
                }
                else
                {
                    LastSolid3dProSour = null;
                }
            }
            Control.LoadGeoSource(LastShape2dProSour, LastSolid3dProSour, LastComDef);
            if(LastDefParams == null || LastDefParams.Count  == 0)
            {
                LastDefParams = LastComDef != null ? GetParamValueByComDef(LastComDef) : new Dictionary<string, object>();
            }

            Control.LoadParams(LastDefParams);
        }

        /// <summary>
        /// Joins subcategory, definition name and plan source name with underscores. For example,
        /// subcategory Single, name M1 and source Plan give Single_M1_Plan, and with no plan source
        /// the string ends in an underscore. LastComDef must be set.
        /// </summary>
        public string CreateCommand()
        {
            return LastComDef.SubCategoryName + "_" + LastComDef.Name + "_" + LastShape2dProSour?.Name;
        }
    }
}
