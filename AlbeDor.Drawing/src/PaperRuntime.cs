/*
 * Only holds a settable paper control reference and has no behaviour of its own.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;

namespace AlbeDor.Drawing
{
    public class PaperRuntime
    {
        public IPaperControl Control { get; set; }
    }
}
