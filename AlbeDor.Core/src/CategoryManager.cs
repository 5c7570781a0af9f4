/*
 * Defines an empty clip-area object type and a plain list type for holding clip areas.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    public class LcClipArea : LcObject
    {
        public LcClipArea()
        {
        }
    }
    public class LcClipAreaCollection : List<LcClipArea>
    {
        public LcClipAreaCollection()
        { }
    }
}
