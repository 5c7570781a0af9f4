/*
 * Pairs a button definition with the ITabButton UI control created for it.
 */
using AlbeDor.Runtime.Interface;
namespace AlbeDor.Runtime
{
    public class TabButtonControl
    {
        public TabButton Button { get; set; }
        public ITabButton ButtonControl { get; set; }
    }
}
