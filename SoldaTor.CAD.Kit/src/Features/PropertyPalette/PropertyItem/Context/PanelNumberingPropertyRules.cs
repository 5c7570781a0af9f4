/*
 * Identifies which property types belong to panel numbering, copies edited numbering values from
 * property items into a NumberingAndEncodingInfo, and computes a live preview of the full prefix
 * and final display number in the property list. ApplyChangedProperties runs ApplyPropertyChange
 * over a batch of edits and calls RefreshFinalDisplayNumber once if anything was written.
 * UpdateNumberingPreview runs separately. It fills an info object from the current edit values and
 * writes its results only into the FullPrefix and FinalDisplayNumber items. It stops early
 * whenever an input item reports IsMixed.
 */
using System.Collections.Generic;
using System.Linq;
using SoldaTor.CAD.AecEntity.Panel.DataAccess.DataModel;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

internal static class PanelNumberingPropertyRules
{
    /// <summary>
    /// The editable inputs are the sequence, the five custom prefixes and the three suffixes.
    /// FullPrefix and FinalDisplayNumber are deliberately excluded because they are derived
    /// outputs.
    /// </summary>
    internal static bool IsNumberingEditProperty(PropertyValueType propertyValueType)
        => propertyValueType is PropertyValueType.PanelNumberSequence or PropertyValueType.CustomPrefix_1
            or PropertyValueType.CustomPrefix_2
            or PropertyValueType.CustomPrefix_3
            or PropertyValueType.CustomPrefix_4
            or PropertyValueType.CustomPrefix_5
            or PropertyValueType.CustomSuffix
            or PropertyValueType.MergeSuffix
            or PropertyValueType.ShapeSuffix;

    /// <summary>
    /// Adds the two derived output types, so this answers whether a type takes part in numbering at
    /// all, edited or not.
    /// </summary>
    internal static bool IsNumberingProperty(PropertyValueType propertyValueType)
        => IsNumberingEditProperty(propertyValueType) ||
           propertyValueType is PropertyValueType.FullPrefix or PropertyValueType.FinalDisplayNumber;

