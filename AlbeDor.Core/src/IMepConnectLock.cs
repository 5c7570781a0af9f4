/*
 * Exposes insert and create gates as ManualResetEvents, which stay signalled until Reset.
 */
using System.Threading;

namespace AlbeDor.Core
{
    public interface IMepConnectLock
    {
        ManualResetEvent InsertUnlock { get; }
        ManualResetEvent CreateUnlock { get; }
    }
}
