using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    /// <summary>
    /// Keeps DocModelData.basePoints in step with the base points in model space.
    /// </summary>
    class BasePointProcessor : ElementProcessor
    {
        public override bool NeedProcess(LcElement ele)
        {
            return ele is LcBasePoint;
        }

        public override void InsertToModelSpace(LcElement ele)
        {
            DocData.basePoints.Add((LcBasePoint)ele);
        }

        public override void RemoveFromModelSpace(LcElement ele)
        {
            DocData.basePoints.Remove((LcBasePoint)ele);
        }
    }
}
