/*
 * Callback signature that receives a CoverContext and returns nothing.
 */
namespace AlbeDor.Runtime
{
    public delegate void CoverEndDelegate(CoverContext coverContext);
}
