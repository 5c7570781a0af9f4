/*
 * Wraps a native AecStructuralLine as a managed Curve and exposes its member widths, indents,
 * member type, draw-option bitmask, layer names, color indexes and JSON payloads as properties
 * that read or write the native object directly, with nothing cached on the managed side. String
 * setters copy the value into unmanaged UTF-16 memory for the duration of the native call, and
 * string getters copy the returned characters into a new managed string. The Create methods build
 * helper polylines from the native entity and hand their ownership to the caller. Every instance
 * call is followed by GC.KeepAlive so the wrapper cannot be collected mid-call.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace SoldaTor.CAD.AecEntity
{
    [Wrapper("AecStructuralLine")]
    public unsafe partial class AecStructuralLineMgd : Curve, INode
    {

        /// <summary>
        /// bAutoDelete goes to the base wrapper and decides whether disposing this instance also
        /// deletes the native entity.
        /// </summary>
        internal AecStructuralLineMgd(IntPtr unmanagedPointer,
        bool bAutoDelete) : base(unmanagedPointer, bAutoDelete) { }

        internal unsafe AecStructuralLine* GetImpObj()
        {
            var impObj = this.UnmanagedObject;
            var ptr = impObj.ToPointer();
            // Keeps the wrapper reachable until the pointer has been read out of UnmanagedObject;
            // each caller repeats it after its native call, because the raw pointer alone does not
            // keep the wrapper alive.
            GC.KeepAlive(this);
            return (AecStructuralLine*)ptr;
        }

        // ---------- 宽度属性 ----------
        public double MemberWidthLeft
        {
            get { 
                var res = AecStructuralLine_GetMemberWidthLeft(GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
            // Widths and indents are passed through as doubles, with no sign or range check on the
            // managed side.
            set { AecStructuralLine_SetMemberWidthLeft(GetImpObj(), value); GC.KeepAlive(this); }
        }

        public double MemberWidthRight
        {
            get { var res = AecStructuralLine_GetMemberWidthRight(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecStructuralLine_SetMemberWidthRight(GetImpObj(), value); GC.KeepAlive(this); }
        }

        public double IndentLeft
        {
            get { var res = AecStructuralLine_GetIndentLeft(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecStructuralLine_SetIndentLeft(GetImpObj(), value); GC.KeepAlive(this); }
        }

        public double IndentRight
        {
            get { var res = AecStructuralLine_GetIndentRight(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecStructuralLine_SetIndentRight(GetImpObj(), value); GC.KeepAlive(this); }
        }

        // ---------- 构件类型 ----------
        public int MemberType
        {
            get { var res = AecStructuralLine_GetMemberType(GetImpObj()); GC.KeepAlive(this); return res; }
            // The int is cast straight to StructuralMemberType without checking that it names a
            // defined member, so an undefined value such as 99 still reaches the native setter;
            // the getter returns the raw int.
            set { AecStructuralLine_SetMemberType(GetImpObj(), (StructuralMemberType)value); GC.KeepAlive(this); }
        }

        // ---------- 绘制选项（位掩码）----------
        public int DrawOptions
        {
            get { var res = AecStructuralLine_GetDrawOptions(GetImpObj()); GC.KeepAlive(this); return res; }
            // The whole int is cast to StructuralDrawOptions and passed in one call, so to change
            // one flag without touching the others, read DrawOptions, OR the flag in or mask it
            // out, and write the result back, e.g. 5 | 2 gives 7.
            set { AecStructuralLine_SetDrawOptions(GetImpObj(), (StructuralDrawOptions)value); GC.KeepAlive(this); }
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public bool IsDrawOptionEnabled(int option)
        {
            // option is cast without a check as well; the native function decides how a mask with
            // several bits, only some of them set, is judged.
            var res = AecStructuralLine_IsDrawOptionEnabled(GetImpObj(), (StructuralDrawOptions)option);
            GC.KeepAlive(this);
            return res;
        }

        // ---------- 节点显示图层名 ----------
        public string JieDianTextLayerName
        {
            // new string(char*) copies characters up to the first null terminator, so the returned
            // string no longer depends on the native buffer once it is built.
            get { var res = new string(AecStructuralLine_GetJieDianTextLayerName(GetImpObj())); GC.KeepAlive(this); return res; }
            set
            {
                unsafe
                {
                    // StringToHGlobalUni makes a null-terminated UTF-16 copy in unmanaged memory;
                    // a null value yields a null pointer, which is then what the native setter
                    // receives.
                    var p = (char*)Marshal.StringToHGlobalUni(value).ToPointer();
                    try
                    {
                        AecStructuralLine_SetJieDianTextLayerName(GetImpObj(), p);
                    }
                    finally
                    {
                        // Freed in finally so the unmanaged copy is released even if the native
                        // call throws; freeing a null pointer does nothing.
                        Marshal.FreeHGlobal(new IntPtr(p));
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public string JieDianBoundaryLayerName
        {
            get { var res = new string(AecStructuralLine_GetJieDianBoundaryLayerName(GetImpObj())); GC.KeepAlive(this); return res; }
            set
            {
                unsafe
                {
                    var p = (char*)Marshal.StringToHGlobalUni(value).ToPointer();
                    try
                    {
                        AecStructuralLine_SetJieDianBoundaryLayerName(GetImpObj(), p);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(new IntPtr(p));
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public string ShouBianTextLayerName
        {
            get { var res = new string(AecStructuralLine_GetShouBianTextLayerName(GetImpObj())); GC.KeepAlive(this); return res; }
            set
            {
                unsafe
                {
                    var p = (char*)Marshal.StringToHGlobalUni(value).ToPointer();
                    try
                    {
                        AecStructuralLine_SetShouBianTextLayerName(GetImpObj(), p);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(new IntPtr(p));
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public string ShouBianLineLayerName
        {
            get { var res = new string(AecStructuralLine_GetShouBianLineLayerName(GetImpObj())); GC.KeepAlive(this); return res; }
            set
            {
                unsafe
                {
                    var p = (char*)Marshal.StringToHGlobalUni(value).ToPointer();
                    try
                    {
                        AecStructuralLine_SetShouBianLineLayerName(GetImpObj(), p);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(new IntPtr(p));
                    }
                }
                GC.KeepAlive(this);
            }
        }

        // ---------- 显示颜色 ----------
        public int JieDianTextColorIndex
        {
            // Color indexes pass through as raw ints with no range check here.
            get { var res = AecStructuralLine_GetJieDianTextColorIndex(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecStructuralLine_SetJieDianTextColorIndex(GetImpObj(), value); GC.KeepAlive(this); }
        }

        public int JieDianBoundaryColorIndex
        {
            get { var res = AecStructuralLine_GetJieDianBoundaryColorIndex(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecStructuralLine_SetJieDianBoundaryColorIndex(GetImpObj(), value); GC.KeepAlive(this); }
        }

        public int ShouBianTextColorIndex
        {
            get { var res = AecStructuralLine_GetShouBianTextColorIndex(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecStructuralLine_SetShouBianTextColorIndex(GetImpObj(), value); GC.KeepAlive(this); }
        }

        public int ShouBianLineColorIndex
        {
            get { var res = AecStructuralLine_GetShouBianLineColorIndex(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecStructuralLine_SetShouBianLineColorIndex(GetImpObj(), value); GC.KeepAlive(this); }
        }

        // ---------- INode 接口实现 ----------
       
        public virtual AecDataNodeMgd AddNode(string name)
        {
            // Forwards the name and the native pointer; the AecDataNodeMgd returned comes straight
            // from the native binding, and that function decides whether a name that already
            // exists is reused or added again.
            var res = AecStructuralLine_AddNode(name, this.GetImpObj());
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual AecDataNodeMgd GetNode(string name)
        {
            var res = AecStructuralLine_GetNode(name, this.GetImpObj());
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual void LoadFromNode()
        {
            AecStructuralLine_LoadFromNode(this.GetImpObj());
            GC.KeepAlive(this);
        }
        
        public virtual AecDataNodeMgd GetOrCreateNode(string key)
        {
            var res = AecStructuralLine_GetOrCreateNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }
        
        [return: MarshalAs(UnmanagedType.I1)]
        public virtual bool HasNode(string key)
        {
            var res = AecStructuralLine_HasNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }

        public string NodeBasicInfoJsonStr
        {
            get
            {
                unsafe
                {
                    // The native JSON text is copied into a new managed string as is; any parsing
                    // is left to the caller.
                    var ptr = AecStructuralLine_GetNodeBasicInfoJsonStr(GetImpObj());
                    GC.KeepAlive(this);
                    return new string(ptr);
                }
            }
            set
            {
                unsafe
                {
                    // The IntPtr is kept and freed directly, with the same lifetime as in the
                    // layer-name setters: allocated before the call and freed in finally. The JSON
                    // is not validated on the managed side, so any text reaches native code
                    // unchanged.
                    IntPtr ptr = Marshal.StringToHGlobalUni(value);
                    try
                    {
                        var p = (char*)ptr.ToPointer();
                        AecStructuralLine_SetNodeBasicInfoJsonStr(GetImpObj(), p);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public string ShouBianJsonStr
        {
            get
            {
                unsafe
                {
                    var ptr = AecStructuralLine_GetShouBianJsonStr(GetImpObj());
                    GC.KeepAlive(this);
                    return new string(ptr);
                }
            }
            set
            {
                unsafe
                {
                    IntPtr ptr = Marshal.StringToHGlobalUni(value);
                    try
                    {
                        var p = (char*)ptr.ToPointer();
                        AecStructuralLine_SetShouBianJsonStr(GetImpObj(), p);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public string AccessoryJsonStr
        {
            get
            {
                unsafe
                {
                    var ptr = AecStructuralLine_GetAccessoryJsonStr(GetImpObj());
                    GC.KeepAlive(this);
                    return new string(ptr);
                }
            }
            set
            {
                unsafe
                {
                    IntPtr ptr = Marshal.StringToHGlobalUni(value);
                    try
                    {
                        var p = (char*)ptr.ToPointer();
                        AecStructuralLine_SetAccessoryJsonStr(GetImpObj(), p);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>创建中心线轮廓的辅助线。</summary>
        public Polyline CreateCenterPolyline()
        {
            unsafe
            {
                // The native function may return null, and in that case this method returns null
                // instead of a wrapper.
                var res = AecStructuralLine_CreateCenterPolyline(GetImpObj());
                GC.KeepAlive(this);
                // Wrapping with autoDelete set to true gives the managed Polyline ownership of the
                // new native object, so disposing it deletes that object unless it has been added
                // to a database; the other Create methods follow the same rule.
                if (res != null)
                    return (Polyline)RXObject.Create(new IntPtr(res), true);
                return null;
            }
        }

        /// <summary>创建构件边界轮廓的辅助线。</summary>
        public Polyline CreateMemberBoundaryPolyline()
        {
            unsafe
            {
                var res = AecStructuralLine_CreateMemberBoundaryPolyline(GetImpObj());
                GC.KeepAlive(this);
                if (res != null)
                    return (Polyline)RXObject.Create(new IntPtr(res), true);
                return null;
            }
        }

        /// <summary>创建左侧退进位置线的辅助线。</summary>
        public Polyline CreateIndentLineLeft()
        {
            unsafe
            {
                var res = AecStructuralLine_CreateIndentLineLeft(GetImpObj());
                GC.KeepAlive(this);
                if (res != null)
                    return (Polyline)RXObject.Create(new IntPtr(res), true);
                return null;
            }
        }

        /// <summary>创建右侧退进位置线的辅助线。</summary>
        public Polyline CreateIndentLineRight()
        {
            unsafe
            {
                var res = AecStructuralLine_CreateIndentLineRight(GetImpObj());
                GC.KeepAlive(this);
                if (res != null)
                    return (Polyline)RXObject.Create(new IntPtr(res), true);
                return null;
            }
        }
    }
}
