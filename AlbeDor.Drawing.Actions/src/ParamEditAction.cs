/*
 * Opens a parametric editing window for the first selected element, using the window name that
 * ParameterProvider.GetEditor returns for it. The window gets a callback: "Apply" writes the
 * window's result back through SetProvider, and "ShowParam" opens a list form over the document's
 * global definitions whose choice goes to Apply. Curves receive a copy of their dealer and their
 * curve, while other elements receive the element itself.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.Drawing.Actions;
using AlbeDor.Runtime;
using System;

namespace AlbeDor.Drawing.Actions
{
    public class ParamEditAction : ElementAction
    {
        public ParamEditAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public async void ExecEdit(string[] args)
        {
            var selects = docRt.Action.SelectedElements;
            if (selects.Count == 0)
            {
                return;
            }
            // Only the first selected element is edited; any further selection is ignored.
            LcElement paramEle = selects[0];
            string wName = ParameterProvider.GetEditor(paramEle);
            // A null or empty window name means the element has no parametric editor, so a message
            // box is shown instead.
            if(string.IsNullOrEmpty(wName))
            {
                AppRuntime.UISystem.ShowMessageBox("没有定义参数化编辑功能。");
                return;
            }
            if (paramEle is LcCurve2d curve2d)
            {
                var curve2dProvider = curve2d.ParameterProvider as Curve2dParameterProvider;
                // The window receives a clone of the existing dealer, or null when the curve has
                // no Curve2dParameterProvider.
                ParamCurve2dDealer dealerOld = curve2dProvider == null ? null : curve2dProvider.Dealer.Clone();
                var win = AppRuntime.UISystem.CreateWindow(wName, new object[]
                {
                    dealerOld, curve2d.Curve,
                    new Action<IParamWindow,string>((win,action)=>
                    {
                        if(action== "Apply")
                        {
                            this.ApplyCurve2d(win, paramEle);
                        }
                        else if(action=="ShowParam")
                        {
                            var paramListForm= AppRuntime.UISystem.CreateWindow("ParamListForm", new object[]
                            {
                                this.docRt.Document.GlobalDef,
                                new Action<IParamListForm>(Apply)
                            });
                            AppRuntime.UISystem.ShowWindow(paramListForm);
                        }
                    })
                }) as IParamWindow;
                // The curve window is shown without an owner, while the window for other elements
                // is owned by the main window.
                AppRuntime.UISystem.ShowWindow(win);
            }
            else
            {
                var win = AppRuntime.UISystem.CreateWindow(wName, new object[]
                {
                    paramEle,
                    new Action<IParamWindow,string>((win,action)=>
                    {
                        if(action== "Apply")
                        {
                            this.SetProvider(paramEle, win.SettedObject as ParameterProvider);
                        }
                        else if(action=="ShowParam")
                        {
                            var paramListForm= AppRuntime.UISystem.CreateWindow("ParamListForm", new object[]
                            {
                                this.docRt.Document.GlobalDef,
                                new Action<IParamListForm>(Apply)
                            });
                            AppRuntime.UISystem.ShowWindow(paramListForm);
                        }
                    })
                }) as IParamWindow;
                AppRuntime.UISystem.ShowWindow(win, AppRuntime.UISystem.MainWindow);
            }
        }

        private void Apply(IParamListForm win)
        {
            // Passes the parameter set chosen in the list form to ParamUtils, which shows a
            // runtime parameter window for the document.
            ParamUtils.ShowRuntimeParamWindow(this.docRt.Document, win.SettedParamSetDef);
        }

        private void ApplyCurve2d(IParamWindow win, LcElement paramEle)
        {
            ParamCurve2dDealer curveParamDealer = win.SettedObject as ParamCurve2dDealer;
            // A window that returns no dealer clears the element's provider; otherwise a new
            // provider wraps a clone of the returned dealer, so the element does not hold the
            // window's own object.
            if (curveParamDealer == null)
            {
                this.SetProvider(paramEle, null);
            }
            else
            {
                Curve2dParameterProvider objInfo = new Curve2dParameterProvider(paramEle as LcCurve2d)
                {
                    Dealer = curveParamDealer.Clone()
                };
                this.SetProvider(paramEle, objInfo);
            }
        }

        private void SetProvider(LcElement paramEle, ParameterProvider settedProvider)
        {
            // Four cases: none to none does nothing; none to a provider assigns it; a provider to
            // none clears it; a provider to a provider copies values through Set and keeps the
            // existing object. ExcuteParam runs only in the two cases that leave a provider in
            // place.
            bool hasChange = false;
            if (paramEle.ParameterProvider == null)
            {
                if (settedProvider != null)
                {
                    paramEle.ParameterProvider = settedProvider;
                    hasChange = true;
                }
            }
            else
            {
                if (settedProvider == null)
                {
                    paramEle.ParameterProvider = null;
                    hasChange = false;
                }
                else
                {
                    paramEle.ParameterProvider.Set(settedProvider);
                    hasChange = true;
                }
            }
            if (hasChange)
            {
                paramEle.ExcuteParam();
            }
        }
    }
}
