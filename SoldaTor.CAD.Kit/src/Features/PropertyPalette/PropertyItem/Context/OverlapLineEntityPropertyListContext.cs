/*
 * Shows an overlap line's properties in the palette and writes edits back to it. Create adds
 * read-only type and layer rows plus editable left-width, right-width and direction rows, then
 * builds the grouped view. Save first validates the resulting widths and only then copies changed
 * items onto the entity opened for write. The integer OverlapDirection is shown as one of two
 * fixed strings and mapped back to an integer on save.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

public sealed class OverlapLineEntityPropertyListContext : EntityPropertyListContext
{
    private const string DirectionLeftOverRight = "左压右";
    private const string DirectionRightOverLeft = "右压左";

    public OverlapLineEntityPropertyListContext(ObjectId id, IEnumerable<EntityPropertyItem> entityPropertyItems)
        : base("搭接线", id, entityPropertyItems)
    { }

    public override EntityType EntityType => EntityType.OverlapLine;

    public static OverlapLineEntityPropertyListContext Create(AecOverlapLineMgd overlapLine)
    {
        var context = new OverlapLineEntityPropertyListContext(overlapLine.Id, null);

        CreateBasicProperties(context, overlapLine);
        CreateOverlapProperties(context, overlapLine);
        context.GenerateGroupView();

        return context;
    }

    private static void CreateBasicProperties(OverlapLineEntityPropertyListContext context, AecOverlapLineMgd overlapLine)
    {
        context.PropertyItems.Add(new TextPropertyItem(
            name: "类型",
            value: "搭接线",
            context: context,
            propertyValueType: PropertyValueType.Normal,
            isReadonly: true,
            category: "基本信息"));

        context.PropertyItems.Add(new TextPropertyItem(
            name: "图层",
            value: overlapLine.Layer,
            context: context,
            propertyValueType: PropertyValueType.Normal,
            isReadonly: true,
            category: "基本信息"));
    }

    private static void CreateOverlapProperties(OverlapLineEntityPropertyListContext context, AecOverlapLineMgd overlapLine)
    {
        context.PropertyItems.Add(new DoublePropertyItem(
            name: "左侧搭接宽度",
            value: overlapLine.OverlapLeft,
            context: context,
            propertyValueType: PropertyValueType.OverlapLeft,
            category: "搭接参数",
            isReadonly: false,
            description: "搭接线左侧的搭接宽度 (mm)"));

        context.PropertyItems.Add(new DoublePropertyItem(
            name: "右侧搭接宽度",
            value: overlapLine.OverlapRight,
            context: context,
            propertyValueType: PropertyValueType.OverlapRight,
            category: "搭接参数",
            isReadonly: false,
            description: "搭接线右侧的搭接宽度 (mm)"));

        // Only a stored value of 1 is shown as right-over-left; 0 and any other value are shown as
        // left-over-right.
        var currentDirection = overlapLine.OverlapDirection == 1 
            ? DirectionRightOverLeft 
            : DirectionLeftOverRight;
        
        context.PropertyItems.Add(new DropdownPropertyItem(
            name: "搭接方向",
            value: currentDirection,
            options: [DirectionLeftOverRight, DirectionRightOverLeft],
            context: context,
            propertyValueType: PropertyValueType.OverlapDirection,
            category: "搭接参数",
            isReadonly: false,
            description: "搭接方向（左压右 / 右压左）"));
    }

    public override void PropertyValueChanged(EntityPropertyItem propertyItem)
    {
    }

    /// <summary>
    /// As an iterator, this body runs only when the caller enumerates the result, and it yields
    /// nothing.
    /// </summary>
    public override IEnumerable<IAfterSave> Save(Transaction trans)
    {
        var overlapLine = (AecOverlapLineMgd)trans.GetObject(Id, OpenMode.ForWrite);

        var leftItem = FindProperty<DoublePropertyItem>(PropertyItems, PropertyValueType.OverlapLeft);
        var rightItem = FindProperty<DoublePropertyItem>(PropertyItems, PropertyValueType.OverlapRight);
        // Each side uses the item's value when its row exists and the entity's current value
        // otherwise, so an unedited side still counts. For example, left 0 with right 5 passes,
        // left 0 with right 0 throws, and left -1 throws before anything is written.
        double left = leftItem?.DoubleValue ?? overlapLine.OverlapLeft;
        double right = rightItem?.DoubleValue ?? overlapLine.OverlapRight;
        if (left < 0) throw new ArgumentException("左侧搭接宽度不能为负数！");
        if (right < 0) throw new ArgumentException("右侧搭接宽度不能为负数！");
        // Once both checks above pass, the widths are non-negative, so this rejects exactly the
        // case where both are zero.
        if (left <= 0 && right <= 0)
            throw new ArgumentException("左右搭接宽度不能同时为零！");

        // Writes begin only after all validation, so a rejected width pair leaves every entity
        // property unassigned.
        foreach (var item in PropertyItems)
        {
            if (!item.IsChanged) continue;
            switch (item.PropertyValueType)
            {
                case PropertyValueType.OverlapLeft:
                    // A changed width whose Value is not a double throws here; by then, items
                    // earlier in the list have already been written to the opened entity.
                    if (item.Value is double l)
                        overlapLine.OverlapLeft = l;
                    else
                        throw new ArgumentException("左侧搭接宽度必须为有效数字。");
                    item.Save(false);
                    break;

                case PropertyValueType.OverlapRight:
                    if (item.Value is double r)
                        overlapLine.OverlapRight = r;
                    else
                        throw new ArgumentException("右侧搭接宽度必须为有效数字。");
                    item.Save(false);
                    break;

                case PropertyValueType.OverlapDirection:
                    var directionStr = item.Value?.ToString();
                    // Only the exact right-over-left string stores 1; any other value, including
                    // null, stores 0.
                    overlapLine.OverlapDirection = directionStr == DirectionRightOverLeft ? 1 : 0;
                    item.Save(false);
                    break;
            }
        }

        yield break;
    }
}
