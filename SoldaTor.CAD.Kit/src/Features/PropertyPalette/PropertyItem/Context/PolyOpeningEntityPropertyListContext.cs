/*
 * Builds the property palette list for a polygon opening. The list holds a read-only shape text,
 * the label text height and a read-only vertex count, each in its own group. The context title
 * comes from the opening's title label content. Save reopens the entity by Id in the given
 * transaction, writes only a changed text height into the label data, and calls Save on every
 * changed item.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Common;
using SoldaTor.CAD.AecEntity.Opening;
using SoldaTor.CAD.Common.FsTag;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

public sealed class PolyOpeningEntityPropertyListContext : EntityPropertyListContext
{
    /// <summary>
    /// Private, so instances come only from Create, which adds the items after base construction;
    /// the base receives null for its item list.
    /// </summary>
    private PolyOpeningEntityPropertyListContext(
        ObjectId id,
        AecPolyOpeningMgd opening,
        PolyOpeningData? data,
        IReadOnlyList<EntityTag>? tags)
        : base(CombineName(data), id, null)
    {
        Opening = opening;
        Tags = tags;
    }

    public AecPolyOpeningMgd Opening { get; }

    public override EntityType EntityType => EntityType.PolyOpening;

    public static PolyOpeningEntityPropertyListContext Create(AecPolyOpeningMgd opening)
    {
        // A null tag list becomes an empty collection.
        var tags = opening.GetTag() ?? [];
        var context = new PolyOpeningEntityPropertyListContext(
            opening.Id,
            opening,
            opening.GetPolyOpeningData(),
            tags);
        context.PropertyItems.Add(new TextPropertyItem(
            "洞口形状",
            "异形洞口",
            context,
            PropertyValueType.Normal,
            true,
            "基本信息"));
        var labelData = opening.GetLabelData();
        // The height falls back to 300 when the opening has no label data.
        context.PropertyItems.Add(new DoublePropertyItem(
            "文字高度",
            labelData?.TextHeight ?? 300,
            context,
            PropertyValueType.LabelTextHeight,
            "标签信息"));
        context.PropertyItems.Add(new TextPropertyItem(
            "顶点数",
            opening.NumberOfVertices.ToString(),
            context,
            PropertyValueType.Normal,
            true,
            "几何信息"));

        context.GenerateGroupView();
        return context;
    }

    /// <summary>
    /// Edits cause no immediate entity change; they take effect only in Save.
    /// </summary>
    public override void PropertyValueChanged(EntityPropertyItem propertyItem)
    {
    }

    /// <summary>
    /// Because this is an iterator, none of the body runs, including the Id check, until the
    /// returned sequence is enumerated.
    /// </summary>
    public override IEnumerable<IAfterSave> Save(Transaction transaction)
    {
        if (Id == ObjectId.Null)
        {
            throw new System.ArgumentException("Id不可用！");
        }

        // Reopens the entity for write inside the caller's transaction instead of using the
        // Opening property.
        var opening = (AecPolyOpeningMgd)transaction.GetObject(Id, OpenMode.ForWrite);
        var labelData = opening.GetLabelData() ?? new TextLabelData();
        foreach (var item in PropertyItems.Where(item => item.IsChanged))
        {
            // The label data falls back to a new TextLabelData when the entity has none, and
            // SetLabelData runs for each matching changed item.
            if (item.PropertyValueType == PropertyValueType.LabelTextHeight
                && item.Value is double textHeight)
            {
                labelData.TextHeight = textHeight;
                opening.SetLabelData(labelData);
            }

            // Save is called for every changed item, including those that map to no entity field.
            item.Save();
        }

        yield break;
    }

    /// <summary>
    /// Returns the plain shape text when the title is null, empty or whitespace. Otherwise the
    /// title is appended after a hyphen.
    /// </summary>
    private static string CombineName(PolyOpeningData? data)
    {
        var titleText = data?.TitleNameLabelData.LabelContent;
        return string.IsNullOrWhiteSpace(titleText)
            ? "异形洞口"
            : $"异形洞口-{titleText}";
    }
}
