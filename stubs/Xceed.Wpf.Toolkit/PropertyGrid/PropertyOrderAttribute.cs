// Stand-in for the PropertyOrderAttribute of the Extended WPF Toolkit copy that Alrato.UI.Wpf.Toolkit
// holds (the toolkit is not served): the position of a property within its category.
using System;

namespace Alrato.UI.Wpf.Toolkit.PropertyGrid.Attributes;

[AttributeUsage(AttributeTargets.Property)]
public class PropertyOrderAttribute(int order) : Attribute
{
    public int Order { get; } = order;
}
