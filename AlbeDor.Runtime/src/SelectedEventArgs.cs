/*
 * Event data carrying a selection flag and the elements it applies to.
 */
using AlbeDor.Core;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public class SelectedEventArgs : System.EventArgs
    {
        public bool Selected;
        public List<LcElement> Elements;
    }
}
