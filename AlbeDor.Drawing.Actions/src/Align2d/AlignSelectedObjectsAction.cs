/*
 * Enums and an interface for 2D alignment: where a picked reference lives (direct, inside a group,
 * block, xref or other container, or on a component part), what editing a target permits, and the
 * kind of geometry picked.
 */
using AlbeDor.Core.Align;

namespace AlbeDor.Drawing.Actions.Align2d
{
    public enum AlignReferenceScope2d
    {
        DirectElement,
        GroupMember,
        BlockRefMember,
        XrefMember,
        OtherContainerRefMember,
        ComponentBaseCurve,
        ComponentShape,
        ComponentInsertionPoint
    }

    public enum AlignEditableRole
    {
        ReferenceOnly,
        EditableTarget,
        EditableContainerRefInstance,
        RequiresEditContext,
        EditableGroupOnly
    }

    /// <summary>
    /// CanExecute returns a bool and hands back an AlignDiagnostic through its out parameter, while
    /// Execute returns an AlignExecutionResult2d.
    /// </summary>
    internal interface IElementAlignReaction
    {
        bool CanExecute(AlignOperation2d operation, AlignPickRef2d target, out AlignDiagnostic diagnostic);
        AlignExecutionResult2d Execute(AlignOperation2d operation, AlignPickRef2d target);
    }

    public enum AlignRefKind2d
    {
        Point,
        Endpoint,
        Midpoint,
        CenterPoint,
        Line,
        SegmentLine
    }
}
