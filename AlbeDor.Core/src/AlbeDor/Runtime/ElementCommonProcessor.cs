/*
 * Builds and tears down the render models of 3D elements, container references and element sets,
 * driven by container and model-frame events. Inserting into a container first finds the model
 * nodes that stand for that container: a level's space, every reference model of an area space, or
 * the models mapped to a group. It then creates the element's model under each node. Container
 * changes only mark the element's existing models dirty. Frame events create, clear or rebuild the
 * element's model on the frame or level frame through DocData. Model-space insert and change do
 * nothing, while removal clears all of the element's models.
 */
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 框架可用元素处理器
    /// </summary>
    public sealed class ElementCommonProcessor : ElementProcessor
    {
        /// <summary>
        /// An element matches if it is any one of the three kinds; ElementSet containers are
        /// processed here as elements too.
        /// </summary>
        public override bool NeedProcess(LcElement ele)
        {
            return ele is IElement3d
                || ele is LcContainerRef
                || ele is IElementSet;
        }

        /// <summary>
        /// The nodes are resolved in order: level space first, then area space, then group. A
        /// container of none of these kinds gets no model.
        /// </summary>
        public override void InsertToContainer(LcElement ele, IElementSet container)
        {
            //筛选出受容器影响或者属于容器作用域的元素(容器、标高)
            if (container == null) return;
            ModelGroup[] nodes = null;
            if (container is LcBlock block)
            {
                // 当是标高空间时
                var element = DocData.Document.Buildings.SelectMany(b => b.Levels).FirstOrDefault(l => l.LevelSpace == block);
                if (element != null)
                {

                    // If FindModelLevel returns null, no model level is shown and nothing is created.
                    var level = DocData.FindModelLevel(element)?.GetLevelSpace(element);
                    if (level == null) return;
                    // The level node's DocObj is set to the block itself, which ties the created
                    // models to the container.
                    level.DocObj = element.LevelSpace;
                    nodes = [level];
                }
            }

            // This block is reached when the container is not a level space, or when an LcBlock
            // matched no level.
            if (nodes == null)
            {
                if (container is ElementSpace ife)//当是区域空间时
                {
                    // An area space may be referenced more than once, so the element gets one
                    // model under each reference.
                    nodes = DocData.GetContainerAllRefModel(ife.Id);
                }
                else if (container is LcGroup group)//当是组时
                {
                    // Group models are looked up by the group element and cast to ModelGroup; a
                    // group with no map leaves nodes null.
                    nodes = DocData.FindEleMap(group)?.Cast<ModelGroup>().ToArray();
                }
            }

            if (nodes != null)
            {
                foreach (var node in nodes)
                {
                    DocData.CreateEleModel(node, ele);
                }
            }
        }

        public override void ChangeInContainer(LcElement ele, IElementSet container)
        {
            //修改对象
            DocData.FindEleMap(ele)?.ForEach(n => n.DirtyType = DirtyType.Change);
        }

        public override void RemoveFromContainer(LcElement ele, IElementSet container)
        {
            //移除对象
            DocData.ClearEleMap(ele, ele.Id);
        }

        public override void OnEnterModelFrame(LcBlockRef modelFrame, LcElement ele)
        {
            //在modelFrame上创建ele的模型
            DocData.CreateModelInModelFrame(modelFrame, ele);
        }

        public override void OnLeaveModelFrame(LcBlockRef modelFrame, LcElement ele)
        {
            // Clears with false as its third argument, the same way the other frame handlers do.
            DocData.ClearEleMap(ele, ele.Id, false);
        }

        public override void OnInsertLevelModelFrame(LcLevel level, LcBlockRef modelFrame, LcElement ele)
        {
            //在levelModelFrame上创建ele的模型
            DocData.CreateLevelModelInModelFrame(level, modelFrame, ele);
        }

        public override void OnRemoveLevelModelFrame(LcLevel level, LcBlockRef modelFrame, LcElement ele)
        {
            //在levelModelFrame上删除ele的模型
            DocData.ClearLevelEleMap(level, ele, ele.Id, false);
        }

        /// <summary>
        /// Changes inside a frame rebuild the model instead of marking it dirty as
        /// ChangeInContainer does.
        /// </summary>
        public override void OnChangeInModelFrame(LcBlockRef modelFrame, LcElement ele)
        {
            //在modelFrame上更新ele的模型
            DocData.ClearEleMap(ele, ele.Id, false);
            // The old model is cleared before this call, so only the newly created model stays on
            // the frame.
            DocData.CreateModelInModelFrame(modelFrame, ele);
        }

        public override void InsertToModelSpace(LcElement ele)
        {
        }
        public override void ChangeInModelSpace(LcElement ele)
        {

        }

        public override void RemoveFromModelSpace(LcElement ele)
        {
            //移除对象
            DocData.ClearEleMap(ele, ele.Id);
        }
    }
}
