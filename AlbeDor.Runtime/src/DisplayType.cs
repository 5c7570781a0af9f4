/*
 * Two display modes, Embed and Float, with Embed as the zero default.
 */
namespace AlbeDor.Runtime
{
    public enum DisplayType
    {
        Embed,
        Float
    }
}
