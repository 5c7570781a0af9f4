using System.Collections.ObjectModel;
namespace AlbeDor.Core
{
    /// <summary>
    ///属性定义
    /// </summary>
    public class LcPropertyDefinition
    {
        /// <summary>
        /// 属性名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 显示名称（中文）
        /// </summary>
        public string Display { get; set; }

        /// <summary>
        /// 描述（可选）
        /// </summary>
        public string Descr { get; set; }

        /// <summary>
        /// 显示格式（可选）
        /// 如 double 型：#0.#;f2，#.##, date：yyyy-MM-dd 等
        /// </summary>
        public string Format { get; set; }

        /// <summary>
        /// 属性类别（可选）
        /// 如 几何类，对象类，系统类...等，扩展属性显示的类别
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// 子分类（可选）
        /// </summary>
        public string SubCategory { get; set; }

        /// <summary>
        /// 属性值类型
        /// </summary>
        public LcValueType ValueType { get; set; }

        /// <summary>
        /// 单位（可选）
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 默认值（可选）
        /// </summary>
        public object DefaultValue { get; set; }

        /// <summary>
        /// 是否影响渲染
        /// </summary>
        public bool IsEffectRender { get; set; }

        /// <summary>
        /// 是否类属性范畴（规则化管理类或类型）
        /// </summary>
        public bool IsClassScope { get; set; }

        /// <summary>
        /// 类或类型属性值
        /// </summary>
        public object ValueForClass { get; set; }
    }

    /// <summary>
    /// 属性定义集合
    /// </summary>
    public class PropertyDefinitionCollection : KeyedCollection<string, LcPropertyDefinition>
    {
        /// <summary>
        /// Names are the key, so a duplicate name throws on Add, and a Name must not change while
        /// the item is in the collection.
        /// </summary>
        protected override string GetKeyForItem(LcPropertyDefinition item)
        {
            return item.Name;
        }
    }
}
