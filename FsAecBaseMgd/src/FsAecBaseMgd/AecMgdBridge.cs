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

        /// <summary>
        /// Called by the native double-click hook; passes the entity, its class name and the pick
        /// point on to the managed handler when one is set.
        /// </summary>
        internal static unsafe void OnDoubleClickEntity(AcDbEntity* pEnt, AcGePoint3d* pPt)
        {
            ManagedDoubleClickHandler? handler = s_managedHandler;
            if (handler == null || pEnt == null || pPt == null)
                return;
            var entity = (Entity)RXObject.Create(new System.IntPtr(pEnt), false);
            double* xyz = (double*)pPt;
            handler(entity.ObjectId, entity.GetRXClass().Name, new Autodesk.AutoCAD.Geometry.Point3d(xyz[0], xyz[1], xyz[2]));
        }
    }
}
