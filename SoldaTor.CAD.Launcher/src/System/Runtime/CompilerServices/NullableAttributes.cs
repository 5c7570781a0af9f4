/*
 * Declares, inside this assembly, the attribute types that C# looks up by full name for nullable
 * annotations, ref-safety rules, extension members, params collections and ref readonly
 * parameters. This lets those features be used on a framework whose class library does not ship
 * the types. Each type only stores what its constructor receives.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

#nullable enable

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Class
        | AttributeTargets.Property
        | AttributeTargets.Field
        | AttributeTargets.Event
        | AttributeTargets.Parameter
        | AttributeTargets.ReturnValue
        | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        /// <summary>
        /// Holds one flag for the whole type, or one flag per type position in the annotated
        /// signature, in order.
        /// </summary>
        public readonly byte[] NullableFlags;

        /// <summary>
        /// Wraps the single flag in a one-element array, so readers always see the same array
        /// shape.
        /// </summary>
        public NullableAttribute(byte flag) { NullableFlags = new byte[] { flag }; }

        public NullableAttribute(byte[] flags) { NullableFlags = flags; }
    }

    [AttributeUsage(AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Method
        | AttributeTargets.Interface
        | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        /// <summary>
        /// Gives the default for members in the annotated scope that carry no NullableAttribute of
        /// their own.
        /// </summary>
        public readonly byte Flag;

        public NullableContextAttribute(byte flag) { Flag = flag; }
    }

    [AttributeUsage(AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Stored as given and applied to the whole module.
        /// </summary>
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { Version = version; }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    [AttributeUsage(AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Enum
        | AttributeTargets.Method
        | AttributeTargets.Property
        | AttributeTargets.Field
        | AttributeTargets.Event
        | AttributeTargets.Interface
        | AttributeTargets.Delegate,
        Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ExtensionMarkerAttribute : Attribute
    {
        /// <summary>
        /// Stores the string passed to the constructor, unchanged.
        /// </summary>
        public string Name { get; }

        public ExtensionMarkerAttribute(string name) { Name = name; }
    }

    /// <summary>
    /// Marks a params parameter whose type is a collection other than an array.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter,
        Inherited = true,
        AllowMultiple = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ParamCollectionAttribute : Attribute { }

    /// <summary>
    /// Marks a parameter declared ref readonly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [ExcludeFromCodeCoverage]
    internal sealed class RequiresLocationAttribute : Attribute { }
}
