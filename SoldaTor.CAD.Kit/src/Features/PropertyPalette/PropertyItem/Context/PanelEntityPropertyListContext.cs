/*
 * Builds, edits and saves the property-palette view of a panel entity. Create reads the PanelData
 * of an AecPanelMgd and fills the context's PropertyItems group by group. Load then gives the
 * hatch pattern item its list of patterns, and PropertyValueChanged keeps linked items in step as
 * the user edits: the hatch scale, the numbering prefix and the final number. Save opens the
 * entity for write, reads its PanelData again, copies every changed item into that data, writes it
 * back and refreshes the graphics. The PanelData property is the shared state: it is set by the
 * constructor, replaced in Save and changed in place by UpdatePanelProperties.
 */
using Autodesk.AutoCAD.DatabaseServices;
using SoldaTor.CAD.AecEntity;
using SoldaTor.CAD.AecEntity.Common;
using SoldaTor.CAD.AecEntity.Panel.Business;
using SoldaTor.CAD.AecEntity.Panel.DataAccess;
using SoldaTor.CAD.AecEntity.Panel.DataAccess.DataModel;
using SoldaTor.CAD.Common.FsTag;
using SoldaTor.CAD.Kit.Features.DrawingManage.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

/// <summary>
/// Property list context for one panel entity, identified by its ObjectId, along with the panel's
/// data and tags.
/// </summary>
public class PanelEntityPropertyListContext : EntityPropertyListContext
{
    /// <summary>
    /// The display name passed to the base comes from CombineTypeName, so a null panelData still
    /// yields a name. Create calls this with no properties and adds the items afterwards.
    /// </summary>
    public PanelEntityPropertyListContext(
        ObjectId id,
        PanelData panelData,
        IReadOnlyList<EntityTag> tags,
        List<EntityPropertyItem>? properties = null)
        : base(CombineTypeName(panelData), id, properties)
    {
        // The null-forgiving operator only silences nullable analysis, so a null argument is
        // stored as it is. Save reads the data again from the entity before using it.
        PanelData = panelData!;
        // Create passes an empty array here when the entity returns no tags.
        Tags = tags;
    }

    /// <summary>
    /// Replaced inside Save with the data read from the opened entity, so edits are applied to the
    /// entity's current state and not to the snapshot taken at creation.
    /// </summary>
    public PanelData PanelData { get; private set; }

    public override EntityType EntityType => EntityType.Panel;

    /// <summary>
    /// Example: PanelName "A1" and BanLeiXing "夹芯板" give "板材:A1-夹芯板". A null panelData or a null
    /// BasicInfo gives just "板材".
    /// </summary>
    private static string CombineTypeName(PanelData panelData)
    {
        if (panelData?.BasicInfo == null)
            return "板材";

        return $"板材:{panelData.BasicInfo.PanelName}-{panelData.BasicInfo.BanLeiXing}";
    }

    /// <summary>
    /// IsWorking stays true while the pattern list loads, and the finally block resets it even if
    /// the provider throws.
    /// </summary>
    public override void Load(IServiceProvider services, CancellationToken token = default)
    {
        this.IsWorking = true;
        try
        {
            LoadPanelInfo(services, PropertyItems);
        }
        finally
        {
            this.IsWorking = false;
        }
    }

    /// <summary>
    /// The pattern item is created with an empty pattern list in CreateHatchProperty, so this is
    /// where it gets its real choices. When no such item exists, for example on a panel without
    /// BasicInfo, the provider is never resolved.
    /// </summary>
    internal static void LoadPanelInfo(
        IServiceProvider service,
        IReadOnlyList<EntityPropertyItem> propertyItems)
    {
        // The type check uses the first item whose value type is HatchPatternName, and the "as"
        // cast yields null if that item is of another class.
        var patternProperty = propertyItems.FirstOrDefault(p => p.PropertyValueType == PropertyValueType.HatchPatternName) as PanelHatchPatternsPropertyItem;
        if (patternProperty != null)
        {
            // GetRequiredService throws if IPanelHatchPatternProvider is not registered in the
            // container.
            var provider = service.GetRequiredService<IPanelHatchPatternProvider>();
            var patterns = provider.Read().ToList();
            patternProperty.InitPatterns(patterns);
        }
    }

