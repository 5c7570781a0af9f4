/*
 * Exposes the native SetForegroundWindow call, which brings the window with the given handle to
 * the foreground.
 */
using System;
using System.Runtime.InteropServices;

namespace SoldaTor.CAD.Kit.Utils
{
    /// <summary>
    /// P/Invoke wrapper，显式指向 user32.dll。
    /// </summary>
    internal static class KitNativeMethods
    {
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
