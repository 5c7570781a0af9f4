/*
 * Holds the 2D material list and the view configuration list as shared static state, loaded from
 * JSON by Initialize and written back by the two save methods. Initialize must run before any
 * lookup, because every query reads the static lists directly. The line lookup filters view
 * configurations by major, view type and projection type. It then ranks the matches on how exactly
 * they name the component type and material, treating the anyTxt text as a wildcard. Hatch lookups
 * find a material by id or name and pick the hatch entry whose scale string equals "1:" plus the
 * requested scale.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace AlbeDor.Core
{
    public static class MaterialInfo2dManager
    {
        /// <summary>
        /// The default view configuration file, read only when the layer configuration file yields
        /// no entries.
        /// </summary>
        private static string DefaultViewConfigFilePath = Core.ViewConfig.FilePath;
        private static string ViewConfigFilePath = Core.ViewConfig.ConfigureDiagramLayerPath;
        private static string ViewConfigPropertyName = Core.ViewConfig.PropertyName;

        private static string MatFilePath = Core.MaterialInfo2d.FilePath;
        private static string MatPropertyName = Core.MaterialInfo2d.PropertyName;

        /// <summary>
        /// Both lists stay null until Initialize runs, and lookups and saves use whatever the lists
        /// hold at that moment.
        /// </summary>
        public static List<MaterialInfo2d> MaterialInfo2Ds;
        public static List<ViewConfig> ViewConfigs;

        public static void Initialize()
        {
            MaterialInfo2Ds = JsonReaderExt.LoadDefaultConfig<MaterialInfo2d>(MatPropertyName, MatFilePath);
            ViewConfigs = JsonReaderExt.LoadDefaultConfig<ViewConfig>(ViewConfigPropertyName, ViewConfigFilePath);
            //如果是用户的配置文件没有配置这些配置，就会读取默认的配置
            if (ViewConfigs.Count == 0)
            {
                // The fallback happens only on an empty result, so a user file with even one entry
                // replaces the defaults entirely rather than merging with them.
                ViewConfigs = JsonReaderExt.LoadDefaultConfig<ViewConfig>(ViewConfigPropertyName, DefaultViewConfigFilePath);
            }
        }

        public static bool SaveMaterialInfo2d()
        {
            return JsonWriterExt.ToDefaultConfigJson(MatFilePath, MatPropertyName, MaterialInfo2Ds);
        }

        public static bool SaveViewConfig() 
        {
            return JsonWriterExt.ToDefaultConfigJson(ViewConfigFilePath, ViewConfigPropertyName, ViewConfigs);
        }
        /// <summary>
        /// Runs the full ranked lookup, so the result holds at most one layer name, or none.
        /// </summary>
        public static List<string> GetLineLayers(string major, ViewType viewType, string componentType, string materialId, ProjectionType projectionType, string useType) 
        {
            var ll = GetLineLayersLineTypes(major, viewType, componentType, materialId, projectionType, useType);
            return ll.Select(x => x.Item1).ToList();
        }
        public static List<string> GetLineTypes(string major, ViewType viewType, string componentType, string materialId, ProjectionType projectionType, string useType)
        {
            var ll = GetLineLayersLineTypes(major, viewType, componentType, materialId, projectionType, useType);
            return ll.Select(x => x.Item2).ToList();
        }

        /// <summary>
        /// Returns the single best match as a one-element list, or an empty list. An exact
        /// component and material match returns at once. Otherwise candidates are ranked: level 2
        /// for an exact component with a wildcard material, level 1 for a wildcard component with
        /// the exact material, and level 0 for a wildcard component with a wildcard material.
        /// </summary>
        public static List<(string, string)> GetLineLayersLineTypes(string major, ViewType viewType, string componentType, string materialId, ProjectionType projectionType, string useType)
        {
            string anyTxt = "任意";
            var vcList = ViewConfigs;
            var internalList = new List<(string layer, string lineType, byte level)>();
            foreach (var vc in vcList)
            {
                if ((vc.Major == major)
                    && (vc.ViewTypes.Contains(viewType))
                    && (projectionType == vc.ProjectionType))
                {
                    if (vc.ComponentTypes.Contains(componentType))
                    {
                        if (vc.MaterialIds.Contains(materialId))
                        {
                            //普通存在
                            return new List<(string, string)>() { (vc.LayerName, vc.LineType) };
                        }
                        else if (!vc.MaterialIds.Contains(anyTxt) && !vc.MaterialIds.Any(mid => MaterialInfo2Ds.Any(m => m.Uuid == mid && m.MaterialName == anyTxt)))
                        {
                            //都不符合，跳过处理
                            continue;
                        }
                        else
                        {
                            // Reached only when the material list is a wildcard, either containing
                            // anyTxt directly or the Uuid of a loaded material named anyTxt.
                            internalList.Add((vc.LayerName, vc.LineType, 2));
                        }
                    }
                    else if (vc.ComponentTypes.Contains(anyTxt))
                    {
                        //任意构件、普通材质
                        if (vc.MaterialIds.Contains(materialId))
                        {
                            //普通存在
                            internalList.Add((vc.LayerName, vc.LineType, 1));
                        }
                        else
                        {
                            //任意构件，任意材质 的配置
                            //可能存在符合材质配置，不能直接赋最后兜底的值
                            var mats = MaterialInfo2Ds.Where(y => vc.MaterialIds.Contains(y.Uuid)).Select(a => a.MaterialName).Distinct().ToList();
                            // Here vc.MaterialIds lacks materialId, so the entry is kept only as a
                            // level 0 fallback when its list is a wildcard in one of the same two
                            // ways.
                            if (mats.Contains(anyTxt) || vc.MaterialIds.Contains(anyTxt))
                            {
                                internalList.Add((vc.LayerName, vc.LineType, 0));
                            }
                        }
                    }
                }
            }

            if (internalList.Count > 0)
            {
                // OrderByDescending is stable, so among equal levels the earliest configuration
                // wins. For example, a level 2 entry from a later configuration still beats a
                // level 1 entry found first.
                return internalList.OrderByDescending(lv => lv.level).Select(l => (l.layer, l.lineType)).Take(1).ToList();
            }

            return new List<(string, string)>();
        }

        /// <summary>
        /// 根据填充比例尺和材质id得到填充样式名称
        /// </summary>
        /// <returns></returns>
        public static string GetHatchStyle(string matId, double hatchScale) 
        {
            // The scale key is built as "1:" followed by the scale, so 100 matches an entry whose
            // Scale is "1:100". A material with the right id but no such scale is skipped, giving
            // null.
            var material = MaterialInfo2Ds.FirstOrDefault(x => x.Uuid == matId && x.ScaleHatchInfos.Select(a => a.Scale).ToList().Contains("1:" + hatchScale));
            return material?.ScaleHatchInfos?.FirstOrDefault(x => x.Scale == "1:" + hatchScale)?.Hatch;
        }

        /// <summary>
        /// 根据填充比例尺和材质名称得到填充样式名称
        /// </summary>
        /// <returns></returns>
        public static string GetHatchStyleByName(string name, double hatchScale) 
        {
            // When names repeat, only the first material with this name is used.
            var matId = MaterialInfo2Ds.FirstOrDefault(x => x.MaterialName == name)?.Uuid;
            if (string.IsNullOrEmpty(matId)) 
            {
                // An unknown name falls back to the first material's hatch at this scale, and
                // gives null when no materials are loaded.
                matId = MaterialInfo2Ds.FirstOrDefault()?.Uuid;
            }
            var material = MaterialInfo2Ds.FirstOrDefault(x => x.Uuid == matId && x.ScaleHatchInfos.Select(a => a.Scale).ToList().Contains("1:" + hatchScale));
            return material?.ScaleHatchInfos?.FirstOrDefault(x => x.Scale == "1:" + hatchScale)?.Hatch;
        }

        /// <summary>
        /// 根据填充比例尺和材质id得到填充样式
        /// </summary>
        /// <param name="matId"></param>
        /// <param name="hatchScale"></param>
        /// <returns></returns>
        public static ScaleHatchInfo GetHatchInfo(string matId, double hatchScale)
        {
            // Returns the whole scale entry rather than just its Hatch name, or null when no
            // material has both this id and this scale.
            var material = MaterialInfo2Ds.FirstOrDefault(x => x.Uuid == matId && x.ScaleHatchInfos.Select(a => a.Scale).ToList().Contains("1:" + hatchScale));
            return material?.ScaleHatchInfos?.FirstOrDefault(x => x.Scale == "1:" + hatchScale);
        }

        /// <summary>
        /// 根据id获取填充材质
        /// </summary>
        /// <returns></returns>
        public static MaterialInfo2d GetMaterial2d(string uuid) 
        {
            // Null when no material has this id.
            return MaterialInfo2Ds.FirstOrDefault(m => m.Uuid == uuid);
        }
    }
}