    /// <summary>
    /// Because the body contains yield break, this is a C# iterator. Nothing here runs, not even
    /// the Id check, until the caller enumerates the returned sequence. It yields no IAfterSave
    /// items.
    /// </summary>
    public override IEnumerable<IAfterSave> Save(Transaction trans)
    {
        if (this.Id == ObjectId.Null)
            throw new ArgumentException("Id不可用！");

        // The direct cast throws InvalidCastException if the Id refers to an object that is not an
        // AecPanelMgd.
        var ent = (AecPanelMgd)trans.GetObject(this.Id, OpenMode.ForWrite);
        this.PanelData = ent.GetPanelData();

        // 遍历属性Item，写入对应的数据。
        foreach (var item in this.PropertyItems)
        {
            // Unchanged items are skipped. If nothing changed, the freshly read data is still
            // written back and the graphics are still refreshed below.
            if (!item.IsChanged)
                continue;

            // This check sits inside the loop, so a panel without BasicInfo throws only when at
            // least one item was changed.
            if (this.PanelData?.BasicInfo == null)
                throw new NotSupportedException("板属性为空！");

            // These sub-objects are created when missing, so the cases below can assign into
            // hatch, numbering and merge data without their own null checks.
            this.PanelData.HatchPatternInfo ??= new HatchPatternInfo();
            this.PanelData.NumberingAndEncodingInfo ??= new NumberingAndEncodingInfo();
            this.PanelData.PanelMergeInfo ??= new PanelMergeInfo();

            // 应用属性更改。
            item.Save(false);

            // Nothing follows the switch inside the loop, so "continue" and "break" both move on
            // to the next item. The listed types and any type without a case write nothing into
            // PanelData.
            switch (item.PropertyValueType)
            {
                case PropertyValueType.Normal: continue;
                case PropertyValueType.AnchorPos: continue;
                case PropertyValueType.AnchorSize: continue;
                case PropertyValueType.Width: continue;
                case PropertyValueType.Height: continue;
                case PropertyValueType.OpeningAnchorPosType: continue;
                case PropertyValueType.LabelContent: continue;
                case PropertyValueType.LabelTextHeight: continue;
                case PropertyValueType.OffsetX: continue;
                case PropertyValueType.OffsetY: continue;
                case PropertyValueType.PanelMergeInfo: continue;

                // 基本信息。
                case PropertyValueType.PanelName:
                    // A null item value is stored as an empty string. The text cases below follow
                    // the same rule.
                    this.PanelData.BasicInfo.PanelName = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.BanColor:
                    this.PanelData.BasicInfo.BanColor = item.Value?.ToString() ?? string.Empty;
                    break;

                // 编号与唯一编码。
                case PropertyValueType.PanelNumberSequence:
                    // A cleared sequence is stored as 1, which is also the default that
                    // UpdatePanelProperties uses when it builds the final number.
                    this.PanelData.NumberingAndEncodingInfo.Sequence = ((IntPropertyItem)item).IntValue ?? 1;
                    break;
                case PropertyValueType.FinalDisplayNumber:
                    this.PanelData.NumberingAndEncodingInfo.FinalDisplayNumber = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.CustomPrefix_1:
                    this.PanelData.NumberingAndEncodingInfo.CustomPrefix_1 = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.CustomPrefix_2:
                    this.PanelData.NumberingAndEncodingInfo.CustomPrefix_2 = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.CustomPrefix_3:
                    this.PanelData.NumberingAndEncodingInfo.CustomPrefix_3 = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.CustomPrefix_4:
                    this.PanelData.NumberingAndEncodingInfo.CustomPrefix_4 = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.CustomPrefix_5:
                    this.PanelData.NumberingAndEncodingInfo.CustomPrefix_5 = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.CustomSuffix:
                    this.PanelData.NumberingAndEncodingInfo.CustomSuffix = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.MergeSuffix:
                    this.PanelData.NumberingAndEncodingInfo.MergeSuffix = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.ShapeSuffix:
                    this.PanelData.NumberingAndEncodingInfo.ShapeSuffix = item.Value?.ToString() ?? string.Empty;
                    break;

                // 尺寸信息。
                case PropertyValueType.GuiBingBanChang:
                    this.PanelData.BasicInfo.GuiBingLength = ((IntPropertyItem)item).IntValue ?? -1;
                    break;
                case PropertyValueType.BanHou:
                    // A cleared thickness is stored as -1.
                    this.PanelData.BasicInfo.Thickness = ((DoublePropertyItem)item).DoubleValue ?? -1;
                    break;

                // 类型与位置。
                case PropertyValueType.BanLeiXing:
                    this.PanelData.BasicInfo.BanLeiXing = item.Value?.ToString() ?? string.Empty;
                    break;
                case PropertyValueType.PanelInstallationPosition:
                    // The selected option's Value is cast to the enum. When nothing is selected,
                    // the enum's default (zero) value is stored. The shape, roof form and roof
                    // hand cases below work the same way.
                    this.PanelData.BasicInfo.InstallationPosition = (PreDefineds.InstallPosition)(((EnumDropdownPropertyItem)item).SelectedValue?.Value ?? default(PreDefineds.InstallPosition));
                    break;
                case PropertyValueType.PanelShapeType:
                    this.PanelData.PanelShapeInfo.ShapeType = (PreDefineds.PanelShapeType)(((EnumDropdownPropertyItem)item).SelectedValue?.Value ?? default(PreDefineds.PanelShapeType));
                    break;
                case PropertyValueType.PanelIsPositivePressure:
                    // Only the option "正压" sets true; "反压" and "<空>" both store false.
                    this.PanelData.BasicInfo.IsPositivePressure = ((DropdownPropertyItem)item).Value?.ToString() == "正压";
                    break;

                // 填充信息。
                case PropertyValueType.PanelHatchColor:
                    if (this.PanelData.HatchPatternInfo == null) continue;
                    // A value that is not a boxed int, such as null, leaves the stored fill color
                    // unchanged.
                    if (item.Value is not int val) continue;
                    this.PanelData.HatchPatternInfo.PatFillColor = val;
                    break;

                case PropertyValueType.PanelHatchScale:
                    // A cleared scale is stored as -1.
                    this.PanelData.HatchPatternInfo.PatScale = ((DoublePropertyItem)item).DoubleValue ?? -1;
                    break;

                case PropertyValueType.HatchPatternName:
                    var patVal = ((PanelHatchPatternsPropertyItem)item).Value?.ToString() ?? string.Empty;
                    // The option "无" is stored as an empty pattern name, and any other text is
                    // stored as it is. The case ends with continue, which here has the same effect
                    // as break.
                    this.PanelData.HatchPatternInfo.PatternName = patVal == "无" ? string.Empty : patVal;
                    continue;

                // 屋面和坡度信息。
                case PropertyValueType.PanelSlopeAngle:
                    // The text is trimmed first, so input made only of spaces counts as empty and
                    // clears both the raw input and the angle (set to 0).
                    var slopeText = item.Value?.ToString()?.Trim() ?? string.Empty;
                    if (string.IsNullOrEmpty(slopeText))
                    {
                        this.PanelData.BasicInfo.SlopeInputRaw = string.Empty;
                        this.PanelData.BasicInfo.SlopeAngleRadians = 0d;
                        break;
                    }
                    // The "Slope:" prefix is added before parsing. Input that SlopeInputUtil
                    // cannot parse is dropped silently, and the stored slope stays as it was.
                    var slopeInput = "Slope:" + slopeText;
                    if (SlopeInputUtil.TryParse(slopeInput, out _))
                        this.PanelData.BasicInfo.SetSlopeInput(slopeInput);
                    break;

                case PropertyValueType.RoofPanelXingShi:
                    this.PanelData.BasicInfo.RoofPanelXingShi = (PreDefineds.RoofPanelXingShi)(((EnumDropdownPropertyItem)item).SelectedValue?.Value ?? default(PreDefineds.RoofPanelXingShi));
                    break;

                case PropertyValueType.RoofPanelHand:
                    this.PanelData.BasicInfo.RoofPanelHand = (PreDefineds.RoofPanelHand)(((EnumDropdownPropertyItem)item).SelectedValue?.Value ?? default(PreDefineds.RoofPanelHand));
                    break;
            }
        }

        // 数据写入，修改实体外观。
        ent.SetPanelData(this.PanelData);
        // Called after SetPanelData, so the entity is reloaded and its graphics flushed from the
        // data just written.
        ent.LoadFromNode();
        ent.FlushGraphicSubEntities(false);
        // Ends the iterator without yielding any after-save actions.
        yield break;
    }

