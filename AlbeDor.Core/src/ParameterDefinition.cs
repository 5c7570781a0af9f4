/*
 * Describes one parameter: its name, source, storage and parameter types, value, formula and a set
 * of flags. It converts to and from a PropertyObject dictionary, where ToDictionary writes enums
 * as names and FromDictionary parses them back. It also compares definitions by value, converts
 * entered values and picks default values by storage type, and validates the type mapping. Clone
 * goes through Copy, so a new field has to be added to Copy, Equals, ToDictionary and
 * FromDictionary to survive cloning, comparison and storage.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;
using AlbeDor.Compatibility;

namespace AlbeDor.Core
{
    /// <summary>
    /// 参数定义
    /// </summary>
    public class ParameterDefinition:IConvertDictionary
    {
        /// <summary>
        /// 内置参数名称字符串
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 参数数据来源：内置参数，共享参数，项目参数
        /// </summary>
        public ParameterSource Souce { get; set; } 

        /// <summary>
        /// 显示名称
        /// </summary>
        public string DisplayName { get; set; }

        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 帮助信息
        /// </summary>
        public string HelpInfo { get; set; }

        /// <summary>
        /// 是否为数组
        /// </summary>
        public bool IsArray { get; set; } = false;
        
        /// <summary>
        /// 参数唯一Id（用于Revit兼容）
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// CAD数据存储类型
        /// </summary>
        public StorageType DataType { get; set; }

        /// <summary>
        /// 属性类型RevitType
        /// </summary>
        public RevitParameterType Type { get; set; }

        /// <summary>
        /// 是否系统参数
        /// </summary>
        public bool IsSystem { get; set; } = false;

        /// <summary>
        ///公式
        /// </summary>
        public string Formula { get; set; }

        /// <summary>
        /// 属性值
        /// </summary>
        public object Value { get; set; }
        
        /// <summary>
        /// 单位（用于单位转换）
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// 验证规则
        /// </summary>
        public string Validation { get; set; }

        /// <summary>
        /// 枚举参数的选项集合信息
        /// </summary>
        public List<string> Options { get; set; }

        /// <summary>
        /// 提供选项集合信息的内容，类似Revit中的参考值
        /// </summary>
        public string OptionSource { get; set; }

        /// <summary>
        /// 参数组（有点类似布局而不是参数类别，建议放到Category作用域中）
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// 是否实例参数
        /// </summary>
        public bool IsInstance { get; set; }

        /// <summary>
        /// 是否由公式决定的参数（只判断Formula属性是否为空，注意与Revit不同）
        /// </summary>
        public bool IsDeterminedByFormula => !String.IsNullOrEmpty(Formula);

        /// <summary>
        /// 是否只读
        /// </summary>
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// 是否参与统作计算
        /// </summary>
        public bool IsReporting { get; set; }

        /// <summary>
        /// 是否共享参数
        /// </summary>
        public bool IsShared { get; set; }

        /// <summary>
        /// 是否用户可以自行修改
        /// </summary>
        public bool UserModifiable { get; set; }

        /// <summary>
        /// 是否可以赋于公式值
        /// </summary>
        public bool CanAssignFormula { get; set; }

        /// <summary>
        /// 参数的深度克隆 Creates a deep copy of this parameter definition.
        /// </summary>
        /// <returns>返回克隆后的新参数定义对象</returns>
        public ParameterDefinition Clone()
        {
            // Starts from an empty definition and fills it through Copy, so it carries exactly the
            // fields that Copy copies.
            ParameterDefinition clone = new ParameterDefinition();
            clone.Copy(this);
            return clone;
        }
        /// <summary>
        /// 参数是否可被关联
        /// </summary>
        /// <returns>返回参数是否可被关联</returns>
        public bool CanBeAssociated()
        {
            // Only the None, Int and Double storage types qualify, and only when the parameter is
            // writable and has no formula. A String or Bool parameter is never associable.
            if (this.DataType == StorageType.None || 
                this.DataType == StorageType.Int || 
                this.DataType == StorageType.Double)
            {
                // 只读参数和由公式决定的参数不能被关联
                if (!this.IsReadOnly && string.IsNullOrEmpty(this.Formula))
                {
                    return true;
                }
            }
            return false;
        }

        // 辅助方法将List<string>转换为字符串
        private string OptionsToString(List<string> options)
        {
            // A null list stays null, so it differs from an empty list, which joins to "".
            if (options == null)
                return null;
            
            return string.Join(",", options);
        }
        /// <summary>
        /// 判断两个参数定义是否相等
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is ParameterDefinition))
                return false;

            // Requires the exact same runtime type, so a subclass instance never equals a base
            // ParameterDefinition even with identical fields.
            if (!this.GetType().Equals(obj.GetType()))
                return false;

            ParameterDefinition pdef = obj as ParameterDefinition;

            // Value is compared by its ToString text after checking that both values are null or
            // both are set, so int 3 and string "3" count as equal. Options are compared as
            // comma-joined text, so their order matters.
            if (this.Id == pdef.Id &&
                this.Souce == pdef.Souce &&
                this.Name == pdef.Name &&
                this.DataType == pdef.DataType &&
                this.Type == pdef.Type &&
                ((this.Value == null) == (pdef.Value == null)) &&
                (this.Value?.ToString()?.Equals(pdef.Value?.ToString()) ?? this.Value?.ToString() == pdef.Value?.ToString()) &&
                this.Description == pdef.Description &&
                this.DisplayName == pdef.DisplayName &&
                this.Formula == pdef.Formula &&
                this.IsArray == pdef.IsArray &&
                this.Group == pdef.Group &&
                this.Unit == pdef.Unit &&
                this.IsInstance == pdef.IsInstance &&
                this.HelpInfo == pdef.HelpInfo &&
                this.IsSystem == pdef.IsSystem &&
                this.Formula == pdef.Formula && 
                this.OptionSource == pdef.OptionSource &&
                this.Validation == pdef.Validation &&
                this.IsReadOnly == pdef.IsReadOnly &&
                this.IsReporting == pdef.IsReporting &&
                this.IsShared == pdef.IsShared &&
                this.UserModifiable == pdef.UserModifiable &&
                this.CanAssignFormula == pdef.CanAssignFormula &&
                this.IsDeterminedByFormula == pdef.IsDeterminedByFormula &&
                this.OptionsToString(this.Options) == this.OptionsToString(pdef.Options))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores enums as their names and every other field as is. Add throws if the passed
        /// dictionary already holds one of these keys.
        /// </summary>
        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict)
        {
            dict = dict ?? new Dictionary<string, PropertyObject>();
            dict.Add(nameof(Name), Name);
            dict.Add(nameof(Souce), Souce.ToString());
            dict.Add(nameof(DisplayName), DisplayName);
            dict.Add(nameof(Description), Description);
            dict.Add(nameof(HelpInfo), HelpInfo);
            dict.Add(nameof(IsArray), IsArray);
            dict.Add(nameof(Id), Id);
            dict.Add(nameof(DataType), DataType.ToString());
            dict.Add(nameof(Type), Type.ToString());
            dict.Add(nameof(IsSystem), IsSystem);
            dict.Add(nameof(Formula), Formula);
            dict.Add(nameof(Value), Value);
            dict.Add(nameof(Unit), Unit);
            dict.Add(nameof(Validation), Validation);
            dict.Add(nameof(Options), Options);
            dict.Add(nameof(Group), Group);
            dict.Add(nameof(IsInstance), IsInstance);
            dict.Add(nameof(OptionSource), OptionSource);
            dict.Add(nameof(IsReadOnly), IsReadOnly);
            dict.Add(nameof(IsReporting), IsReporting);
            dict.Add(nameof(IsShared), IsShared);
            dict.Add(nameof(UserModifiable), UserModifiable);
            dict.Add(nameof(CanAssignFormula), CanAssignFormula);

            return dict;
        }

        /// <summary>
        /// Fields whose keys are missing get whatever the GetString, GetBool and GetInt helpers
        /// return for an absent key.
        /// </summary>
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            Name = props.GetString(nameof(Name));
            // Souce and DataType are parsed back from the enum names that ToDictionary wrote.
            Souce = FrameworkCompatibility.ParseEnum<ParameterSource>(props.GetString(nameof(Souce)));
            DisplayName = props.GetString(nameof(DisplayName));
            Description = props.GetString(nameof(Description));
            HelpInfo = props.GetString(nameof(HelpInfo));
            IsArray = props.GetBool(nameof(IsArray));
            Id = props.GetInt(nameof(Id));
            DataType = FrameworkCompatibility.ParseEnum<StorageType>(props.GetString(nameof(DataType)));
            // Type is read only when its key is present, so a dictionary without it still loads
            // and Type keeps its current value.
            if (props.ContainsKey(nameof(Type)))
            {
                Type = FrameworkCompatibility.ParseEnum<RevitParameterType>(props.GetString(nameof(Type)));
            }
            IsSystem = props.GetBool(nameof(IsSystem));
            Formula = props.GetString(nameof(Formula));
            // Value and Options are read through helpers that receive this object, whose DataType
            // and Type are already assigned by this point.
            Value = props.GetParameterValue(nameof(Value), this);
            Unit = props.GetString(nameof(Unit));
            Validation = props.GetString(nameof(Validation));
            Options = props.GetParameterValues(nameof(Options), this);
            Group = props.GetString(nameof(Group));
            IsInstance = props.GetBool(nameof(IsInstance));
            OptionSource = props.GetString(nameof(OptionSource));
            IsReadOnly = props.GetBool(nameof(IsReadOnly));
            IsReporting = props.GetBool(nameof(IsReporting));
            IsShared = props.GetBool(nameof(IsShared));
            UserModifiable = props.GetBool(nameof(UserModifiable));
            CanAssignFormula = props.GetBool(nameof(CanAssignFormula));
        }        

        /// <summary>
        /// 获取参数类型的中文描述 Get the Chinese name for the parameter type.
        /// </summary>
        /// <returns>返回参数类型的中文名称</returns>
        public string GetChineseTypeName()
        {
            return ParameterTypeChineseConverter.GetChineseName(this.Type);
        }

        /// <summary>
        /// 获取数据类型的中文描述 Get the Chinese name for the storage type.
        /// </summary>
        /// <returns>返回数据类型的中文名称</returns>
        public string GetChineseStorageTypeName()
        {
            return ParameterTypeChineseConverter.GetChineseName(this.DataType);
        }

        /// <summary>
        /// 获取参数的格式化显示信息 Get formatted display information for the parameter.
        /// </summary>
        /// <returns>返回参数的格式化显示字符串</returns>
        public string GetDisplayInfo()
        {
            // Example: Name "Width" with Unit "mm" gives "Width - T (S) [mm]", where T and S are
            // the converter's names for Type and DataType. With an empty Unit the bracket part is
            // left off.
            string typeInfo = $"{GetChineseTypeName()} ({GetChineseStorageTypeName()})";
            
            if (!string.IsNullOrEmpty(Unit))
            {
                typeInfo += $" [{Unit}]";
            }

            return $"{Name} - {typeInfo}";
        }

        /// <summary>
        /// 验证参数定义 Validate the parameter definition.
        /// </summary>
        /// <returns>返回验证结果，包含验证是否成功及错误信息</returns>
        public ValidationResult Validate()
        {
            // Runs all three checks and collects every failure, so one call can report a blank
            // name and a type mismatch together.
            var result = new ValidationResult();

            if (string.IsNullOrWhiteSpace(Name))
            {
                result.AddError("参数名称不能为空");
            }

            // The type must be recognized on its own and must also map to the chosen storage type.
            // Each check adds its own error.
            if (!ParameterTypeMapper.IsValidParameterType(Type))
            {
                result.AddError($"无效的参数类型: {Type}");
            }

            if (!ParameterTypeMapper.ValidateMapping(Type, DataType))
            {
                result.AddError($"参数类型 {Type} 与存储类型 {DataType} 不匹配");
            }

            return result;
        }

        /// <summary>
        /// 数据显示
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public object ConvertText(object obj)
        {
            // Parses the text form of obj into the storage type: for Double, "2.5" becomes 2.5.
            // For Int, "2.5" fails TryParse and the original obj is returned unchanged, as happens
            // for any failed parse and for None.
            switch (this.DataType)
            {
                case StorageType.Double:
                    if (double.TryParse(System.Convert.ToString(obj), out double outD))
                    {
                        return outD;
                    }
                    break;
                case StorageType.Int:
                    if (Int32.TryParse(System.Convert.ToString(obj), out int outI))
                    {
                        return outI;
                    }
                    break;
                case StorageType.Bool:
                    if (bool.TryParse(System.Convert.ToString(obj), out bool outB))
                    {
                        return outB;
                    }
                    break;
                case StorageType.ElementId:
                    // Convert.ToString turns a null obj into an empty string.
                    return System.Convert.ToString(obj);
                case StorageType.String:
                    return System.Convert.ToString(obj);
                case StorageType.DateTime:
                    // Unlike the parsed cases, a value that cannot be converted here throws
                    // instead of falling back to obj.
                    return System.Convert.ToDateTime(obj);
                default:
                    break;
            }

            return obj;
        }

        /// <summary>
        /// 根据存储类型获取默认值
        /// </summary>
        /// <returns>对应类型的默认值</returns>
        public object GetDefaultValue()
        {
            // Gives a neutral value per storage type: an empty string, 0, 0.0 or false. None and
            // any other type, such as DateTime, give null.
            switch (DataType)
            {
                case StorageType.String:
                    return string.Empty;
                case StorageType.Int:
                    return 0;
                case StorageType.Double:
                    return 0.0;
                case StorageType.Bool:
                    return false;
                case StorageType.ElementId:
                    // An ElementId default is the string "-1", which matches ConvertText keeping
                    // ElementId values as strings.
                    return "-1";
                case StorageType.None:
                default:
                    return null;
            }
        }

        /// <summary>
        /// 从源参数复制定义
        /// </summary>
        public void Copy(ParameterDefinition src)
        {
            // Value is assigned as is, so a reference-type value is shared with src.
            Id = src.Id;
            Souce = src.Souce;
            Name = src.Name;
            DataType = src.DataType;
            Type = src.Type;
            Value = src.Value;
            Description = src.Description;
            DisplayName = src.DisplayName;
            Formula = src.Formula;
            IsArray = src.IsArray;
            Group = src.Group;
            Unit = src.Unit;
            IsInstance = src.IsInstance;
            HelpInfo = src.HelpInfo;
            IsSystem = src.IsSystem;
            Formula = src.Formula;
            Validation = src.Validation;
            OptionSource = src.OptionSource;
            // Options goes through Clone, and a null list stays null.
            Options = src.Options?.Clone();

            IsReadOnly = src.IsReadOnly;
            IsReporting = src.IsReporting;
            IsShared = src.IsShared;
            UserModifiable = src.UserModifiable;
            CanAssignFormula = src.CanAssignFormula;
        }

    }
}
