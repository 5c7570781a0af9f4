/*
 * Builds the palette's property list for one steel member and writes edits back to it. Create
 * reads the member's kind, layer, three widths and display settings into items, and
 * PropertyValueChanged keeps the three width items consistent while the user edits. Save opens the
 * member for write and applies widths, kind and display options in that order, then saves each
 * changed item. The field _widthEditIntent records which width was edited last and is carried from
 * editing to Save, where it picks centered or per-side width writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.SteelMember;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

public sealed class SteelMemberEntityPropertyListContext : EntityPropertyListContext
{
    /// <summary>
    /// Set only while one width item is written from the others, so callbacks made during that
    /// write are ignored.
    /// </summary>
    private bool _isSynchronizingWidths;
    /// <summary>
    /// Last width edit kind: CenteredTotal after a total edit, IndividualSides after a side edit,
    /// None again after a finished Save.
    /// </summary>
    private WidthEditIntent _widthEditIntent;

    private SteelMemberEntityPropertyListContext(string typeName, ObjectId id)
        : base(typeName, id, null) { }

    public override EntityType EntityType => EntityType.SteelMember;

    /// <summary>
    /// Throws on null; the type name shown depends only on whether the kind is Column. Properties
    /// are added before GenerateGroupView is called.
    /// </summary>
    public static SteelMemberEntityPropertyListContext Create(AecSteelMemberMgd member)
    {
        if (member == null) throw new ArgumentNullException(nameof(member));

        var kind = member.GetKindTyped();
        var context = new SteelMemberEntityPropertyListContext(
            kind == SteelMemberKind.Column ? "钢柱" : "钢梁",
            member.Id);
        context.CreateProperties(member, kind);
        context.GenerateGroupView();

        return context;
    }

    private void CreateProperties(AecSteelMemberMgd member, SteelMemberKind kind)
    {
        PropertyItems.Add(CreateEnumProperty(
            "构件类型",
            kind,
            this,
            PropertyValueType.SteelMemberKind,
            "基本信息"));

        PropertyItems.Add(new TextPropertyItem(
            "图层",
            member.Layer,
            this,
            PropertyValueType.Normal,
            true,
            "基本信息"));

        // Read-only flag is false for all three width items, so each can be edited and fed into
        // PropertyValueChanged.
        PropertyItems.Add(new DoublePropertyItem(
            "总宽度",
            member.TotalWidth,
            this,
            PropertyValueType.SteelMemberTotalWidth,
            "构件参数",
            false,
            "修改总宽度时轴线强制居中，左右侧各占一半 (mm)"));

        PropertyItems.Add(new DoublePropertyItem(
            "左侧宽度",
            member.LeftWidth,
            this,
            PropertyValueType.SteelMemberLeftWidth,
            "构件参数",
            false,
            "轴线到左侧构件轮廓的距离 (mm)"));

        PropertyItems.Add(new DoublePropertyItem(
            "右侧宽度",
            member.RightWidth,
            this,
            PropertyValueType.SteelMemberRightWidth,
            "构件参数",
            false,
            "轴线到右侧构件轮廓的距离 (mm)"));

        // Options are read once here and tested per flag for the two check boxes below.
        var options = member.GetDisplayOptionsTyped();
        PropertyItems.Add(CreateEnumProperty(
            "显示模式",
            member.GetDisplayMode(),
            this,
            PropertyValueType.SteelMemberDisplayMode,
            "显示控制"));

        PropertyItems.Add(new BoolPropertyItem(
            "构件填充",
            options.HasFlag(SteelMemberDisplayOptions.ShowFill),
            this,
            PropertyValueType.SteelMemberShowFill,
            "显示控制",
            "以 70% 透明度显示构件范围"));

        PropertyItems.Add(new BoolPropertyItem(
            "宽度标注",
            options.HasFlag(SteelMemberDisplayOptions.ShowWidthLabel),
            this,
            PropertyValueType.SteelMemberShowWidthLabel,
            "显示控制",
            "在图面显示“柱宽 200”或“梁宽 300”"));
    }

    /// <summary>
    /// The later edit decides the intent, so editing a side after the total switches Save back to
    /// per-side widths.
    /// </summary>
    public override void PropertyValueChanged(EntityPropertyItem propertyItem)
    {
        if (propertyItem == null) throw new ArgumentNullException(nameof(propertyItem));
        // Stops reentry while a synchronize method writes the dependent widths.
        if (_isSynchronizingWidths) return;

        switch (propertyItem.PropertyValueType)
        {
            // 单独修改一侧宽度时，总宽度随之重新计算。
            case PropertyValueType.SteelMemberLeftWidth:
            case PropertyValueType.SteelMemberRightWidth:
                _widthEditIntent = WidthEditIntent.IndividualSides;
                SynchronizeTotalFromSides();
                break;

            // 只要修改总宽度，两侧永远对称；左右侧原比例不再保留。
            case PropertyValueType.SteelMemberTotalWidth:
                _widthEditIntent = WidthEditIntent.CenteredTotal;
                SynchronizeSidesFromTotal();
                break;
        }
    }

    /// <summary>
    /// Splits the total evenly; for a total of 300 both sides become 150, whatever the old ratio
    /// was.
    /// </summary>
    private void SynchronizeSidesFromTotal()
    {
        var total = GetDouble(PropertyValueType.SteelMemberTotalWidth);
        _isSynchronizingWidths = true;
        try
        {
            SetDouble(PropertyValueType.SteelMemberLeftWidth, total / 2d);
            SetDouble(PropertyValueType.SteelMemberRightWidth, total / 2d);
        }
        finally
        {
            _isSynchronizingWidths = false;
        }
    }

    /// <summary>
    /// Recomputes the total as the sum; left 100 and right 250 give a total of 350.
    /// </summary>
    private void SynchronizeTotalFromSides()
    {
        var total = GetDouble(PropertyValueType.SteelMemberLeftWidth)
            + GetDouble(PropertyValueType.SteelMemberRightWidth);
        _isSynchronizingWidths = true;
        try
        {
            SetDouble(PropertyValueType.SteelMemberTotalWidth, total);
        }
        finally
        {
            _isSynchronizingWidths = false;
        }
    }

    /// <summary>
    /// A missing item or a null value reads as 0, which later fails the range checks in SaveWidths.
    /// </summary>
    private double GetDouble(PropertyValueType type)
        => FindProperty<DoublePropertyItem>(PropertyItems, type)
            ?.DoubleValue.GetValueOrDefault() ?? 0d;

    /// <summary>
    /// Writes nothing when no item of that type exists.
    /// </summary>
    private void SetDouble(PropertyValueType type, double value)
    {
        var property = FindProperty<DoublePropertyItem>(PropertyItems, type);
        if (property != null) property.DoubleValue = value;
    }

    /// <summary>
    /// An iterator, so nothing here runs, not even the null check, until the caller enumerates the
    /// result.
    /// </summary>
    public override IEnumerable<IAfterSave> Save(Transaction trans)
    {
        if (trans == null) throw new ArgumentNullException(nameof(trans));

        var member = (AecSteelMemberMgd)trans.GetObject(Id, OpenMode.ForWrite);

        SaveWidths(member);
        SaveKind(member);
        SaveDisplayOptions(member);

        // Items are saved with updateDatabase false after the member itself has been changed
        // above.
        foreach (var property in PropertyItems.Where(property => property.IsChanged))
            property.Save(updateDatabase: false);

        // Reached only if no setter or validation threw; after an exception the intent stays as it
        // was.
        _widthEditIntent = WidthEditIntent.None;
        yield break;
    }

    /// <summary>
    /// Does nothing unless one of the three width items is changed.
    /// </summary>
    private void SaveWidths(AecSteelMemberMgd member)
    {
        if (!PropertyItems.Any(property =>
                property.IsChanged &&
                property.PropertyValueType is
                    PropertyValueType.SteelMemberTotalWidth
                    or PropertyValueType.SteelMemberLeftWidth
                    or PropertyValueType.SteelMemberRightWidth))
        {
            return;
        }

        // Any intent other than CenteredTotal, None included, takes the per-side path below.
        if (_widthEditIntent == WidthEditIntent.CenteredTotal)
        {
            var total = GetDouble(PropertyValueType.SteelMemberTotalWidth);
            // A total of 1 or 4001 throws here before the member is changed; 2 and 4000 pass.
            if (double.IsNaN(total) || double.IsInfinity(total) || total < 2d || total > 4000d)
            {
                throw new ArgumentOutOfRangeException(nameof(total), "总宽度必须在 2~4000mm 之间。");
            }

            member.SetCenteredWidth(total);
            return;
        }

        // Each side must lie in 1..2000 mm; both are checked before SetWidths, so a bad side
        // leaves both unchanged.
        var left = GetDouble(PropertyValueType.SteelMemberLeftWidth);
        var right = GetDouble(PropertyValueType.SteelMemberRightWidth);
        ValidateSideWidth(left, "左侧宽度");
        ValidateSideWidth(right, "右侧宽度");
        member.SetWidths(left, right);
    }

    private static void ValidateSideWidth(double value, string propertyName)
    {
        if (double.IsNaN(value) || double.IsInfinity(value) || value < 1d || value > 2000d)
        {
            throw new ArgumentOutOfRangeException(propertyName, $"{propertyName}必须在 1~2000mm 之间。");
        }
    }

    private void SaveKind(AecSteelMemberMgd member)
    {
        var item = FindProperty<EnumDropdownPropertyItem>(
            PropertyItems,
            PropertyValueType.SteelMemberKind);
        // Skips a missing or unchanged kind item; a selected value that is not a SteelMemberKind
        // is also ignored.
        if (item?.IsChanged != true) return;

        if (item.SelectedValue?.Value is SteelMemberKind value)
        {
            member.SetKindTyped(value);
        }
    }

    /// <summary>
    /// Rebuilds the whole option set from the items whenever any one of the three display items
    /// changed.
    /// </summary>
    private void SaveDisplayOptions(AecSteelMemberMgd member)
    {
        if (!PropertyItems.Any(property =>
                property.IsChanged &&
                property.PropertyValueType is
                    PropertyValueType.SteelMemberDisplayMode
                    or PropertyValueType.SteelMemberShowFill
                    or PropertyValueType.SteelMemberShowWidthLabel))
        {
            return;
        }

        var modeValue = FindProperty<EnumDropdownPropertyItem>(
            PropertyItems,
            PropertyValueType.SteelMemberDisplayMode)
            ?.SelectedValue?.Value;
        // A missing or non-enum mode selection falls back to FilledAndLabeled.
        var mode = modeValue is SteelMemberDisplayMode value
            ? value
            : SteelMemberDisplayMode.FilledAndLabeled;

        // FilledOnly maps to Filled, LabeledOnly to Labeled, and any other mode to both.
        var options = mode switch
        {
            SteelMemberDisplayMode.FilledOnly => SteelMemberDisplayOptions.Filled,
            SteelMemberDisplayMode.LabeledOnly => SteelMemberDisplayOptions.Labeled,
            _ => SteelMemberDisplayOptions.Filled | SteelMemberDisplayOptions.Labeled
        };

        // The check boxes only add ShowFill or ShowWidthLabel bits; an unchecked box adds nothing
        // to the mode's bits.
        if (FindProperty<BoolPropertyItem>(PropertyItems, PropertyValueType.SteelMemberShowFill)
                ?.BoolValue == true)
        {
            options |= SteelMemberDisplayOptions.ShowFill;
        }

        if (FindProperty<BoolPropertyItem>(PropertyItems, PropertyValueType.SteelMemberShowWidthLabel)
                ?.BoolValue == true)
        {
            options |= SteelMemberDisplayOptions.ShowWidthLabel;
        }

        member.SetDisplayOptionsTyped(options);
    }

    /// <summary>
    /// Set by PropertyValueChanged and read by SaveWidths.
    /// </summary>
    private enum WidthEditIntent
    {
        None,
        CenteredTotal,
        IndividualSides
    }
}
