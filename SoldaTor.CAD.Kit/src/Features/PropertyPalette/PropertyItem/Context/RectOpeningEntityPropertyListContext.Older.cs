/*
 * Builds the property-palette context for a rectangular opening and writes palette edits back to
 * the entity. Create reads tags and label data and then fills the items in a fixed order: basic,
 * label, then geometry. After that it groups them by category. The label section picks the list of
 * opening types to offer from the current label content. Save opens the entity for write and
 * applies each changed item according to its PropertyValueType. It also sets the colour from the
 * chosen type, stores the label data once and reloads the entity.
 */
using Autodesk.AutoCAD.DatabaseServices;

using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Common;
using SoldaTor.CAD.AecEntity.Opening;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Common.FsTag;

using static SoldaTor.CAD.AecEntity.Opening.RectOpeningLabelData;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

public class RectOpeningEntityPropertyListContext : EntityPropertyListContext
{
    public RectOpeningEntityPropertyListContext(
        ObjectId id,
        AecRectOpeningMgd openingMgd,
        RectOpeningLabelData labelData,
        IReadOnlyList<EntityTag> tags,
        IEnumerable<EntityPropertyItem>? entityPropertyItems)
        : base(CombineName(labelData), id, entityPropertyItems)
    {
        OpeningMgd = openingMgd;
        Tags = tags;
    }

    public AecRectOpeningMgd OpeningMgd { get; }

    public override EntityType EntityType => EntityType.Opening;

    /// <summary>
    /// Label content "W1" gives "矩形洞口-W1". Null label data, or null or empty content, gives the
    /// bare name. Whitespace content still produces the suffixed form.
    /// </summary>
    private static string CombineName(RectOpeningLabelData? labelData)
    {
        return string.IsNullOrEmpty(labelData?.LabelContent)
            ? "矩形洞口"
            : $"矩形洞口-{labelData.LabelContent}";
    }

    public static RectOpeningEntityPropertyListContext Create(AecRectOpeningMgd openingMgd)
    {
        var tagList = openingMgd.GetTag() ?? Array.Empty<EntityTag>();
        var labelData = openingMgd.GetLabelData();
        // The shared list of entity items is passed as null here, so the items come only from the
        // Create* helpers below.
        var context = new RectOpeningEntityPropertyListContext(openingMgd.Id, openingMgd, labelData, tagList, null);

        // The call order fixes the order of the items inside the grouped view.
        CreateBasicProperty(context);
        CreateLabelProperty(context, labelData);
        CreateGeometryProperty(context, openingMgd);

        context.GenerateGroupView();
        return context;
    }

    private static void CreateBasicProperty(RectOpeningEntityPropertyListContext context)
    {
        const string category = "基本信息";
        context.PropertyItems.Add(new TextPropertyItem(
            "洞口形状",
            "矩形洞口",
            context,
            isReadonly: true,
            category: category));
    }

