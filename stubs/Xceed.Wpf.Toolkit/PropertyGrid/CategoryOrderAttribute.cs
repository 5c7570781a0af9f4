// Stand-in for the CategoryOrderAttribute of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit
// holds (the toolkit is not served): the position of a category in a categorized property grid.
using System;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Attributes;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class CategoryOrderAttribute : Attribute
{
    public CategoryOrderAttribute(string name, int order)
    {
        Name = name;
        Order = order;
    }

    public string Name { get; }

    public int Order { get; }

    /// <summary>Distinct per category, so TypeDescriptor keeps every instance.</summary>
    public override object TypeId => Name;
}
