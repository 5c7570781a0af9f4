using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using AlbeDor.Compatibility;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// 构件实例扩展：plan projection of a component's solids and the lookup of its per-solid
    /// materials (instance override, then the definition's default, then its alternate, then
    /// the default material).
    /// </summary>
    public static class ComInsExt
    {
        /// <summary>The instance's 2D shapes, built once under the lock and cached in shapes.</summary>
        public static Curve2dGroupCollection GetShapesToDraw(this IComponentInstance ins, ref object lck, ref Curve2dGroupCollection shapes)
        {
            lock (lck)
            {
                if (shapes == null)
                    shapes = ins.GetShapes();
                return shapes;
            }
        }

        /// <summary>
        /// Outline of each solid seen along prjDir (default: looking down -Z), one group per solid
        /// named after it. The solids are taken as placed.
        /// </summary>
        public static Curve2dGroupCollection GetPlaneProjectionResult(this IComponentInstance ins, IEnumerable<Solid3d> solids, Vector3 prjDir)
        {
            return GetContourProjectionResult(solids, prjDir);
        }

        public static Curve2dGroupCollection GetContourProjectionResult(IEnumerable<Solid3d> solids, Vector3 prjDir = null)
        {
            var result = new Curve2dGroupCollection();
            if (solids == null)
                return result;
            foreach (var solid in solids)
            {
                if (solid?.Geometry == null)
                    continue;
                var lines = Projection.GetProjectionResult(solid.Geometry, prjDir);
                result.Add(new Curve2dGroup { Name = solid.Name, Curve2ds = lines ?? new ListEx<Curve2d>() });
            }
            return result;
        }

        public static MaterialInfo2d GetComMaterial2d(this IComponentInstance ins, string solidName)
        {
            var uuid = ins?.SolidMaterial2ds.GetMaterial(solidName);
            var material = uuid != null ? MaterialInfo2dManager.GetMaterial2d(uuid) : null;
            var definition = ins?.Definition;
            if (material == null && solidName != null && definition?.DefaultMaterials2d != null
                && definition.DefaultMaterials2d.TryGetValue(solidName, out var defaultUuid))
                material = MaterialInfo2dManager.GetMaterial2d(defaultUuid);
            if (material == null && !string.IsNullOrEmpty(definition?.AlternateMaterial2d))
                material = MaterialInfo2dManager.GetMaterial2d(definition.AlternateMaterial2d);
            return material;
        }

        public static (MaterialFrom MaterialFrom, MaterialInfo MaterialInfo) GetComMaterial3d(this IComponentInstance ins, string solidName)
        {
            var uuid = ins?.SolidMaterial3ds.GetMaterial(solidName);
            var material = uuid != null ? MaterialManager.GetMaterial(uuid) : null;
            if (material != null)
                return (MaterialFrom.Instance, material);
            var definition = ins?.Definition;
            if (solidName != null && definition?.DefaultMaterials3d != null
                && definition.DefaultMaterials3d.TryGetValue(solidName, out var defaultUuid))
            {
                material = MaterialManager.GetMaterial(defaultUuid);
                if (material != null)
                    return (MaterialFrom.DefinitionDefault, material);
            }
            if (!string.IsNullOrEmpty(definition?.AlternateMaterial3d))
            {
                material = MaterialManager.GetMaterial(definition.AlternateMaterial3d);
                if (material != null)
                    return (MaterialFrom.DefinitionAlternate, material);
            }
            return (MaterialFrom.Default, MaterialManager.GetMaterial(MaterialManager.DefaultUuid));
        }

        public static void SetSolidMaterial2d(this IComponentInstance ins, string solidName, string matUuid)
        {
            if (ins.SolidMaterial2ds == null)
                ins.SolidMaterial2ds = new LcSolidMaterials();
            ins.SolidMaterial2ds.SetMaterial(solidName, matUuid);
        }

        public static void SetSolidMaterial3d(this IComponentInstance ins, string solidName, string matUuid)
        {
            if (ins.SolidMaterial3ds == null)
                ins.SolidMaterial3ds = new LcSolidMaterials();
            ins.SolidMaterial3ds.SetMaterial(solidName, matUuid);
        }

        /// <summary>Sets the material on every part of the door/window style that has the solid.</summary>
        public static void SetDoorWindowSolidMaterial2d(this IComponentInstance ins, string solidName, string matUuid)
        {
            foreach (var part in StyleParts(ins, solidName))
                part.SetSolidMaterial2d(solidName, matUuid);
        }

        public static void SetDoorWindowSolidMaterial3d(this IComponentInstance ins, string solidName, string matUuid)
        {
            foreach (var part in StyleParts(ins, solidName))
                part.SetSolidMaterial3d(solidName, matUuid);
        }

        public static void CopyMaterial2d(this IComponentInstance ins, IComponentInstance src)
        {
            ins.SolidMaterial2ds = src?.SolidMaterial2ds?.Clone() as LcSolidMaterials;
        }

        public static void CopyMaterial3d(this IComponentInstance ins, IComponentInstance src)
        {
            ins.SolidMaterial3ds = src?.SolidMaterial3ds?.Clone() as LcSolidMaterials;
        }

        private static IEnumerable<IComponentInstance> StyleParts(IComponentInstance ins, string solidName)
        {
            if (!(ins is IWindowDoorStyle styled) || styled.Style == -1 || !(ins is LcElement element) || element.Document == null)
                return Enumerable.Empty<IComponentInstance>();
            if (!element.Document.ComponentCustomStyles.TryGetValue(styled.Style, out LcComponentCustomStyle style))
                return Enumerable.Empty<IComponentInstance>();
            return style.Elements.OfType<IComponentInstance>()
                .Where(part => part.GetSolidNames()?.Contains(solidName) == true)
                .ToList();
        }
    }
}
