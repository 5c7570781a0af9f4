/*
 * Viewport action bound to a document editor; its only member passes the editor to the base class.
 */
using ThreeJs4Net;
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Drawing.Actions.Action;
using AlbeDor.Core.Elements;

namespace AlbeDor.Drawing.Actions
{
    public class DetailViewAction : ViewPortRtAction
    {

        public DetailViewAction(IDocumentEditor docEditor) : base(docEditor)
        {
            
        }
    }
}
