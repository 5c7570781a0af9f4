/*
 * Site for a building. It exposes the building list held in its BuildingContext, derives its
 * bounding box from its groups' local boxes, and looks up level groups by name.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public class ModelBuilding : ModelSite
    {
        // 模型环境
        public BuildingContext BuildingContext { get; } = new BuildingContext();
        public ListEx<LcBuilding> Buildings => BuildingContext.Buildings;

        public override Box3 ComputeBoundingBox(Box3 target = null)
        {
            // The caller's box is reused when given and reset to empty, so stale bounds never leak
            // into the result.
            target = target ?? new Box3();
            target.MakeEmpty();
            var bbox = target;
            // 每个建筑模型单元可能包含多个楼层，楼层有自己的包围盒
            if (Groups?.FirstOrDefault() != null)
            {
                foreach (ModelGroup group in Groups)
                {
                    bbox.Union(group.LocalBBox);
                }
            }
            // With no groups, or only empty ones, the box falls back to the span from the origin
            // to (5000, 5000, 10000), so it is never empty.
            if (bbox.IsEmpty())
            {
                bbox.SetFromPoints(new List<Vector3> {
                    new Vector3(), new Vector3(5000, 5000, 10000)
                });
            }
            // The transform is applied after the fallback, so even the default box follows the
            // building's placement.
            bbox.ApplyMatrix4(Transform.Matrix);

            return bbox;
        }
        public IEnumerable<ModelLevel> Levels => Groups.OfType<ModelLevel>();
        public override ModelSite AddGroups(params ModelGroup[] groups)
        {
            return base.AddGroups(groups);
        }

        #region level
        public bool HasLevel(string name)
        {
            // Matches a name against every group, not only ModelLevel groups.
            return (Groups as MathLib.ThreadSafeList<ModelGroup>).Any(g => g.Name == name);
        }
        public ModelLevel GetLevel(string name)
        {
            // Returns null when no group has the name, or when the first match is not a
            // ModelLevel.
            return (Groups as MathLib.ThreadSafeList<ModelGroup>).Find(g => g.Name == name) as ModelLevel;
        }
        #endregion
    }
}
