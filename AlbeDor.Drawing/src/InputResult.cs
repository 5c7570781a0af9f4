/*
 * Plain holder for what an inputer returns: ValueX is the picked value (an element or a list),
 * Option the typed text, Extent an extra value such as the picked point, and IsCancelled the
 * cancel flag.
 */
using System.Runtime.CompilerServices;

using AlbeDor.MathLib;

namespace AlbeDor.Drawing
{
    public class InputResult
    {
        public object ValueX { get; set; }

        public string Option { get; set; }

        public object Extent { get; set; }


        public bool IsCancelled { get; set; }
        public object EndPoint { get; set; }

        public InputResult()
        {
        }
        public InputResult(object value, string option)
        {
            ValueX = value; Option = option;
        }

        public InputResult(object value, string option, object extent)
        {
            ValueX = value; Option = option; Extent = extent;
        }
    }
}
