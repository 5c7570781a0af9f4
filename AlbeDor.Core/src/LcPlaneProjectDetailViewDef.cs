/*
 * Defines a plane projection detail view that links a main detail view frame and a list of local
 * detail view frames, and holds top, cut and bottom elevations plus a base level name. The main
 * frame id and the four values are stored through SetProps and read back through GetProp by
 * private property id, with before and after change notifications. Frames are kept as ids and
 * resolved on read, first from model space and then from every block that is not a view
 * definition. LocalFrameIds is a plain list property outside the SetProps path. FromDictionary
 * only assigns keys that are present, while ToDictionary writes every key.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core.Elements;
    using AlbeDor.MathLib;
    using System.Linq;
    using System.Text.Json.Serialization;
    using System.Collections.Generic;

    /// <summary>
    /// 平面投影详图
    /// </summary>
    public class LcPlaneProjectDetailViewDef : LcViewDef, IPlaneProjectDetailViewTopView
    {
        DetailViewFrame frame;
        /// <summary>
        /// Private ids for the SetProp and GetProp switches; each case below handles one of them.
        /// </summary>
        private const int PN_FrameId = 10401;
        private const int PN_BotElevation = 10402;
        private const int PN_CutElevation = 10403;
        private const int PN_TopElevation = 10404;
        private const int PN_BaseLevelName = 10405;
        private const int PN_LocalFrameId = 10406;

        public override string BlockType { get => "LcPlaneProjectDetailViewDef"; }

        /// <summary>
        /// 视口边框
        /// </summary>
        public DetailViewFrame Frame
        {
            get
            {
                // A new search runs only for ids above zero, and only when nothing is cached or
                // the cached frame's Id differs from FrameId.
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

                            // There is no break, so a later block holding the same id replaces an
                            // earlier match.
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
                // Null sets the link to -1, and the change goes through SetProps.
                FrameId = value?.Id ?? -1;
            }
        }

        /// <summary>
        /// Public backing list; the LocalDetailViewFrames getter refills it and the setter replaces
        /// it.
        /// </summary>
        public List<LocalDetailViewFrame> localDetailViewFrames;
        public List<LocalDetailViewFrame> LocalDetailViewFrames
        {
            get
            {
                // The list is gathered again whenever it is missing or LocalFrameIds holds any
                // ids.
                if(localDetailViewFrames == null || (LocalFrameIds?.Count> 0 && LocalFrameIds != localDetailViewFrames.Select(x => x.Id).ToList()))
                {
                    var localFrameIds = LocalFrameIds;
                    //尝试从模型空间获取
                    var localDetailViewFrames = Document.ModelSpace.Elements
                                            .OfType<LocalDetailViewFrame>().ToList()
                                            .Where(x => LocalFrameIds?.Contains(x.Id) == true).ToList();
                    foreach (var block in this.Document.Blocks)
                    {
                        if (block is LcViewDef)
                            continue;
                        var blockFrames = block.Elements.OfType<LocalDetailViewFrame>().ToList()
                                                        .Where(x => LocalFrameIds?.Contains(x.Id) == true).ToList();

                        // Model-space frames come first, then each block's matches in block order.
                        // With ids 5 and 8, frame 5 in model space and frame 8 in a block, the
                        // list is frame 5 then frame 8.
                        localDetailViewFrames.AddRange(blockFrames);
                    }
                    this.localDetailViewFrames = localDetailViewFrames;
                }
                return localDetailViewFrames;
            }
            set
            {
                localDetailViewFrames = value;
                // The ids are taken from the given frames, and null gives an empty id list;
                // LocalFrameIds is set directly, so no change notifications fire.
                LocalFrameIds = value?.Select(x => x.Id)?.ToList() ?? new List<long>();
            }
        }
        private long frameId = -1;
        public long FrameId
        {
            get => frameId;
            private set
            {
                SetProps((PN_FrameId, value));
            }
        }

        /// <summary>
        /// Default top elevation; the cut and bottom elevations default to 1200 and 0, and these
        /// values hold until set or loaded.
        /// </summary>
        private double topElevation = 3000.0;
        public double TopElevation
        {
            get => topElevation;
            set
            {
                SetProps((PN_TopElevation, value));
            }
        }

        private double cutElevation = 1200.0;
        public double CutElevation
        {
            get => cutElevation;
            set
            {
                SetProps((PN_CutElevation, value));
            }
        }

        private double botElevation = 0.0;
        public double BotElevation
        {
            get => botElevation;
            set
            {
                SetProps((PN_BotElevation, value));
            }
        }
        /// <summary>
        /// Default base level name, used until one is set or loaded.
        /// </summary>
        private string baseLevelName = "-1";
        public string BaseLevelName
        {
            get => baseLevelName;
            set
            {
                SetProps((PN_BaseLevelName, value));
            }
        }
        /// <summary>
        /// 局部平面视图ID列表
        /// </summary>
        public List<long> LocalFrameIds
        {
            get;
            set;
        }
        public LcPlaneProjectDetailViewDef()
        {
            this.ViewTypeName = "平面投影详图";
        }
        /// <summary>
        /// 从字典初始化当前对象
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Each key is optional, and assigning through the setters raises change notifications
            // just as an edit does.
            if (props.ContainsKey(nameof(FrameId)))
            {
                FrameId = props.GetLong(nameof(FrameId));
            }
            if (props.ContainsKey(nameof(TopElevation)))
            {
                TopElevation = props.GetDouble(nameof(TopElevation));
            }
            if (props.ContainsKey(nameof(BotElevation)))
            {
                BotElevation = props.GetDouble(nameof(BotElevation));
            }
            if (props.ContainsKey(nameof(CutElevation)))
            {
                CutElevation = props.GetDouble(nameof(CutElevation));
            }
            if (props.ContainsKey(nameof(BaseLevelName)))
            {
                BaseLevelName = props.GetString(nameof(BaseLevelName));
            }
            if(props.ContainsKey(nameof(LocalFrameIds)))
            {
                // The cached frame list is not cleared here; when the loaded list holds ids, the
                // getter rebuilds the frames on its next read.
                LocalFrameIds = props.GetLongArray<List<long>>(nameof(LocalFrameIds));
            }
        }

        /// <summary>
        /// 详图对象转为字典，用于构建增量更新的字典数据
        /// </summary>
        /// <param name="dict">目标字典</param>
        /// <returns></returns>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // A null from the base becomes a new dictionary before the keys are added.
            dict = base.ToDictionary(dict) ?? new Dictionary<string, PropertyObject>();

            dict.Add(nameof(FrameId), FrameId);
            dict.Add(nameof(TopElevation), TopElevation);
            dict.Add(nameof(CutElevation), CutElevation);
            dict.Add(nameof(BotElevation), BotElevation);
            dict.Add(nameof(BaseLevelName), BaseLevelName);
            // LocalFrameIds is written as it stands, including when it is null.
            dict.Add(nameof(LocalFrameIds), LocalFrameIds);
            return dict;
        }
        protected override bool SetProp(int propId, object propVal)
        {
            // The base sees the id first; the switch only runs when the base declines, and a true
            // result means this class stored the value.
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_FrameId:
                        {
                            OnPropertyChangedBefore(nameof(FrameId), FrameId, propVal);
                            var _old = FrameId;
                            // Each cast needs the exact boxed type: long for FrameId, double for
                            // the elevations and string for the name.
                            this.frameId = (long)propVal;
                            OnPropertyChangedAfter(nameof(FrameId), _old, propVal);
                        }
                        break;
                    case PN_TopElevation:
                        {
                            OnPropertyChangedBefore(nameof(TopElevation), TopElevation, propVal);
                            var _old = TopElevation;
                            this.topElevation = (double)propVal;
                            OnPropertyChangedAfter(nameof(TopElevation), _old, propVal);
                        }
                        break;
                    case PN_BotElevation:
                        {
                            OnPropertyChangedBefore(nameof(BotElevation), BotElevation, propVal);
                            var _old = BotElevation;
                            this.botElevation = (double)propVal;
                            OnPropertyChangedAfter(nameof(BotElevation), _old, propVal);
                        }
                        break;
                    case PN_CutElevation:
                        {
                            OnPropertyChangedBefore(nameof(CutElevation), CutElevation, propVal);
                            var _old = CutElevation;
                            this.cutElevation = (double)propVal;
                            OnPropertyChangedAfter(nameof(CutElevation), _old, propVal);
                        }
                        break;
                    case PN_BaseLevelName:
                        {
                            OnPropertyChangedBefore(nameof(BaseLevelName), BaseLevelName, propVal);
                            var _old = BaseLevelName;
                            this.baseLevelName = (string)propVal;
                            OnPropertyChangedAfter(nameof(BaseLevelName), _old, propVal);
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
            // Base values win; only a null from the base falls through to these fields, and
            // unknown ids return null.
            if (val == null)
            {
                switch (propId)
                {
                    case PN_FrameId:
                        return frameId;
                    case PN_TopElevation:
                        return topElevation;
                    case PN_BotElevation:
                        return botElevation;
                    case PN_CutElevation:
                        return cutElevation;
                    case PN_BaseLevelName:
                        return baseLevelName;
                }
            }
            return val;
        }
    }
}
