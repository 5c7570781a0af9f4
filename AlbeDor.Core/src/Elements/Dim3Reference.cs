/*
 * Describes what a 3D dimension points at: an element (a solid or a curve), a reference type and
 * index strings in RefPaths, plus a reference plane built on first use. RefPlane calls GetRefPlane
 * on first access and caches the result until ResetRefPlane clears it. The base GetRefPlane
 * returns a new default WorkPlane, and subclasses can override it.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 尺寸标注参照
    /// </summary>
    public class Dim3Reference
    {
        public List<LcElement> Parents { get; set; }

        public LcElement Element { get; set; }

        public Dim3RefType Type { get; set; }
        /// <summary>
        /// Indices are stored as text, and -1 is what a constructor records for an index the caller
        /// leaves out.
        /// </summary>
        public readonly List<String> RefPaths = new List<String>();

        public Dim3Reference() { }
        public Dim3Reference(LcSolid3d solid, Dim3RefType refType, int refIndex0 = -1, int refIndex1 = -1)
        {
            this.Element = solid;
            this.Type = refType;
            this.RefPaths.Add(refIndex0.ToString());
            this.RefPaths.Add(refIndex1.ToString());
        }
        public Dim3Reference(LcSolid3d solid, Dim3RefType refType, int refIndex0 = -1)
        {
            this.Element = solid;
            this.Type = refType;
            this.RefPaths.Add(refIndex0.ToString());
        }
        public Dim3Reference(LcCurve3d curve, Dim3RefType refType)
        {
            this.Element = curve;
            this.Type = refType;
        }
        public Dim3Reference(LcWorkPlane3d workPlane)
        {
            
        }
        WorkPlane refPlane;
        public void ResetRefPlane()
        {
            refPlane = null;
        }
        public WorkPlane RefPlane
        {
            get
            {
                if (refPlane is null) { refPlane = GetRefPlane(); }
                return refPlane;
            }
        }
        public virtual WorkPlane GetRefPlane()
        {
            return new WorkPlane();
        }
    }

}
