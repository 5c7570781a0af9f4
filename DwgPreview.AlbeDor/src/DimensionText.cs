/*
 * Lays out dimension MText in place. It parses the contents with %%C shown as ∅ and measures
 * fragment widths to choose a box width. It then runs the line layout twice, first with a
 * provisional box at Location and then with the box shifted so that the attachment point lands on
 * Location.
 */
using System;
using System.Linq;
using AlbeDor.Core.Elements;
using AlbeDor.Core.Enums;
using ThreeJs4Net;
using MTextAction = AlbeDor.Drawing.Actions.Action.MTextAction;

namespace DwgPreview.AlbeDor;

internal static class DimensionText
{
    internal static void Prepare(LcMText text, double layoutWidth)
    {
        // NaN, infinite and negative widths are rejected, and a width of zero means the natural
        // width is used.
        if (!PreviewCompatibility.IsFinite(layoutWidth) || layoutWidth < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(layoutWidth), "Dimension text width must be finite and nonnegative.");
        }

        string contents = text.Contents;
        try
        {
            // The symbol replacement affects only the parse, because the finally block restores
            // Contents even if parsing throws.
            text.Contents = PreviewFrameworkExtensions.Replace(contents, "%%C", "∅", StringComparison.OrdinalIgnoreCase);
            text.MTextLines.Clear();
            text.Paragraphs.Clear();
            text.CharCount = 0;
            text.ExplainToFragment();
        }
        finally
        {
            text.Contents = contents;
        }

        text.IsChange = true;
        MTextAction.GetCharsWidth(new LcCanvasGlobal(), text);

        // Fragments are summed until a LineBreak fragment closes the line; the last open line is
        // still held in lineWidth and is only counted in the Math.Max below.
        double lineWidth = 0;
        double widestLine = 0;
        foreach (LcMTextFragment fragment in text.MTextLines.SelectMany(line => line.TextLists))
        {
            if (fragment.LineBreak)
            {
                widestLine = Math.Max(widestLine, lineWidth);
                lineWidth = 0;
            }
            else
            {
                lineWidth += fragment.Width;
            }
        }

        // The widest single fragment, or 0 when there are none.
        double widestFragment = text.MTextLines.SelectMany(line => line.TextLists).Select(fragment => fragment.Width).DefaultIfEmpty(0).Max();
        // A fixed width is widened to fit the widest fragment; otherwise the widest line is used,
        // but never less than TextHeight. For example, width 0, lines of 4 and 6 and height 2.5
        // give 6.
        text.BoxWidth = layoutWidth > 0 ? Math.Max(layoutWidth, widestFragment) : Math.Max(text.TextHeight, Math.Max(widestLine, lineWidth));

        // TextAlignment values 7–15 map to attachment indices 0–8, ordered in rows of three.
        int attachment = (int)text.TextAlignment - 7;
        if (attachment is < 0 or > 8)
        {
            throw new NotSupportedException("Unknown dimension MText attachment.");
        }

        // Column and row are 0, 0.5 or 1 as fractions of the box; for example, attachment 5 gives
        // column 1 and row 0.5.
        double column = attachment % 3 / 2d;
        double row = attachment / 3 / 2d;
        text.Firstpoint = text.Location.Clone();
        text.Endpoint = text.Firstpoint.Clone().Add(text.BoxWidth, 0);
        // BoxHeight is reset before the first layout pass.
        text.BoxHeight = 0;
        foreach (LcMTextLine line in text.MTextLines)
        {
            line.Width = text.BoxWidth;
        }

        text.IsChange = true;
        int lineIndex = 0;
        int charIndex = 0;
        MTextAction.ExplainMTextLines(text, ref lineIndex, ref charIndex, false);
        // The box moves left by column×width and up by row×Height, so that the chosen attachment
        // point coincides with Location.
        text.Firstpoint = text.Location.Clone().Add(-column * text.BoxWidth, row * text.Height);
        text.Endpoint = text.Firstpoint.Clone().Add(text.BoxWidth, -text.Height);
        foreach (LcMTextLine line in text.MTextLines)
        {
            // Paragraph alignment 1–3 follows the attachment column.
            line.Alignment = (ParagraphAlignment)(attachment % 3 + 1);
        }

        MTextAction.ExplainMTextLines(text, ref lineIndex, ref charIndex, false);
        text.ResetBoundingBox();
    }
}
