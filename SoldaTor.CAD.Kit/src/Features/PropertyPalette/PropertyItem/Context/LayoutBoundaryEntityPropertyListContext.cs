/*
 * Builds the property-palette view of a layout boundary entity and writes edits back to it. Create
 * reads the boundary once and fills three groups of property items: boundary type, title and
 * anchor. It then calls GenerateGroupView, so every item must be added before that call. The
 * display name is fixed at construction from the boundary type, which is translated both ways
 * between the entity's LayoutBoundaryTypeEnum and the palette's BoundaryTypeEnum. Save reopens the
 * entity for write by Id and copies back only changed type, title-visibility and title-text items.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Boundary.DataAccess.DataModel;
using SoldaTor.CAD.Common.FsTag;
namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

public class LayoutBoundaryEntityPropertyListContext : EntityPropertyListContext
{
    /// <summary>
    /// CombineName runs before the base constructor, so a boundary type with no mapping throws
    /// ArgumentOutOfRangeException and no context is created.
    /// </summary>
    public LayoutBoundaryEntityPropertyListContext(ObjectId id, AecLayoutBoundaryMgd boundaryMgd, IReadOnlyList<EntityTag> tags, IEnumerable<EntityPropertyItem> entityPropertyItems)
        : base(CombineName(boundaryMgd), id, entityPropertyItems)
    {
        BoundaryMgd = boundaryMgd;
        Tags = tags;
    }

    public AecLayoutBoundaryMgd BoundaryMgd { get; }
    public override EntityType EntityType => EntityType.Boundary;

    private static string CombineName(AecLayoutBoundaryMgd boundaryMgd)
    {
        var rawBoundaryType = boundaryMgd.BoundaryType;
        return "轮廓线-" + LayoutBoundaryTypeEnumToBoundaryTypeEnum(rawBoundaryType).GetDescription();
    }

    /// <summary>
    /// Only External, NoTrespassing and Parcel are mapped. This must stay the exact inverse of
    /// BoundaryTypeEnumToLayoutBoundaryTypeEnum so that a value read in Create comes back unchanged
    /// through Save.
    /// </summary>
    private static BoundaryTypeEnum LayoutBoundaryTypeEnumToBoundaryTypeEnum(LayoutBoundaryTypeEnum boundaryType)
    {
        return boundaryType switch
        {
            LayoutBoundaryTypeEnum.External => BoundaryTypeEnum.External,
            LayoutBoundaryTypeEnum.NoTrespassing => BoundaryTypeEnum.NoTrespassing,
            LayoutBoundaryTypeEnum.Parcel => BoundaryTypeEnum.Parcel,
            _ => throw new ArgumentOutOfRangeException(nameof(boundaryType), boundaryType, null)
        };
    }

    private static LayoutBoundaryTypeEnum BoundaryTypeEnumToLayoutBoundaryTypeEnum(BoundaryTypeEnum boundaryType)
    {
        return boundaryType switch
        {
            BoundaryTypeEnum.External => LayoutBoundaryTypeEnum.External,
            BoundaryTypeEnum.NoTrespassing => LayoutBoundaryTypeEnum.NoTrespassing,
            BoundaryTypeEnum.Parcel => LayoutBoundaryTypeEnum.Parcel,
            _ => throw new ArgumentOutOfRangeException(nameof(boundaryType), boundaryType, null)
        };
    }

    public static LayoutBoundaryEntityPropertyListContext Create(AecLayoutBoundaryMgd boundaryMgd)
    {
        // Starts with no tags and a null item list; the helpers below then append items through
        // PropertyItems.
        var context = new LayoutBoundaryEntityPropertyListContext(boundaryMgd.Id, boundaryMgd, [], null);

        CreateBasicProperty(context, boundaryMgd);
        CreateTitleProperty(context, boundaryMgd);
        CreateAnchorProperty(context, boundaryMgd);
        // Runs after all three groups are filled, because the grouped view is built from whatever
        // items are present at this point.
        context.GenerateGroupView();
        return context;
    }

    private static void CreateBasicProperty(LayoutBoundaryEntityPropertyListContext context, AecLayoutBoundaryMgd boundaryMgd)
    {
        const string groupName = "基本信息";

        context.PropertyItems.Add(CreateEnumProperty("边界类型", LayoutBoundaryTypeEnumToBoundaryTypeEnum(boundaryMgd.BoundaryType), context, PropertyValueType.BoundaryType, groupName));
    }

    private static void CreateTitleProperty(LayoutBoundaryEntityPropertyListContext context, AecLayoutBoundaryMgd boundaryMgd)
    {
        const string groupName = "标题信息";

        context.PropertyItems.Add(new BoolPropertyItem("是否展示标题文字", boundaryMgd.ShowTitle, context, PropertyValueType.BoundaryShowTitle, groupName));
        // A null title becomes an empty string so the item always holds a string, which matches
        // the string check Save makes before writing the title back.
        context.PropertyItems.Add(new TextPropertyItem("标题文字", boundaryMgd.TitleContent ?? string.Empty, context, PropertyValueType.BoundaryTitleText, false, groupName));
        var position = boundaryMgd.TitlePosition;
        // Points are shown as read-only text with two decimals, so (12.345, 0, 3.1) displays as
        // (12.35, 0.00, 3.10), and Save does not write them back.
        context.PropertyItems.Add(new TextPropertyItem("文字位置", $"({position.X:F2}, {position.Y:F2}, {position.Z:F2})", context, PropertyValueType.BoundaryTitlePosition, true, groupName));
        context.PropertyItems.Add(new DoublePropertyItem("标题文字字高", boundaryMgd.TitleHeight, context, PropertyValueType.BoundaryTitleTextHeight, groupName, true));
        var direction = boundaryMgd.TitleDirection;
        context.PropertyItems.Add(new TextPropertyItem("标题文字方向", $"({direction.X:F2}, {direction.Y:F2}, {direction.Z:F2})", context, PropertyValueType.BoundaryTitleDirection, true, groupName));
        context.PropertyItems.Add(new TextPropertyItem("文字样式", GetTextStyleName(boundaryMgd.TextStyleId), context, PropertyValueType.BoundaryTextStyle, true, groupName));
    }

    private static void CreateAnchorProperty(LayoutBoundaryEntityPropertyListContext context, AecLayoutBoundaryMgd boundaryMgd)
    {
        const string groupName = "定位点信息";

        var anchorPoint = boundaryMgd.Anchor;
        context.PropertyItems.Add(new TextPropertyItem("定位点", $"({anchorPoint.X:F2}, {anchorPoint.Y:F2}, {anchorPoint.Z:F2})",
            context, PropertyValueType.BoundaryAnchorPoint, true, groupName));
        context.PropertyItems.Add(new DoublePropertyItem("定位点尺寸", boundaryMgd.AnchorSize, context, PropertyValueType.BoundaryAnchorDimension, groupName, true));
        context.PropertyItems.Add(new BoolPropertyItem("是否展示定位点", boundaryMgd.ShowAnchor, context, PropertyValueType.BoundaryShowAnchor, groupName)
            { IsReadonly = true });
    }

    /// <summary>
    /// Looks up the style name in its own short transaction on the active document. A null id gives
    /// the default label. A non-TextStyleTableRecord object or an AutoCAD runtime exception gives
    /// the unknown label.
    /// </summary>
    private static string GetTextStyleName(ObjectId textStyleId)
    {
        if (textStyleId.IsNull) return "默认";
        try
        {
            using var trans = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.TransactionManager.StartTransaction();
            var name = (trans.GetObject(textStyleId, OpenMode.ForRead) as TextStyleTableRecord)?.Name ?? "未知";
            trans.Commit();
            return name;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            // ignored
        }

        return "未知";
    }

    public override void PropertyValueChanged(EntityPropertyItem propertyItem)
    {
    }

    /// <summary>
    /// As an iterator, this body runs only when the caller enumerates the result, inside the
    /// caller's transaction, and it yields nothing. The checks, the ForWrite open and all writes
    /// happen at that point.
    /// </summary>
    public override IEnumerable<IAfterSave> Save(Transaction trans)
    {
        if (Id == ObjectId.Null) throw new ArgumentException("Id不可用！");
        if (BoundaryMgd == null) throw new NotSupportedException("Boundary属性为空！");

        using var boundaryMgd = (AecLayoutBoundaryMgd)trans.GetObject(Id, OpenMode.ForWrite);
        foreach (var propertyItem in PropertyItems)
        {
            if (!propertyItem.IsChanged) continue;
            // Each changed item is marked saved before its type is checked, so an item whose value
            // fails the pattern below is still saved on the item side even though the entity is
            // left unchanged.
            propertyItem.Save(false);
            switch (propertyItem.PropertyValueType)
            {
                case PropertyValueType.BoundaryType:
                    // The selected dropdown value must be a BoundaryTypeEnum. It is mapped back to
                    // the entity enum, and a member with no mapping throws there.
                    if ((propertyItem as EnumDropdownPropertyItem)?.SelectedValue?.Value is not BoundaryTypeEnum boundaryTypeEnum) continue;
                    boundaryMgd.BoundaryType = BoundaryTypeEnumToLayoutBoundaryTypeEnum(boundaryTypeEnum);
                    break;
                case PropertyValueType.BoundaryShowTitle:
                    if (propertyItem.Value is not bool bValue) continue;
                    boundaryMgd.ShowTitle = bValue;
                    break;
                case PropertyValueType.BoundaryTitleText:
                    if (propertyItem.Value is not string s) continue;
                    boundaryMgd.TitleContent = s;
                    break;
            }
        }

        yield break;
    }
}
