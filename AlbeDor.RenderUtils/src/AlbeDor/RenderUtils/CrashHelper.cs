/*
 * Holds a process-wide integer flag that MakeCurrentLog sets to 1 and MakeCurrentLog2 sets back to
 * 0 using Interlocked.Exchange, so a reader on another thread sees a whole value.
 */
using System;
using System.Threading;
using ThreeJs4Net;
using OpenTK.Graphics.OpenGL4;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using AlbeDor.Core;

namespace AlbeDor.RenderUtils
{
    public static class CrashHelper
    {
        public static int stackDepth = 0;//堆栈深度

        static void CrashWithGL()
        {
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindBuffer(BufferTarget.ElementArrayBuffer, 0);

            GL.EnableVertexAttribArray(0);
            GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, 0, IntPtr.Zero);

            GL.DrawElements(PrimitiveType.Triangles, 3, DrawElementsType.UnsignedInt, IntPtr.Zero);
        }
        public static void MakeCurrentLog()
        {
            Interlocked.Exchange(ref stackDepth, 1);
        }
        public static void MakeCurrentLog2()
        {
            Interlocked.Exchange(ref stackDepth, 0);
        }

        public static void MakeCurrentOrther()
        {
            // The value is read and discarded.
            _ = stackDepth;
        }
    }
}
