/*
 * Wraps a native rectangular-opening entity as a managed Curve, in the same way as the
 * division-line wrapper. Each member takes the native pointer from GetImpObj, passes it to a
 * Module1 routine, and then calls GC.KeepAlive so the wrapper stays alive through that call. It
 * offers node access together with the anchor position, width and height of the opening.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;

namespace SoldaTor.CAD.AecEntity
{
    [Autodesk.AutoCAD.Runtime.Wrapper("AecRectOpening")]
    public class AecRectOpeningMgd : Curve, INode
    {
        internal AecRectOpeningMgd(IntPtr unmanagedPointer, bool bAutoDelete)
          : base(unmanagedPointer, bAutoDelete)
        {
        }
        /// <summary>
        /// Returns the native pointer without transferring ownership; callers repeat GC.KeepAlive
        /// after their own native call, because this one only lasts until the method returns.
        /// </summary>
        internal unsafe AecRectOpening* GetImpObj()
        {
            IntPtr unmanagedObject = this.UnmanagedObject;
            void* voidPointer = (void*)unmanagedObject;
            GC.KeepAlive(this);
            return (AecRectOpening*)voidPointer;
        }

        public virtual unsafe AecDataNodeMgd AddNode(string name)
        {
            AecDataNodeMgd ret = Module1.uo(name, GetImpObj());
            GC.KeepAlive(this);
            return ret;
        }

        public virtual unsafe AecDataNodeMgd GetNode(string name)
        {
            AecDataNodeMgd ret = Module1.up(name, GetImpObj());
            GC.KeepAlive(this);
            return ret;
        }

        public virtual unsafe AecDataNodeMgd GetOrCreateNode(string key)
        {
            AecDataNodeMgd rst = Module1.ur(key, GetImpObj());
            GC.KeepAlive(this);
            return rst;
        }

        public virtual unsafe void LoadFromNode()
        {
            Module1.uq(GetImpObj());
            GC.KeepAlive(this);
        }

        public virtual unsafe bool HasNode(string key)
        {
            bool rst = Module1.us(key, GetImpObj());
            GC.KeepAlive(this);
            return rst;
        }

        public unsafe AnchorPosType AnchorPos
        {
            // Converts between the managed AnchorPosType and the native
            // AecRectOpening.AnchorPosType with a plain cast, so the two enums must keep matching
            // underlying values or anchor positions get swapped silently.
            get
            {
                AecRectOpening.AnchorPosType ret = Module1.abs(GetImpObj());
                GC.KeepAlive(this);
                return (AnchorPosType)ret;
            }

            set
            {
                Module1.abr(GetImpObj(), (AecRectOpening.AnchorPosType)value);
                GC.KeepAlive(this);
            }
        }

        public unsafe double Width
        {
            get
            {
                double ret = Module1.abq(GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }

            // The Width and Height setters pass any double through, unlike the division line's
            // Bulge setter, which rejects non-finite values.
            set
            {
                Module1.abp(GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }

        public unsafe double Height
        {
            get
            {
                double ret = Module1.abo(GetImpObj());
                GC.KeepAlive(this);
                return ret;
            }

            set
            {
                Module1.abn(GetImpObj(), value);
                GC.KeepAlive(this);
            }
        }
    }
}
