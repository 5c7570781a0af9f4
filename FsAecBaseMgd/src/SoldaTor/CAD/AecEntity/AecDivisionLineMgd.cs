/*
 * Wraps a native division-line entity as a managed AutoCAD Curve. Each property and method takes
 * the raw native pointer from GetImpObj, passes it to a Module1 routine, and then calls
 * GC.KeepAlive so the wrapper and its native object stay alive until that call returns. Indents,
 * bulge and draw flags are read and written straight through, the layer names are read-only, and
 * JSON text goes in through a temporary unmanaged UTF-16 buffer. Bulge and included angle are
 * converted in both directions on the managed side with bulge = tan(angle/4). The two Create
 * methods return new Polyline wrappers that own their native objects.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Runtime.InteropServices;

namespace SoldaTor.CAD.AecEntity
{
    /// <summary>
    /// The Wrapper attribute ties this class to the native AecDivisionLine class name, so the
    /// AutoCAD runtime can choose this managed type when it wraps a native object of that class.
    /// </summary>
    [Autodesk.AutoCAD.Runtime.Wrapper("AecDivisionLine")]
    public class AecDivisionLineMgd : Curve, INode
    {
        /// <summary>
        /// bAutoDelete is handed to the base wrapper and decides whether disposing this object also
        /// deletes the native entity; the constructor is internal, so code outside this assembly
        /// cannot build instances directly.
        /// </summary>
        internal AecDivisionLineMgd(IntPtr unmanagedPointer, bool bAutoDelete)
          : base(unmanagedPointer, bAutoDelete)
        {
        }
        /// <summary>
        /// Returns the native pointer without taking ownership. The KeepAlive here only lasts until
        /// this method returns, so each caller calls GC.KeepAlive(this) again after its native
        /// call; otherwise the wrapper could be finalized while the native routine still uses the
        /// pointer.
        /// </summary>
        internal unsafe AecDivisionLine* GetImpObj()
        {
            IntPtr unmanagedObject = this.UnmanagedObject;
            void* voidPointer = (void*)unmanagedObject;
            GC.KeepAlive(this);
            return (AecDivisionLine*)voidPointer;
        }

        /// <summary>
        /// 左缩进
        /// </summary>
        public unsafe double IndentLeft
        {
            // Both accessors pass the native pointer straight to Module1 with no range check, so
            // any double, including negative or NaN, reaches the native side.
            get
            {
                double ret = Module1.aef(this.GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }

            set
            {
                Module1.aee(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// 右缩进
        /// </summary>
        public unsafe double IndentRight
        {
            get
            {
                double ret = Module1.aed(this.GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }

            set
            {
                Module1.aec(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// 弓形系数：bulge = tan(弓弧圆心角/4)
        /// 0 表示直线；正数向左侧凸起，负数向右侧凸起
        /// </summary>
        public unsafe double Bulge
        {
            get
            {
                double ret = Module1.aeb(this.GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }

            // Only the Bulge setter validates: NaN and ±Infinity throw before the native pointer
            // is touched, while zero and any finite value, however large, are stored.
            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    throw new ArgumentOutOfRangeException(nameof(value), "Bulge must be a finite number.");
                }

                Module1.aea(this.GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// 用“弓弧圆心角”（弧度）设置 bulge。
        /// 一般情况下：bulge = tan(includedAngleRad / 4)
        /// </summary>
        /// <param name="includedAngleRad">弧度制圆心角（正数向左侧凸起，负数向右侧凸起）</param>
        public void SetBulgeFromIncludedAngle(double includedAngleRad)
        {
            // Example: an included angle of π (a half circle) gives tan(π/4) = 1, π/2 gives
            // tan(π/8) ≈ 0.4142, and a negative angle gives the mirrored negative bulge.
            if (double.IsNaN(includedAngleRad) || double.IsInfinity(includedAngleRad))
            {
                throw new ArgumentOutOfRangeException(nameof(includedAngleRad), "includedAngleRad must be a finite number.");
            }

            double b = Math.Tan(includedAngleRad / 4.0);
            // The computed tangent is checked again and then stored through the Bulge setter,
            // which repeats its own finiteness check.
            if (double.IsNaN(b) || double.IsInfinity(b))
            {
                throw new ArgumentOutOfRangeException(nameof(includedAngleRad), "includedAngleRad results in a non-finite bulge.");
            }

            this.Bulge = b;
        }

        /// <summary>
        /// 计算弓弧圆心角（弧度制）
        /// includedAngle = 4 * atan(bulge)
        /// </summary>
        /// <returns></returns>
        public double GetIncludedAngleRad()
        {
            // Math.Atan returns values in (−π/2, π/2), so the result lies in (−2π, 2π); for
            // example, bulge 1 gives 4·π/4 = π and bulge 0 gives 0. This undoes
            // SetBulgeFromIncludedAngle only for angles inside that open range.
            double ags = Math.Atan(this.Bulge) * 4.0;
            GC.KeepAlive(this);
            return ags;
        }

        /// <summary>
        /// 绘制标志（位掩码）
        /// </summary>
        public unsafe int DrawOptions
        {
            // The native enum is exposed as a plain int bitmask; the setter casts any int back to
            // that enum without checking that its bits are defined flags.
            get
            {
                DrawOptions drawOptions = Module1.adz(this.GetImpObj());
                GC.KeepAlive(this);
                return (int)drawOptions;
            }

            set
            {
                Module1.ady(GetImpObj(), (DrawOptions)value);
                GC.KeepAlive(this);
            }
        }
        /// <summary>
        /// 判断指定绘制选项是否打开
        /// </summary>
        /// <param name="option">DrawOption 枚举中的单个位值</param>
        /// <returns></returns>
        public unsafe bool IsDrawOptionEnabled(int option)
        {
            // option is cast through uint before the enum, so a negative int keeps its bit pattern
            // instead of failing; the bit test itself is done natively.
            bool result = Module1.adx(this.GetImpObj(), (DrawOptions)((uint)option));
            GC.KeepAlive(this);
            return result;
        }

        // 字符串标注图层名
        public unsafe string JieDianTextLayerName
        {
            // new string(char*) copies the native null-terminated text into a managed string, so
            // the returned value does not depend on the native buffer afterwards.
            get
            {
                char* layerNameStr = Module1.adw(GetImpObj());
                GC.KeepAlive(this);
                return new string(layerNameStr);
            }
        }

        public unsafe string JieDianBoundaryLayerName
        {
            get
            {
                char* layerNameStr = Module1.adu(GetImpObj());
                GC.KeepAlive(this);
                return new string(layerNameStr);
            }
        }

        public unsafe string ShouBianTextLayerName
        {
            get
            {
                char* layerNameStr = Module1.ads(GetImpObj());
                GC.KeepAlive(this);
                return new string(layerNameStr);
            }
        }

        public unsafe string ShouBianLineLayerName
        {
            get
            {
                char* layerNameStr = Module1.adq(GetImpObj());
                GC.KeepAlive(this);
                return new string(layerNameStr);
            }
        }

        // 颜色索引
        public unsafe int JieDianTextColorIndex
        {
            // Color indices pass through as plain ints in both directions, with no range check on
            // the managed side.
            get
            {
                int re = Module1.ado(GetImpObj());
                GC.KeepAlive(this);
                return re;
            }
            set
            {
                Module1.adn(GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe int JieDianBoundaryColorIndex
        {
            get
            {
                int re = Module1.adm(GetImpObj());
                GC.KeepAlive(this);
                return re;
            }
            set
            {
                Module1.adl(GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe int ShouBianTextColorIndex
        {
            get
            {
                int re = Module1.adk(GetImpObj());
                GC.KeepAlive(this);
                return re;
            }
            set
            {
                Module1.adj(GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe int ShouBianLineColorIndex
        {
            get
            {
                int re = Module1.adi(GetImpObj());
                GC.KeepAlive(this);
                return re;
            }
            set
            {
                Module1.adh(GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// This and the following node members forward the caller's name or key, together with the
        /// native pointer, to Module1 and return its result unchanged.
        /// </summary>
        public virtual unsafe AecDataNodeMgd AddNode(string name)
        {
            AecDataNodeMgd ret = Module1.vi(name, GetImpObj());
            GC.KeepAlive(this);
            return ret;
        }

        public virtual unsafe AecDataNodeMgd GetNode(string name)
        {
            AecDataNodeMgd ret = Module1.vj(name, GetImpObj());
            GC.KeepAlive(this);
            return ret;
        }

        public virtual unsafe void LoadFromNode()
        {
            Module1.vk(GetImpObj());
            GC.KeepAlive(this);
        }

        public virtual unsafe AecDataNodeMgd GetOrCreateNode(string key)
        {
            AecDataNodeMgd rst = Module1.vl(key, GetImpObj());
            GC.KeepAlive(this);
            return rst;
        }

        public virtual unsafe bool HasNode(string key)
        {
            bool rst = Module1.vm(key, GetImpObj());
            GC.KeepAlive(this);
            return rst;
        }

        public unsafe string NodeBasicInfoJsonStr
        {
            get
            {
                char* jsonStr = Module1.adg(GetImpObj());
                GC.KeepAlive(this);
                return new string(jsonStr);
            }
            // Marshal.StringToHGlobalUni copies the value into a null-terminated UTF-16 buffer,
            // and the finally frees it right after the native call even if that call throws, so
            // the pointer is valid only during the call. A null value yields a zero pointer, which
            // FreeHGlobal accepts.
            set
            {
                IntPtr valueToUnmanaged = Marshal.StringToHGlobalUni(value);
                try
                {
                    var ns = (char*)valueToUnmanaged.ToPointer();
                    Module1.adf(GetImpObj(), ns);
                }
                finally
                {
                    Marshal.FreeHGlobal(valueToUnmanaged);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string ShouBianJsonStr
        {
            get
            {
                char* jsonStr = Module1.ade(GetImpObj());
                GC.KeepAlive(this);
                return new string(jsonStr);
            }
            set
            {
                IntPtr valueToUnmanaged = Marshal.StringToHGlobalUni(value);
                try
                {
                    var ns = (char*)valueToUnmanaged.ToPointer();
                    Module1.adc(GetImpObj(), ns);
                }
                finally
                {
                    Marshal.FreeHGlobal(valueToUnmanaged);
                }
                GC.KeepAlive(this);
            }
        }

        public unsafe string AccessoryJsonStr
        {
            get
            {
                char* jsonStr = Module1.adb(GetImpObj());
                GC.KeepAlive(this);
                return new string(jsonStr);
            }
            set
            {
                IntPtr valueToUnmanaged = Marshal.StringToHGlobalUni(value);
                try
                {
                    var ns = (char*)valueToUnmanaged.ToPointer();
                    Module1.ada(GetImpObj(), ns);
                }
                finally
                {
                    Marshal.FreeHGlobal(valueToUnmanaged);
                }
                GC.KeepAlive(this);
            }
        }

        /// <summary>
        /// 创建中心线多段线（从DLL获取顶点数据并转换为AcDbPolyline实体）
        /// </summary>
        /// <returns>新创建的中心线多段线对象，需要手动添加到数据库或管理</returns>
        public unsafe Polyline CreateCenterPolyline()
        {
            // 创建完整的AcDbPolyline实体（包含所有顶点、凸度和宽度）
            AcDbPolyline* tmp = Module1.acz(GetImpObj());
            // A null native pointer is passed back as null, so callers must check the result;
            // KeepAlive still runs on this early exit.
            if (tmp == null)
            {
                GC.KeepAlive(this);
                return null;
            }
            // 将AcDbPolyline转换为托管对象
            var rx = Autodesk.AutoCAD.Runtime.RXObject.Create((IntPtr)tmp, true);
            var rst = (Polyline)(object)rx;
            GC.KeepAlive(this);
            return rst;
        }

        /// <summary>
        /// 创建边界线多段线（从DLL获取顶点数据并转换为AcDbPolyline实体）
        /// </summary>
        /// <returns>新创建的边界线多段线对象，需要手动添加到数据库或管理</returns>
        public unsafe Polyline CreateBoundaryPolyline()
        {
            // 创建完整的AcDbPolyline实体（包含所有顶点、凸度和宽度）
            AcDbPolyline* tmp = Module1.acy(GetImpObj());
            // Same null handling and ownership as CreateCenterPolyline, using the boundary
            // routine.
            if (tmp == null)
            {
                GC.KeepAlive(this);
                return null;
            }
            // 将AcDbPolyline转换为托管对象
            var rx = Autodesk.AutoCAD.Runtime.RXObject.Create((IntPtr)tmp, true);
            var rst = (Polyline)(object)rx;
            GC.KeepAlive(this);
            return rst;
        }
    }
}
