/*
 * Single-method hook, AfterSave, in the property item namespace.
 */
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem
{
    public interface IAfterSave
    {
        void AfterSave();
    }
}
