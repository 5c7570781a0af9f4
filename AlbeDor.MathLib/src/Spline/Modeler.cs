/*
 * Copies the first iCount elements of one ListWrapper into the same slots of another.
 */
namespace AlbeDor.MathLib.Spline
{
    class Modeler
    {
        public static void MemcpyT<T>(ListWrapper<T> oDst, ListWrapper<T> iSrc, int iCount)
        {
            for (int index = 0; index < iCount; ++index)
                oDst[index] = iSrc[index];
        }
    }
}
