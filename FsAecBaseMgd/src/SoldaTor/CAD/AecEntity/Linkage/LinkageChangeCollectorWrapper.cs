/*
 * Static entry points that forward each call to a native change collector fetched from
 * Module1.LinkageChangeCollectorWrapper_Instance on every call. The start, stop, clear, enable and
 * disable calls pass straight through. IsCollectionEnabled returns the native flag marshalled as a
 * one-byte boolean.
 */
using System;
using System.Runtime.InteropServices;

namespace SoldaTor.CAD.AecEntity.Linkage
{
    public class LinkageChangeCollectorWrapper
    {
        public static void StartCollecting()
        {
            unsafe { Module1.LinkageChangeCollectorWrapper_StartCollecting(Module1.LinkageChangeCollectorWrapper_Instance()); }
        }

        public static void StopCollecting()
        {
            unsafe { Module1.LinkageChangeCollectorWrapper_StopCollecting(Module1.LinkageChangeCollectorWrapper_Instance()); }
        }

        public static void Clear()
        {
            unsafe { Module1.LinkageChangeCollectorWrapper_Clear(Module1.LinkageChangeCollectorWrapper_Instance()); }
        }

        public static void EnableCollection()
        {
            unsafe { Module1.LinkageChangeCollectorWrapper_EnableCollection(Module1.LinkageChangeCollectorWrapper_Instance()); }
        }

        public static void DisableCollection()
        {
            unsafe { Module1.LinkageChangeCollectorWrapper_DisableCollection(Module1.LinkageChangeCollectorWrapper_Instance()); }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public static bool IsCollectionEnabled()
        {
            bool ret;
            unsafe { ret = Module1.LinkageChangeCollectorWrapper_IsCollectionEnabled(Module1.LinkageChangeCollectorWrapper_Instance()); }
            return ret;
        }

        /// <summary>
        /// Holds the handler last passed to RegisterChangeHandler; registering only stores it here,
        /// replacing any earlier one, without calling native code.
        /// </summary>
        private static ChangeNotificationHandler s_managedHandler;

        public static void RegisterChangeHandler(ChangeNotificationHandler handler)
        {
            s_managedHandler = handler;
        }

        public static void UnregisterChangeHandler()
        {
            // Passes a zero pointer to the native registration call, then drops the stored managed
            // handler.
            unsafe { Module1.LinkageChangeCollectorWrapper_RegisterChangeHandler(Module1.LinkageChangeCollectorWrapper_Instance(), IntPtr.Zero); }
            s_managedHandler = null;
        }
    }
}
