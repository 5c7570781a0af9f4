/*
 * Disposable handles for the two gates of an IMepConnectLock. InsertLock creates a handle with
 * phase 0 and CreateLock one with phase 1. Creating a handle neither waits nor resets anything;
 * only Dispose acts, by calling Set on InsertUnlock or CreateUnlock to match the phase.
 */
using System;

namespace AlbeDor.Core
{
    public class MepConnectLock : IDisposable
    {
        private readonly IMepConnectLock _collection;
        private readonly int _phase;

        internal MepConnectLock(IMepConnectLock collection, int phase)
        {
            _collection = collection;
            _phase = phase;
        }

        public void Dispose()
        {
            // A phase other than 0 or 1 would make Dispose do nothing.
            if (_phase == 0)
            {
                _collection.InsertUnlock.Set();
            }
            else if (_phase == 1)
            {
                _collection.CreateUnlock.Set();
            }
        }
    }
    
    public static class IElectromechanicalLockEx
    {
        public static MepConnectLock InsertLock(this IMepConnectLock collection)
        {
            return new MepConnectLock(collection, 0);
        }
        public static MepConnectLock CreateLock(this IMepConnectLock collection)
        {
            return new MepConnectLock(collection, 1);
        }
    }
}
