/*
 * Window exposing settable Major, SubCategory and Name strings.
 */
namespace AlbeDor.Runtime
{
    public interface IEquipmentWindow:IWindow
    {
        string Major { get; set; }
        string SubCategory { get; set; }
        string Name { get; set; }
    }
}
