/*
 * Defines an elevation view that adds a cut face index and two height values to the base view data
 * and carries them through the dictionary round trip.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core.Elements;
    using System.Collections.Generic;

    public class LcElevationViewDef : LcViewDef
    {
        public override string BlockType { get => "LcElevationViewDef"; }
        public LcElevationViewDef()
        {
            this.ViewTypeName = "立面图";
        }

        public int CutFaceIndex;

        public double OutdoorFlooring;

        public double Underground;

        /// <summary>
        /// 从字典初始化当前对象
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // All three keys are read without a presence check, so how the reader treats a missing
            // key decides these values for data that lacks them.
            this.CutFaceIndex = props.GetInt(nameof(CutFaceIndex));
            this.OutdoorFlooring = props.GetDouble(nameof(OutdoorFlooring));
            this.Underground = props.GetDouble(nameof(Underground));
        }

        /// <summary>
        /// 详图对象转为字典，用于构建增量更新的字典数据
        /// </summary>
        /// <param name="dict">目标字典</param>
        /// <returns></returns>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Base keys come first; adding a key the base already wrote would throw.
            dict = base.ToDictionary(dict);

            dict.Add(nameof(CutFaceIndex), CutFaceIndex);
            dict.Add(nameof(OutdoorFlooring), OutdoorFlooring);
            dict.Add(nameof(Underground), Underground);
            return dict;
        }
    }
}
