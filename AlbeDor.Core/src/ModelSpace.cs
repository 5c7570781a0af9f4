/*
 * Acts as the root of the model tree, holding areas in a thread-safe list. AddAreas parents each
 * area before marking it Add. SearchModelObj resolves an id path made of a building id, a level id
 * and then element ids, scoped to one document. It checks building and level records first, then
 * walks children by DocObj id.
 */
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    /// <summary>
    /// 模型内存
    /// </summary>
    public class ModelSpace : ModelObject
    {
        /// <summary>
        /// 获得所有子节点
        /// </summary>
        public override IEnumerable<ModelObject> Children => Areas;
        /// <summary>
        /// 区域集合
        /// </summary>
        public IEnumerable<ModelArea> Areas { get; } = new ThreadSafeList<ModelArea>();

        public ModelSpace()
        {

        }
        /// <summary>
        /// 添加区域
        /// </summary>
        public ModelSpace AddAreas(params ModelArea[] areas)
        {
            var areaList = Areas as ThreadSafeList<ModelArea>;

            foreach (var area in areas)
            {
                area.Parent = this;
                areaList.Add(area);
                // Parent is set first so that the Add mark reaches this space.
                area.DirtyType = DirtyType.Add;
            }
            return this;
        }
        /// <summary>
        /// 搜索对象
        /// </summary>
        public ModelObject SearchModelObj(List<long> idPath,LcDocument document)
        {
            //查找Building
            var modelArea = this.Areas.FirstOrDefault();
            // Only the first area is searched; a space with no areas returns null.
            if(modelArea == null) return null;
            //这种情况下，是有楼层切分的时候，选中的构件
            var buildingId = idPath[0];
            // idPath needs at least two entries, or indexing throws ArgumentOutOfRangeException.
            var levelId = idPath[1];
            ModelObject currentObject = null;
            foreach (var item in modelArea.Sites)
            {
                if (item is ModelBuilding)
                {
                    var building = item as ModelBuilding;
                    // A building matches when one of its records belongs to the given document and
                    // carries the given id.
                    var findBuilding= building.Buildings.FirstOrDefault(x => x.Document == document&& buildingId==x.Id);
                    if(findBuilding!=null)
                    {
                        currentObject = building;
                        break;
                    }
                }
            }
            if(currentObject == null) return null;
            ModelObject levelObject = null;
            foreach(var child in currentObject.Children)
            {
                // Only children that are both ModelLevel and ModelGroup are treated as levels.
                if(child is ModelLevel&&child is ModelGroup)
                {
                    var cl = child as ModelLevel;
                    if(cl.Levels.FirstOrDefault(x=>x.Document == document && levelId == x.Id)!=null)
                    {
                        levelObject = child;
                        break;
                    }
                }
            }
            if(levelObject == null) return null;
            ModelObject currentChidlren = levelObject;
            
            for (int i = 2; i < idPath.Count; i++)
            {
                var id = idPath[i];
                
                // A child without a DocObj compares as -1. Example: the path [5, 9, 42] finds
                // building 5, then level 9, then the child whose DocObj.Id is 42.
                currentChidlren = currentChidlren.Children.FirstOrDefault(x => (x.DocObj?.Id ?? -1) == id);

                if (currentChidlren == null)
                {
                    // A missing id leaves currentChidlren null, so the method returns null. A path
                    // of exactly two ids returns the level object itself.
                    break;
                }
            }
            return currentChidlren;
        }
    }
}
