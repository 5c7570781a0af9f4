using System.Collections;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.CAD.Kit.Text.Alignment.Services
{
    /// <summary>
    /// Captures the non-geometry appearance metadata of a text entity.
    /// </summary>
    internal sealed record TextAlignmentAppearance(
        EntityColor Color,
        string ColorName,
        string ColorBook,
        ObjectId Linetype,
        double LinetypeScale,
        LineWeight LineWeight,
        Transparency Transparency,
        bool Visible,
        ObjectId Material,
        PlotStyleDescriptor PlotStyle,
        TextAlignmentExtensionSnapshot ExtensionData,
        TypedValue[] XData)
    {
        /// <summary>
        /// Reads non-geometry database metadata from a text entity.
        /// </summary>
        /// <param name="text">Text entity whose appearance is captured.</param>
        /// <param name="transaction">Active transaction used to inspect the extension dictionary.</param>
        /// <returns>Captured appearance snapshot.</returns>
        internal static TextAlignmentAppearance Read(DBText text, Transaction transaction)
        {
            // The colour and the XData buffer are both disposed at the end of this method, so only
            // plain values and copies are kept.
            using var color = text.Color;
            // XData is null when the entity has none; that is stored as an empty array, so Matches
            // never sees null.
            using var xdata = text.XData;
            // Binary chunks are cloned so that the snapshot does not share byte arrays with the
            // buffer.
            return new(
                color.EntityColor,
                color.ColorName,
                color.BookName,
                text.LinetypeId,
                text.LinetypeScale,
                text.LineWeight,
                text.Transparency,
                text.Visible,
                text.MaterialId,
                text.PlotStyleNameId,
                TextAlignmentExtensionSnapshot.Read(text.ExtensionDictionary, transaction),
                xdata?.AsArray().Select(value => new TypedValue((int)value.TypeCode, value.Value is byte[] bytes ? bytes.Clone() : value.Value)).ToArray() ?? []);
        }

        /// <summary>
        /// Compares two captured appearance snapshots.
        /// </summary>
        /// <param name="other">Snapshot to compare with this one.</param>
        /// <returns><see langword="true"/> when every captured member matches; otherwise <see langword="false"/>.</returns>
        internal bool Matches(TextAlignmentAppearance other)
        {
            // XData is compared item by item because record equality would compare the arrays by
            // reference. The length check is needed because Zip stops at the shorter sequence. The
            // structural comparer compares byte arrays by content.
            return Color.Equals(other.Color)
                && ColorName == other.ColorName
                && ColorBook == other.ColorBook
                && Linetype == other.Linetype
                && LinetypeScale == other.LinetypeScale
                && LineWeight == other.LineWeight
                && Transparency.Equals(other.Transparency)
                && Visible == other.Visible
                && Material == other.Material
                && PlotStyle.Equals(other.PlotStyle)
                && ExtensionData.Matches(other.ExtensionData)
                && XData.Length == other.XData.Length
                && XData.Zip(other.XData, (left, right) => left.TypeCode == right.TypeCode
                    && StructuralComparisons.StructuralEqualityComparer.Equals(left.Value, right.Value))
                    .All(equal => equal);
        }
    }
}