    /// <summary>
    /// Starts from a context with no items. Each helper then appends to context.PropertyItems, so
    /// the order of the calls is the display order. CreateOrRemoveRoofProperty must run after
    /// CreateTypeAndPositionProperty because it needs the installation item that call returns. When
    /// the data or BasicInfo is null, the context holds no items.
    /// </summary>
    public static PanelEntityPropertyListContext Create(AecPanelMgd panelMgd)
    {
        var panelData = panelMgd.GetPanelData();
        // A null tag result becomes an empty array, so Tags is not null for contexts built here.
        var tags = panelMgd.GetTag() ?? Array.Empty<EntityTag>();
        var properties = new List<EntityPropertyItem>();
        var context = new PanelEntityPropertyListContext(panelMgd.Id, panelData!, tags);

        if (panelData is { BasicInfo: not null })
        {
            // 基本信息。
            CreateBasicProperty(context, panelData.BasicInfo, tags);

            // 编号与编码。
            CreateNumberingProperty(context, panelData);

            // 尺寸信息。
            CreateDimensionProperty(context, panelMgd, panelData.BasicInfo, panelData.NumberingAndEncodingInfo);

            // 类型与位置。
            var installationProperty = CreateTypeAndPositionProperty(context, panelData.BasicInfo, panelData.PanelShapeInfo);

            // 填充信息。
            CreateHatchProperty(context, panelData.HatchPatternInfo);

            // 合并信息（如果存在）。
            if (panelData.PanelMergeInfo != null)
                context.PropertyItems.Add(new PanelMergePropertyItem(panelData.PanelMergeInfo, context, "合并信息", PropertyValueType.PanelMergeInfo, category: "合并信息"));

            // 屋面板特有。
            CreateOrRemoveRoofProperty(context, panelMgd, panelData, installationProperty);
        }

        foreach (var item in properties)
        {
            context.PropertyItems.Add(item);
        }

        // Called once every item is in place, so the grouped view covers the complete list.
        context.GenerateGroupView();

        return context;
    }

