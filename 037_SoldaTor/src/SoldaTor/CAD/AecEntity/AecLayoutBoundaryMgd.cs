using System;
using System.Runtime.InteropServices;

namespace SoldaTor.CAD.AecEntity
{
    /// <summary>
    /// Layout boundary exposed as a Polyline subclass; only the boundary type is added over the
    /// base polyline API.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.Wrapper("AecLayoutBoundary")]
    public class AecLayoutBoundaryMgd : Autodesk.AutoCAD.DatabaseServices.Polyline
    {
        internal AecLayoutBoundaryMgd(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool bAutoDelete)
            : base(unmanagedPointer, bAutoDelete)
        {
        }

        internal unsafe AecLayoutBoundary* GetImpObj()
        {
            var ptr = (AecLayoutBoundary*)((IntPtr)this.UnmanagedObject).ToPointer();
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
        }
    }
}
