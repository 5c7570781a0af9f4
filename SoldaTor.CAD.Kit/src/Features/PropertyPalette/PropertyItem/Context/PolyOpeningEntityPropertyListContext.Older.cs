/*
 * Builds the property-palette context for a polygon opening. Create reads the opening's data, tags
 * and label data. It adds three items: a read-only shape label, an editable text height and a
 * read-only vertex count. It then groups them by category. Save opens the entity for write in the
 * caller's transaction and writes back only a changed text height. Every other changed item is
 * only saved on itself. The display name comes from the title label content when that content is
 * present.
 */
using Autodesk.AutoCAD.DatabaseServices;

using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Common;
using SoldaTor.CAD.AecEntity.Opening;
using SoldaTor.CAD.Common.FsTag;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

public sealed class PolyOpeningEntityPropertyListContext : EntityPropertyListContext
{
    private PolyOpeningEntityPropertyListContext(
        ObjectId id,
        AecPolyOpeningMgd opening,
        PolyOpeningData data,
        IReadOnlyList<EntityTag> tags)
        : base(CombineName(data), id)
    {
        Opening = opening;
        Tags = tags;
    }

    public AecPolyOpeningMgd Opening { get; }

    public override EntityType EntityType => EntityType.PolyOpening;

    public static PolyOpeningEntityPropertyListContext Create(AecPolyOpeningMgd opening)
    {
        var data = opening.GetPolyOpeningData();
        // A null tag result becomes an empty array, so Tags never ends up null.
        var tagList = opening.GetTag() ?? Array.Empty<EntityTag>();

        var context = new PolyOpeningEntityPropertyListContext(opening.Id, opening, data, tagList);

        context.PropertyItems.Add(new TextPropertyItem(
            "洞口形状",
            "异形洞口",
            context,
            isReadonly: true,
            category: "基本信息"));

        var labelData = opening.GetLabelData();
        // Text height falls back to 300 when the opening has no label data. It is the only
        // editable item here and the only one Save writes to the entity.
        context.PropertyItems.Add(new DoublePropertyItem(
            "文字高度",
            labelData?.TextHeight ?? 300,
            context,
            PropertyValueType.LabelTextHeight,
            "标签信息",
            false));

        context.PropertyItems.Add(new TextPropertyItem(
            "顶点数",
            opening.NumberOfVertices.ToString(),
            context,
            isReadonly: true,
            category: "几何信息"));

        context.GenerateGroupView();

        return context;
    }

    public override void PropertyValueChanged(EntityPropertyItem propertyItem)
    {
        // no-op for poly opening
    }

    /// <summary>
    /// This is an iterator because of the yield break. Nothing in the body runs until the caller
    /// enumerates the result, and that includes the Id check.
    /// </summary>
    public override IEnumerable<IAfterSave> Save(Transaction transaction)
    {
        if (Id == ObjectId.Null)
            throw new ArgumentException("Id不可用！");

        var opening = (AecPolyOpeningMgd)transaction.GetObject(Id, OpenMode.ForWrite);
        // Missing label data is replaced by a fresh TextLabelData, so a changed height can still
        // be stored.
        var labelData = opening.GetLabelData() ?? new TextLabelData();
        var changedProperties = PropertyItems.Where(item => item.IsChanged);

        foreach (var item in changedProperties)
        {
            if (item.PropertyValueType == PropertyValueType.LabelTextHeight &&
                item.Value is double textHeight)
            {
                labelData.TextHeight = textHeight;
                opening.SetLabelData(labelData);
            }
            // Each changed item is saved whatever its type, even when nothing was written to the
            // entity for it.
            item.Save(false);
        }

        yield break;
    }

    private static string CombineName(PolyOpeningData? data)
    {
        // Content "A1" gives "异形洞口-A1". Null data, or null or whitespace content, gives the bare
        // name.
        var tagContent = data?.TitleNameLabelData.LabelContent;
        return !string.IsNullOrWhiteSpace(tagContent)
            ? $"异形洞口-{tagContent}"
            : "异形洞口";
    }
}
