/*
 * Two commands that each open a parameter-management control inside a creating session: one for
 * document parameters and one for global parameters. Each awaits StartCreating, shows its
 * manager's control with the document runtime, then calls EndCreating.
 */
using AlbeDor.Core;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    public class AddDocParamAction : ElementAction
    {
        public AddDocParamAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public async void Exec(string[] args)
        {
            await StartCreating();
            new AddDocParamManager(docRt).ShowControl();
            EndCreating();
        }
    }

    public class AddGlobalParamsAction : ElementAction
    {
        public AddGlobalParamsAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public async void Exec(string[] args)
        {
            await StartCreating();
            new GlobalParamsManager(docRt).ShowControl();
            EndCreating();
        }
    }
}
