/*
 * Load takes a document and group view definitions, and SelectedViewDefs returns a list of them.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IGroupViewDefControl:IWindow
    {
        void Load(LcDocument doc, List<LcGroupViewDef> groupViewDefs);
        List<LcGroupViewDef> SelectedViewDefs { get; }
    }
}
