/*
 * Holds the property items for one ShouBianInfo, shown as a sub-list under a
 * JieDianLineEntityPropertyListContext. The constructor adds basic, cross-section and split-rule
 * items and then builds a view grouped by category. Every item names the parent context as its
 * owner, not this object. The basic and cross-section items are read-only. The split-rule items
 * are editable, and which of them exist depends on the current LayoutMode. OnLayoutModeChanged
 * stores the new mode on the ShouBianInfo and rebuilds the list. It then puts the original
 * layout-mode item back, so the same item instance stays in place.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using CommunityToolkit.Mvvm.ComponentModel;

using SoldaTor.CAD.AecEntity.JieDianLine.DataModel;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

/// <summary>
/// 收边信息子属性集合
/// </summary>
public partial class ShouBianEntityPropertyListContext : ObservableObject
{
    private readonly ShouBianInfo _shouBianInfo;

    private readonly JieDianLineEntityPropertyListContext _parentContext;

    /// <summary>
    /// The toolkit generates a View property from this field that raises change notification, so a
    /// rebuilt view reaches bindings.
    /// </summary>
    [ObservableProperty]
    private ICollectionView? _view;

    private readonly ObservableCollection<EntityPropertyItem> _propertyItems = new();

    public ObservableCollection<EntityPropertyItem> PropertyItems => _propertyItems;

    public ShouBianEntityPropertyListContext(ShouBianInfo shouBianInfo, JieDianLineEntityPropertyListContext parentContext)
    {
        _shouBianInfo = shouBianInfo;
        _parentContext = parentContext;
        CreateProperties();
        GenerateGroupView();
    }

    public ShouBianInfo ShouBianInfo => _shouBianInfo;

    /// <summary>
    /// Both this and ShouBianName are null when BaseInfo is null.
    /// </summary>
    public string? ShouBianNumber => _shouBianInfo.BaseInfo?.ShouBianNumber;

    public string? ShouBianName => _shouBianInfo.BaseInfo?.ShouBianName;

    private void CreateProperties()
    {
        CreateBasicInfoProperties();
        CreateCrossSectionInfoProperties();
        CreateSplitRuleProperties();
    }

    private void CreateBasicInfoProperties()
    {
        var baseInfo = _shouBianInfo.BaseInfo;

        // The parent context is passed as the owner, so these items report to the JieDianLine
        // context rather than to this sub-list.
        _propertyItems.Add(new TextPropertyItem(
            "收边编号",
            baseInfo?.ShouBianNumber,
            _parentContext,
            PropertyValueType.ShouBianNumber,
            true,
            "基本信息"));

        _propertyItems.Add(new TextPropertyItem(
            "收边名称",
            baseInfo?.ShouBianName,
            _parentContext,
            PropertyValueType.ShouBianName,
            true,
            "基本信息"));

        _propertyItems.Add(new TextPropertyItem(
            "产品系统",
            baseInfo?.ProductSystem,
            _parentContext,
            PropertyValueType.ProductSystem,
            true,
            "基本信息"));

        _propertyItems.Add(new TextPropertyItem(
            "分类",
            baseInfo?.ShouBianCategory,
            _parentContext,
            PropertyValueType.ShouBianCategory,
            true,
            "基本信息"));

        _propertyItems.Add(new TextPropertyItem(
            "厚度",
            baseInfo?.ShouBianThickness,
            _parentContext,
            PropertyValueType.ShouBianThickness,
            true,
            "基本信息"));

        _propertyItems.Add(new TextPropertyItem(
            "材质",
            baseInfo?.Material,
            _parentContext,
            PropertyValueType.Material,
            true,
            "基本信息"));

        _propertyItems.Add(new TextPropertyItem(
            "颜色",
            baseInfo?.Color,
            _parentContext,
            PropertyValueType.Color,
            true,
            "基本信息"));
    }

    private void CreateCrossSectionInfoProperties()
    {
        var crossSectionInfo = _shouBianInfo.GeometryInfo;

        _propertyItems.Add(new DoublePropertyItem(
            "展宽",
            crossSectionInfo?.ZhanKuan,
            _parentContext,
            PropertyValueType.ZhanKuan,
            "横截面信息",
            true));

        _propertyItems.Add(new TextPropertyItem(
            "折弯道数",
            crossSectionInfo?.ZheWan,
            _parentContext,
            PropertyValueType.ZheWan,
            true,
            "横截面信息"));

        // Null cross-section info and any unlisted enum value both show "无", the same text as
        // MinBianType.None.
        var minBianText = crossSectionInfo?.MinBian switch
        {
            MinBianType.None => "无",
            MinBianType.Single => "单抿",
            MinBianType.Double => "双抿",
            _ => "无"
        };

        _propertyItems.Add(new TextPropertyItem(
            "抿边形式",
            minBianText,
            _parentContext,
            PropertyValueType.MinBian,
            true,
            "横截面信息"));
    }

    private void CreateSplitRuleProperties()
    {
        var splitInfo = _shouBianInfo.SplitInfo;

        // TagData carries this sub-context on the layout-mode item, so code that handles that item
        // can reach back to it.
        var layoutModeDropdown = new EnumDropdownPropertyItem(
            "布置模式",
            splitInfo.LayoutMode,
            typeof(LayoutMode),
            _parentContext,
            PropertyValueType.LayoutMode,
            "分割规则")
        {
            IsReadonly = false,
            TagData = this
        };

        _propertyItems.Add(layoutModeDropdown);

        _propertyItems.Add(new DoublePropertyItem(
            "首尾延伸长度",
            splitInfo.ExtensionLength,
            _parentContext,
            PropertyValueType.ExtensionLength,
            "分割规则",
            false));

        // Length mode adds the division algorithm, maximum segment length and lap length. Dot mode
        // adds item length and item spacing. Any other mode adds no mode-specific items.
        if (splitInfo.LayoutMode == LayoutMode.Length)
        {
            CreateLengthModeProperties("分割规则", splitInfo);
        }
        else if (splitInfo.LayoutMode == LayoutMode.Dot)
        {
            CreateDotModeProperties("分割规则", splitInfo);
        }
    }

    private void CreateLengthModeProperties(string category, LengthSplitInfo splitInfo)
    {
        _propertyItems.Add(new EnumDropdownPropertyItem(
            "分割算法",
            splitInfo.DivisionMode,
            typeof(DivisionMode),
            _parentContext,
            PropertyValueType.DivisionMode,
            category)
        { IsReadonly = false });

        _propertyItems.Add(new DoublePropertyItem(
            "最大分段长度",
            splitInfo.MaxSegmentLength,
            _parentContext,
            PropertyValueType.MaxSegmentLength,
            category,
            false));

        _propertyItems.Add(new DoublePropertyItem(
            "搭接长度",
            splitInfo.SegmentDaJieLength,
            _parentContext,
            PropertyValueType.SegmentDaJieLength,
            category,
            false));
    }

    private void CreateDotModeProperties(string category, LengthSplitInfo splitInfo)
    {
        _propertyItems.Add(new DoublePropertyItem(
            "单件长度",
            splitInfo.ItemLength,
            _parentContext,
            PropertyValueType.ItemLength,
            category,
            false));

        _propertyItems.Add(new DoublePropertyItem(
            "单件间隔",
            splitInfo.ItemSpacing,
            _parentContext,
            PropertyValueType.ItemSpacing,
            category,
            false));
    }

    private void GenerateGroupView()
    {
        // The default view belongs to the collection and is reused on every call. Clearing the
        // group descriptions first stops repeated calls from stacking duplicate groupings.
        var view = System.Windows.Data.CollectionViewSource.GetDefaultView(_propertyItems);
        view.GroupDescriptions.Clear();
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Category"));
        View = view;
    }

    public void RefreshProperties()
    {
        // Every item is recreated from the ShouBianInfo. Edits that were held only in the old
        // items and never written to the info are lost.
        _propertyItems.Clear();
        CreateProperties();
        GenerateGroupView();
    }

    public void OnLayoutModeChanged(LayoutMode newMode)
    {
        // The current layout-mode item is captured before the refresh replaces it.
        var existingLayoutModeProperty = _propertyItems.FirstOrDefault(property =>
            property.PropertyValueType == PropertyValueType.LayoutMode);

        _shouBianInfo.SplitInfo.LayoutMode = newMode;
        RefreshProperties();

        if (existingLayoutModeProperty != null)
        {
            var currentLayoutModeProperty = _propertyItems.FirstOrDefault(property =>
                property.PropertyValueType == PropertyValueType.LayoutMode);
            // If no new layout-mode item is found, the old one is inserted at position 0.
            var index = currentLayoutModeProperty != null ? _propertyItems.IndexOf(currentLayoutModeProperty) : 0;

            if (currentLayoutModeProperty != null)
            {
                _propertyItems.Remove(currentLayoutModeProperty);
            }

            // Seven basic items and three cross-section items come first, so the new layout-mode
            // item sits at index 10. It is removed, and the original instance is inserted at index
            // 10 instead. This keeps the dropdown the user is editing alive.
            _propertyItems.Insert(index, existingLayoutModeProperty);
            GenerateGroupView();
        }
    }

    public override string ToString()
    {
        // A name "A" and number "01" give "A (01)". Null values render as empty, giving " ()".
        return $"{ShouBianName} ({ShouBianNumber})";
    }
}
