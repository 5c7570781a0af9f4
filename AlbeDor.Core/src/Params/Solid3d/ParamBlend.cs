/*
 * Holds a blend solid's inputs: bottom and top profiles and a depth expression string. Execute
 * evaluates them against an LcBlend3d and throws with all collected errors if there are any. It
 * then applies each changed part through Set and reports whether the base or any part changed.
 * Copy, Clone, Equals and the dictionary conversion handle the same three fields on top of
 * ParamSolid.
 */
using System.Collections.Generic;
using System;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using System.ComponentModel;

namespace AlbeDor.Core.Params.Solid3d
{
    public class ParamBlend : ParamSolid
    {
        [DisplayName("底部轮廓")]
        public ParamProfile BotProfile { get; set; }

        [DisplayName("顶部轮廓")]
        public ParamProfile TopProfile { get; set; }

        [DisplayName("高度")]
        public string Depth { get; set; } = "";

        public override bool Execute(ParamExecutor executor, LcSolid3d lcSolid, List<string> errors)
        {
            var lcBlend = lcSolid as LcBlend3d;
            var edit = base.Execute(executor, lcSolid, errors);
            // A null profile parameter leaves its result null, so that profile is skipped below.
            var botProfile = this.BotProfile?.Execute(executor, lcBlend.BotProfile, errors);
            var topProfile = this.TopProfile?.Execute(executor, lcBlend.TopProfile, errors);
            double depth = executor.EvaluateDouble(lcBlend.Depth, Depth, "拉伸体高度", errors);

            // Checks the whole list, so errors already in it when Execute was called also abort
            // the call, joined one per line.
            if (errors.Count > 0)
                throw new Exception(String.Join("\n", errors));

            // Each Set passes the element's current values for the other fields, read again after
            // any earlier Set, so the updates run bottom, top, depth and each changes one part.
            if (botProfile != null && !lcBlend.BotProfile.Equals(botProfile))
            {
                lcBlend.Set(botProfile, lcBlend.TopProfile, lcBlend.Depth, lcBlend.Position, null);
                edit = true;
            }

            if (topProfile != null && !lcBlend.TopProfile.Equals(topProfile))
            {
                lcBlend.Set(lcBlend.BotProfile, topProfile, lcBlend.Depth, lcBlend.Position, null);
                edit = true;
            }
            
            // Depth counts as changed only beyond 1E-8: 10.0 against 10.000000005 makes no edit.
            if (!MathEx.FloatEQ(depth, lcBlend.Depth,1E-8))
            {
                lcBlend.Set(lcBlend.BotProfile, lcBlend.TopProfile, depth, lcBlend.Position, null);
                edit = true;
            }
            return edit;
        }

        public override bool Equals(ParamSolid other)
        {
            var param = other as ParamBlend;
            return this.BotProfile.EQ(param.BotProfile)
                && this.TopProfile.EQ(param.TopProfile)
                && this.Depth.Equals(param.Depth);
        }

        public override ParamSolid Clone()
        {
            return new ParamBlend().Copy(this);
        }

        public override ParamSolid Copy(ParamSolid src)
        {
            base.Copy(src);
            var paramBlend = src as ParamBlend;
            BotProfile = paramBlend.BotProfile.Clone();
            TopProfile = paramBlend.TopProfile.Clone();
            Depth = paramBlend.Depth;
            return this;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
           // Starts from a dictionary built by the base, then adds these three keys.
           dict = base.ToDictionary(null);
            dict.Add("BotProfile", this.BotProfile);
            dict.Add("TopProfile", this.TopProfile);
            dict.Add("Depth", this.Depth);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // Reads back the keys ToDictionary writes, after the base fields.
            this.BotProfile = props.GetObject<ParamProfile>("BotProfile");
            this.TopProfile = props.GetObject<ParamProfile>("TopProfile");
            this.Depth = props.GetString("Depth");
        }
    }
}
