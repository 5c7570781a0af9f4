using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

namespace FsAecBaseMgd
{
    public static class AecMgdBridge
    {
        /// <summary>
        /// 获取版本信息
        /// </summary>
        public static string GetVersion()
        {
            // Returns a fixed text and does not query the loaded native module.
            return "FsAecBaseMgd v2.0.0 - Refactored for Safety and Clarity";
        }
        private static ManagedDoubleClickHandler? s_managedHandler = null;
    }
}
