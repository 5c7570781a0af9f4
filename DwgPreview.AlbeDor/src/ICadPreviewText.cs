/*
 * Lets preview text carry a source font key and a saved baseline position.
 */
using AlbeDor.Core.Text;
using AlbeDor.MathLib;

namespace DwgPreview.AlbeDor
{
    internal interface ICadPreviewText
    {
        string SourceFontKey { get; set; }
        Vector2 SavedBaseline { get; set; }
    }
}
