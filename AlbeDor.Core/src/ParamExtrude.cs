/*
 * Applies the parametric form of an extrusion to an extruded solid. Execute evaluates the top and
 * bottom offset expressions and each profile. It then writes every value that differs into the
 * solid through Set and reports whether anything changed. Offsets owned by the topology graph are
 * read from the solid instead of being evaluated. Errors go into one shared list, and a non-empty
 * list ends Execute with an exception before any Set call here. The other members compare, copy,
 * clone and serialize the three fields alongside the base ParamSolid data.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlbeDor.Core.Elements;
using System.ComponentModel;

namespace AlbeDor.Core
{
    public class ParamExtrude : ParamSolid
    {
        /// <summary>
        /// Execute pairs these entries by index with solid.Profile, so the list needs at least as
        /// many entries as the solid has profiles.
        /// </summary>
        [DisplayName("轮廓")]
        public LcList<ParamProfile> Profile { get; set; }
        /// <summary>
        /// Kept as text so the value can be an expression; Execute evaluates it unless the graph
        /// owns the solid's property.
        /// </summary>
        [DisplayName("顶部偏移")]
        public string TopOffset { get; set; } = "";

        [DisplayName("底部偏移")]
        public string BottomOffset { get; set; } = "";
        public override bool Execute(ParamExecutor executor, LcSolid3d lcSolid, List<string> errors)
        {
            var solid = lcSolid as LcExtrude3d;
            // The base step runs first and its result seeds isChanged, so a change made there is
            // reported even when nothing below differs.
            var isChanged = base.Execute(executor, lcSolid, errors);

            // 获取特殊属性属性值（拓扑变化属性图操作）
            bool isTopOffsetOwned = LegacyParamAdapter.IsGraphOwnedProperty(solid, LcExtrude3d.PN_TopOffset);
            bool isBottomOffsetOwned = LegacyParamAdapter.IsGraphOwnedProperty(solid, LcExtrude3d.PN_BottomOffset);
            // When the property is graph-owned, the solid's own value is used, so the comparison
            // below sees the current value and this method leaves the offset alone.
            double topOffset = isTopOffsetOwned ? solid.TopOffset : executor.EvaluateDouble(solid.TopOffset, TopOffset, "顶部偏移", errors);
            double bottomOffset = isBottomOffsetOwned ? solid.BottomOffset : executor.EvaluateDouble(solid.BottomOffset, BottomOffset, "底部偏移", errors);

            var profiles = new LcList<Profile2>();
            for (int i = 0; i < solid.Profile.Count; i++)
            {
                try
                {
                    // A null entry adds null to profiles instead of being skipped, which keeps
                    // indexes aligned with solid.Profile.
                    var p = Profile[i]?.Execute(executor, solid.Profile[i], errors);
                    profiles.Add(p);
                }
                catch (Exception ex)
                {
                    // Catching per profile lets the remaining profiles still run, so every message
                    // is collected before the check below.
                    errors.Add(ex.Message);
                }
            }

            //如果有错误需要向上级抛出
            if (errors.Count > 0)
            {
                // Any entry aborts here, including messages added by the base step or the offset
                // evaluation, and all messages are joined with newlines.
                throw new Exception(string.Join("\n", errors));
            }



            //顶部偏移值判断
            if (!topOffset.FloatEQ(solid.TopOffset))
            {
                // Each Set passes the solid's current values for the other fields, so the calls
                // build on each other. For example, an evaluated top of 120 against a stored 100
                // calls Set(oldBottom, 120, ...). The bottom check that follows then sees
                // TopOffset already at 120.
                solid.Set(solid.BottomOffset, topOffset, solid.Profile, solid.Position, null);
                isChanged = true;
            }

            //底部偏移值
            if (!bottomOffset.FloatEQ(solid.BottomOffset))
            {
                solid.Set(bottomOffset, solid.TopOffset, solid.Profile, solid.Position, null);
                isChanged = true;
            }

            // The whole profile list is replaced when the list comparison reports a difference.
            if (!solid.Profile.Equals(profiles))
            {
                solid.Set(solid.BottomOffset, solid.TopOffset, profiles, solid.Position, null);
                isChanged = true;
            }



            return isChanged;
        }



        public override bool Equals(ParamSolid other)
        {
            var paramSweptBlend = other as ParamExtrude;
            // Counts are checked first so the loop below can index both lists at the same
            // positions.
            if (paramSweptBlend.Profile.Count != Profile.Count)
            {
                return false;
            }

            bool result = true;

            // Offsets compare as raw strings, so "10" and "10.0" count as different.
            result &= TopOffset.Equals(paramSweptBlend.TopOffset);
            result &= BottomOffset.Equals(paramSweptBlend.BottomOffset);
            for (int i = 0; i < paramSweptBlend.Profile.Count; i++)
            {
                result &= Profile[i].EQ(paramSweptBlend.Profile[i]);
            }

            
            return result;
        }

        public override ParamSolid Clone()
        {
            return new ParamExtrude().Copy(this);
        }

        public override ParamSolid Copy(ParamSolid src)
        {
            base.Copy(src);
            var solid = src as ParamExtrude;
            // Profile goes through Clone instead of being shared by reference with the source.
            Profile = solid.Profile.Clone();
            TopOffset = solid.TopOffset;
            BottomOffset = solid.BottomOffset;
            return this;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The base call gets null, so the entries go into the dictionary it returns rather
            // than into the dict argument. Dictionary.Add throws if the base already used one of
            // these keys.
            dict = base.ToDictionary(null);
            dict.Add("Profile", Profile);
            dict.Add("TopOffset", TopOffset);
            dict.Add("BottomOffset", BottomOffset);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            //获取轮廓对象
            var obj =props["Profile"].Value;
            // Profile may be stored either as a list or as a single object. A single object is
            // wrapped into a one-element list so both layouts load.
            if (obj is List<PropertyObject> objs)
            {
                Profile = props.GetObjects<LcList<ParamProfile>, ParamProfile>("Profile");
            }
            else
            {
                var prof = props.GetObject<ParamProfile>("Profile");
                Profile = new LcList<ParamProfile> { prof };
            }

            TopOffset = props.GetString("TopOffset");
            BottomOffset = props.GetString("BottomOffset");
        }
    }
}
