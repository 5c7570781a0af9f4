/*
 * Wraps a native layout boundary as a managed AutoCAD Polyline and reads or writes its boundary
 * type, title text and visibility, and reads its title geometry, text style and anchor data. Every
 * member turns the wrapper's unmanaged pointer into an AecLayoutBoundary pointer through
 * GetImpObj, hands it to one NativeWrapper entry point, then calls GC.KeepAlive so the wrapper
 * stays reachable until native code is done with the pointer. Strings are copied across the
 * boundary, points and vectors are filled in place, and the text style arrives as a handle
 * resolved in the entity's database.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace SoldaTor.CAD.AecEntity
{
    /// <summary>
    /// Layout boundary exposed as a Polyline subclass; only the boundary type is added over the
    /// base polyline API.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.Wrapper("AecLayoutBoundary")]
    public class AecLayoutBoundaryMgd : Autodesk.AutoCAD.DatabaseServices.Polyline
    {
        /// <summary>
        /// bAutoDelete goes to the base wrapper, which decides whether disposing this managed
        /// object also deletes the native one.
        /// </summary>
        internal AecLayoutBoundaryMgd(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool bAutoDelete)
            : base(unmanagedPointer, bAutoDelete)
        {
        }

        /// <summary>
        /// The pointer is cast without a check; the BoundaryType getter is the only member in this
        /// class that tests it for null before use.
        /// </summary>
        internal unsafe AecLayoutBoundary* GetImpObj()
        {
            var ptr = (AecLayoutBoundary*)this.UnmanagedObject.ToPointer();
            GC.KeepAlive(this);
            return ptr;
        }

        public unsafe LayoutBoundaryTypeEnum BoundaryType
        {
            get
            {
                AecLayoutBoundary* pThis = this.GetImpObj();
                // Returns FloorDeck when either the object or its sub-data pointer is null, so a
                // missing record cannot be told apart from a real FloorDeck value.
                if (pThis != null && NativeWrapper.global_acd(pThis) != null)
                {
                    // The value is read as a raw int and cast, so LayoutBoundaryTypeEnum must
                    // match the native layout.
                    int rawValue = *(int*)NativeWrapper.global_acc(NativeWrapper.global_acd(pThis));
                    GC.KeepAlive(this);
                    return (LayoutBoundaryTypeEnum)rawValue;
                }
                GC.KeepAlive(this);
                return LayoutBoundaryTypeEnum.FloorDeck;
            }
            set
            {
                // The enum goes across as its int value with no range check, so any number cast to
                // LayoutBoundaryTypeEnum reaches native code.
                NativeWrapper.AecLayoutBoundary_SetBoundaryType(this.GetImpObj(), (int)value);
                GC.KeepAlive(this);
            }
        }

        public unsafe bool ShowTitle
        {
            get
            {
                bool ret = NativeWrapper.AecLayoutBoundary_GetShowTitle(this.GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }
            set
            {
                NativeWrapper.AecLayoutBoundary_SetShowTitle(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe string TitleContent
        {
            get
            {
                char* ptr = NativeWrapper.AecLayoutBoundary_GetTitleContent(this.GetImpObj());
                GC.KeepAlive(this);
                // A null native pointer becomes a null managed string, so callers must handle null
                // as well as empty text.
                return ptr == null ? null : new string(ptr);
            }
            set
            {
                // Null is replaced by an empty string, so this setter never hands native code a
                // null pointer.
                IntPtr unmanaged = Marshal.StringToHGlobalUni(value ?? string.Empty);
                try
                {
                    NativeWrapper.AecLayoutBoundary_SetTitleContent(this.GetImpObj(), (char*)unmanaged.ToPointer());
                }
                finally
                {
                    // The buffer is freed whether the native call returns or throws, so native
                    // code must copy the text before returning.
                    Marshal.FreeHGlobal(unmanaged);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Title position, height and direction, the text style and the anchor members are
        /// read-only here; only type, title visibility and title text can be set.
        /// </summary>
        public unsafe Point3d TitlePosition
        {
            get
            {
                Point3d ret;
                // Native code writes straight into ret's storage, which relies on Point3d holding
                // X, Y and Z as three consecutive doubles; TitleDirection and Anchor rely on the
                // same layout.
                NativeWrapper.AecLayoutBoundary_GetTitlePosition(this.GetImpObj(), (double*)&ret);
                GC.KeepAlive(this);
                return ret;
            }
        }

        public unsafe double TitleHeight
        {
            get
            {
                double ret = NativeWrapper.AecLayoutBoundary_GetTitleHeight(this.GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }
        }

        public unsafe Vector3d TitleDirection
        {
            get
            {
                Vector3d ret;
                NativeWrapper.AecLayoutBoundary_GetTitleDirection(this.GetImpObj(), (double*)&ret);
                GC.KeepAlive(this);
                return ret;
            }
        }

        public unsafe ObjectId TextStyleId
        {
            get
            {
                // The native side gives the style's handle; 0 means the default style.
                long handle = NativeWrapper.AecLayoutBoundary_GetTextStyleHandle(this.GetImpObj());
                GC.KeepAlive(this);
                // A non-zero handle is looked up in the database that holds this entity with
                // createIfNotFound set to false, so no new id is made for an unknown handle.
                return handle == 0 ? ObjectId.Null : this.Database.GetObjectId(false, new Handle(handle), 0);
            }
        }

        public unsafe bool ShowAnchor
        {
            get
            {
                bool ret = NativeWrapper.AecLayoutBoundary_GetShowAnchor(this.GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }
        }

        public unsafe Point3d Anchor
        {
            get
            {
                Point3d ret;
                NativeWrapper.AecLayoutBoundary_GetAnchor(this.GetImpObj(), (double*)&ret);
                GC.KeepAlive(this);
                return ret;
            }
        }

        public unsafe double AnchorSize
        {
            get
            {
                double ret = NativeWrapper.AecLayoutBoundary_GetAnchorSize(this.GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }
        }
    }
}