    /// <summary>
    /// Adds the name and color as editable text items. Save writes them back to PanelName and
    /// BanColor.
    /// </summary>
    private static void CreateBasicProperty(
        PanelEntityPropertyListContext context,
        PanelBasicInfo basicInfo,
        IReadOnlyList<EntityTag> tags)
    {
        var cgy = "基本信息";
        context.PropertyItems.Add(new TextPropertyItem(
            name: "板材名称",
            value: basicInfo.PanelName,
            context: context,
            PropertyValueType.PanelName,
            isReadonly: false,
            category: cgy));
        context.PropertyItems.Add(new TextPropertyItem(
            name: "颜色",
            value: basicInfo.BanColor,
            context: context,
            PropertyValueType.BanColor,
            isReadonly: false,
            category: cgy));
    }

    /// <summary>
    /// Adds the roof-only items when the installation position's description matches 屋面板 or 屋面墙板,
    /// and otherwise removes any roof items already in the list. It does nothing unless it is given
    /// the installation position item.
    /// </summary>
    private static void CreateOrRemoveRoofProperty(
        PanelEntityPropertyListContext context,
        AecPanelMgd panelMgd,
        PanelData panelData,
        EnumDropdownPropertyItem installationProperty)
    {
        if (installationProperty is not { PropertyValueType: PropertyValueType.PanelInstallationPosition })
            return;

        var cgy = "屋面板特有属性";
        // Create calls this only when BasicInfo is not null, so on that path this assignment keeps
        // the existing object.
        panelData.BasicInfo ??= new PanelBasicInfo();

        if (
            installationProperty.SelectedValue?.Description == PreDefineds.InstallPosition.屋面板.GetDescription() ||
            installationProperty.SelectedValue?.Description == PreDefineds.InstallPosition.屋面墙板.GetDescription())
        {
            context.PropertyItems.Add(CreateEnumProperty<PreDefineds.RoofPanelXingShi>(
                "屋面板形式", panelData.BasicInfo.RoofPanelXingShi, context,
                PropertyValueType.RoofPanelXingShi, cgy, false));

            context.PropertyItems.Add(CreateEnumProperty<PreDefineds.RoofPanelHand>(
                "屋面板左右手", panelData.BasicInfo.RoofPanelHand, context,
                PropertyValueType.RoofPanelHand, cgy, false));

            // Shows the stored raw slope input in display form. Save adds the "Slope:" prefix back
            // before parsing.
            var slopeText = SlopeInputUtil.GetDisplayText(panelData.BasicInfo?.SlopeInputRaw);
            context.PropertyItems.Add(new TextPropertyItem(
                name: "坡度",
                value: slopeText,
                context: context,
                PropertyValueType.PanelSlopeAngle,
                isReadonly: false,
                category: cgy));
        }
        else
        {
            // Walks the list by index because items are removed during the loop.
            for (var i = 0; i < context.PropertyItems.Count; i++)
            {
                var pvt = context.PropertyItems[i].PropertyValueType;
                if (pvt == PropertyValueType.RoofPanelXingShi
                    || pvt == PropertyValueType.RoofPanelHand
                    || pvt == PropertyValueType.PanelSlopeAngle)
                {
                    // The post-decrement keeps the index on the item that moves into the removed
                    // slot. Example: in [A, Hand, Slope, B], removing Hand at i=1 sets i to 0, and
                    // the loop increment brings it back to 1, which is now Slope.
                    context.PropertyItems.RemoveAt(i--);
                }
            }
        }
    }

    /// <summary>
    /// Adds the pattern, scale and color items. When hatchPatternInfo is null, all three start with
    /// null values. The pattern item starts with an empty pattern list that LoadPanelInfo fills
    /// later.
    /// </summary>
    private static void CreateHatchProperty(
        PanelEntityPropertyListContext context,
        HatchPatternInfo? hatchPatternInfo)
    {
        var cgy = "填充信息";

        context.PropertyItems.Add(new PanelHatchPatternsPropertyItem(
            "填充图案",
            category: cgy,
            value: hatchPatternInfo?.PatternName,
            propertyValueType: PropertyValueType.HatchPatternName,
            context: context,
            patterns: [],
            description: null)
        { IsReadonly = false });

        context.PropertyItems.Add(new DoublePropertyItem(
            "填充比例",
            category: cgy,
            value: hatchPatternInfo?.PatScale,
            context: context,
            propertyValueType: PropertyValueType.PanelHatchScale, isReadonly: false));

        context.PropertyItems.Add(new ColorPropertyItem("填充颜色",
            category: cgy,
            value: hatchPatternInfo?.PatFillColor,
            context: context,
            propertyValueType: PropertyValueType.PanelHatchColor));
    }

