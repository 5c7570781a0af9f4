/*
 * Defines a section view that is linked to a section dimension element by id and holds a handrail
 * display flag. The dimension is resolved on read, first from model space and then from blocks
 * that are not view definitions. The handrail setter marks the object changed and in need of an
 * update directly, not through property ids. The dictionary round trip carries the dimension id
 * and the flag.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core.Elements;
    using System.Collections.Generic;
    using System.Text.Json.Serialization;

    /// <summary>
    /// 剖面图数据定义
    /// </summary>
    public class LcSectionViewDef : LcViewDef
    {
        public override string BlockType { get => "LcSectionViewDef"; }

        [JsonIgnore]
        public SectionBox SectionBox;

        private DimSectIon dimSection;

        /// <summary>
        /// 0 means no dimension; the getter only searches for ids above zero.
        /// </summary>
        public long DimSectIonId { get; private set; }

        public DimSectIon DimSection
        {
            get
            {
                // A match is returned directly without being kept in the field, so the search
                // repeats on later reads; no match gives null.
                if (this.dimSection == null && DimSectIonId > 0)
                {
                    var dimSectionId = DimSectIonId;
                    var collection = this.Document.ModelSpace.Elements;
                    if (collection.Contains(DimSectIonId))
                    {
                        return collection[dimSectionId] as DimSectIon;
                    }
                    else
                    {
                        foreach (var block in Document.Blocks)
                        {
                            if (block is LcViewDef)
                                continue;

                            if (block.Elements.Contains(dimSectionId))
                            {
                                return block.Elements[dimSectionId] as DimSectIon;
                            }
                        }
                    }
                    dimSection = null;
                }

                return dimSection;
            }
            set
            {
                dimSection = value;
                // Null resets the id to 0.
                DimSectIonId = value?.Id ?? 0;
            }
        }

        /// <summary>
        /// The handrail is shown by default.
        /// </summary>
        private bool isShowandRail = true;
        public bool IsShowHandrail
        {
            get => isShowandRail;
            set
            {
                // Only a real change marks the object dirty, so setting the same value again does
                // not trigger an update.
                if (isShowandRail != value)
                {
                    isShowandRail = value;

                    this.DirtyType = DirtyType.Change;
                    this.NeedUpdate = true;
                }
            }
        }
        /// <summary>
        /// 类型名称
        /// </summary>
        public LcSectionViewDef()
        {
            this.ViewTypeName = "剖面图";
        }

        /// <summary>
        /// 从字典初始化对象
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // The id is read without a presence check, while the flag is read only when its key
            // exists; otherwise the flag keeps its default of true.
            this.DimSectIonId = props.GetLong(nameof(DimSectIonId));
            if(props.ContainsKey("IsShowHandrail"))
            {
                IsShowHandrail = props.GetBool(nameof(IsShowHandrail));
            }
        }

        /// <summary>
        /// 转为字典
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Base keys come first, so these names must not clash with them or Add throws.
            dict = base.ToDictionary(dict);
            dict.Add(nameof(DimSectIonId), DimSectIonId);
            dict.Add(nameof(IsShowHandrail), IsShowHandrail);
            return dict;
        }
    }
}
