/*
 * Chooses between Automatic and Batch commit of property edits.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public enum PropertyCommitMode
    {
        Automatic,
        Batch,
    }
}
