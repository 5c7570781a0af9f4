/*
 * Gives each RevitParameterType a default ParameterGroupEnum through an extension method that
 * reads one static table. Types in the table get a fixed group. Any other value, including Invalid
 * and numbers with no named member, gets PG_GENERAL. The grouping does not follow the numeric
 * bands of ParameterTypeChineseConverter.GetParameterCategory: piping types go to PG_MECHANICAL,
 * PipingInsulationThickness to PG_CONSTRUCTION, NumberOfPoles and NumberOfPhases to PG_ELECTRICAL,
 * and LoadClassification to PG_STRUCTURAL. Passing a result to
 * ParameterGroupLocalization.GetDisplayName gives its label; for example, SheetName maps to
 * PG_TITLE, shown as "标题" or "Title".
 */
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 参数类型 → 默认参数分组映射
    /// </summary>
    public static class ParameterTypeToGroup
    {
        /// <summary>
        /// The table is built once when the type initializes and is only read afterwards; the
        /// read-only interface keeps this class from adding entries later. Because the initializer
        /// uses the indexer, a repeated key overwrites the earlier row instead of throwing. A new
        /// enum member without a row here does not fail; it quietly falls back to PG_GENERAL.
        /// </summary>
        private static readonly IReadOnlyDictionary<RevitParameterType, ParameterGroupEnum> _map =
            new Dictionary<RevitParameterType, ParameterGroupEnum>
            {
                // ── 通用类型 ──
                [RevitParameterType.Text]                    = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.MultilineText]           = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.Integer]                 = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.Number]                  = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.Length]                  = ParameterGroupEnum.PG_GEOMETRY,
                [RevitParameterType.Area]                    = ParameterGroupEnum.PG_GEOMETRY,
                [RevitParameterType.Volume]                  = ParameterGroupEnum.PG_GEOMETRY,
                [RevitParameterType.Angle]                   = ParameterGroupEnum.PG_GEOMETRY,
                [RevitParameterType.Slope]                   = ParameterGroupEnum.PG_GEOMETRY,
                [RevitParameterType.Currency]                = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.URL]                     = ParameterGroupEnum.PG_IDENTITY_DATA,
                [RevitParameterType.Material]                = ParameterGroupEnum.PG_MATERIALS,
                [RevitParameterType.Image]                   = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.YesNo]                   = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.FamilyType]              = ParameterGroupEnum.PG_IDENTITY_DATA,

                // ── 结构 ──
                [RevitParameterType.Force]                   = ParameterGroupEnum.PG_STRUCTURAL,
                [RevitParameterType.Moment]                  = ParameterGroupEnum.PG_STRUCTURAL,
                [RevitParameterType.Stress]                  = ParameterGroupEnum.PG_STRUCTURAL,
                [RevitParameterType.UnitWeight]              = ParameterGroupEnum.PG_STRUCTURAL,
                [RevitParameterType.MassDensity]             = ParameterGroupEnum.PG_STRUCTURAL,
                [RevitParameterType.ReinforcementVolume]     = ParameterGroupEnum.PG_STRUCTURAL,
                [RevitParameterType.ReinforcementLength]    = ParameterGroupEnum.PG_STRUCTURAL,
                [RevitParameterType.ReinforcementArea]       = ParameterGroupEnum.PG_STRUCTURAL,

                // ── HVAC ──
                [RevitParameterType.HVACAirflow]             = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACPower]               = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACPressure]            = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACTemperature]         = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACRoughness]           = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACCoefficientOfHeatTransfer] = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACThermalResistance]   = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACViscosity]           = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACHeatGain]            = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACDuctSize]            = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACCrossSection]        = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACThermalConductivity] = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACSpecificHeat]        = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACPermeability]        = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.HVACElectricalResistivity] = ParameterGroupEnum.PG_MECHANICAL,

                // ── 电气 ──
                [RevitParameterType.ElectricalPower]         = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalCurrent]       = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalVoltage]       = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalFrequency]     = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalIlluminance]   = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalLuminousFlux]  = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalWattage]       = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalApparentPower] = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.ElectricalPowerDensity]  = ParameterGroupEnum.PG_ELECTRICAL,

                // ── 管道 ──
                [RevitParameterType.PipingFlow]              = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.PipingPressure]          = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.PipingTemperature]       = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.PipingSize]              = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.PipingVelocity]          = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.PipingInsulationThickness] = ParameterGroupEnum.PG_CONSTRUCTION,
                [RevitParameterType.PipingDensity]           = ParameterGroupEnum.PG_MECHANICAL,
                [RevitParameterType.PipingViscosity]         = ParameterGroupEnum.PG_MECHANICAL,

                // ── 能量 ──
                [RevitParameterType.Energy]                  = ParameterGroupEnum.PG_ENERGY_ANALYSIS,
                [RevitParameterType.ThermalConductivity]     = ParameterGroupEnum.PG_ENERGY_ANALYSIS,
                [RevitParameterType.SpecificHeat]            = ParameterGroupEnum.PG_ENERGY_ANALYSIS,
                [RevitParameterType.ThermalResistance]       = ParameterGroupEnum.PG_ENERGY_ANALYSIS,
                [RevitParameterType.Permeability]            = ParameterGroupEnum.PG_ENERGY_ANALYSIS,

                // ── 其他 ──
                [RevitParameterType.NumberOfPoles]           = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.NumberOfPhases]          = ParameterGroupEnum.PG_ELECTRICAL,
                [RevitParameterType.LoadClassification]       = ParameterGroupEnum.PG_STRUCTURAL,

                // ── 文字类 ──
                [RevitParameterType.ModelText]               = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.Label]                   = ParameterGroupEnum.PG_GENERAL,
                [RevitParameterType.SheetName]               = ParameterGroupEnum.PG_TITLE,
                [RevitParameterType.SheetNumber]             = ParameterGroupEnum.PG_TITLE,
            };

        /// <summary>获取参数类型对应的默认分组（常规枚举 → UI 展示用）</summary>
        public static ParameterGroupEnum GetDefaultGroup(this RevitParameterType parameterType)
            => _map.TryGetValue(parameterType, out var group) ? group : ParameterGroupEnum.PG_GENERAL;
    }
}
