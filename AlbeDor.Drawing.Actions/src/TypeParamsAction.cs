/*
 * Opens a type-parameter window for a single selected component instance, or a clan-type window
 * for the definition being edited when a container edit is active. Before the window opens, a
 * definition with no preset symbols gets one default symbol. The parameter set shown starts as a
 * copy of the project parameters, with the type parameters merged in.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;
using System;
using System.Linq;

namespace AlbeDor.Drawing.Actions
{
    public class TypeParamsAction : ElementAction
    {
        public TypeParamsAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public async void Exec(string[] args)
        {
            await StartCreating();

            // A null ContainerEditMap means no container is open for editing; in that case
            // anything other than exactly one selected component instance does nothing.
            if (DocumentManager.ActiveRt.ContainerEditMap == null)
            {
                var eles = docRt.Action.SelectedElements;
                if (eles.Count == 1)
                {
                    var ins = eles.FirstOrDefault() as IComponentInstance;
                    if (ins != null)
                    {
                        LcComponentDefinition comDef = ins.Definition;
                        //族库
                        if ((comDef.PreSymbols?.Count ?? 0) == 0)
                        {
                            // Gives the definition at least one symbol under a fixed default name,
                            // creating the symbol list first when it is null.
                            LcComponentSymbol comSymbol = new LcComponentSymbol(ins.Definition, this.docRt.Document);
                            comSymbol.Name = "规格1";
                            if (comDef.PreSymbols == null)
                            {
                                comDef.PreSymbols = new MathLib.ListEx<LcComponentSymbol>();
                            }
                            comDef.PreSymbols.Add(comSymbol);
                        }

                        //项目参数
                        var paramSet = new ParameterSetDefinition();
                        var comDefParamSet = ins.Definition.GetProjectParams(this.docRt.Document);
                        if (comDefParamSet != null)
                        {
                            // Project parameters are copied in only when the document has them,
                            // while type parameters are merged in either way.
                            paramSet.Copy(comDefParamSet);
                        }
                        //类型参数
                        paramSet.Merge(ins.Definition.GetTypeParams());

                        if (paramSet != null)
                        {
                            new TypeParamsWinManager(docRt, comDef, paramSet).ShowControl();
                        }
                    }
                }
            }
            else
            {

                var refEdit = DocumentManager.ActiveRt.ContainerEditMap;
                new ClanTypeWinManager(docRt, refEdit.ComDef).ShowControl();
            }
            // EndCreating runs on every path, including when no window was shown.
            EndCreating();
        }

        public async void EditInstanceParams(string[] args)
        {
            // A fresh action is created for each call, and its async void Exec is started without
            // being awaited.
            TypeParamsAction action = new(docEditor);
            action.Exec(args);
        }

    }
}
