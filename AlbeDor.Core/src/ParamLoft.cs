/*
 * Describes a loft solid as expressions and writes their evaluated values onto an LcLoft3d.
 * Execute evaluates each profile, the profile center and each path segment, and collects every
 * failure in the shared errors list. If there are any errors, it throws with all messages joined
 * before the solid is touched. After that it calls Set once for each part that changed, passing
 * the solid's current values for the parts it leaves alone. Clone, Copy, Equals and the dictionary
 * methods all handle the same three members: Profile, ProfileCenter and Path.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core.Elements;
using System.ComponentModel;

namespace AlbeDor.Core
{
    public class ParamLoft : ParamSolid
    {
        [DisplayName("轮廓")]
        public LcList<ParamProfile> Profile { get; set; }

        [DisplayName("轮廓中心")]
        public ParamVector ProfileCenter { get; set; } = new ParamVector();

        [DisplayName("路径")]
        public LcList<ParamPolyLineCArr> Path { get; set; }
        /// <summary>
        /// Same evaluate-then-apply pattern as the extrude: errors are collected, then thrown
        /// before the solid is modified.
        /// </summary>
        public override bool Execute(ParamExecutor executor, LcSolid3d lcSolid, List<string> errors)
        {
            // lcSolid must be an LcLoft3d; with any other type solid is null and the first access
            // to it fails.
            var solid = lcSolid as LcLoft3d;
            var isChanged = base.Execute(executor, lcSolid, errors);
            var profiles = new LcList<Profile2>();

            // Runs over the solid's profiles while indexing this object's Profile, so Profile
            // needs at least as many entries; a null entry adds a null profile, and a profile that
            // throws adds its message and is left out.
            for (int i = 0; i < solid.Profile.Count; i++)
            {
                try
                {
                    var p = Profile[i]?.Execute(executor, solid.Profile[i], errors);
                    profiles.Add(p);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }

            //轮廓中心
            var newProfileCenter = executor.ExecuteVector2(solid.ProfileCenter, ProfileCenter, "轮廓中心点", errors);



            // Path expressions are evaluated into a clone. The apply step passes newPath, so the
            // evaluated path is written to the solid.
            var newPath = solid.Path.Clone();

            // Becomes true when any path segment reports a change, and decides whether the
            // evaluated path is written back.
            var isPathChanged = false;

            // Indexes newPath by this object's Path count, so the solid must have at least as many
            // path segments.
            for (int i = 0; i < Path.Count; i++)
            {
                try
                {
                    isPathChanged |= Path[i].Execute(executor, newPath[i]);
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }
            }
            isChanged |= isPathChanged; ;





            //如果有错误需要向上级抛出
            if (errors.Count > 0)
            {
                throw new Exception(string.Join("\n", errors));
            }



            //轮廓判断
            if (profiles != null && !solid.Profile.Equals(profiles))
            {
                // Updates run in the order profiles, center, path; each Set reads the other parts
                // back from the solid, so a later call keeps what an earlier one stored.
                solid.Set(solid.ProfileCenter, solid.Path, profiles, solid.Position, null);
                isChanged = true;
            }

            // The evaluated center is compared with the solid's current center, and Set is called
            // only when they differ.
            if (newProfileCenter != null && !newProfileCenter.Equals(solid.ProfileCenter))
            {
                solid.Set(newProfileCenter, solid.Path, solid.Profile, solid.Position, null);
                isChanged = true;
            }

            if (isPathChanged)
            {
                solid.Set(solid.ProfileCenter, newPath, solid.Profile, solid.Position, null);
                isChanged = true;
            }
            return isChanged;
        }



        public override bool Equals(ParamSolid other)
        {
            bool result = true;
            // other must be a ParamLoft; otherwise paramSweptBlend is null and the count check
            // throws.
            var paramSweptBlend = other as ParamLoft;
            // Lists of different lengths are unequal; the counts are checked before indexing.
            if (Profile.Count != paramSweptBlend.Profile.Count || Path.Count != paramSweptBlend.Path.Count)
            {
                return false;
            }

            result &= ProfileCenter.Equals(paramSweptBlend.ProfileCenter);
            for (int i = 0; i < paramSweptBlend.Profile.Count; i++)
            {
                result &= Profile[i].EQ(paramSweptBlend.Profile[i]);
            }

            for (int i = 0; i < Path.Count; i++)
            {
                result &= Path[i].Equals(paramSweptBlend.Path[i]);
            }
            return result;
        }

        public override ParamSolid Clone()
        {
            return new ParamLoft().Copy(this);
        }

        public override ParamSolid Copy(ParamSolid src)
        {
            base.Copy(src);
            var solid = src as ParamLoft;

            Profile = solid.Profile.Clone();
            ProfileCenter = solid.ProfileCenter.Clone();
            // Each path segment is cloned on its own, so the copy gets its own list of cloned
            // segments.
            Path = solid.Path.Select(x =>
            {
                return x.Clone() as ParamPolyLineCArr;
            }).
                ToLcList();
            return this;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The dict argument is not used; the base is always asked for a fresh dictionary.
            dict = base.ToDictionary(null);
            dict.Add("Profile", Profile);
            dict.Add("ProfileCenter", ProfileCenter);
            dict.Add("Path", Path);
            
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            //获取轮廓对象
            var obj = props["Profile"].Value;
            // A stored list loads directly, while a single stored profile is wrapped into a
            // one-item list.
            if (obj is List<PropertyObject> objs)
            {
                Profile = props.GetObjects<LcList<ParamProfile>, ParamProfile>("Profile");
            }
            else
            {
                var prof = props.GetObject<ParamProfile>("Profile");
                Profile = new LcList<ParamProfile> { prof };
            }

            ProfileCenter = props.GetObject<ParamVector>("ProfileCenter");
            // Path is read only in list form, unlike Profile.
            Path = props.GetObjects<LcList<ParamPolyLineCArr>, ParamPolyLineCArr>("Path");
        }
    }

}
