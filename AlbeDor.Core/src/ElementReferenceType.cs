/*
 * Enumerates how one element references another, from none through linear, surface, foreign,
 * instance, cut-edge, mesh and sub-element references, each with a fixed integer value.
 */
using AlbeDor.MathLib;
using System.Runtime;
using System.Runtime.Remoting.Contexts;

namespace AlbeDor.Core
{
    //元素引用关系
    public enum ElementReferenceType
    {
        REFERENCE_TYPE_NONE = 0,
        REFERENCE_TYPE_LINEAR = 1,
        REFERENCE_TYPE_SURFACE = 2,
        REFERENCE_TYPE_FOREIGN = 3,
        REFERENCE_TYPE_INSTANCE = 4,
        REFERENCE_TYPE_CUT_EDGE = 5,
        REFERENCE_TYPE_MESH = 6,
        REFERENCE_TYPE_SUBELEMENT = 7 //元素的子件（构件里手动添加的几何引用元素）
    }
}
