/*
 * Wraps a native steel member object as an AutoCAD Curve, exposing its widths, beam or column kind
 * and display options, and building helper polylines from it. Each accessor gets the pointer from
 * GetImpObj, makes one native call, then keeps the wrapper alive until the call returns. No setter
 * checks a native status or validates its argument on the managed side.
 */
using System;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace SoldaTor.CAD.AecEntity
{
    [Wrapper("AecSteelMember")]
    public unsafe partial class AecSteelMemberMgd : Curve
    {
        /// <summary>
        /// Same ownership contract as the other wrappers: autoDelete ties the native object's
        /// lifetime to this wrapper.
        /// </summary>
        internal AecSteelMemberMgd(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }

        /// <summary>
        /// The pointer is cast without a null check.
        /// </summary>
        internal unsafe AecSteelMember* GetImpObj()
        {
            var p = (AecSteelMember*)this.UnmanagedObject.ToPointer();
            GC.KeepAlive(this);
            return p;
        }

        // ---------- 属性 ----------

        public double LeftWidth
        {
            get { var res = AecSteelMember_GetLeftWidth(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecSteelMember_SetLeftWidth(GetImpObj(), value); GC.KeepAlive(this); }
        }

        public double RightWidth
        {
            get { var res = AecSteelMember_GetRightWidth(GetImpObj()); GC.KeepAlive(this); return res; }
            set { AecSteelMember_SetRightWidth(GetImpObj(), value); GC.KeepAlive(this); }
        }

        /// <summary>
        /// Read-only; the native side derives it from the left and right widths.
        /// </summary>
        public double TotalWidth
        {
            get { var res = AecSteelMember_GetTotalWidth(GetImpObj()); GC.KeepAlive(this); return res; }
        }

        public void SetWidths(double left, double right)
        {
            // Sets both widths in one native call, where LeftWidth and RightWidth would take two.
            AecSteelMember_SetWidths(GetImpObj(), left, right);
            GC.KeepAlive(this);
        }

        /// <summary>按总宽度同时设置左右宽度。</summary>
        public void SetCenteredWidth(double totalWidth)
        {
            AecSteelMember_SetCenteredWidth(GetImpObj(), totalWidth);
            GC.KeepAlive(this);
        }

        public int Kind
        {
            // The getter returns the native value unchanged. After setting 5, the kind is Column
            // and reading it back gives Column's native value, not 5.
            get { var res = AecSteelMember_GetKind(GetImpObj()); GC.KeepAlive(this); return res; }
            // Only 0 maps to Beam; every other value, including negatives, becomes Column.
            set { AecSteelMember_SetKind(GetImpObj(), value == 0 ? SteelMemberKind.Beam : SteelMemberKind.Column); GC.KeepAlive(this); }
        }

        public int DisplayOptions
        {
            get { var res = AecSteelMember_GetDisplayOptions(GetImpObj()); GC.KeepAlive(this); return res; }
            // Any int is cast unchecked to the flag enum.
            set { AecSteelMember_SetDisplayOptions(GetImpObj(), (SteelMemberDisplayOptions)value); GC.KeepAlive(this); }
        }

        [return: MarshalAs(UnmanagedType.I1)]
        public bool IsDisplayOptionEnabled(int option)
        {
            var res = AecSteelMember_IsDisplayOptionEnabled(GetImpObj(), (SteelMemberDisplayOptions)option);
            GC.KeepAlive(this);
            return res;
        }

        // ---------- 派生几何 ----------

        public unsafe Polyline CreateAxisPolyline()
        {
            var ptr = AecSteelMember_CreateAxisPolyline(GetImpObj());
            GC.KeepAlive(this);
            // A null native pointer means no geometry; otherwise the new Polyline owns its native
            // object.
            return ptr == null ? null : (Polyline)RXObject.Create(new IntPtr(ptr), true);
        }

        public unsafe Polyline CreateOutlinePolyline()
        {
            // As with the axis polyline, a new Polyline is built without changing the member. It
            // is created with auto-delete, so disposing it deletes its native object.
            var ptr = AecSteelMember_CreateOutlinePolyline(GetImpObj());
            GC.KeepAlive(this);
            return ptr == null ? null : (Polyline)RXObject.Create(new IntPtr(ptr), true);
        }
    }
}