    /// <summary>
    /// The installation item is built first because its selected description selects the BanLeiXing
    /// options. It is added after the 板类型 item, so 板类型 is shown first. The installation item is
    /// returned for CreateOrRemoveRoofProperty.
    /// </summary>
    private static EnumDropdownPropertyItem CreateTypeAndPositionProperty(
        PanelEntityPropertyListContext context,
        PanelBasicInfo basicInfo,
        PanelShapeInfo shapeInfo)
    {
        var cgy = "类型与位置";

        var installationProperty = CreateEnumProperty<PreDefineds.InstallPosition>(
            "板位置", basicInfo.InstallationPosition, context,
            PropertyValueType.PanelInstallationPosition, cgy);

        var panelLeiXingProperty = new DropdownPropertyItem(
            name: "板类型", basicInfo.BanLeiXing,
            FilteredBanLeiXingOptions(installationProperty.SelectedValue?.Description),
            context,
            propertyValueType: PropertyValueType.BanLeiXing,
            category: cgy);

        context.PropertyItems.Add(panelLeiXingProperty);
        context.PropertyItems.Add(installationProperty);

        context.PropertyItems.Add(CreateEnumProperty<PreDefineds.PanelShapeType>(
            "板形状", shapeInfo?.ShapeType ?? default(PreDefineds.PanelShapeType), context,
            PropertyValueType.PanelShapeType, cgy, true));

        // The 正反压 item exists only when the panel's BanLeiXing is 压型板.
        if (panelLeiXingProperty.SelectedValue == "压型板")
        {
            context.PropertyItems.Add(CreatePositivePressureProperty(context, panelLeiXingProperty, basicInfo));
        }

        return installationProperty;
    }

    private static EntityPropertyItem CreatePositivePressureProperty(
        PanelEntityPropertyListContext context,
        DropdownPropertyItem panelLeiXingProperty,
        PanelBasicInfo basicInfo)
    {
        // The only call in this file is guarded by the 压型板 check, so the result is "正压" when
        // IsPositivePressure is true and "反压" otherwise. Save turns the choice back into a bool.
        string defaultValue = panelLeiXingProperty.SelectedValue == "压型板"
            ? (basicInfo?.IsPositivePressure == true ? "正压" : "反压")
            : "<空>";

        var options = new FilterObservableCollection<string>(new[] { "<空>", "正压", "反压" });

        return new DropdownPropertyItem(
            name: "正反压",
            value: defaultValue,
            options,
            context: context,
            propertyValueType: PropertyValueType.PanelIsPositivePressure,
            category: "类型与位置",
            isReadonly: false);
    }

    /// <summary>
    /// A position description containing "墙面" gives three options: 压型板, 夹芯板 and &lt;空&gt;. Any
    /// other description, including null, gives five options. &lt;空&gt; is last in both lists.
    /// </summary>
    protected static IReadOnlyList<string> FilteredBanLeiXingOptions(string? panelPosition)
    {
        if (panelPosition?.Contains("墙面") == true)
            return new FilterObservableCollection<string>(["压型板", "夹芯板", "<空>"]);
        else
            return new FilterObservableCollection<string>(["压型板", "夹芯板", "单层采光板", "保温采光板", "<空>"]);
    }

