/*
 * Holds the data of a detail view definition that is tied to a section-index dimension element,
 * and saves and restores that data through property dictionaries. The dimension is kept as an id,
 * DimSectIndexId. The DimSectIndex property resolves that id against the document on read,
 * searching model space first and then every block that is not itself a view definition.
 * FromDictionary and ToDictionary both call the base first and then handle this class's own keys,
 * so the two must stay matched key for key.
 */
namespace AlbeDor.Core
{
    using AlbeDor.Core;
    using AlbeDor.Core.Elements;
    using AlbeDor.Core.Elements.Dim;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    /// <summary>
    /// 剖面详图数据定义
    /// </summary>
    public class LcDetailViewDef : LcViewDef
    {
        public override string BlockType { get => "LcDetailViewDef"; }
        /// <summary>
        /// Zero means no linked dimension; the getter only searches when this is greater than zero.
        /// </summary>
        public long DimSectIndexId { get; private set; }
        [JsonIgnore]
        public SectionBox SectionBox;
        private IDimSect dimSectionndex;
        public IDimSect DimSectIndex
        {
            get
            {
                // A found element is returned at once without being stored in the field, so each
                // read repeats the search while the field is empty; when nothing matches, null is
                // returned.
                if (this.dimSectionndex == null && DimSectIndexId > 0)
                {
                    var dimSectIndexId = DimSectIndexId;
                    var collection = this.Document.ModelSpace.Elements;
                    if (collection.Contains(DimSectIndexId))
                    {
                        return collection[dimSectIndexId] as IDimSect;
                    }
                    else
                    {
                        foreach (var block in Document.Blocks)
                        {
                            if (block is LcViewDef)
                                continue;

                            if (block.Elements.Contains(dimSectIndexId))
                            {
                                return block.Elements[dimSectIndexId] as IDimSect;
                            }
                        }
                    }
                    dimSectionndex = null;
                }
                return dimSectionndex;
            }
            set
            {
                dimSectionndex = value;
                // Null, or an IDimSect that is not an LcElement, leaves the id at 0, so no
                // dimension can be resolved after a reload.
                DimSectIndexId = (value as LcElement)?.Id ?? 0;
            }
        }
        public List<(long floorId, double blocalHeight, double flocalHeight)> RelatedFloors;
        public double SpliceSpacing;

        /// <summary>
        /// 是否切割楼板顶部
        /// </summary>
        public bool IsFloorCutting;

        /// <summary>
        /// 是否切割右视口
        /// </summary>
        public bool IsRightViewCutting;

        public LcDetailViewDef()
        {
            this.ViewTypeName = "剖面详图";
        }

        /// <summary>
        /// 从字典初始化数据
        /// </summary>
        /// <param name="props"></param>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            this.DimSectIndexId = props.GetLong(nameof(DimSectIndexId)); 
            this.IsRightViewCutting = props.GetBool(nameof(IsRightViewCutting));
            this.IsFloorCutting = props.GetBool(nameof(IsFloorCutting));
            this.SpliceSpacing = props.GetDouble(nameof(SpliceSpacing));
            // RelatedFloors is replaced only when its key exists; otherwise the current list stays
            // as it is.
            if(props.ContainsKey(nameof(RelatedFloors)))
                this.RelatedFloors = props.GetObjectList<(long, double, double)>(nameof(RelatedFloors),item=> 
                {
                    // Each item is turned back into text and parsed as a reference Tuple, whose
                    // Item1 to Item3 become the floor id and the two heights of the value tuple.
                    var tuple = JsonSerializer.Deserialize<System.Tuple<long, double, double>>(item.ToString());
                    return new(tuple.Item1, tuple.Item2,tuple.Item3);
                });

        }

        /// <summary>
        /// 转换为字典
        /// </summary>
        /// <param name="dict"></param>
        /// <returns></returns>
        public override  Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // Dictionary.Add throws if the base already wrote a key with the same name.
            dict.Add(nameof(DimSectIndexId), DimSectIndexId);
            dict.Add(nameof(IsRightViewCutting), IsRightViewCutting);
            dict.Add(nameof(IsFloorCutting), IsFloorCutting);
            dict.Add(nameof(SpliceSpacing), SpliceSpacing);
            dict.Add(nameof(RelatedFloors), RelatedFloors);
            return dict;
        }
    }
}
