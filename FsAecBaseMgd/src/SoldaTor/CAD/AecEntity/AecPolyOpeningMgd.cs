/*
 * Wraps a native AecPolyOpening as a managed Polyline, forwarding the INode data-node calls and
 * the display-aid switches to native functions. Instance calls resolve the native pointer through
 * GetImpObj and follow the call with GC.KeepAlive so the wrapper outlives the native call; the two
 * inspect-mode methods are static and take no entity pointer.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace SoldaTor.CAD.AecEntity
{
    [Wrapper("AecPolyOpening")]
    public unsafe partial class AecPolyOpeningMgd : Polyline, INode
    {
        /// <summary>
        /// bAutoDelete is handed to the base wrapper, which uses it to decide whether disposing
        /// this object deletes the native entity.
        /// </summary>
        internal AecPolyOpeningMgd(IntPtr unmanagedPointer,
            [MarshalAs(UnmanagedType.I1)] bool bAutoDelete) : base(unmanagedPointer, bAutoDelete)
        {
        }

        internal unsafe AecPolyOpening* GetImpObj()
        {
            var impObj = this.UnmanagedObject;
            var ptr = impObj.ToPointer();
            // Keeps the wrapper reachable until the pointer has been read; each caller keeps it
            // alive again after its own native call, because the raw pointer alone does not keep
            // the wrapper alive.
            GC.KeepAlive(this);
            return (AecPolyOpening*)ptr;
        }

        // ---------- INode 接口实现 ----------
       
        public virtual AecDataNodeMgd AddNode(string name)
        {
            var res = AecPolyOpening_AddNode(name, this.GetImpObj());
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual AecDataNodeMgd GetNode(string name)
        {
            var res = AecPolyOpening_GetNode(name, this.GetImpObj());
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual void LoadFromNode()
        {
            AecPolyOpening_LoadFromNode(this.GetImpObj());
            GC.KeepAlive(this);
        }
        
        public virtual AecDataNodeMgd GetOrCreateNode(string key)
        {
            var res = AecPolyOpening_GetOrCreateNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }
        
        [return: MarshalAs(UnmanagedType.I1)]
        public virtual bool HasNode(string key)
        {
            var res = AecPolyOpening_HasNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }
        
        /// <summary>
        /// The body is empty, so calling this changes nothing; the Obsolete attribute only raises a
        /// build warning in code that still calls it.
        /// </summary>
        [Obsolete("AecPolyOpening segment labels are display aids and no longer persist adjusted positions.")]
        public void AdjustLabelPosition(double dOffsetFactor){}

        /// <summary>
        /// The flag is passed together with this entity's own pointer, as are the flags for the
        /// center cross and the inspect-mode segment labels.
        /// </summary>
        public unsafe void SetDisplayAidTitleVisible([MarshalAs(UnmanagedType.I1)] bool visible)
        {
            AecPolyOpening_SetDisplayAidTitleVisible(this.GetImpObj(), visible);
            GC.KeepAlive(this);
        }

        public unsafe void SetCenterCrossVisible([MarshalAs(UnmanagedType.I1)] bool visible)
        {
            AecPolyOpening_SetCenterCrossVisible(this.GetImpObj(), visible);
            GC.KeepAlive(this);
        }

        public unsafe void SetSegmentLabelsInInspectModeVisible([MarshalAs(UnmanagedType.I1)] bool visible)
        {
            AecPolyOpening_SetSegmentLabelsInInspectModeVisible(this.GetImpObj(), visible);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// No entity pointer is passed, so the mode is not bound to any one opening; IsInspectMode
        /// reads it back the same way.
        /// </summary>
        public static void SetInspectMode([MarshalAs(UnmanagedType.I1)] bool enabled)
        {
            AecPolyOpening_SetInspectMode(enabled);
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public static bool IsInspectMode()
        {
            return AecPolyOpening_IsInspectMode();
        }
    }
}