    /// <summary>
    /// The geometric length and width are rounded to two decimals; for example 1234.5678 shows as
    /// 1234.57. Every item added here is read-only except the thickness, which Save writes back to
    /// Thickness.
    /// </summary>
    private static void CreateDimensionProperty(
        PanelEntityPropertyListContext context,
        AecPanelMgd panelMgd,
        PanelBasicInfo basicInfo,
        NumberingAndEncodingInfo numberingAndEncodingInfo)
    {
        var cgy = "尺寸信息";

        var plateLength = Math.Round(panelMgd.GetGeomLength(), 2);
        var plateWidth = Math.Round(panelMgd.GetGeomWidth(), 2);
        var thickness = basicInfo.Thickness;

        // Roof panels also get a status line and a geometry-mode line, plus actual length and
        // width when the entity reports dimensions.
        if (PanelDimensionUtil.IsRoof(basicInfo))
        {
            var actual = panelMgd.GetActualDimensions();
            var dimensionStatus = PanelDimensionUtil.Describe(actual.Status);
            if (actual.ReviewRequired)
                dimensionStatus += "; 待复核: 原人工尺寸和编号已保留";
            context.PropertyItems.Add(new TextPropertyItem(
                name: "屋面尺寸状态",
                value: dimensionStatus,
                context: context,
                propertyValueType: PropertyValueType.RoofDimensionStatus,
                isReadonly: true,
                category: cgy));
            context.PropertyItems.Add(new TextPropertyItem(
                name: "屋面表达",
                value: basicInfo.RoofGeometryMode switch
                {
                    RoofGeometryMode.Unspecified => "未明确",
                    RoofGeometryMode.Projected => "水平投影",
                    RoofGeometryMode.Actual => "坡面实形",
                    _ => $"未知({(int)basicInfo.RoofGeometryMode})"
                },
                context: context,
                propertyValueType: PropertyValueType.RoofGeometryMode,
                isReadonly: true,
                category: cgy));
            if (actual.HasDimensions)
            {
                context.PropertyItems.Add(new DoublePropertyItem(
                    "实际板长",
                    Math.Round(actual.Length, 2),
                    context,
                    PropertyValueType.PanelActualLength,
                    cgy,
                    isReadonly: true));
                context.PropertyItems.Add(new DoublePropertyItem(
                    "实际板宽",
                    Math.Round(actual.Width, 2),
                    context,
                    PropertyValueType.PanelActualWidth,
                    cgy,
                    isReadonly: true));
            }
        }

        // 几何板宽和材料板宽。
        context.PropertyItems.Add(new DoublePropertyItem(
            "几何板宽",
            plateWidth,
            context,
            PropertyValueType.BanKuan,
            cgy,
            isReadonly: true,
            description: "板材的几何宽度尺寸"));
        context.PropertyItems.Add(new DoublePropertyItem(
            "材料板宽",
            basicInfo?.StandardWidth,
            context,
            PropertyValueType.MaterialWidth,
            cgy,
            isReadonly: true));

        // 图形板长。
        context.PropertyItems.Add(new DoublePropertyItem(
            "图形板长",
            plateLength,
            context,
            PropertyValueType.BanChang,
            cgy,
            isReadonly: true,
            description: "图形平面内沿板长方向的跨度"));
        context.PropertyItems.Add(new DoublePropertyItem(
            "归并板长",
            basicInfo?.GuiBingLength,
            context,
            PropertyValueType.GuiBingBanChang,
            cgy,
            isReadonly: true));

        // 板厚。
        context.PropertyItems.Add(new DoublePropertyItem(
            "板厚",
            thickness,
            context,
            PropertyValueType.BanHou,
            cgy,
            isReadonly: false,
            description: "板材的厚度尺寸"));
    }

