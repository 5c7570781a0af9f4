/*
 * Resolves a model node's level name, elevation and height, and builds the chain of a node's
 * ancestor objects up to its building. GetLevelData uses the first level of the node's level group
 * and takes the structural ("S") elevation and height when the node's component is an instance
 * whose definition has major "S". ConvertToStackNode walks the node's parents, pushing each
 * ancestor's document object and, for level nodes, the level that belongs to the component's
 * document.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core
{
    public sealed class BuildingContext
    {
        internal readonly ListEx<LcBuilding> Buildings = new ListEx<LcBuilding>();
        public BuildingContext() { }
        public LevelData GetLevelData(ModelNode node)
        {
            _ = node.DocObj.Document;
            // Stays "A" when the component is not an IComponentInstance, and every major except
            // "S" gets the ordinary Elevation and Height.
            string curMajor = "A";
            if (node.Component is IComponentInstance insCom)
            {
                curMajor = insCom.Definition.Major;
            }
            // Only the first level is used; no level, or a level that is not an LcLevel, gives an
            // empty name with zero elevation and height.
            var level = node?.Level?.Levels?.FirstOrDefault();
            switch (level)
            {
                case null:
                default:
                    {
                        return new LevelData() { Name = "", Elevation = 0, Height = 0 };
                    }
                case LcLevel lcLevel:
                    {
                        switch (curMajor)
                        {
                            case "S":
                                {
                                    return new LevelData()
                                    { Name = lcLevel.Name, Elevation = lcLevel.S_Elevation, Height = lcLevel.S_Height };
                                }
                            default:
                                {
                                    return new LevelData()
                                    { Name = lcLevel.Name, Elevation = lcLevel.Elevation, Height = lcLevel.Height };
                                }
                        }
                    }
            }
        }
        public Stack<LcObject> ConvertToStackNode(ModelNode node)
        {
            Stack<LcObject> stack = new Stack<LcObject>();
            // Null when the component is not an LcElement; the level branch reads its Document to
            // pick the matching level.
            LcElement comIns = node.Component as LcElement;
            var curParent = node.Parent;
            // Nearest parent is pushed first; the first LcBuilding is pushed and ends the walk, so
            // for node → floor → building the building is on top. With no building the walk runs
            // to the root.
            while (curParent != null)
            {
                if (curParent.DocObj is LcBuilding)//遍历到LcBuilding就停止添加
                {
                    stack.Push(curParent.DocObj);
                    break;
                }
                else if (curParent is ModelLevel modelLevel)
                {
                    // Find gives null when no level shares the component's document, and that null
                    // is pushed as is.
                    var curLevel = modelLevel.Levels.Find(l =>l.Document ==comIns.Document);
                    stack.Push(curLevel);
                }
                else
                {
                    stack.Push(curParent.DocObj);
                }
                curParent = curParent.Parent;
            }
            stack.Reverse();

            return stack;
        }
    }
}