    /// <summary>
    /// Returns true only when the item's type was written into numberingInfo. Derived and unrelated
    /// types return false and leave it untouched. For text parts, a null Value is stored as an
    /// empty string, and any other value is stored as its ToString().
    /// </summary>
    internal static bool ApplyPropertyChange(
        NumberingAndEncodingInfo numberingInfo,
        EntityPropertyItem property)
    {
        switch (property.PropertyValueType)
        {
            case PropertyValueType.PanelNumberSequence:
                // Assumes a PanelNumberSequence item is an IntPropertyItem; any other item type
                // makes the cast throw. The normalized sequence also sets IsNumbered, so a cleared
                // or negative sequence marks the panel as unnumbered.
                var sequence = NormalizeSequence(((IntPropertyItem)property).IntValue);
                numberingInfo.Sequence = sequence;
                numberingInfo.IsNumbered = sequence > 0;
                return true;
            case PropertyValueType.CustomPrefix_1:
                numberingInfo.CustomPrefix_1 = property.Value?.ToString() ?? string.Empty;
                return true;
            case PropertyValueType.CustomPrefix_2:
                numberingInfo.CustomPrefix_2 = property.Value?.ToString() ?? string.Empty;
                return true;
            case PropertyValueType.CustomPrefix_3:
                numberingInfo.CustomPrefix_3 = property.Value?.ToString() ?? string.Empty;
                return true;
            case PropertyValueType.CustomPrefix_4:
                numberingInfo.CustomPrefix_4 = property.Value?.ToString() ?? string.Empty;
                return true;
            case PropertyValueType.CustomPrefix_5:
                numberingInfo.CustomPrefix_5 = property.Value?.ToString() ?? string.Empty;
                return true;
            case PropertyValueType.CustomSuffix:
                numberingInfo.CustomSuffix = property.Value?.ToString() ?? string.Empty;
                return true;
            case PropertyValueType.MergeSuffix:
                numberingInfo.MergeSuffix = property.Value?.ToString() ?? string.Empty;
                return true;
            case PropertyValueType.ShapeSuffix:
                numberingInfo.ShapeSuffix = property.Value?.ToString() ?? string.Empty;
                return true;
            // Derived outputs are never written back from the palette.
            case PropertyValueType.FullPrefix:
            case PropertyValueType.FinalDisplayNumber:
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Uses |= rather than || so that every property is still applied after the first success. The
    /// refresh runs once, after all the writes. An empty sequence returns false and skips the
    /// refresh.
    /// </summary>
    internal static bool ApplyChangedProperties(
        NumberingAndEncodingInfo numberingInfo,
        IEnumerable<EntityPropertyItem> changedProperties)
    {
        var anyApplied = false;
        foreach (var property in changedProperties)
        {
            anyApplied |= ApplyPropertyChange(numberingInfo, property);
        }

        if (anyApplied)
            numberingInfo.RefreshFinalDisplayNumber();

        return anyApplied;
    }

    internal static void UpdateNumberingPreview(
        IReadOnlyList<EntityPropertyItem> propertyItems,
        NumberingAndEncodingInfo? currentNumberingInfo)
    {
        var prefixProperty = propertyItems
            .OfType<TextPropertyItem>()
            .FirstOrDefault(p => p.PropertyValueType == PropertyValueType.FullPrefix);
        var finalProperty = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.FinalDisplayNumber);
        // When none of the editable numbering items has changed, Restore is called on both derived
        // items and nothing is recomputed.
        if (!propertyItems.Any(p => IsNumberingEditProperty(p.PropertyValueType) && p.IsChanged))
        {
            prefixProperty?.Restore();
            finalProperty?.Restore();
            return;
        }
        var customPrefix1Property = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.CustomPrefix_1);
        var customPrefix2Property = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.CustomPrefix_2);
        var customPrefix3Property = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.CustomPrefix_3);
        var customPrefix4Property = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.CustomPrefix_4);
        var customPrefix5Property = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.CustomPrefix_5);
        // If any prefix part is mixed, neither derived item is updated.
        var isMixedPrefix = customPrefix1Property?.IsMixed == true ||
                            customPrefix2Property?.IsMixed == true ||
                            customPrefix3Property?.IsMixed == true ||
                            customPrefix4Property?.IsMixed == true ||
                            customPrefix5Property?.IsMixed == true;

        // Starts from Clone() of the current info, or from a new instance when there is none. Only
        // non-mixed prefix items overwrite their part, and parts without an item keep the base
        // value.
        var previewInfo = currentNumberingInfo?.Clone() ?? new NumberingAndEncodingInfo();
        if (customPrefix1Property is not null && !customPrefix1Property.IsMixed)
            previewInfo.CustomPrefix_1 = customPrefix1Property.StringValue ?? string.Empty;

        if (customPrefix2Property is not null && !customPrefix2Property.IsMixed)
            previewInfo.CustomPrefix_2 = customPrefix2Property.StringValue ?? string.Empty;

        if (customPrefix3Property is not null && !customPrefix3Property.IsMixed)
            previewInfo.CustomPrefix_3 = customPrefix3Property.StringValue ?? string.Empty;

        if (customPrefix4Property is not null && !customPrefix4Property.IsMixed)
            previewInfo.CustomPrefix_4 = customPrefix4Property.StringValue ?? string.Empty;

        if (customPrefix5Property is not null && !customPrefix5Property.IsMixed)
            previewInfo.CustomPrefix_5 = customPrefix5Property.StringValue ?? string.Empty;

        if (prefixProperty is not null)
        {
            // Rewriting the prefix needs either a current info to build on or a non-mixed prefix
            // item. Even then, it is skipped if any prefix part is mixed.
            var canUpdatePrefix = currentNumberingInfo is not null
                || !prefixProperty.IsMixed;
            if (!isMixedPrefix && canUpdatePrefix)
                prefixProperty.StringValue = previewInfo.GetFullPrefix();
        }

        if (finalProperty is null || isMixedPrefix)
            return;

        // Without a base info, a mixed final item is left as it is.
        if (currentNumberingInfo is null && finalProperty.IsMixed)
            return;

        var sequenceProperty = propertyItems
            .OfType<IntPropertyItem>()
            .FirstOrDefault(p => p.PropertyValueType == PropertyValueType.PanelNumberSequence);
        var customSuffixProperty = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.CustomSuffix);
        var mergeSuffixProperty = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.MergeSuffix);
        var shapeSuffixProperty = FindProperty<TextPropertyItem>(
            propertyItems,
            PropertyValueType.ShapeSuffix);
        // Any mixed sequence or suffix item leaves the final item unchanged.
        var isMixedPreview = sequenceProperty?.IsMixed == true
            || customSuffixProperty?.IsMixed == true
            || mergeSuffixProperty?.IsMixed == true
            || shapeSuffixProperty?.IsMixed == true;
        if (isMixedPreview)
            return;

        // Without a base info there is no sequence to fall back on, so a sequence item is
        // required.
        if (currentNumberingInfo is null && sequenceProperty is null)
            return;

        // Uses the same normalization as ApplyPropertyChange, so the preview matches what a save
        // would store.
        if (sequenceProperty is not null)
            previewInfo.Sequence = NormalizeSequence(sequenceProperty.IntValue);

        if (shapeSuffixProperty is not null)
            previewInfo.ShapeSuffix = shapeSuffixProperty.StringValue ?? string.Empty;

        if (mergeSuffixProperty is not null)
            previewInfo.MergeSuffix = mergeSuffixProperty.StringValue ?? string.Empty;

        if (customSuffixProperty is not null)
            previewInfo.CustomSuffix = customSuffixProperty.StringValue ?? string.Empty;

        finalProperty.StringValue = previewInfo.BuildDisplayNumber();
    }

    /// <summary>
    /// Maps null, zero and negative values to 0. For example, null → 0, -2 → 0 and 5 → 5.
    /// </summary>
    private static int NormalizeSequence(int? value) =>
        value is > 0 ? value.Value : 0;

    /// <summary>
    /// Returns the first item of type T whose type matches valueType. It returns null when there is
    /// none, or when the matching item is a different subclass.
    /// </summary>
    private static T? FindProperty<T>(
        IReadOnlyList<EntityPropertyItem> propertyItems,
        PropertyValueType valueType)
        where T : EntityPropertyItem =>
        propertyItems.OfType<T>().FirstOrDefault(p => p.PropertyValueType == valueType);
}