    private static void CreateLabelProperty(
        RectOpeningEntityPropertyListContext context,
        RectOpeningLabelData? labelData)
    {
        const string category = "标签信息";
        // The content is checked case-insensitively against the wall, roof and floor-deck groups
        // in that order, and the first match wins. A wall match gets a grouped dropdown over the
        // wall groups. A roof or floor-deck match gets a flat list of names from that group only.
        // An empty or unknown value gets every type. The default content replaces the value only
        // when it is null; an empty string is kept as the selected value.
        var currentOpeningType = labelData?.LabelContent;

        // 检查在哪个分组中 - 不区分大小写比较
        var inWallGroup = !string.IsNullOrEmpty(currentOpeningType) &&
                          OpeningTypesProvider.WallOpeningGrouped.Any(item =>
                              item.Name.Equals(currentOpeningType, StringComparison.OrdinalIgnoreCase));
        var inRoofGroup = !string.IsNullOrEmpty(currentOpeningType) &&
                          OpeningTypesProvider.RoofOpeningGrouped.Any(item =>
                              item.Name.Equals(currentOpeningType, StringComparison.OrdinalIgnoreCase));
        var inFloorDeckGroup = !string.IsNullOrEmpty(currentOpeningType) &&
                               OpeningTypesProvider.FloorDeckOpeningGrouped.Any(item =>
                                   item.Name.Equals(currentOpeningType, StringComparison.OrdinalIgnoreCase));

        // 根据不同情况使用不同的下拉框
        if (inWallGroup)
            // 墙面洞口分组下的项 - 只显示这个分组内的选项
            context.PropertyItems.Add(new GroupedDropdownPropertyItem(
                "洞口类型",
                currentOpeningType!,
                OpeningTypesProvider.WallOpeningGrouped,
                context,
                PropertyValueType.LabelContent,
                false,
                category));
        else if (inRoofGroup)
            // 屋面洞口分组下的项 - 只显示这个分组内的选项
            context.PropertyItems.Add(new DropdownPropertyItem(
                "洞口类型",
                currentOpeningType!,
                OpeningTypesProvider.RoofOpeningGrouped.Select(m => m.Name).ToList(),
                context,
                PropertyValueType.LabelContent,
                false,
                category));
        else if (inFloorDeckGroup)
            // 楼面洞口分组下的项 - 只显示这个分组内的选项
            context.PropertyItems.Add(new DropdownPropertyItem(
                "洞口类型",
                currentOpeningType!,
                OpeningTypesProvider.FloorDeckOpeningGrouped.Select(m => m.Name).ToList(),
                context,
                PropertyValueType.LabelContent,
                false,
                category));
        else
            // 不在任何分组中，使用DropdownPropertyItem显示所有可用选项
            context.PropertyItems.Add(new DropdownPropertyItem(
                "洞口类型",
                currentOpeningType ?? DEFAULT_LABEL_CONTENT,
                OpeningTypesProvider.AllOpeningTypes.Select(m => m.Name)
                    .ToList(),
                context,
                PropertyValueType.LabelContent,
                false,
                category));

        // The text height uses DEFAULT_TEXT_HEIGHT when there is no label data.
        context.PropertyItems.Add(new DoublePropertyItem(
            "文字高度",
            labelData?.TextHeight ?? DEFAULT_TEXT_HEIGHT,
            context,
            PropertyValueType.LabelTextHeight,
            category,
            false));
    }

    private static void CreateGeometryProperty(
        RectOpeningEntityPropertyListContext context,
        AecRectOpeningMgd openingMgd)
    {
        const string category = "几何信息";
        // Width and height are read live from the entity and are editable. Save writes them
        // straight back to the entity's properties.
        context.PropertyItems.Add(new DoublePropertyItem(
            "宽度",
            openingMgd.Width,
            context,
            PropertyValueType.Width,
            category,
            false));

        context.PropertyItems.Add(new DoublePropertyItem(
            "高度",
            openingMgd.Height,
            context,
            PropertyValueType.Height,
            category,
            false));
    }

    /// <summary>
    /// Edits cause no immediate change here; they take effect only through Save.
    /// </summary>
    public override void PropertyValueChanged(EntityPropertyItem propertyItem)
    {
    }

    public override IEnumerable<IAfterSave> Save(Transaction trans)
    {
        if (Id == ObjectId.Null)
            throw new ArgumentException("Id不可用！");

        if (OpeningMgd == null!)
            throw new NotSupportedException("RectOpening属性为空！");

        // The using declaration disposes the opened opening when the iterator finishes.
        using var opening = (AecRectOpeningMgd)trans.GetObject(Id, OpenMode.ForWrite);
        // Without existing label data a new RectOpeningLabelData is started, so content and height
        // edits still have somewhere to go.
        var labelData = opening.GetLabelData() ?? new RectOpeningLabelData();

        foreach (var item in PropertyItems)
        {
            // Unchanged items are skipped entirely.
            if (!item.IsChanged) continue;

            // Each changed item is saved first, and then its Value is routed by PropertyValueType.
            // A value of an unexpected runtime type is ignored.
            item.Save(false);

            switch (item.PropertyValueType)
            {
                case PropertyValueType.LabelContent:
                    if (item.Value is string labelContent)
                    {
                        labelData.LabelContent = labelContent;
                        // Changing the opening type also recolours the entity with the colour
                        // index the provider gives for that type.
                        var colorIndex = OpeningTypesProvider.GetColorIndex(labelContent);
                        opening.ColorIndex = colorIndex;
                    }

                    break;
                case PropertyValueType.LabelTextHeight:
                    if (item.Value is double textHeight)
                        labelData.TextHeight = textHeight;
                    break;
                case PropertyValueType.Width:
                    if (item.Value is double width)
                        opening.Width = width;
                    break;
                case PropertyValueType.Height:
                    if (item.Value is double height)
                        opening.Height = height;
                    break;
            }
        }

        // Label data is written once after the loop, so content and height edits go in a single
        // call. It is written even when neither of them changed.
        opening.SetLabelData(labelData);
        opening.LoadFromNode(); // 刷新图元

        yield break;
    }
}
