/*
 * Turns a shared-library PanelResource into a ProjectMaterial that records which catalog and
 * resource it came from. Map rejects a null resource and runs the library's validation. It then
 * copies fields one to one, translating the position and kind strings into project enums and
 * normalizing only the joint type and textures. CategoryName gives the readable category label,
 * and CloneExtensions copies the extension map so its JSON values stay usable independently of the
 * resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.Projects
{
    /// <summary>公共库 PanelResource 到项目本地来源快照的单一映射。</summary>
    public static class ProjectMaterialCatalogMapper
    {
        public static ProjectMaterial Map(string sourceId, string sourceName, PanelResource resource)
        {
            // The null check comes first so validation and every later read of resource.Data see a
            // non-null resource.
            if (resource == null) throw new ArgumentNullException(nameof(resource));
            ResourceJson.Validate(resource);
            var data = resource.Data;
            return new ProjectMaterial
            {
                SourceCatalogItemId = new ResourceKey(sourceId, resource.Kind, resource.Id).ToString(),
                SourceCatalogName = sourceName,
                SourceCategoryName = CategoryName(data),
                MaterialCode = resource.Code ?? string.Empty,
                MaterialName = resource.Name,
                Revision = resource.Revision,
                Remark = resource.Notes,
                Extensions = CloneExtensions(resource.Extensions),
                InstallationPosition = data.InstallationPosition switch
                {
                    "wall" => ProjectMaterialInstallationPosition.Wall,
                    "roof" => ProjectMaterialInstallationPosition.Roof,
                    "floorDeck" => ProjectMaterialInstallationPosition.FloorDeck,
                    _ => throw new ResourceContractException("未知板材使用位置。")
                },
                PanelKind = data.PanelKind switch
                {
                    "profiled" => ProjectPanelKind.Profiled,
                    "sandwich" => ProjectPanelKind.Sandwich,
                    "steelBarTrussDeck" => ProjectPanelKind.SteelBarTrussDeck,
                    "other" => ProjectPanelKind.Other,
                    _ => throw new ResourceContractException("未知板材类别。")
                },
                PanelType = data.PanelType,
                Profile = data.Profile,
                EffectiveWidthMm = data.EffectiveWidthMm,
                RawMaterialWidthMm = data.RawMaterialWidthMm,
                OuterRawMaterialWidthMm = data.OuterRawMaterialWidthMm,
                InnerRawMaterialWidthMm = data.InnerRawMaterialWidthMm,
                ExpandWidthMm = data.ExpandWidthMm,
                RebarDiameter = data.RebarDiameter,
                YieldRate = data.YieldRate,
                DecorationSurface = data.DecorationSurface,
                ThicknessMm = data.ThicknessMm,
                ProfileHeightMm = data.ProfileHeightMm,
                ProfilePitchMm = data.ProfilePitchMm,
                JointType = PanelMaterialReport.Normalize(data.JointType),
                OuterThicknessMm = data.OuterThicknessMm,
                OuterColor = data.OuterColor,
                OuterCoating = data.OuterCoating,
                OuterCorrosionProtection = data.OuterCorrosionProtection,
                OuterTexture = PanelMaterialReport.Normalize(data.OuterTexture),
                CoreThicknessMm = data.CoreThicknessMm,
                CoreMaterial = data.CoreMaterial,
                InnerThicknessMm = data.InnerThicknessMm,
                InnerColor = data.InnerColor,
                InnerCoating = data.InnerCoating,
                InnerCorrosionProtection = data.InnerCorrosionProtection,
                InnerTexture = PanelMaterialReport.Normalize(data.InnerTexture),
                Color = data.Color,
                Coating = data.Coating,
                Substrate = data.Substrate,
                Strength = data.Strength,
                Manufacturer = data.Manufacturer,
                CorrosionProtection = data.CorrosionProtection
            };
        }

        /// <summary>
        /// Builds "position · kind", e.g. "roof" and "sandwich" give "屋面 · 夹芯板". Any value outside
        /// the listed ones throws ResourceContractException instead of producing a fallback label.
        /// </summary>
        public static string CategoryName(PanelData data)
        {
            var position = data.InstallationPosition switch
            {
                "wall" => "墙面", "roof" => "屋面", "floorDeck" => "楼承板",
                _ => throw new ResourceContractException("未知板材使用位置。")
            };
            var kind = data.PanelKind switch
            {
                "profiled" => "压型板", "sandwich" => "夹芯板", "steelBarTrussDeck" => "钢筋桁架板", "other" => "其他",
                _ => throw new ResourceContractException("未知板材类别。")
            };
            return position + " · " + kind;
        }

        /// <summary>
        /// Each JsonElement is cloned so it stays valid apart from the document it came from. Keys
        /// compare ordinally, and a null map throws from ToDictionary.
        /// </summary>
        internal static Dictionary<string, JsonElement> CloneExtensions(IReadOnlyDictionary<string, JsonElement> extensions) =>
            extensions.ToDictionary(x => x.Key, x => x.Value.Clone(), StringComparer.Ordinal);
    }
}