    /// <summary>
    /// Builds the numbering group: enabled custom prefixes, the full prefix, the sequence, exactly
    /// one suffix item, the final number, and the read-only ID and axis items.
    /// </summary>
    private static void CreateNumberingProperty(
        PanelEntityPropertyListContext context,
        PanelData panelData)
    {
        var basicInfo = panelData.BasicInfo;
        var numberingAndEncodingInfo = panelData.NumberingAndEncodingInfo;
        var cgy = "编号信息";

        // 加载前缀配置并创建自定义前缀属性
        var prefixConfig = PrefixConfigManager.LoadConfig();
        var prefixPropertyTypes = new[]
        {
            PropertyValueType.CustomPrefix_1,
            PropertyValueType.CustomPrefix_2,
            PropertyValueType.CustomPrefix_3,
            PropertyValueType.CustomPrefix_4,
            PropertyValueType.CustomPrefix_5
        };

        for (int i = 0; i < 5; i++)
        {
            // Items is read by index 0 to 4, so when it is not null it needs at least five
            // entries. A slot with a null entry or a disabled entry gets no item, and its label is
            // taken from the config's DisplayName.
            var item = prefixConfig?.Items?[i];
            if (item != null && item.IsEnabled)
            {
                // Maps slot i to the matching CustomPrefix field. Slot 0 reads CustomPrefix_1, and
                // so on.
                var value = i switch
                {
                    0 => numberingAndEncodingInfo?.CustomPrefix_1 ?? string.Empty,
                    1 => numberingAndEncodingInfo?.CustomPrefix_2 ?? string.Empty,
                    2 => numberingAndEncodingInfo?.CustomPrefix_3 ?? string.Empty,
                    3 => numberingAndEncodingInfo?.CustomPrefix_4 ?? string.Empty,
                    4 => numberingAndEncodingInfo?.CustomPrefix_5 ?? string.Empty,
                    _ => string.Empty
                };

                context.PropertyItems.Add(new TextPropertyItem(
                    name: item.DisplayName,
                    value: value,
                    context: context,
                    propertyValueType: prefixPropertyTypes[i],
                    isReadonly: false,
                    category: cgy,
                    description: $"自定义前缀{i + 1}"));
            }
        }

        // Read-only. Its value is recomputed by UpdatePanelProperties whenever a prefix, the
        // sequence or a suffix changes.
        context.PropertyItems.Add(new TextPropertyItem(
            name: "编号前缀",
            value: numberingAndEncodingInfo == null ? string.Empty : numberingAndEncodingInfo.GetFullPrefix(),
            context: context,
            PropertyValueType.FullPrefix,
            isReadonly: true,
            category: cgy,
            description: "板材编号前缀"
        ));


        context.PropertyItems.Add(new IntPropertyItem("编号", numberingAndEncodingInfo?.Sequence, context,
            PropertyValueType.PanelNumberSequence, cgy, "板材编号序列号") { IsReadonly = false });

        // L and M corner shapes take the corner suffix first. Otherwise, merge data that reports
        // HasData takes the merge suffix, and every other panel gets the custom suffix. Only one
        // suffix item is ever added, which decides the branch UpdatePanelProperties takes.
        bool isCornerPanel = panelData.PanelShapeInfo != null &&
            (panelData.PanelShapeInfo.ShapeType == PreDefineds.PanelShapeType.L_型转角板 ||
             panelData.PanelShapeInfo.ShapeType == PreDefineds.PanelShapeType.M_型转角板);

        bool hasMergeInfo = panelData.PanelMergeInfo != null && panelData.PanelMergeInfo.HasData();

        if (isCornerPanel)
        {
            context.PropertyItems.Add(new TextPropertyItem("转角板后缀",
                numberingAndEncodingInfo?.ShapeSuffix ?? string.Empty, context,
                PropertyValueType.ShapeSuffix, false, cgy, "转角板编号后缀（如L1、L2、M等）"));
        }
        else if (hasMergeInfo)
        {
            context.PropertyItems.Add(new TextPropertyItem("合并板后缀",
                numberingAndEncodingInfo?.MergeSuffix ?? string.Empty, context,
                PropertyValueType.MergeSuffix, false, cgy, "合并板编号后缀（如-1、-2、-3等）"));
        }
        else
        {
            context.PropertyItems.Add(new TextPropertyItem("自定义后缀", numberingAndEncodingInfo?.CustomSuffix ?? "", context,
                PropertyValueType.CustomSuffix, false, cgy, "板材编号后缀"));
        }

        // Read-only. UpdatePanelProperties rebuilds it from the full prefix, the sequence and
        // whichever suffix item is present.
        context.PropertyItems.Add(new TextPropertyItem("最终编号",
            numberingAndEncodingInfo?.FinalDisplayNumber ?? string.Empty, context,
            PropertyValueType.FinalDisplayNumber, true, cgy, "由4个组成部分自动拼接的最终编号前缀"));

        // Identity and axis values are shown read-only, so Save has no case for them.
        context.PropertyItems.Add(new TextPropertyItem("唯一ID",
            basicInfo?.UniqueNum ?? string.Empty, context, PropertyValueType.GUID, true, cgy));
        context.PropertyItems.Add(new TextPropertyItem("起始轴号",
            basicInfo?.SecondaryAxisStart ?? string.Empty, context,
            PropertyValueType.SecondaryAxisStart, true, cgy));
        context.PropertyItems.Add(new TextPropertyItem("结束轴号",
            basicInfo?.SecondaryAxisEnd ?? string.Empty, context,
            PropertyValueType.SecondaryAxisEnd, true, cgy));
        context.PropertyItems.Add(new TextPropertyItem("立面轴线",
            basicInfo?.PrimaryAxis ?? string.Empty, context, PropertyValueType.PrimaryAxis, true, cgy));
    }

    /// <summary>
    /// Passes the context's current PanelData so that prefix edits are also copied into it.
    /// </summary>
    public override void PropertyValueChanged(EntityPropertyItem propertyItem)
    {
        UpdatePanelProperties(PropertyItems, propertyItem, PanelData);
    }

