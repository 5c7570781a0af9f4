/*
 * Maps storage types to the parameter types stored that way, and back. The forward table is fixed.
 * The static constructor inverts it into a parameter-to-storage table and also maps Invalid to
 * None. Lookups by parameter type try that inverted table first and fall back to guessing from the
 * enum member's name, so every parameter type gets some storage type. Lookups by storage type
 * return copies of the fixed lists, and the first entry of each list serves as that storage type's
 * default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Compatibility;

namespace AlbeDor.Core
{
    /// <summary>
    /// 提供StorageType和RevitParameterType之间的映射关系
    /// </summary>
    public static class ParameterTypeMapper
    {
        /// <summary>
        /// StorageType到RevitParameterType的映射
        /// </summary>
        private static readonly Dictionary<StorageType, List<RevitParameterType>> StorageToParameterMap = new()
        {
            // 字符串类型的参数
            [StorageType.String] = new List<RevitParameterType>
            {
                RevitParameterType.Text,
                RevitParameterType.MultilineText,
                RevitParameterType.URL,
                RevitParameterType.Image,
                RevitParameterType.ModelText,
                RevitParameterType.Label,
                RevitParameterType.SheetName,
                RevitParameterType.SheetNumber
            },
            
            // 整数类型的参数
            [StorageType.Int] = new List<RevitParameterType>
            {
                RevitParameterType.Integer,
                RevitParameterType.YesNo,
                RevitParameterType.NumberOfPoles,
                RevitParameterType.NumberOfPhases,
                RevitParameterType.LoadClassification
            },
            
            // 双精度浮点数类型的参数
            [StorageType.Double] = new List<RevitParameterType>
            {
                RevitParameterType.Number,
                RevitParameterType.Length,
                RevitParameterType.Area,
                RevitParameterType.Volume,
                RevitParameterType.Angle,
                RevitParameterType.Slope,
                RevitParameterType.Currency,
                RevitParameterType.Force,
                RevitParameterType.Moment,
                RevitParameterType.Stress,
                RevitParameterType.UnitWeight,
                RevitParameterType.MassDensity,
                RevitParameterType.ReinforcementVolume,
                RevitParameterType.ReinforcementLength,
                RevitParameterType.ReinforcementArea,
                RevitParameterType.HVACAirflow,
                RevitParameterType.HVACPower,
                RevitParameterType.HVACPressure,
                RevitParameterType.HVACTemperature,
                RevitParameterType.HVACRoughness,
                RevitParameterType.HVACCoefficientOfHeatTransfer,
                RevitParameterType.HVACThermalResistance,
                RevitParameterType.HVACViscosity,
                RevitParameterType.HVACHeatGain,
                RevitParameterType.HVACDuctSize,
                RevitParameterType.HVACCrossSection,
                RevitParameterType.HVACThermalConductivity,
                RevitParameterType.HVACSpecificHeat,
                RevitParameterType.HVACPermeability,
                RevitParameterType.HVACElectricalResistivity,
                RevitParameterType.ElectricalPower,
                RevitParameterType.ElectricalCurrent,
                RevitParameterType.ElectricalVoltage,
                RevitParameterType.ElectricalFrequency,
                RevitParameterType.ElectricalIlluminance,
                RevitParameterType.ElectricalLuminousFlux,
                RevitParameterType.ElectricalWattage,
                RevitParameterType.ElectricalApparentPower,
                RevitParameterType.ElectricalPowerDensity,
                RevitParameterType.PipingFlow,
                RevitParameterType.PipingPressure,
                RevitParameterType.PipingTemperature,
                RevitParameterType.PipingSize,
                RevitParameterType.PipingVelocity,
                RevitParameterType.PipingInsulationThickness,
                RevitParameterType.PipingDensity,
                RevitParameterType.PipingViscosity,
                RevitParameterType.Energy,
                RevitParameterType.ThermalConductivity,
                RevitParameterType.SpecificHeat,
                RevitParameterType.ThermalResistance,
                RevitParameterType.Permeability
            },
            
            // 元素ID类型的参数
            [StorageType.ElementId] = new List<RevitParameterType>
            {
                RevitParameterType.Material,
                RevitParameterType.FamilyType
            }
        };
        
        /// <summary>
        /// RevitParameterType到StorageType的映射
        /// </summary>
        private static Dictionary<RevitParameterType, StorageType> _parameterToStorageMap;
        
        /// <summary>
        /// 静态构造函数，初始化映射
        /// </summary>
        static ParameterTypeMapper()
        {
            // 初始化RevitParameterType到StorageType的映射
            _parameterToStorageMap = new Dictionary<RevitParameterType, StorageType>();
            
            // Static field initializers run before the static constructor body, so the forward
            // table is already filled when this loop reads it. Each parameter type sits in only
            // one list here, so each gets exactly one storage type.
            foreach (var pair in StorageToParameterMap)
            {
                foreach (var paramType in pair.Value)
                {
                    // Indexer assignment overwrites instead of throwing on a repeated key; a type
                    // listed under two storage types would keep whichever was enumerated last.
                    _parameterToStorageMap[paramType] = pair.Key;
                }
            }
            
            // 特殊处理：无效类型默认映射到None
            _parameterToStorageMap[RevitParameterType.Invalid] = StorageType.None;
        }
        
        /// <summary>
        /// 获取RevitParameterType对应的StorageType
        /// </summary>
        /// <param name="parameterType">参数类型</param>
        /// <returns>对应的存储类型，如果没有直接映射则按名称推断</returns>
        public static StorageType GetStorageType(RevitParameterType parameterType)
        {
            // Table entries win over name inference: for example Length is found here as Double,
            // and Invalid as None, without reaching InferStorageType.
            if (_parameterToStorageMap.TryGetValue(parameterType, out var storageType))
            {
                return storageType;
            }
            
            // 如果没有直接映射，尝试基于参数类型名称进行推断
            return InferStorageType(parameterType);
        }
        
        /// <summary>
        /// 获取StorageType对应的RevitParameterType列表
        /// </summary>
        /// <param name="storageType">存储类型</param>
        /// <returns>对应的参数类型列表，如果不存在则返回空列表</returns>
        public static List<RevitParameterType> GetParameterTypes(StorageType storageType)
        {
            // Storage types with no list, such as None, fall through to an empty list.
            if (StorageToParameterMap.TryGetValue(storageType, out var types))
            {
                // A new list is returned so callers can add or remove entries without altering the
                // shared static table.
                return new List<RevitParameterType>(types);
            }
            
            return new List<RevitParameterType>();
        }
        
        /// <summary>
        /// 获取StorageType对应的默认RevitParameterType
        /// </summary>
        /// <param name="storageType">存储类型</param>
        /// <returns>默认参数类型，如果不存在则返回RevitParameterType.Invalid</returns>
        public static RevitParameterType GetDefaultParameterType(StorageType storageType)
        {
            // The default is the first entry of each list: String gives Text, Int gives Integer,
            // Double gives Number and ElementId gives Material.
            var types = GetParameterTypes(storageType);
            // An empty list, as for None, yields Invalid.
            return types.Count > 0 ? types[0] : RevitParameterType.Invalid;
        }
        
        /// <summary>
        /// 基于参数类型名称推断存储类型
        /// </summary>
        /// <param name="parameterType">参数类型</param>
        /// <returns>推断出的存储类型</returns>
        private static StorageType InferStorageType(RevitParameterType parameterType)
        {
            // 根据参数类型名称进行简单的推断
            string typeName = parameterType.ToString();
            
            // Only reached for parameter types with no table entry. The checks run in order and
            // the first match wins, so a name containing both a string word and an integer word
            // becomes String. This first group compares case-sensitively, while the later groups
            // ignore case. A value that is not a named enum member turns into its digits under
            // ToString, matches none of the words and ends as Double.
            if (typeName.EndsWith("Text") || typeName.Contains("Text") || 
                typeName.Contains("URL") || typeName.Contains("Image") ||
                typeName.Contains("Label") || typeName.Contains("Sheet") ||
                typeName.Contains("Name") || typeName.Contains("Number"))
            {
                return StorageType.String;
            }
            
            // Integer-like names are an exact YesNo, or anything containing Boolean, NumberOf or
            // Classification, or ending in Integer, all ignoring case.
            if (typeName.Equals("YesNo", StringComparison.OrdinalIgnoreCase) ||
                typeName.Contains("Boolean", StringComparison.OrdinalIgnoreCase) ||
                typeName.EndsWith("Integer", StringComparison.OrdinalIgnoreCase) ||
                typeName.Contains("NumberOf", StringComparison.OrdinalIgnoreCase) ||
                typeName.Contains("Classification", StringComparison.OrdinalIgnoreCase))
            {
                return StorageType.Int;
            }
            
            // Names mentioning Material or Family are taken as element-id storage; a name that
            // matched no group falls through to Double.
            if (typeName.Contains("Material", StringComparison.OrdinalIgnoreCase) ||
                typeName.Contains("Family", StringComparison.OrdinalIgnoreCase))
            {
                return StorageType.ElementId;
            }
            
            // 默认为Double类型
            return StorageType.Double;
        }
        
        /// <summary>
        /// 验证参数类型是否有效且存在映射
        /// </summary>
        /// <param name="parameterType">参数类型</param>
        /// <returns>是否有效</returns>
        public static bool IsValidParameterType(RevitParameterType parameterType)
        {
            // The table does hold Invalid, mapped to None by the constructor, so it has to be
            // excluded explicitly. A type that only GetStorageType's name inference would cover
            // counts as not valid here.
            return parameterType != RevitParameterType.Invalid && _parameterToStorageMap.ContainsKey(parameterType);
        }
        
        /// <summary>
        /// 验证两个类型是否匹配
        /// </summary>
        /// <param name="parameterType">参数类型</param>
        /// <param name="storageType">存储类型</param>
        /// <returns>是否匹配</returns>
        public static bool ValidateMapping(RevitParameterType parameterType, StorageType storageType)
        {
            // Goes through GetStorageType, so inferred storage types count too. An unmapped type
            // whose name contains Material matches ElementId, and Invalid matches None.
            return GetStorageType(parameterType) == storageType;
        }
    }
}
