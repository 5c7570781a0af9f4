/*
 * Holds the parametric form of a 2D profile: a base point, an outer loop curve and optional inner
 * loop curves. It applies them to a Profile2. Execute clones the given profile and passes each
 * loop of the clone to the curve at the same position. It throws with every collected message if
 * the shared error list is not empty. EQ, Clone and the dictionary methods compare, deep-copy and
 * serialize the same three members.
 */
using AlbeDor.MathLib;
using AlbeDor.Core.Elements;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace AlbeDor.Core
{
    public class ParamProfile: IConvertDictionary
    {
        [TypeConverter(typeof(ExpandableObjectConverter))]
        [DisplayName("基点")]
        [PropertyOrder(0)]
        public ParamVector BasePoint { get; set; } = new ParamVector();
        public ParamCurve OuterLoop { get; set; } = new ParamPolyLineCArr();
        public List<ParamCurve> InnerLoops { get; set; } = new List<ParamCurve>();



        /// <summary>
        /// 表达式求值
        /// </summary>
        public Profile2 Execute(ParamExecutor executor, Profile2 profile, List<string> errors)
        {

            // All work happens on this clone, which is what the caller gets back, changed or not.
            var profileNew = profile.Clone() as Profile2;
            bool isChanged = false;

            try
            {
                if (OuterLoop != null)
                {
                    // Failures in the outer loop are caught on their own so the inner loops are
                    // still processed.
                    isChanged |= OuterLoop.Execute(executor, profileNew.OutLoop);
                }
            }
            catch (Exception ex)
            {
                errors.Add(ex.Message);
            }

            if (InnerLoops != null)
            {
                for (int i = 0; i < InnerLoops.Count; i++)
                {
                    try
                    {
                        if (InnerLoops[i] != null)
                        {
                            // Curves and loops pair by index, so the clone needs at least as many
                            // inner loops as InnerLoops has entries. A null curve leaves its loop
                            // untouched.
                            isChanged |= InnerLoops[i].Execute(executor, profileNew.InnerLoops[i]);
                        }

                    }
                    catch (Exception ex)
                    {
                        errors.Add(ex.Message);
                    }
                }
            }

            //如果有错误需要向上级抛出
            if (errors.Count > 0)
            {
                // The list can hold messages added before this call, and any entry throws.
                throw new Exception(string.Join("\n", errors));
            }

            //返回轮廓对象
            return profileNew;
        }

        public bool EQ(ParamProfile other)
        {
            var param = other;
         // A null OuterLoop equals only another null OuterLoop.
         var result = ParamVector.EQ(BasePoint, param.BasePoint) &&
                Equals(OuterLoop, param.OuterLoop);
            // When either list is null, the profiles are equal only if both lists are null.
            if (this.InnerLoops == null || param.InnerLoops == null)
                return result && this.InnerLoops == param.InnerLoops;
            if (this.InnerLoops.Count != param.InnerLoops.Count)
                return false;

            for (int i = 0; i < this.InnerLoops.Count; i++)
            {
                // The static object.Equals handles null on either side and otherwise uses the
                // curve's own Equals.
                result &= Equals(this.InnerLoops[i], param.InnerLoops[i]);
            }
            return result;
        }
        public ParamProfile Clone()
        {
            // This is a deep copy in which each member is cloned and nulls stay null, including
            // individual null inner loops.
            var clone=new ParamProfile()
            {
                BasePoint = BasePoint?.Clone(),
                OuterLoop = OuterLoop?.Clone(),
                InnerLoops = InnerLoops?.Select(i => i==null?null:i.Clone()).ToList()
            };

            return clone;
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // A null argument gets a new dictionary. Add throws if one of the keys is already
            // present.
            dict= dict ?? new Dictionary<string, PropertyObject>();
            dict.Add("BasePoint", BasePoint);
            dict.Add("OuterLoop", OuterLoop);
            dict.Add("InnerLoops", InnerLoops);
            return dict;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // Reads back the three keys written by ToDictionary.
            BasePoint = props.GetObject<ParamVector>("BasePoint");
            OuterLoop = props.GetParamCurve<ParamCurve>("OuterLoop");
            InnerLoops = props.GetParamCurveArray<List<ParamCurve>, ParamCurve>("InnerLoops");
        }

        
    }
}
