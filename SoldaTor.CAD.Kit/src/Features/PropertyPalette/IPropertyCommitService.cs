/*
 * Contract that applies a property edit session and returns its commit result.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette
{
    public interface IPropertyCommitService
    {
        PropertyCommitResult Apply(PropertyEditSession session);
    }
}
