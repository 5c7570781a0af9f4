/*
 * Marks a property with the editor kind TypedPropertyEditor uses in place of its type-based
 * choice.
 */
using System;
 
namespace Alrato.UI.Wpf.HandyControl.Editors;
 
[AttributeUsage(AttributeTargets.Property)]
public sealed class FsPropertyEditorAttribute : Attribute
{
    public FsPropertyEditorAttribute(FsPropertyEditorKind kind)
    {
        Kind = kind;
    }
 
    public FsPropertyEditorKind Kind { get; }
}
