using System.Runtime.InteropServices;

namespace AlbeDor.RenderUtils
{
    /// <summary>
    /// 【职责】进程级、线程安全的“光标隐藏引用计数”。
    /// 每次 HideCursor() 应对应一次 ShowCursor()；过量的 ShowCursor() 不做任何事。
    /// </summary>
    public static class CursorManager
    {
        /// <summary>
        /// This private extern takes a bool, which keeps it distinct from the public parameterless
        /// ShowCursor. Calls inside the class pass an argument to reach the native function, and
        /// its returned display count is ignored.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "ShowCursor")]
        private static extern int ShowCursor(bool bShow);

        /// <summary>
        /// 【原子性加一】：计数从 0 变为 1 时隐藏系统光标。
        /// </summary>
        public static void HideCursor()
        {
            // The post-increment compares the old value: going from 0 to 1 hides the cursor, while
            // going from 1 to 2 makes no native call.
            lock (_lock) { if (_refCount++ == 0) ShowCursor(false); }
        }

        /// <summary>
        /// 【原子性减一】：只有当计数归零时才真正显示。
        /// </summary>
        public static void ShowCursor()
        {
            lock (_lock)
            {
                // This guard keeps the count from going negative, so extra calls never issue a
                // native show.
                if (_refCount <= 0) return;
                if ((_refCount -= 1) == 0) ShowCursor(true);
            }
        }

        /// <summary>当前引用计数。</summary>
        public static int RefCount { get { return _refCount; } }

        /// <summary>
        /// 【强制恢复】：将计数归零并重新显示光标。
        /// </summary>
        public static void ForceRestore()
        {
            // The native show is issued only if hides were outstanding, so calling this when
            // nothing is hidden does nothing.
            lock (_lock) { if (_refCount > 0) { _refCount = 0; ShowCursor(true); } }
        }

        private static int  _refCount = 0;
        /// <summary>
        /// A single lock serializes every change to _refCount together with its native call.
        /// </summary>
        private static readonly object _lock = new object();
    }
}
