/*
 * Wraps a native overlap line as a managed AutoCAD Curve and exposes its overlap direction, left
 * and right overlap values, draw option flags, several layer-name strings, colour indices and JSON
 * payloads, along with the INode data-node calls. Each member converts the wrapper's unmanaged
 * pointer through GetImpObj, passes it to one NativeWrapper entry point, and ends with
 * GC.KeepAlive so the wrapper outlives that native call. Setters copy managed strings into
 * temporary UTF-16 buffers that are freed right after the call, and getters copy native strings
 * into new managed strings. The two Create methods return newly wrapped Polylines that the caller
 * owns.
 */
using System;
using System.Runtime.InteropServices;

namespace SoldaTor.CAD.AecEntity
{
    /// <summary>
    /// Overlap line wrapped as a Curve that also implements INode; the properties forward to native
    /// getters and setters through GetImpObj.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.Wrapper("AecOverlapLine")]
    public class AecOverlapLineMgd : Autodesk.AutoCAD.DatabaseServices.Curve, INode
    {

        /// <summary>
        /// bAutoDelete goes to the base wrapper, which decides whether disposing this managed
        /// object also deletes the native one.
        /// </summary>
        internal AecOverlapLineMgd(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool bAutoDelete)
            : base(unmanagedPointer, bAutoDelete)
        {
        }

        /// <summary>
        /// Every member in this class passes this pointer on to native code without a null test.
        /// </summary>
        internal unsafe AecOverlapLine* GetImpObj()
        {
            var ptr = (AecOverlapLine*)this.UnmanagedObject.ToPointer();
            GC.KeepAlive(this);
            return ptr;
        }

        public unsafe int OverlapDirection
        {
            get
            {
                // The getter returns the native value as it is; only the setter applies the 1-or-0
                // mapping.
                var result = NativeWrapper.global_afu(this.GetImpObj());
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                // Any value other than 1 is stored as 0, so for example 2 or -1 become 0 and
                // reading the property back will not return them.
                var dir = (global::OverlapDirection)(value == 1 ? 1 : 0);
                NativeWrapper.global_aft(this.GetImpObj(), dir);
                GC.KeepAlive(this);
            }
        }

