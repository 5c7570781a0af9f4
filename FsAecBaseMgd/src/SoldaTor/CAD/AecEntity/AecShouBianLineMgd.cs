/*
 * Wraps a native shou-bian line object as an AutoCAD Curve and reads or writes its vertices,
 * bulges, closed and standalone flags, indents, draw options, layer names, colours, JSON text and
 * INode data nodes. Every member gets the typed native pointer from GetImpObj, makes one native
 * call, then calls GC.KeepAlive so the wrapper cannot be finalized before that call returns.
 * Bulge, vertex, polyline, closed-flag and indent changes pass the native status to
 * ThrowOnFailure. The other setters ignore it. Strings go out as short-lived unmanaged UTF-16
 * copies and come back as managed copies of native buffers.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using static Module1;

namespace SoldaTor.CAD.AecEntity
{
    [Wrapper("AecShouBianLine")]
    public unsafe partial class AecShouBianLineMgd : Curve, INode
    {
        /// <summary>
        /// The bool is marshalled as a one-byte value to match the native flag.
        /// </summary>
        internal AecShouBianLineMgd(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.I1)] bool bAutoDelete) : base(unmanagedPointer, bAutoDelete) { }

        /// <summary>
        /// Reads UnmanagedObject and casts it to the native type without a null check, so a wrapper
        /// with a zero pointer yields a null pointer that is handed to the native call.
        /// </summary>
        internal unsafe AecShouBianLine* GetImpObj()
        {
            var impObj = this.UnmanagedObject;
            var ptr = impObj.ToPointer();
            // This KeepAlive only covers the pointer fetch, so every caller repeats it after its
            // own native call.
            GC.KeepAlive(this);
            return (AecShouBianLine*)ptr;
        }

        /// <summary>获取顶点数量</summary>
        public int VertexCount
        {
            get
            {
                // The count is read from the native object on every access, so it reflects
                // RemoveVertex and SetFromPolyline at once.
                var res = AecShouBianLine_GetVertexCount(this.GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
        }

        /// <summary>设置指定线段的 Bulge 值</summary>
        public void SetBulgeAt(int segIdx, double bulge)
        {
            // NaN and infinite bulges are rejected here, before the native call, which cannot
            // report them by type.
            if (double.IsNaN(bulge) || double.IsInfinity(bulge))
                throw new ArgumentOutOfRangeException(nameof(bulge), "Bulge must be a finite number.");
            // ThrowOnFailure turns a native failure status (for example an invalid segment index)
            // into an exception naming the method and argument.
            ThrowOnFailure(AecShouBianLine_SetBulgeAt(this.GetImpObj(), segIdx, bulge), nameof(SetBulgeAt), nameof(bulge));
            // If ThrowOnFailure throws, this line is skipped, but the native call has already
            // returned by then.
            GC.KeepAlive(this);
        }

        /// <summary>删除指定索引的顶点</summary>
        public void RemoveVertex(int idx)
        {
            // There is no managed range check, so a negative or too-large idx reaches native code,
            // and only a failure status from it becomes an exception naming idx.
            ThrowOnFailure(AecShouBianLine_RemoveVertex(this.GetImpObj(), idx), nameof(RemoveVertex), nameof(idx));
            GC.KeepAlive(this);
        }

        /// <summary>从 Polyline 替换 AecShouBianLine 的顶点和 Bulge</summary>
        public void SetFromPolyline(Polyline polyline)
        {
            // Checked first because reading polyline.UnmanagedObject below would otherwise throw a
            // NullReferenceException with no argument name.
            if (polyline == null)
                throw new ArgumentNullException(nameof(polyline));
            unsafe
            {
                // Passes the source polyline's native pointer; the source stays owned by the
                // caller.
                var timpObj = (AcDbPolyline*)polyline.UnmanagedObject.ToPointer();
                // The shou-bian line's vertices and bulges are replaced from the source, and a
                // failure status throws an exception naming the polyline argument.
                ThrowOnFailure(
                    AecShouBianLine_SetFromPolyline(this.GetImpObj(), timpObj),
                    nameof(SetFromPolyline), nameof(polyline));
                GC.KeepAlive(this);
            }
        }
        
        public bool IsClosed
        {
            [return: MarshalAs(UnmanagedType.I1)]
            get
            {
                var res = AecShouBianLine_GetIsClosed(this.GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
            [param: MarshalAs(UnmanagedType.I1)]
            set
            {
                // The operation name passed is "SetClosed", not the property name, so error
                // messages read differently here.
                ThrowOnFailure(AecShouBianLine_SetIsClosed(this.GetImpObj(), value), "SetClosed", nameof(value));
                GC.KeepAlive(this);
            }
        }

        public double IndentLeft
        {
            get 
            { 
                var res = AecShouBianLine_GetIndentLeft(this.GetImpObj());
                GC.KeepAlive(this);
                return res; 
            }
            set
            {
                // A failure status throws and names IndentLeft. The getter returns the native
                // value with no status check.
                ThrowOnFailure(AecShouBianLine_SetIndentLeft(this.GetImpObj(), value), nameof(IndentLeft), nameof(value));
                GC.KeepAlive(this);
            }
        }

        public double IndentRight
        {
            get 
            { 
                var res = AecShouBianLine_GetIndentRight(this.GetImpObj());
                
                GC.KeepAlive(this);
                return res; 
            }
            set
            {
                // Same rule as IndentLeft: a failure status throws and names IndentRight.
                ThrowOnFailure(AecShouBianLine_SetIndentRight(this.GetImpObj(), value), nameof(IndentRight), nameof(value));
                GC.KeepAlive(this);
            }
        }

        public bool IsStandalone
        {
            [return: MarshalAs(UnmanagedType.I1)]
            get 
            {
                var res = AecShouBianLine_GetIsStandalone(this.GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
            [param: MarshalAs(UnmanagedType.I1)]
            set
            {
                // Unlike the indent setters, this setter and the draw-option, colour and layer
                // setters discard the native status, so a rejected value does not throw.
                AecShouBianLine_SetIsStandalone(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public int DrawOptions
        {
            get 
            { 
                // The native value is returned as a plain int bit mask.
                var res = AecShouBianLine_GetDrawOptions(this.GetImpObj()); 
                GC.KeepAlive(this);
                return res; 
            }
            set
            {
                // Any int is cast unchecked to ShouBianDrawOptions, including bits the enum does
                // not define.
                AecShouBianLine_SetDrawOptions(this.GetImpObj(), (ShouBianDrawOptions)value);
                GC.KeepAlive(this);
            }
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public bool IsDrawOptionEnabled(int option)
        {
            // The option is cast straight to the flag enum, so a combined mask can be passed as
            // well as a single flag.
            var res = AecShouBianLine_IsDrawOptionEnabled(this.GetImpObj(), (ShouBianDrawOptions)option);
            GC.KeepAlive(this);
            return res;
        }

        public string LineLayerName
        {
            get 
            { 
                // new string(char*) copies the native null-terminated UTF-16 text up to its first
                // null character. A null native pointer gives an empty string rather than null.
                var res = new string(AecShouBianLine_GetLineLayerName(this.GetImpObj()));
                GC.KeepAlive(this);
                return res;
            }
            set
            {
                unsafe
                {
                    // Null becomes an empty string so the native side always gets a valid pointer.
                    string nameValue = value ?? string.Empty;
                    // Allocates a null-terminated UTF-16 copy. The finally block frees it even if
                    // the native call throws, so the native side sees the pointer only during the
                    // call.
                    IntPtr nameStrPtr = Marshal.StringToHGlobalUni(nameValue);
                    try
                    {
                        char* nameCharPtr = (char*)nameStrPtr.ToPointer();
                        AecShouBianLine_SetLineLayerName(this.GetImpObj(), nameCharPtr);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(nameStrPtr);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        public string TextLayerName
        {
            get
            {
                var res = new string(AecShouBianLine_GetTextLayerName(this.GetImpObj()));
                GC.KeepAlive(this);
                return res;
            }
            set
            {
                unsafe
                {
                    // As with LineLayerName, null is sent as an empty string.
                    string layerNameValue = value ?? string.Empty;
                    IntPtr nameStrPtr = Marshal.StringToHGlobalUni(layerNameValue);
                    try
                    {
                        char* nameCharPtr = (char*)nameStrPtr.ToPointer();
                        AecShouBianLine_SetTextLayerName(this.GetImpObj(), nameCharPtr);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(nameStrPtr);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>获取或设置线条颜色（AutoCAD 颜色索引）</summary>
        public int LineColorIndex
        {
            get
            {
                var res = AecShouBianLine_GetLineColorIndex(this.GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
            set
            {
                // The index is passed through unchanged, with no range check and no status check.
                AecShouBianLine_SetLineColorIndex(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>获取或设置边界线颜色（AutoCAD 颜色索引）</summary>
        public int BoundaryColorIndex
        {
            get
            {
                var res = AecShouBianLine_GetBoundaryColorIndex(this.GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
            set
            {
                // Same pass-through as LineColorIndex, with no range or status check.
                AecShouBianLine_SetBoundaryColorIndex(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>获取或设置文本颜色（AutoCAD 颜色索引）</summary>
        public int TextColorIndex
        {
            get
            {
                var res = AecShouBianLine_GetTextColorIndex(this.GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
            set
            {
                // Same pass-through as LineColorIndex.
                AecShouBianLine_SetTextColorIndex(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>获取或设置 JSON 数据</summary>
        public string ShouBianJsonStr
        {
            get
            {
                // Copied into a managed string, so the result does not depend on the native buffer
                // after this call.
                var res = new string(AecShouBianLine_GetShouBianJsonStr(this.GetImpObj()));
                GC.KeepAlive(this);
                return res;
            }
            set
            {
                unsafe
                {
                    // Null JSON is stored as an empty string, not as a missing value.
                    string shouBianJsonStr = value ?? string.Empty;
                    IntPtr ptr = Marshal.StringToHGlobalUni(shouBianJsonStr);
                    try
                    {
                        var p = (char*)ptr.ToPointer();
                        // The buffer is freed right after this call returns, so the native side
                        // has to copy the text rather than keep the pointer.
                        AecShouBianLine_SetShouBianJsonStr(this.GetImpObj(), p);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>获取文本标签数量</summary>
        public int TextLabelCount
        {
            get
            {
                // The count is read fresh from the native object each time and is not cached.
                var res = AecShouBianLine_GetTextLabelCount(this.GetImpObj());
                GC.KeepAlive(this);
                return res;
            }
        }

        // ---------- INode 接口实现 ----------
       
        public virtual AecDataNodeMgd AddNode(string name)
        {
            // The key goes first and the native object second in every INode call.
            var res = AecShouBianLine_AddNode(name, this.GetImpObj());
            // The name is not null-checked here and goes to native code as a managed string.
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual AecDataNodeMgd GetNode(string name)
        {
            // Forwards name and pointer in the same order as AddNode.
            var res = AecShouBianLine_GetNode(name, this.GetImpObj());
            GC.KeepAlive(this);
            return res;
        }
        
        public virtual void LoadFromNode()
        {
            // Takes no key and only passes the native object.
            AecShouBianLine_LoadFromNode(this.GetImpObj());
            GC.KeepAlive(this);
        }
        
        public virtual AecDataNodeMgd GetOrCreateNode(string key)
        {
            // Same argument order as AddNode and GetNode.
            var res = AecShouBianLine_GetOrCreateNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }
        
        [return: MarshalAs(UnmanagedType.I1)]
        public virtual bool HasNode(string key)
        {
            // The bool result is marshalled as one byte, like the other bool members.
            var res = AecShouBianLine_HasNode(key, this.GetImpObj());
            GC.KeepAlive(this);
            return res; 
        }
    }
}