    /// <summary>
    /// 属性值改变时，联动改变其他属性值。
    /// </summary>
    public static void UpdatePanelProperties(
        IReadOnlyList<EntityPropertyItem> propertyItems,
        EntityPropertyItem propertyItem,
        PanelData? PanelData = null)
    {
        // 同步填充比例：根据当前选中的图案，同步默认比例。
        if (propertyItem.PropertyValueType == PropertyValueType.HatchPatternName)
        {
            if (propertyItem is PanelHatchPatternsPropertyItem patternPropertyItem)
            {
                var patternScaleProperty = propertyItems.FindProperty<DoublePropertyItem>(PropertyValueType.PanelHatchScale);
                if (patternScaleProperty != null && patternPropertyItem.SelectedPattern != null)
                {
                    patternScaleProperty.DoubleValue = patternPropertyItem.SelectedPattern.DefaultScale;
                    // Returns only after the scale is set. When no scale item or no selected
                    // pattern exists, control falls through to the numbering check, which does not
                    // match this type.
                    return;
                }
            }
        }

        // 自定义前缀或编号改变：触发前缀和启用编号拼接。
        if (propertyItem.PropertyValueType == PropertyValueType.PanelNumberSequence ||
            propertyItem.PropertyValueType == PropertyValueType.CustomPrefix_1 ||
            propertyItem.PropertyValueType == PropertyValueType.CustomPrefix_2 ||
            propertyItem.PropertyValueType == PropertyValueType.CustomPrefix_3 ||
            propertyItem.PropertyValueType == PropertyValueType.CustomPrefix_4 ||
            propertyItem.PropertyValueType == PropertyValueType.CustomPrefix_5 ||
            propertyItem.PropertyValueType == PropertyValueType.CustomSuffix ||
            propertyItem.PropertyValueType == PropertyValueType.MergeSuffix ||
            propertyItem.PropertyValueType == PropertyValueType.ShapeSuffix)
        {
            // 更新NumberingAndEncodingInfo数据
            var prefix1Prop = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.CustomPrefix_1);
            // FindProperty yields null for a disabled prefix slot, since no item was created for
            // it.
            var prefix2Prop = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.CustomPrefix_2);
            var prefix3Prop = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.CustomPrefix_3);
            var prefix4Prop = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.CustomPrefix_4);
            var prefix5Prop = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.CustomPrefix_5);

            // Slots without an item are written as empty strings, so a disabled prefix is cleared
            // in PanelData. The entity itself changes only when Save runs.
            if (PanelData?.NumberingAndEncodingInfo != null)
            {
                PanelData.NumberingAndEncodingInfo.CustomPrefix_1 = prefix1Prop?.StringValue ?? string.Empty;
                PanelData.NumberingAndEncodingInfo.CustomPrefix_2 = prefix2Prop?.StringValue ?? string.Empty;
                PanelData.NumberingAndEncodingInfo.CustomPrefix_3 = prefix3Prop?.StringValue ?? string.Empty;
                PanelData.NumberingAndEncodingInfo.CustomPrefix_4 = prefix4Prop?.StringValue ?? string.Empty;
                PanelData.NumberingAndEncodingInfo.CustomPrefix_5 = prefix5Prop?.StringValue ?? string.Empty;
            }

            // 重新计算编号前缀
            var intProp = propertyItems.OfType<IntPropertyItem>()
                .FirstOrDefault(p => p.PropertyValueType == PropertyValueType.PanelNumberSequence && p.Name == "编号");
            // Only one of these three suffix lookups finds an item in a list built by Create.
            var customSuffixProp = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.CustomSuffix);
            var mergeSuffixProp = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.MergeSuffix);
            var shapeSuffixProp = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.ShapeSuffix);

            string newFullPrefix = string.Empty;
            // Without numbering data, the full prefix becomes an empty string.
            if (PanelData?.NumberingAndEncodingInfo != null)
            {
                newFullPrefix = PanelData.NumberingAndEncodingInfo.GetFullPrefix();
            }

            // The match checks both the type and the label "编号前缀".
            var prefixItem = propertyItems.OfType<TextPropertyItem>().FirstOrDefault(p => p.PropertyValueType == PropertyValueType.FullPrefix && p.Name == "编号前缀");
            if (prefixItem != null)
            {
                prefixItem.StringValue = newFullPrefix;
            }

            // 重新计算最终计算编号
            var finalPrefixItem = propertyItems.FindProperty<TextPropertyItem>(PropertyValueType.FinalDisplayNumber);
            // The final number is rebuilt only when a final number item exists and PanelData is
            // not null. A missing or cleared sequence counts as 1.
            if (finalPrefixItem != null && PanelData != null)
            {
                int seq = 1;
                if (intProp != null)
                {
                    seq = intProp.IntValue ?? 1;
                }

                // 根据最新的后缀类型构建编号
                if (shapeSuffixProp != null)
                {
                    finalPrefixItem.StringValue = newFullPrefix + $"{seq}" + (shapeSuffixProp.StringValue ?? string.Empty);
                }
                else if (mergeSuffixProp != null)
                {
                    finalPrefixItem.StringValue = newFullPrefix + $"{seq}" + (mergeSuffixProp.StringValue ?? string.Empty);
                }
                else
                {
                    var cusSuffixProp = customSuffixProp?.StringValue ?? string.Empty;
                    finalPrefixItem.StringValue = newFullPrefix + $"{seq}" + cusSuffixProp;
                }
            }

            // Stops after the numbering update, which is the last handled kind of change.
            return;
        }
    }
}
