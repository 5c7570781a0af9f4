/*
 * Declares native C++ classes from the ATL, C runtime, DbxPanel and std namespaces as empty
 * managed value types whose only content is a fixed byte size. Managed code can allocate, copy or
 * point to objects of those native types without access to their members. Each Size value must
 * equal the native object's size, because these types have no fields and their size comes from the
 * layout alone.
 */
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using N = SoldaTor.CAD.AecEntity;

/// <summary>
/// NativeHandleBlock and NativeSlotBlock share the same 8-byte layout but remain distinct types, so
/// one cannot be passed where the other is expected.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[System.Runtime.CompilerServices.NativeCppClass]
internal unsafe struct NativeHandleBlock { }

[StructLayout(LayoutKind.Sequential, Size = 8)]
[System.Runtime.CompilerServices.NativeCppClass]
internal unsafe struct NativeSlotBlock { }

namespace ATL
{
    /// <summary>
    /// With no fields declared, the structs can only be moved or addressed as whole blocks of the
    /// stated number of bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 96)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct CAtlBaseModule { }
    [StructLayout(LayoutKind.Sequential, Size = 72)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct CAtlComModule { }
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct _ATL_OBJMAP_ENTRY110 { }
}

namespace CrtImplementationDetails
{
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct LanguageSupport { }
}

namespace DbxPanel
{
    [StructLayout(LayoutKind.Sequential, Size = 160)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct TextLabel { }
    [StructLayout(LayoutKind.Sequential, Size = 120)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct TextLabelData { }
    [StructLayout(LayoutKind.Sequential, Size = 56)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct RoofGeometryInput { }
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct PanelActualDimensions { }
}

namespace std
{
    /// <summary>
    /// UnsafeValueType marks this 32-byte record as holding a native buffer that could be overrun;
    /// none of the other records here carry it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [System.Runtime.CompilerServices.NativeCppClass]
    [System.Runtime.CompilerServices.UnsafeValueType]
    internal unsafe struct NativeRecord32 { }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct exception { }  // C++ std::exception stack object

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct NativeRecord24A { }

    [StructLayout(LayoutKind.Sequential, Size = 24)]
    [System.Runtime.CompilerServices.NativeCppClass]
    internal unsafe struct NativeRecord24B { }
}
