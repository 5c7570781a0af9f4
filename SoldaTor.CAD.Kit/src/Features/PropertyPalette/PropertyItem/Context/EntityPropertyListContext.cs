/*
 * Abstract base of the property-palette contexts. It holds the editable items in an
 * ObservableCollection along with observable changed, working and message flags, which
 * CommunityToolkit generates from the marked fields. A grouped view of the items is built on
 * request by subclasses. Create hands a selection to PropertyContextFactory and returns its root
 * context. Subclasses must supply EntityType, PropertyValueChanged and Save, and may override
 * Load, GetPropertyItems and Clear, which do nothing or return PropertyItems by default.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using Autodesk.AutoCAD.DatabaseServices;
using CommunityToolkit.Mvvm.ComponentModel;
using SoldaTor.CAD.Common;
using SoldaTor.CAD.Common.FsTag;

namespace SoldaTor.CAD.Kit.Features.PropertyPalette.PropertyItem.Context;

public abstract partial class EntityPropertyListContext(
    string typeName,
    ObjectId id,
    IEnumerable<EntityPropertyItem>? entityPropertyItems)
    : ObservableObject, IConfigChanged
{
    /// <summary>
    /// Recomputed by NotifyIsChanged from the items rather than set directly by edits.
    /// </summary>
    [ObservableProperty] private bool _isChanged;

    [ObservableProperty] private bool _isWorking;

    /// <summary>
    /// Null until GenerateGroupView assigns it.
    /// </summary>
    [ObservableProperty] public ICollectionView _view = null!;

    [ObservableProperty] private string _workingMsg;

    public abstract EntityType EntityType { get; }

    /// <summary>
    /// 某项工程属性变更
    /// </summary>
    /// <param name="propertyItem"></param>
    public abstract void PropertyValueChanged(EntityPropertyItem propertyItem);

    /// <summary>
    /// Implementations return the after-save actions the caller should run once the transaction's
    /// writes are done.
    /// </summary>
    public abstract IEnumerable<IAfterSave> Save(Transaction trans);
    /// <summary>
    /// A null item list yields an empty collection; the multi-selection context relies on this and
    /// fills the collection later.
    /// </summary>
    public ObservableCollection<EntityPropertyItem> PropertyItems { get; } =
        new(entityPropertyItems ?? Enumerable.Empty<EntityPropertyItem>());

    public bool NotifyIsChanged(IConfigChanged? sender = null)
    {
        // The sender is ignored. GetPropertyItems is used so that subclasses overriding it decide
        // which items count.
        IsChanged = GetPropertyItems().Any(p => p.IsChanged);
        return IsChanged;
    }

    public string TypeName { get; } = typeName;
    public ObjectId Id { get; } = id;

    public IReadOnlyList<EntityTag> Tags { get; protected set; }

    public virtual IEnumerable<EntityPropertyItem> GetPropertyItems()
    {
        return PropertyItems;
    }

    /// <summary>
    /// 加载
    /// </summary>
    /// <param name="services"></param>
    public virtual void Load(IServiceProvider services, CancellationToken token = default)
    {
    }

    public static EntityPropertyListContext Create(IReadOnlyList<DBObject> entities, Transaction trans
        , IServiceProvider services)
    {
        // The factory builds the whole context tree, and only its root is returned.
        var builder = PropertyContextFactory.Create(entities, trans, services);

        return builder.RootContext;
    }

    /// <summary>
    /// 生成分组显示视图
    /// </summary>
    protected void GenerateGroupView()
    {
        // 获取 CollectionViewSource 的 View
        var view = CollectionViewSource.GetDefaultView(PropertyItems ?? new ObservableCollection<EntityPropertyItem>());
        // Items are grouped by their Category value, for example "基本信息" for the axis number.
        view.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
        View = view;
    }

    public override string ToString()
    {
        // Returns the type label, for example "轴线" or "板材 · 3 个".
        return TypeName;
    }

    /// <summary>
    /// 创建枚举属性（消除各Context中的重复代码）。
    /// </summary>
    /// <typeparam name="TEnum">枚举类型。</typeparam>
    /// <param name="name">属性名称。</param>
    /// <param name="value">当前值。</param>
    /// <param name="context">所属实体属性上下文。</param>
    /// <param name="valueType">属性值类型。</param>
    /// <param name="category">所属分组。</param>
    /// <param name="isReadonly">是否只读。</param>
    /// <returns>枚举属性项。</returns>
    protected static EnumDropdownPropertyItem CreateEnumProperty<TEnum>(
        string name,
        TEnum value,
        EntityPropertyListContext context,
        PropertyValueType valueType,
        string category,
        bool isReadonly = false) =>
        new(name, value!, typeof(TEnum), context, valueType, category)
        {
            IsReadonly = isReadonly
        };

    /// <summary>
    /// 在属性列表中查找指定类型的属性项。
    /// </summary>
    /// <typeparam name="TEntityPropertyItem">属性项类型。</typeparam>
    /// <param name="propertyItems">属性项集合。</param>
    /// <param name="propertyValueType">属性值类型。</param>
    /// <returns>匹配的属性项，未找到返回null。</returns>
    protected static TEntityPropertyItem? FindProperty<TEntityPropertyItem>(
        IReadOnlyList<EntityPropertyItem> propertyItems,
        PropertyValueType propertyValueType)
        where TEntityPropertyItem : EntityPropertyItem =>
        propertyItems.FirstOrDefault(p => p.PropertyValueType == propertyValueType) as TEntityPropertyItem;

    /// <summary>
    /// Does nothing by default; subclasses override it when they hold state to reset.
    /// </summary>
    public virtual void Clear()
    {
    }
}
