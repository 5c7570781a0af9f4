/*
 * Distinguishes unknown colors, explicit colors and colors that follow the background.
 */
namespace DwgPreview.AlbeDor
{
    internal enum CadColorKind { Unknown, Explicit, ByBackground }
}