        public unsafe double OverlapLeft
        {
            get
            {
                var result = NativeWrapper.global_afs(this.GetImpObj());
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                // Forwarded unchanged; negative or NaN values are not filtered here, and
                // OverlapRight works the same way.
                NativeWrapper.global_afr(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe double OverlapRight
        {
            get
            {
                var result = NativeWrapper.global_afq(this.GetImpObj());
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                NativeWrapper.global_afp(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The flags travel as uint at the native boundary and are reinterpreted as int here, so
        /// high bit patterns appear as negative values.
        /// </summary>
        public unsafe int DrawOptions
        {
            get
            {
                var result = NativeWrapper.global_afo(this.GetImpObj());
                GC.KeepAlive(this);
                // Example: stored flags 0x80000001 read back as -2147483647, and writing that int
                // restores the same bits, since both casts keep the bit pattern in the default
                // unchecked context.
                return (int)(uint)result;
            }
            set
            {
                NativeWrapper.global_afn(this.GetImpObj(), (OverlapDrawOptions)(uint)value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The option value is cast to OverlapDrawOptions without checking, so values outside the
        /// enum are passed through unchanged.
        /// </summary>
        public unsafe bool IsDrawOptionEnabled(int option)
        {
            // Returns the native answer for the value given; if several flags are combined into
            // one int, how they are tested is decided natively.
            var result = NativeWrapper.global_afm(this.GetImpObj(), (OverlapDrawOptions)(uint)option);
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// The getter copies the native string at once; the setter's temporary buffer is freed
        /// after the call, so native code must keep its own copy.
        /// </summary>
        public unsafe string JieDianTextLayerName
        {
            get
            {
                char* ptr = NativeWrapper.global_afl(this.GetImpObj());
                GC.KeepAlive(this);
                // new string(char*) copies up to the first NUL character; every string getter in
                // this class copies the same way.
                return new string(ptr);
            }
            set
            {
                char* unmanagedPtr;
                // A null value makes StringToHGlobalUni return IntPtr.Zero, so the native setter
                // then receives a null pointer, unlike the layout boundary's TitleContent, which
                // substitutes empty text.
                IntPtr cStrPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    unmanagedPtr = (char*)cStrPtr.ToPointer();
                    NativeWrapper.global_afk(this.GetImpObj(), unmanagedPtr);
                }
                finally
                {
                    // Runs whether the native call returns or throws, so the buffer never outlives
                    // this setter; FreeHGlobal on IntPtr.Zero does nothing.
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cStrPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string JieDianBoundaryLayerName
        {
            get
            {
                char* ptr = NativeWrapper.global_afj(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                char* unmanagedPtr;
                // Same marshalling as JieDianTextLayerName, including the null-pointer case for a
                // null value.
                IntPtr cStrPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    unmanagedPtr = (char*)cStrPtr.ToPointer();
                    NativeWrapper.global_afi(this.GetImpObj(), unmanagedPtr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cStrPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string ShouBianTextLayerName
        {
            get
            {
                char* ptr = NativeWrapper.global_afh(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                char* unmanagedPtr;
                IntPtr cStrPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    unmanagedPtr = (char*)cStrPtr.ToPointer();
                    NativeWrapper.global_afg(this.GetImpObj(), unmanagedPtr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cStrPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string ShouBianLineLayerName
        {
            get
            {
                char* ptr = NativeWrapper.global_aff(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                char* unmanagedPtr;
                IntPtr cStrPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    unmanagedPtr = (char*)cStrPtr.ToPointer();
                    NativeWrapper.global_afe(this.GetImpObj(), unmanagedPtr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cStrPtr);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// The colour index is passed through as an int without any range check.
        /// </summary>
        public unsafe int JieDianTextColorIndex
        {
            get
            {
                var result = NativeWrapper.global_afd(this.GetImpObj());
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                NativeWrapper.global_afc(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe int JieDianBoundaryColorIndex
        {
            get
            {
                // Same pass-through as JieDianTextColorIndex; each colour property has its own
                // native getter and setter pair.
                var result = NativeWrapper.global_afb(this.GetImpObj());
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                NativeWrapper.global_afa(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe int ShouBianTextColorIndex
        {
            get
            {
                var result = NativeWrapper.global_aez(this.GetImpObj());
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                NativeWrapper.global_aey(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe int ShouBianLineColorIndex
        {
            get
            {
                var result = NativeWrapper.global_aex(this.GetImpObj());
                GC.KeepAlive(this);
                return result;
            }
            set
            {
                NativeWrapper.global_aew(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// These INode members forward to a separate set of native entry points from the panel's,
        /// so the two classes do not share node storage code.
        /// </summary>
        public virtual unsafe AecDataNodeMgd AddNode(string name)
        {
            // The name goes before the object pointer, the reverse of the pointer-first order of
            // the other calls here; the returned node is passed on without a null check.
            var result = NativeWrapper.global_vn(name, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public virtual unsafe AecDataNodeMgd GetNode(string name)
        {
            var result = NativeWrapper.global_vo(name, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public virtual unsafe void LoadFromNode()
        {
            // Gives no status back, so the caller cannot tell from here whether anything was
            // loaded.
            NativeWrapper.global_vp(this.GetImpObj());
            GC.KeepAlive(this);
        }

        public virtual unsafe AecDataNodeMgd GetOrCreateNode(string key)
        {
            var result = NativeWrapper.global_vq(key, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public virtual unsafe bool HasNode(string key)
        {
            // Returns the native bool directly; nothing is cached on the managed side, so every
            // call asks native code again.
            var result = NativeWrapper.global_vr(key, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public unsafe string NodeBasicInfoJsonStr
        {
            get
            {
                // The JSON text is carried as a raw string; nothing here parses or validates it,
                // so malformed JSON reaches native code unchanged in the setter.
                char* ptr = NativeWrapper.global_aev(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                char* unmanagedPtr;
                IntPtr cStrPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    unmanagedPtr = (char*)cStrPtr.ToPointer();
                    NativeWrapper.global_aeu(this.GetImpObj(), unmanagedPtr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cStrPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string ShouBianJsonStr
        {
            get
            {
                // Same copy and marshalling pattern as NodeBasicInfoJsonStr, using its own pair of
                // native calls.
                char* ptr = NativeWrapper.global_aet(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                char* unmanagedPtr;
                IntPtr cStrPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    unmanagedPtr = (char*)cStrPtr.ToPointer();
                    NativeWrapper.global_aes(this.GetImpObj(), unmanagedPtr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cStrPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string AccessoryJsonStr
        {
            get
            {
                // Same copy and marshalling pattern as NodeBasicInfoJsonStr, using its own pair of
                // native calls.
                char* ptr = NativeWrapper.global_aer(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                char* unmanagedPtr;
                IntPtr cStrPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    unmanagedPtr = (char*)cStrPtr.ToPointer();
                    NativeWrapper.global_aeq(this.GetImpObj(), unmanagedPtr);
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(cStrPtr);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Returns null when there is no native result; otherwise the new managed Polyline owns the
        /// native object because autoDelete is true.
        /// </summary>
        public unsafe Autodesk.AutoCAD.DatabaseServices.Polyline CreateCenterPolyline()
        {
            AcDbPolyline* rawPolyline = NativeWrapper.global_aep(this.GetImpObj());

            if (rawPolyline == null)
            {
                // KeepAlive runs on this early-return path too, so the wrapper stays reachable
                // until the native call has finished.
                GC.KeepAlive(this);
                return null;
            }

            IntPtr ptr = new IntPtr((void*)rawPolyline);
            // RXObject.Create picks the managed wrapper type from the native object's class; the
            // explicit cast throws InvalidCastException if that type is not a Polyline.
            var plObj = (Autodesk.AutoCAD.DatabaseServices.Polyline)
                        Autodesk.AutoCAD.Runtime.RXObject.Create(ptr, true);
            GC.KeepAlive(this);
            return plObj;
        }

        /// <summary>
        /// Same ownership as CreateCenterPolyline: the caller owns the returned polyline and must
        /// dispose it or add it to a database.
        /// </summary>
        public unsafe Autodesk.AutoCAD.DatabaseServices.Polyline CreateOverlapBoundaryPolyline()
        {
            // Same null check and wrapping steps as CreateCenterPolyline, applied to the result of
            // a different native call.
            AcDbPolyline* rawPolyline = NativeWrapper.global_aeo(this.GetImpObj());

            if (rawPolyline == null)
            {
                GC.KeepAlive(this);
                return null;
            }

            IntPtr ptr = new IntPtr((void*)rawPolyline);
            // As in CreateCenterPolyline, the cast throws InvalidCastException if the created
            // wrapper is not a Polyline.
            var plObj = (Autodesk.AutoCAD.DatabaseServices.Polyline)
                        Autodesk.AutoCAD.Runtime.RXObject.Create(ptr, true);
            GC.KeepAlive(this);
            return plObj;
        }
    }
}
