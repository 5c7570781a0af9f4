/*
 * Describes one named group of property definitions for an object type. Both constructors start
 * with an empty PropertyDefinitionCollection, and the three-argument form also sets the owner
 * type, the name and the display text.
 */
namespace AlbeDor.Core
{
    /// <summary>
    /// 属性分组定义
    /// </summary>
    public class LcPropertyGroupDefinition
    {
        /// <summary>
        /// 当前对象类型
        /// </summary>
        public string ObjectName { get;internal set; }
        /// <summary>
        /// 组名称
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// 显示名称（中文）
        /// </summary>
        public string Display { get; set; }

        /// <summary>
        /// 与ObjectType 属性分组合并显示
        /// </summary>
        public bool MergeDisplay { get; set; }

        /// <summary>
        /// 属性集合
        /// </summary>
        public PropertyDefinitionCollection PropDefs { get; set; }


        public LcPropertyGroupDefinition()
        {
            // PropDefs is never null after construction, so callers can add definitions straight
            // away.
            PropDefs = new PropertyDefinitionCollection();
        }
        /// <summary>
        /// LcObjectPropertiesDefinition.AddGroup uses this constructor and passes its own
        /// ObjectName.
        /// </summary>
        public LcPropertyGroupDefinition(string objectName, string name, string display)
       : this()
        {
            Name = name;
            ObjectName = objectName;
            Display = display;
        }
    }
}
