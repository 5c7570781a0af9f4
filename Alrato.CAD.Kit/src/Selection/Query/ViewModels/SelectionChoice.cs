namespace Alrato.CAD.Kit.Selection.Query.ViewModels;

/// <summary>A value offered in a list with the label shown for it.</summary>
public sealed record SelectionChoice<T>(T Value, string Label)
{
    public override string ToString() => Label;
}
