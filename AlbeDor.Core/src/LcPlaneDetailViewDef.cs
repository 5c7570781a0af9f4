/*
 * Defines a plane detail view that is linked to a detail view frame element by id and carries a
 * section elevation, 1200 by default. The frame is stored as FrameId and looked up lazily from the
 * document, first in model space and then in blocks that are not view definitions, and the result
 * is cached. Both values change only through SetProps, which ends in the overridden SetProp with
 * before and after notifications, and GetProp returns them by id. The dictionary round trip stores
 * FrameId and SectionElevation.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core.Elements;
    using AlbeDor.MathLib;
    using System.Linq;
    using System.Text.Json.Serialization;
    using System.Collections.Generic;

    /// <summary>
    /// 平面详图视图定义
    /// </summary>
    public class LcPlaneDetailViewDef : LcViewDef
    {
        /// <summary>
        /// Cached frame object; the Frame setter replaces it and the getter's search refills it.
        /// </summary>
        DetailViewFrame frame;
        private const int PN_FrameId = 10401;
        /// <summary>
        /// -1 means no frame; the getter only searches for ids above zero.
        /// </summary>
        private long frameId = -1;
        private const int PN_SectionElevation = 10402;
        private double sectionElevation = 1200;
        public DetailViewFrame Frame
        {
            get
            {
                // A new search runs when nothing is cached or when the cached frame's Id no longer
                // equals FrameId.
                if ((frame == null || frame?.Id != FrameId) && FrameId > 0)
                {
                    var frameId = FrameId;

                    //尝试从模型空间获取
                    var collection = this.Document.ModelSpace.Elements;
                    if (collection.Contains(frameId))
                    {
                        frame = collection[frameId] as DetailViewFrame;
                    }
                    else //尝试从其他块中获取
                    {
                        foreach (var block in this.Document.Blocks)
                        {
                            if (block is LcViewDef)
                                continue;

                            // The loop does not stop at a match, so when several blocks hold the
                            // id, the last one wins; an element of another type gives null through
                            // the as cast.
                            if (block.Elements.Contains(frameId))
                            {
                                frame = block.Elements[frameId] as DetailViewFrame;
                            }
                        }
                    }
                }
                return frame;
            }
            set
            {
                frame = value;
                // Setting null gives FrameId -1, and the id change goes through SetProps so change
                // notifications fire.
                FrameId = value?.Id ?? -1;
            }
        }

        public long FrameId
        {
            get => frameId;
            private set
            {
                SetProps((PN_FrameId, value));
            }
        }
        public double SectionElevation
        {
            get => sectionElevation;
            set
            {
                SetProps((PN_SectionElevation, value));
            }
        }
        /// <summary>
        /// 类型名称
        /// </summary>
        public LcPlaneDetailViewDef()
        {
            this.ViewTypeName = "平面详图";
        }

        /// <summary>
        /// 从字典初始化当前对象
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Loading through the private setter raises the same notifications as an edit.
            if (props.ContainsKey(nameof(FrameId)))
            {
                FrameId = props.GetLong(nameof(FrameId));
            }
            if (props.ContainsKey(nameof(SectionElevation)))
            {
                SectionElevation = props.GetDouble(nameof(SectionElevation));
            }
        }
        /// <summary>
        /// 详图对象转为字典，用于构建增量更新的字典数据
        /// </summary>
        /// <param name="dict">目标字典</param>
        /// <returns></returns>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict) ?? new Dictionary<string, PropertyObject>();

            dict.Add(nameof(FrameId), FrameId);
            dict.Add(nameof(SectionElevation), SectionElevation);
            return dict;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_FrameId:
                        {
                            OnPropertyChangedBefore(nameof(FrameId), FrameId, propVal);
                            var _old = FrameId;
                            // The boxed value must be a long; the FrameId setter and GetLong both
                            // supply one.
                            this.frameId = (long)propVal;
                            OnPropertyChangedAfter(nameof(FrameId), _old, propVal);
                        }
                        break;
                    case PN_SectionElevation:
                        {
                            OnPropertyChangedBefore(nameof(SectionElevation), SectionElevation, propVal);
                            var _old = SectionElevation;
                            this.sectionElevation = (double)propVal;
                            OnPropertyChangedAfter(nameof(SectionElevation), _old, propVal);
                        }
                        break;
                    default: return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        protected override object GetProp(int propId)
        {
            var val = base.GetProp(propId);
            // Only ids the base does not answer fall through to the local fields.
            if (val == null)
            {
                switch (propId)
                {
                    case PN_FrameId:
                        return frameId;
                    case PN_SectionElevation:
                        return sectionElevation;
                }
            }
            return val;
        }
    }
}
