// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.Runtime (not the real library):
// the wrapper base classes, runtime classes, command attributes and the host's error type.
using System;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Base of every object the host hands out; here it wraps no native object.</summary>
    public abstract class DisposableWrapper : MarshalByRefObject, IDisposable
    {
        IntPtr _unmanaged;

        static long _nextPointer = 0x10000;

        /// <summary>The stand-in has no native objects: each wrapper gets a unique, non-zero stand-in pointer,
        /// so comparing UnmanagedObject tells two wrappers apart as it does in the host.</summary>
        protected DisposableWrapper()
        {
            _unmanaged = NewPointer();
        }

        internal static IntPtr NewPointer() => new IntPtr(System.Threading.Interlocked.Add(ref _nextPointer, 16));

        /// <summary>
        /// The autoDelete argument is ignored in this stub. AutoCAD keeps it as the wrapper's
        /// AutoDelete setting and, on dispose, deletes the native object only when it is set.
        /// </summary>
        protected DisposableWrapper(IntPtr unmanagedPointer, bool autoDelete)
        {
            _unmanaged = unmanagedPointer;
        }

        public IntPtr UnmanagedObject => _unmanaged;
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            DeleteUnmanagedObject();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This stub has an empty body that frees nothing. In AutoCAD, each wrapper class supplies
        /// this step so that disposing it releases its native object.
        /// </summary>
        protected virtual void DeleteUnmanagedObject() { }

        protected internal void SetUnmanagedObject(IntPtr value) { _unmanaged = value; }

        internal void Revive() { IsDisposed = false; }
    }

    /// <summary>Runtime class of a wrapped object, worked out from its .NET type.</summary>
    public sealed class RXClass : RXObject
    {
        static readonly Dictionary<Type, RXClass> Classes = new Dictionary<Type, RXClass>();
        static readonly Dictionary<string, string> DxfNames = new Dictionary<string, string>
        {
            ["Polyline"] = "LWPOLYLINE", ["Polyline2d"] = "POLYLINE", ["Polyline3d"] = "POLYLINE",
            ["BlockReference"] = "INSERT", ["DBText"] = "TEXT", ["AttributeReference"] = "ATTRIB",
            ["AttributeDefinition"] = "ATTDEF", ["DBPoint"] = "POINT", ["MText"] = "MTEXT",
            ["BlockTableRecord"] = "BLOCK_RECORD", ["LayerTableRecord"] = "LAYER",
            ["TextStyleTableRecord"] = "STYLE", ["DimStyleTableRecord"] = "DIMSTYLE",
            ["LinetypeTableRecord"] = "LTYPE", ["RegAppTableRecord"] = "APPID", ["ViewTableRecord"] = "VIEW",
            ["DBDictionary"] = "DICTIONARY", ["Xrecord"] = "XRECORD", ["RotatedDimension"] = "DIMENSION",
            ["AlignedDimension"] = "DIMENSION", ["RadialDimension"] = "DIMENSION", ["DiametricDimension"] = "DIMENSION",
            ["RasterImage"] = "IMAGE", ["Solid3d"] = "3DSOLID", ["Face"] = "3DFACE", ["MInsertBlock"] = "INSERT",
        };

        static readonly Dictionary<string, string> ClassNames = new Dictionary<string, string>
        {
            ["DBText"] = "AcDbText", ["DBPoint"] = "AcDbPoint", ["DBDictionary"] = "AcDbDictionary", ["DBObject"] = "AcDbObject",
            ["Polyline2d"] = "AcDb2dPolyline", ["Polyline3d"] = "AcDb3dPolyline", ["Solid3d"] = "AcDb3dSolid",
            ["Vertex2d"] = "AcDb2dVertex", ["PolylineVertex3d"] = "AcDb3dPolylineVertex",
        };

        readonly Type _type;

        RXClass(Type type)
        {
            _type = type;
            Name = type.Namespace != null && type.Namespace.StartsWith("Autodesk.AutoCAD", StringComparison.Ordinal)
                ? ClassNames.TryGetValue(type.Name, out var known) ? known : "AcDb" + type.Name
                : type.GetCustomAttributes(typeof(WrapperAttribute), false) is WrapperAttribute[] w && w.Length != 0 ? w[0].WrappedClass : type.Name;
            DxfName = DxfNames.TryGetValue(type.Name, out var dxf) ? dxf :
                Name.StartsWith("AcDb", StringComparison.Ordinal) ? Name.Substring(4).ToUpperInvariant() : Name.ToUpperInvariant();
        }

        public string Name { get; }
        public string DxfName { get; }

        public bool IsDerivedFrom(RXClass other) => other != null && (other._type == _type || _type.IsSubclassOf(other._type));

        internal static RXClass Get(Type type)
        {
            if (type == null) return null;
            lock (Classes)
            {
                if (!Classes.TryGetValue(type, out var value)) Classes[type] = value = new RXClass(type);
                return value;
            }
        }

        public override string ToString() => Name;
    }

    public abstract class RXObject : DisposableWrapper, ICloneable
    {
        protected RXObject() { }
        protected RXObject(IntPtr unmanagedPointer, bool autoDelete) : base(unmanagedPointer, autoDelete) { }

        public static RXClass GetClass(Type type) => RXClass.Get(type);

        public RXClass GetRXClass() => RXClass.Get(GetType());

        /// <summary>The host would wrap a native pointer; the stand-in has none.</summary>
        public static RXObject Create(IntPtr unmanagedPointer, bool autoDelete) =>
            throw new NotSupportedException("Wrapping native objects is not in the stand-in.");

        public virtual object Clone()
        {
            var copy = (RXObject)MemberwiseClone();
            copy.SetUnmanagedObject(NewPointer());
            return copy;
        }
    }

    public enum ErrorStatus
    {
        OK = 0,
        NotApplicable = 3,
        InvalidInput = 4,
        InvalidIndex = 7,
        NullObjectId = 5,
        KeyNotFound = 13,
        WasErased = 83,
        InvalidOpenState = 85,
        FileNotFound = 80,
        WrongObjectType = 29,
        NoActiveTransactions = 116,
        WrongDatabase = 118,
        WrongApplication = 310,
        UserBreak = 311,
        NotInDatabase = 320,
        DuplicateRecordName = 151,
        BadDxfSequence = 152,
        NoDatabase = 117,
        InvalidExtents = 140,
    }

    /// <summary>The host's exception, carrying an <see cref="ErrorStatus"/>.</summary>
    [Serializable]
    public class Exception : System.Exception
    {
        public Exception() : this(ErrorStatus.NotApplicable) { }
        public Exception(ErrorStatus errorStatus) : base(errorStatus.ToString()) { ErrorStatus = errorStatus; }
        public Exception(ErrorStatus errorStatus, string message) : base(message) { ErrorStatus = errorStatus; }
        public ErrorStatus ErrorStatus { get; }
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        Session = 2097152,
        NoHistory = 8388608,
        NoUndoMarker = 16777216,
        NoBlockEditor = 33554432,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(null, globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string groupName, string globalName) : this(groupName, globalName, CommandFlags.Modal) { }

        public CommandMethodAttribute(string groupName, string globalName, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            Flags = flags;
        }

        public string GroupName { get; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    /// <summary>Marks a managed wrapper of a native class (the stand-in records the name only).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WrapperAttribute : Attribute
    {
        public WrapperAttribute(string wrappedClass) { WrappedClass = wrappedClass; }
        public string WrappedClass { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Lists the modules the host has loaded; here the assemblies of the current domain.</summary>
    public sealed class DynamicLinker
    {
        internal DynamicLinker() { }

        /// <summary>
        /// AutoCAD reports the ObjectARX modules loaded into the host. This stub returns the file
        /// paths of non-dynamic .NET assemblies and skips any assembly whose Location throws
        /// NotSupportedException.
        /// </summary>
        public string[] GetLoadedModules()
        {
            var names = new List<string>();
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                try { names.Add(assembly.Location); } catch (NotSupportedException) { }
            }
            return names.ToArray();
        }
    }

    public static class SystemObjects
    {
        public static DynamicLinker DynamicLinker { get; } = new DynamicLinker();
    }
}
