/*
 * Reentrant, thread-owned lock for collections, used through a disposable handle. Lock() on an
 * ICollectionWithLock creates a CollectionLock that acquires its manager in the constructor and
 * releases it in Dispose. CollectionLockManager guards its state with a monitor on a private
 * object and parks waiting threads on ManualResetEvents, one per wait, which the final Unlock
 * signals. A thread may lock again and must dispose as many handles before other threads can
 * proceed. WaitForUnlock waits the same way but only runs a callback; it never takes ownership.
 */
using System.Collections.Generic;
using System.Threading;
using System;

namespace AlbeDor.MathLib
{
    public static class ICollectionWithLockEx
    {
        public static CollectionLock Lock(this ICollectionWithLock collection)
        {
            return new CollectionLock(collection.LockManager);
        }
    }
    public class CollectionLockManager
    {
        private readonly object _lockObject = new object();
        /// <summary>
        /// Holds one event for each wait in progress; the final release signals and removes all of
        /// them.
        /// </summary>
        private readonly Queue<ManualResetEvent> _waitingThreads = new Queue<ManualResetEvent>();
        private bool _isLocked = false;
        private Thread _ownerThread = null;
        /// <summary>
        /// Depth of nested Lock calls by the owner; ownership ends when it drops back to 0.
        /// </summary>
        private int _recursionCount = 0;

        // 公共属性：检查是否被当前线程锁定
        public bool IsLockedByCurrentThread
        {
            get 
            { 
                return _isLocked && _ownerThread == Thread.CurrentThread; 
            }
        }

        /// <summary>
        /// 通用的锁等待方法（公开版本）
        /// 这是推荐的外部调用方式，因为它严格控制了锁的状态转换
        /// </summary>
        /// <param name="callback">锁获取成功后执行的回调函数</param>
        public void WaitForUnlock(Action callback)
        {
            // The callback runs while the monitor is held, so Lock, Unlock and WaitForUnlock on
            // other threads block until it returns.
            lock (_lockObject)
            {
                // 等待条件：集合被锁定，且当前线程不是所有者
                while (_isLocked && _ownerThread != Thread.CurrentThread)
                {
                    // This sits in a loop, not an if, because every waiter is woken at once and
                    // another thread may take the lock first, so the condition must be checked
                    // again.
                    var waitHandle = new ManualResetEvent(false);
                    // The monitor has to be released before blocking, or Unlock could never enter
                    // it to signal the event and the threads would deadlock.
                    _waitingThreads.Enqueue(waitHandle);

                    Monitor.Exit(_lockObject); // 释放锁，允许其他线程工作
                    waitHandle.WaitOne();      // 在此等待，直到被唤醒
                    Monitor.Enter(_lockObject); // 重新获取锁
                    waitHandle.Dispose();      // 线程被唤醒后销毁信号
                }

                // 注意：我们需要处理两种情况：
                // 1. 集合未被锁定。
                // 2. 集合被当前线程锁定（可重入锁的关键）。
                // 在这两种情况下，当前线程都可以安全地读取和修改集合。
                callback?.Invoke();
            }
            // 回调执行完毕后，方法自然退出（回调内应独立管理锁）
        }

        /// <summary>
        /// 内部方法：显式锁定集合（仅供 CollectionLock 使用）
        /// 外部代码应使用 WaitForUnlock 方法
        /// </summary>
        internal void Lock()
        {
            lock (_lockObject)
            {
                // 1. 等待锁被释放（如果被其他线程锁定）
                while (_isLocked && _ownerThread != Thread.CurrentThread)
                {
                    var waitHandle = new ManualResetEvent(false);
                    _waitingThreads.Enqueue(waitHandle);

                    Monitor.Exit(_lockObject);
                    waitHandle.WaitOne();
                    Monitor.Enter(_lockObject);
                    waitHandle.Dispose();
                }

                // 2. 获取锁（支持重入）
                if (_isLocked && _ownerThread == Thread.CurrentThread)
                {
                    // A reentering owner only adds depth, so each Lock needs a matching Unlock.
                    _recursionCount++;
                }
                else
                {
                    _isLocked = true;
                    _ownerThread = Thread.CurrentThread;
                    _recursionCount = 1;
                }
            }
        }

        /// <summary>
        /// 内部方法：显式解锁集合（仅供 CollectionLock 使用）
        /// 外部代码应使用 WaitForUnlock 方法
        /// </summary>
        internal void Unlock()
        {
            lock (_lockObject)
            {
                if (!_isLocked)
                {
                    throw new System.InvalidOperationException("锁未被持有，不能解锁");
                }

                _recursionCount--;

                // 真正释放锁（只有最后一次解锁时）
                if (_recursionCount == 0)
                {
                    _isLocked = false;
                    _ownerThread = null;
                    // Every waiter is woken, not just one; they race for the monitor, and those
                    // that lose loop back and wait again.
                    while (_waitingThreads.Count > 0)
                    {
                        var waitHandle = _waitingThreads.Dequeue();
                        waitHandle.Set();
                    }
                }
            }
        }
    }
    public class CollectionLock : IDisposable
    {
        private bool _disposed = false;
        private CollectionLockManager _lckManager;

        internal CollectionLock(CollectionLockManager lckManager)
        {
            _lckManager = lckManager;
            // The lock is taken in the constructor, so a handle exists only once the lock is held;
            // wrapping it in using pairs it with Dispose.
            _lckManager.Lock();

        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // The finalizer passes false, so only an explicit Dispose releases the lock, and
                // _disposed turns repeat calls into no-ops.
                if (disposing)
                {
                    // 释放锁
                    _lckManager.Unlock();
                }
                _disposed = true;
            }
        }

        ~CollectionLock()
        {
            Dispose(false);
        }

    }
}
