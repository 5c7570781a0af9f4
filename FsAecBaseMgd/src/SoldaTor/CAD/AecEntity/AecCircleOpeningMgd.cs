/*
 * Wraps a native AecCircleOpening as a managed Circle and forwards the INode data-node operations
 * to native functions. Every call first resolves the native pointer through GetImpObj and then
 * calls GC.KeepAlive, so the wrapper cannot be finalized while native code is still using the
 * pointer.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace SoldaTor.CAD.AecEntity
{
    [Wrapper("AecCircleOpening")]
    public unsafe partial class AecCircleOpeningMgd : Circle, INode
    {
        /// <summary>
        /// Wraps an existing native object; bAutoDelete tells the base wrapper whether disposing
        /// this instance also deletes the native object.
        /// </summary>
        internal AecCircleOpeningMgd(IntPtr unmanagedPointer,
            [MarshalAs(UnmanagedType.I1)] bool bAutoDelete) : base(unmanagedPointer, bAutoDelete)
        {
        }

        internal unsafe AecCircleOpening* GetImpObj()
        {
            var impObj = this.UnmanagedObject;
            var ptr = impObj.ToPointer();
            GC.KeepAlive(this);
            return (AecCircleOpening*)ptr;
        }

        // ---------- INode 接口实现 ----------
       
        public virtual AecDataNodeMgd AddNode(string name)
        {
            // The name and the native pointer are passed straight through, and the native function
            // decides what happens for a null or duplicate name.
            var res = AecCircleOpening_AddNode(name, this.GetImpObj());
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual AecDataNodeMgd GetNode(string name)
        {
            var res = AecCircleOpening_GetNode(name, this.GetImpObj());
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual void LoadFromNode()
        {
            AecCircleOpening_LoadFromNode(this.GetImpObj());
            GC.KeepAlive(this);
        }
        
        public virtual AecDataNodeMgd GetOrCreateNode(string key)
        {
            var res = AecCircleOpening_GetOrCreateNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }
        
        [return: MarshalAs(UnmanagedType.I1)]
        public virtual bool HasNode(string key)
        {
            var res = AecCircleOpening_HasNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }
    }
}
