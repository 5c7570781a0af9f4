/*
 * Allows a commit only when the value changed and has no validation error.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem;

public static class PropertyCommitEligibility
{
    public static bool CanCommit(bool isChanged, bool hasValidationError)
    {
        return isChanged && !hasValidationError;
    }
}
