// Stand-in for the native side of FsAecBase.dbx / ObjectARX that FsAecBaseMgd (037) wraps: the opaque
// native classes and enums its C++/CLI wrappers point at. Only their names matter to the managed side;
// no fields are read. Compiled into 037 (the wrappers name them unqualified).
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#pragma warning disable CS0169, CS0649, IDE1006
[NativeCppClass] internal struct AcDbEntity { }
[NativeCppClass] internal struct AcDbCircle { }
[NativeCppClass] internal struct AcDbPolyline { }
[NativeCppClass] internal struct AcDbSpline { }
[NativeCppClass] internal struct AcDbText { }
[NativeCppClass] internal struct AcDbDoubleClickEdit { }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8)] internal struct AcDbObjectId { }
[NativeCppClass] internal struct AcGePlane { }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 16)] internal struct AcGePoint2d { }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 24)] internal struct AcGePoint3d { }
[NativeCppClass] internal struct AcGiViewportDraw { }
[NativeCppClass] internal struct AcMgObjectFactoryBase { }
[NativeCppClass] internal struct AcRxObject { }
[NativeCppClass] internal struct AcRxDbxApp { }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 48)] internal struct AcString { }
[NativeCppClass] internal struct FsAecBaseMgdApp { }
[NativeCppClass] internal struct FsDoubleClick { }
[NativeCppClass, StructLayout(LayoutKind.Sequential, Size = 8192)] internal struct NativeLongBlock8K { }
[NativeCppClass] internal struct DataNode { }
[NativeCppClass] internal struct AecPanel { }
[NativeCppClass] internal struct AecDivisionLine { }
[NativeCppClass] internal struct AecOverlapLine { }
[NativeCppClass] internal struct AecShouBianLine { }
[NativeCppClass] internal struct AecStructuralLine { }
[NativeCppClass] internal struct AecSteelMember { }
[NativeCppClass] internal struct AecPolyOpening { }
[NativeCppClass] internal struct AecCircleOpening { }
[NativeCppClass] internal struct AecLayoutBoundary { }

[NativeCppClass]
internal struct AecRectOpening
{
    internal enum AnchorPosType { eLeftTop, eLeftMid, eLeftBottom, eMidTop, eMidCenter, eMidBottom, eRightTop, eRightMid, eRightBottom }
}

[NativeCppClass]
internal struct AcGiDrawable
{
    internal enum DrawableType { kGeometry = 0 }
}

internal struct AcRx
{
    internal enum AppRetCode { kRetOK = 0, kRetError = 3 }
}

internal struct Acad
{
    internal enum ErrorStatus { eOk = 0, eNotApplicable = 3, eInvalidInput = 5 }
}

internal struct AcDb
{
    internal enum Planarity { kNonPlanar = 0, kPlanar = 1, kLinear = 2 }
}

/// <summary>Native draw option bit masks; the wrappers pass them on as given.</summary>
internal enum DrawOptions : uint { None = 0 }
internal enum OverlapDrawOptions : uint { None = 0 }
internal enum OverlapDirection { Left = 0, Right = 1 }

/// <summary>CRT start-up bookkeeping of a mixed-mode module.</summary>
internal enum Progress { NotStarted = 0, Started = 1, Finished = 2 }
internal enum __scrt_native_startup_state { uninitialized = 0, initializing = 1, initialized = 2 }
internal sealed class ThisModule { }

namespace DbxPanel
{
    internal enum TextLabelType
    {
        Number = 0, GeomLength = 1, StandardWidth = 2, Specification = 3, GeomLengthAndWidth = 4, UniqueNum = 5,
        ShapeType = 6, Tag = 7, Remark = 8, Color = 9, GuiBingWidth = 10, RelatedEntityStatus = 11, GuiBingLength = 12,
        Slope = 13, Custom = 100
    }

    internal enum TextDirectionMode { AutoAlongLength = 0, AutoAlongWidth = 1, FixedAngle = 2 }
}

namespace SoldaTor.CAD.AecEntity
{
    // Native enums that the wrappers name unqualified; nested so they stay out of the callers' namespaces.
    public partial class AecShouBianLineMgd
    {
        internal enum ShouBianDrawOptions : uint { None = 0 }
    }

    public partial class AecStructuralLineMgd
    {
        internal enum StructuralDrawOptions : uint { None = 0 }
        internal enum StructuralMemberType { }
    }

    public partial class AecSteelMemberMgd
    {
        internal enum SteelMemberKind { Beam = 0, Column = 1 }
        internal enum SteelMemberDisplayOptions : uint { None = 0 }
    }
}
