/*
 * Holds elevation view definitions and receives the document through Set.
 */
using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IElevationViewControl:IWindow
    {
        List<LcElevationViewDef> ViewDefs { get; set; }
        void Set(LcDocument doc);
    }
}
