/*
 * Represents one named line type whose dash pattern lives in an LcLineTypeCommonDefinition, and
 * Description, NumDashes and PatternLength read through to that definition. Serialization writes
 * the name and the definition's text form but skips the ByLayer, ByBlock and 连续 names entirely.
 * Reading turns continuous, in any letter case, into a fresh empty pattern. Cloning round-trips
 * through ToDictionary and FromDictionary and then attaches the copy to the same document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Compatibility;

namespace AlbeDor.Core
{
    /// <summary>
    /// 线型
    /// </summary>
    public class LcLineType : LcObject   // DxfLinetypeTable record
    {
        #region 属性
        public string Name { get; private set; }
        public LcLineTypeCommonDefinition Definition { get; private set; } // 写DrawCommands与Length。看LcLineTypeCommonDefinition即可

        // LineType description (appears in linetype dialog box)
        public string Description => Definition.Description;
        public string Comments => Definition.Description; //来自shp文件的历史遗留问题，可以仅在缓存文件文件里写Comments，实际读取的时候，会给Description添加Comments for shp files

        public int NumDashes
        {
            get
            {
                if (this.Definition.DrawCommands == null)
                    return 0;

                // Counts every entry, dashes and gaps alike, so for A,.25,-.1 this is 2.
                return this.Definition.DrawCommands.Count();
            }
        }

        /// <summary> Total length of pattern. Sum of abs values of strokes and gaps </summary>
        public double PatternLength
        {
            get => Definition.Length;
            // The setter changes only the stored total and leaves DrawCommands as they are.
            set => Definition.Length = value;
        }
        #endregion

        #region 构造函数
        public LcLineType() { }
        public LcLineType(LcLineTypeCommonDefinition definition)
        {
            Definition = definition;
            Name = definition.Name;
        }

        /// <summary>
        /// Definition stays null here until SetLcLineTypeDefinition is called, so members that read
        /// through Definition need that call first.
        /// </summary>
        public LcLineType(string name)    //只是一个名字
        {
            Name = name;
        }
        #endregion

        public void SetLcLineTypeDefinition(LcLineTypeCommonDefinition definition)
        {
            Definition = definition;
        }

        public void SetDashLengthAt(int index, double value)
        {
            // Length and the cached Descriptors follow the new value, so PatternLength and
            // ToString give the new pattern.
            Definition.DrawCommands[index] = value;
            // Example: commands {.25,-.1} with index 1 set to -.2 give Length .45 and descriptor
            // -.2.
            Definition.Length = Definition.DrawCommands.Sum(d => Math.Abs(d));
            if (Definition.Descriptors != null)
                Definition.Descriptors[index] = LcLineTypeCommonDefinition.ToTrimmedString(value);
        }

        #region 序列化
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            //如果是ByLayer ByBlock 连续 不需要填充序列化信息. 但不能截断序列化！子类Linetype就需要 
            if (this.Name == "ByLayer" || this.Name == "ByBlock" || this.Name == "连续")
                return dict;
            // ToString is null when the definition has neither descriptors nor commands, as for a
            // plain straight line.
            string strDescriptors = this.Definition?.ToString(); //直线都是null，不处理
            if (string.IsNullOrEmpty(strDescriptors))
            {
                // Of the empty-pattern names, only continuous in any letter case is written, with
                // a header line built from the name and description.
                if (this.Name.ToLower() != "continuous")
                    return dict;
                strDescriptors = $"*{Name},{Description}";
            }

            // Base fields are added only on this path, so the early returns above hand back the
            // caller's dict with no base entries.
            dict = base.ToDictionary(dict);
            dict.Add(nameof(Name), Name);
            dict.Add(nameof(Definition), strDescriptors);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            this.Name = props.GetString(nameof(Name));
            //直线的默认没有序列化，只记录了名字
            if (this.Name?.Equals("continuous", StringComparison.CurrentCultureIgnoreCase) ?? false)
                this.Definition = new LcLineTypeCommonDefinition("Continuous", "Continuous", 0, null);
            else
                this.Definition = props.GetLcLineTypeDefinition(nameof(Definition));

            //为了兼容以前出错的情况
            if (this.Definition == null && Id == 1000018)
                this.Definition = new LcLineTypeCommonDefinition("Continuous", "Continuous", 0, null);
        }
        #endregion

        #region 实用工具
        public LcLineType Clone()
        {
            return (LcLineType)this.CloneCore();
        }

        protected override LcObject CloneCore()
        {
            LcLineType cloneLcLineType = new LcLineType();
            // The copy is rebuilt from the serialized form, so only what ToDictionary writes is
            // carried over.
            cloneLcLineType.FromDictionary(this.ToDictionary());
            cloneLcLineType.Initilize(this.Document);

            return cloneLcLineType;
        }
        #endregion
    }
}
