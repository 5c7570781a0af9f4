/*
 * Wraps a native panel entity for managed AutoCAD code. Every instance member fetches the native
 * pointer through GetImpObj, hands it to a NativeWrapper function, and then calls GC.KeepAlive so
 * the wrapper cannot be collected while native code still uses the pointer. Loop setters that take
 * points and bulges run a Try method first and turn each failure code into a specific exception,
 * while polyline-based setters pass the polyline's native pointer straight through. Text labels,
 * JSON info strings and geometry sizes are read and written the same way, with managed enums cast
 * to native ones by integer value. The two static members act on state that needs no panel
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace SoldaTor.CAD.AecEntity
{
    [Autodesk.AutoCAD.Runtime.Wrapper("AecPanel")]
    public partial class AecPanelMgd : Autodesk.AutoCAD.DatabaseServices.Entity, INode
    {

        /// <summary>
        /// Passes the native pointer and the auto-delete flag to the AutoCAD base wrapper; when
        /// bAutoDelete is true this wrapper owns the native object and deletes it when disposed.
        /// </summary>
        internal AecPanelMgd(IntPtr unmanagedPointer, [MarshalAs(UnmanagedType.U1)] bool bAutoDelete)
            : base(unmanagedPointer, bAutoDelete)
        {
        }

        /// <summary>
        /// Returns the raw native pointer with no null check. The KeepAlive here only protects this
        /// method's own frame, so each caller repeats GC.KeepAlive after its native call to keep
        /// the wrapper reachable until that call returns.
        /// </summary>
        internal unsafe AecPanel* GetImpObj()
        {
            var ptr = (AecPanel*)this.UnmanagedObject.ToPointer();
            GC.KeepAlive(this);
            return ptr;
        }

        /// <summary>
        /// The node members forward the name or key together with the native pointer to
        /// NativeWrapper; what a missing or repeated name yields is decided on the native side and
        /// returned unchanged.
        /// </summary>
        public virtual unsafe AecDataNodeMgd AddNode(string name)
        {
            var result = NativeWrapper.global_wo(name, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public virtual unsafe AecDataNodeMgd GetNode(string name)
        {
            var result = NativeWrapper.global_wp(name, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Takes no arguments and returns nothing, so any outcome of the load is visible only
        /// through later reads of the panel.
        /// </summary>
        public virtual unsafe void LoadFromNode()
        {
            NativeWrapper.global_wq(this.GetImpObj());
            GC.KeepAlive(this);
        }

        public virtual unsafe AecDataNodeMgd GetOrCreateNode(string key)
        {
            var result = NativeWrapper.global_wr(key, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public virtual unsafe bool HasNode(string key)
        {
            var result = NativeWrapper.global_ws(key, this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }


        /// <summary>
        /// Only a null polyline throws; a native rejection comes back as false from global_ant
        /// rather than as an exception.
        /// </summary>
        public unsafe bool SetOuterLoopFromPolyline(Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
        {
            if (polyline == null)
                throw new ArgumentNullException(nameof(polyline), "多段线对象不能为null");

            AcDbPolyline* pLine = (AcDbPolyline*)polyline.UnmanagedObject.ToPointer();
            bool result = NativeWrapper.global_ant(this.GetImpObj(), pLine);
            GC.KeepAlive(this);
            return result;
        }

        public bool SetOuterLoopFromPointsWithBulges(Autodesk.AutoCAD.Geometry.Point2dCollection points, double[] bulges)
        {
            // All validation happens in TrySetOuterLoopFromPointsWithBulges; this method only maps
            // its BoundarySetResultMgd code to an exception, checking the codes in the order
            // below.
            var rr = TrySetOuterLoopFromPointsWithBulges(points, bulges);
            if (rr == BoundarySetResultMgd.NullInput)
                throw new ArgumentNullException(nameof(points), "点集合不能为null");

            if (rr == BoundarySetResultMgd.EmptyPoints)
                throw new ArgumentException("点集合不能为空", nameof(points));

            if (rr == BoundarySetResultMgd.InvalidPointCount)
            {
                // The message depends on whether any bulge is non-zero: bulges {0.5, 0, 0} select
                // the arc message with a 2-point minimum, while {0, 0.0000005, 0} fall under the
                // 1e-6 tolerance and select the straight-line message with a 3-point minimum.
                if (HasBulge(bulges))
                    throw new ArgumentException("包含圆弧的边界至少需要2个点才能形成有效闭合区域", nameof(points));

                throw new ArgumentException("纯直线的边界至少需要3个点才能形成有效闭合区域", nameof(points));
            }

            // Null-conditional lengths are used because either array may be null when the lengths
            // disagree; a null array is reported as length 0.
            if (rr == BoundarySetResultMgd.BulgeCountMismatch)
                throw new ArgumentException(
                    $"凸度数组长度({bulges?.Length ?? 0})必须与点数组长度({points?.Count ?? 0})相匹配",
                    nameof(bulges));

            if (rr == BoundarySetResultMgd.NativeRejected)
                throw new InvalidOperationException("底层拒绝了该轮廓设置，可能由于几何不合法或其它内部错误");

            GC.KeepAlive(this);
            // Success gives true, and any code not mapped above gives false instead of an
            // exception.
            return rr == BoundarySetResultMgd.Success;
        }

        public unsafe int GetOuterLoopPointCount()
        {
            var result = NativeWrapper.global_anm(this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        /// <summary>
        /// Only negative indexes are rejected here; an index past the last loop is passed to
        /// global_amy unchanged, and its result is discarded because the method returns void.
        /// </summary>
        public unsafe void SetLoopFromPolylineAt(int nIndex, Autodesk.AutoCAD.DatabaseServices.Polyline polyline)
        {
            if (polyline == null)
                throw new ArgumentNullException(nameof(polyline), "多段线对象不能为null");

            if (nIndex < 0)
                throw new ArgumentOutOfRangeException(nameof(nIndex), nIndex, "轮廓索引不能为负数");

            AcDbPolyline* pLine = (AcDbPolyline*)polyline.UnmanagedObject.ToPointer();
            // Guards against a polyline wrapper whose native object is absent, which would
            // otherwise reach native code as a null pointer.
            if (pLine == null)
                throw new InvalidOperationException("无法获取多段线的原生对象指针");

            NativeWrapper.global_amy(this.GetImpObj(), nIndex, pLine);
            GC.KeepAlive(this);
        }

        public void SetLoopFromPointsWithBulgesAt(int nIndex, Autodesk.AutoCAD.Geometry.Point2dCollection points, double[] bulges)
        {
            // Uses the same result-to-exception mapping as the outer-loop setter, plus
            // InvalidIndex for a negative index.
            var rr = TrySetLoopFromPointsWithBulgesAt(nIndex, points, bulges);
            if (rr == BoundarySetResultMgd.NullInput)
                throw new ArgumentNullException(nameof(points), "点集合不能为null");

            if (rr == BoundarySetResultMgd.EmptyPoints)
                throw new ArgumentException("点集合不能为空", nameof(points));

            if (rr == BoundarySetResultMgd.InvalidIndex)
                throw new ArgumentOutOfRangeException(nameof(nIndex), nIndex, "轮廓索引不能为负数");

            if (rr == BoundarySetResultMgd.InvalidPointCount)
            {
                if (HasBulge(bulges))
                    throw new ArgumentException("包含圆弧的轮廓至少需要2个点才能形成有效闭合区域", nameof(points));

                throw new ArgumentException("纯直线的轮廓至少需要3个点才能形成有效闭合区域", nameof(points));
            }

            if (rr == BoundarySetResultMgd.BulgeCountMismatch)
                throw new ArgumentException(
                    $"凸度数组长度({bulges?.Length ?? 0})必须与点数组长度({points?.Count ?? 0})相匹配",
                    nameof(bulges));

            if (rr == BoundarySetResultMgd.NativeRejected)
                throw new InvalidOperationException("底层拒绝了该轮廓设置，可能由于几何不合法或其它内部错误");

            // Success and any code not mapped above both return silently, so callers cannot tell
            // them apart.
            GC.KeepAlive(this);
        }

        public unsafe int GetLoopCount()
        {
            var result = NativeWrapper.global_amr(this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public unsafe int GetLoopPointCountAt(int nIndex)
        {
            // nIndex is passed without any range check; the native side decides what an
            // out-of-range index returns.
            var result = NativeWrapper.global_amt(this.GetImpObj(), nIndex);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe void ClearInnerLoops()
        {
            NativeWrapper.global_amv(this.GetImpObj());
            GC.KeepAlive(this);
        }

        public unsafe bool ValidateAndNormalizeOuterLoopGeometry(
            [MarshalAs(UnmanagedType.U1)] bool flushCaches)
        {
            // flushCaches is forwarded as given; the parameterless overload below always passes
            // true.
            var result = NativeWrapper.global_amu(this.GetImpObj(), flushCaches);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool ValidateAndNormalizeOuterLoopGeometry()
        {
            var result = NativeWrapper.global_amu(this.GetImpObj(), true);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool HasTextLabel(TextLabelType type)
        {
            // The managed enum is converted to the native enum through its integer value, so the
            // members of TextLabelType must keep the same numbers as the native
            // DbxPanel.TextLabelType.
            var result = NativeWrapper.global_ane(this.GetImpObj(), (DbxPanel.TextLabelType)(int)type);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool RemoveTextLabel(TextLabelType type)
        {
            var result = NativeWrapper.global_anc(this.GetImpObj(), (DbxPanel.TextLabelType)(int)type);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool SetTextDirectionMode(TextLabelType type, TextDirectionMode mode)
        {
            // Both the label type and the direction mode are cast by integer value, so both
            // managed enums must match their native counterparts number for number.
            var result = NativeWrapper.global_aln(
                this.GetImpObj(),
                (DbxPanel.TextLabelType)(int)type,
                (DbxPanel.TextDirectionMode)(int)mode);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool SetTextFixedAngle(TextLabelType type, double radians)
        {
            // The angle is passed through unchanged, in radians.
            var result = NativeWrapper.global_all(
                this.GetImpObj(),
                (DbxPanel.TextLabelType)(int)type,
                radians);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe Autodesk.AutoCAD.DatabaseServices.DBText CreateDbTextByType(TextLabelType type)
        {
            AcDbText* rawText = NativeWrapper.global_alp(
                this.GetImpObj(),
                (DbxPanel.TextLabelType)(int)type);

            // A null native result becomes a null return, so callers must check before use.
            if (rawText == null)
            {
                GC.KeepAlive(this);
                return null;
            }

            IntPtr ptr = new IntPtr((void*)rawText);
            // The wrapper is created with autoDelete true, so the returned DBText owns the native
            // text and the caller must dispose it to free it.
            var dbText = (Autodesk.AutoCAD.DatabaseServices.DBText)Autodesk.AutoCAD.Runtime.RXObject.Create(ptr, true);
            GC.KeepAlive(this);
            return dbText;
        }

        public unsafe bool SetTextLabelFromDbText(TextLabelType type, Autodesk.AutoCAD.DatabaseServices.DBText dbText)
        {
            if (dbText == null) throw new ArgumentNullException(nameof(dbText), "DBText对象不能为null");

            // The label is set from the DBText's native pointer; the managed DBText stays owned by
            // the caller.
            AcDbText* rawText = (AcDbText*)dbText.UnmanagedObject.ToPointer();
            bool result = NativeWrapper.global_alo(
                this.GetImpObj(),
                (DbxPanel.TextLabelType)(int)type,
                rawText);

            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool SetGeomLengthAndFlush(
            double length,
            [MarshalAs(UnmanagedType.U1)] bool keepNumbering)
        {
            // keepNumbering is forwarded as given; the boolean result reports whether the native
            // side accepted the length.
            var result = NativeWrapper.global_amo(this.GetImpObj(), length, keepNumbering);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double GetGeomLength()
        {
            var result = NativeWrapper.global_amn(this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public unsafe bool SetGeomWidthAndFlush(
            double width,
            [MarshalAs(UnmanagedType.U1)] bool keepNumbering)
        {
            // The width path mirrors the length path, with the same keepNumbering flag and a
            // boolean result.
            var result = NativeWrapper.global_amm(this.GetImpObj(), width, keepNumbering);
            GC.KeepAlive(this);
            return result;
        }

        public unsafe double GetGeomWidth()
        {
            var result = NativeWrapper.global_aml(this.GetImpObj());
            GC.KeepAlive(this);
            return result;
        }

        public unsafe RoofGeometryStatusMgd SetActualLengthAndFlush(
            double length,
            [MarshalAs(UnmanagedType.U1)] bool keepNumbering)
        {
            var result = NativeWrapper.global_amj(this.GetImpObj(), length, keepNumbering);
            GC.KeepAlive(this);
            // The native status is an integer cast to RoofGeometryStatusMgd, so the managed enum
            // must keep the native numbering; an unknown value still casts and is not rejected.
            return (RoofGeometryStatusMgd)(int)result;
        }

        public unsafe RoofGeometryStatusMgd SetActualWidthAndFlush(
            double width,
            [MarshalAs(UnmanagedType.U1)] bool keepNumbering)
        {
            var result = NativeWrapper.global_ami(this.GetImpObj(), width, keepNumbering);
            GC.KeepAlive(this);
            return (RoofGeometryStatusMgd)(int)result;
        }

        public unsafe RoofGeometryStatusMgd ConfirmRoofDimensionsReview()
        {
            // Returns the native status for the confirmation, using the same integer cast as the
            // size setters.
            var result = NativeWrapper.global_amg(this.GetImpObj());
            GC.KeepAlive(this);
            return (RoofGeometryStatusMgd)(int)result;
        }

        public unsafe string PanelBasicInfoJsonStr
        {
            get
            {
                // new string copies UTF-16 characters up to the terminating null into a managed
                // string, so the result does not depend on the native buffer afterwards.
                char* ptr = NativeWrapper.global_ame(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                // StringToHGlobalUni makes a null-terminated UTF-16 copy in unmanaged memory, and
                // the finally block frees it even if the native call throws; the buffer is
                // therefore valid only for the duration of global_amd.
                IntPtr unmanagedPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    NativeWrapper.global_amd(this.GetImpObj(), (char*)unmanagedPtr.ToPointer());
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string NumberingAndEncodingInfoJsonStr
        {
            get
            {
                char* ptr = NativeWrapper.global_amc(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                // Uses the same allocate, call, free-in-finally pattern as PanelBasicInfoJsonStr,
                // with the string handed to global_amb.
                IntPtr unmanagedPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    NativeWrapper.global_amb(this.GetImpObj(), (char*)unmanagedPtr.ToPointer());
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string HatchPatternInfoJsonStr
        {
            get
            {
                char* ptr = NativeWrapper.global_ama(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                // Uses the same allocate, call, free-in-finally pattern, with the string handed to
                // global_alz.
                IntPtr unmanagedPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    NativeWrapper.global_alz(this.GetImpObj(), (char*)unmanagedPtr.ToPointer());
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPtr);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string PanelMergeInfoJsonStr
        {
            get
            {
                char* ptr = NativeWrapper.global_aly(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
            set
            {
                // Uses the same allocate, call, free-in-finally pattern, with the string handed to
                // global_alx.
                IntPtr unmanagedPtr = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                try
                {
                    NativeWrapper.global_alx(this.GetImpObj(), (char*)unmanagedPtr.ToPointer());
                }
                finally
                {
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(unmanagedPtr);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// Read-only: the shape JSON can be fetched but not set through this wrapper.
        /// </summary>
        public unsafe string PanelShapeInfoJsonStr
        {
            get
            {
                char* ptr = NativeWrapper.global_alw(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
        }

        /// <summary>
        /// Read-only, like PanelShapeInfoJsonStr.
        /// </summary>
        public unsafe string PanelAccessoryInfoJsonStr
        {
            get
            {
                char* ptr = NativeWrapper.global_alu(this.GetImpObj());
                GC.KeepAlive(this);
                return new string(ptr);
            }
        }

        public unsafe void FlushGraphicSubEntities(
            [MarshalAs(UnmanagedType.U1)] bool resetTextPosition)
        {
            // resetTextPosition is forwarded to global_als unchanged.
            NativeWrapper.global_als(this.GetImpObj(), resetTextPosition);
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Static, with no panel pointer, so reading or setting it affects state shared by every
        /// panel rather than one instance.
        /// </summary>
        public static bool TemporaryTextLabelVisibleOverride
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get => NativeWrapper.global_alk();
            [param: MarshalAs(UnmanagedType.U1)]
            set => NativeWrapper.global_alj(value);
        }

        /// <summary>
        /// Static and parameterless; it clears the shared hidden-panel list for all panels, not
        /// just one.
        /// </summary>
        public static void ClearTemporaryHiddenPanelIds()
        {
            NativeWrapper.global_alh();
        }



        /// <summary>
        /// Treats a null array as having no bulge; otherwise it returns true on the first bulge
        /// whose magnitude exceeds 1e-6, so -0.3 counts as an arc while 1e-7 counts as a straight
        /// edge.
        /// </summary>
        private static bool HasBulge(double[] bulges)
        {
            if (bulges == null) return false;
            for (int i = 0; i < bulges.Length; i++)
            {
                if (Math.Abs(bulges[i]) > 1e-6)
                    return true;
            }
            return false;
        }
    }
}
