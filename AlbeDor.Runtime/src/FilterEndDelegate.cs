/*
 * Callback signature that receives the FilterContext and returns nothing.
 */
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public delegate void FilterEndDelegate(FilterContext filterContext);
}
