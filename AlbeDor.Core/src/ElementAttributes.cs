using System;

namespace AlbeDor.Core
{
    /// <summary>Ties an element property to its property number (PN_ id) for SetProps/GetProp.</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PropertyDataAttribute : Attribute
    {
        public int PropertyIndex { get; set; }
    }

    /// <summary>Names the element type (a BuiltinElementType field) an element class stands in for.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class ElementProxyAttribute : Attribute
    {
        public string ElementTypeName { get; }

        public ElementProxyAttribute(string elementTypeName)
        {
            ElementTypeName = elementTypeName;
        }
    }

    /// <summary>Display name of a property.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class DisplayAttribute : Attribute
    {
        public string Name { get; }

        public DisplayAttribute(string name)
        {
            Name = name;
        }
    }
}
