/*
 * Registers one shared ViewProxyAction, kept in ElementActions.ViewProxy, as the element action
 * that LcDocument uses for LcViewProxyProject elements.
 */
using AlbeDor.Core;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing.Actions
{
    public class ViewProxyAction : ElementAction
    {
        public ViewProxyAction()
        {
        }
        public ViewProxyAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }


        internal static void Initilize()
        {
            ElementActions.ViewProxy = new ViewProxyAction();
            LcDocument.ElementActions.Add(BuiltinElementType.LcViewProxyProject, ElementActions.ViewProxy);
        }
    }
}
