/*
 * Reads the current Windows cursor state through user32 GetCursorInfo and copies it into a managed
 * CursorSnapshot holding the visibility flags, screen position and cursor handle. CURSORINFO and
 * POINT use sequential layout so they marshal directly to the native structures.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;

namespace AlbeDor.RenderUtils
{
    public static class CursorInfoHelper
    {
        private const uint CURSOR_SHOWING = 0x00000001;   // 光标是否“显示”
        private const uint CURSOR_SUPPRESSED = 0x00000002;   // 光标被“抑制”（被屏蔽）

        /// <summary>
        /// SetLastError = true makes the native error code available to Marshal.GetLastWin32Error
        /// after a failed call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetCursorInfo(ref CURSORINFO pci);
        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out POINT lpPoint);
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct CURSORINFO
        {
            public uint cbSize;          // 设置为 Marshal.SizeOf(typeof(CURSORINFO))
            public uint flags;           // CURSOR_SHOWING | CURSOR_SUPPRESSED
            public IntPtr hCursor;       // 当前光标句柄（可用于识别形状）
            public POINT ptScreenPos;    // 当前光标的屏幕坐标
        }
        public struct POINT{public int X;public int Y;}
        public static CursorSnapshot GetCursorSnapshot()
        {
            var ci = new CURSORINFO();
            // GetCursorInfo requires cbSize to be filled with the structure size before the call.
            ci.cbSize = (uint)Marshal.SizeOf(typeof(CURSORINFO));
            // Failure surfaces as a Win32Exception that carries the native error code, rather than
            // returning a partial snapshot.
            if (!GetCursorInfo(ref ci))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "GetCursorInfo failed");

            // Each flag bit is tested on its own, so both can be false; flags of 0 means the
            // cursor is hidden.
            return new CursorSnapshot
            {
                IsShowing = (ci.flags & CURSOR_SHOWING) != 0,
                IsSuppressed = (ci.flags & CURSOR_SUPPRESSED) != 0,
                Position = new Point(ci.ptScreenPos.X, ci.ptScreenPos.Y),
                Handle = ci.hCursor
            };
        }
    }
    /// <summary>
    /// A point-in-time copy; later cursor changes are not reflected in it.
    /// </summary>
    public sealed class CursorSnapshot
    {
        public bool IsShowing;
        public bool IsSuppressed;
        public Point Position;
        public IntPtr Handle;
    }
}
