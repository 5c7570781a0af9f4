/*
 * Holds the expressions of a revolved solid and writes their evaluated values onto an LcRevolve3d.
 * Execute evaluates the profiles, the start and end angles, the axis origin and the axis
 * direction, and gathers every failure in the shared errors list. It throws with all of them
 * before any change is made. It then compares each evaluated value with the solid's current one
 * and calls Set only for those that differ, each call carrying the solid's present values for the
 * other parts. The remaining members clone, compare and serialize the same set of properties.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using AlbeDor.Core.Elements;

namespace AlbeDor.Core
{
    public class ParamResolve : ParamSolid
    {
        [DisplayName("旋转边界")]
        public LcList<ParamProfile> Profile { get; set; }

        [DisplayName("起始角度")]
        public string StartAngle { get; set; }="";

        [DisplayName("终止角度")]
        public string EndAngle { get; set; } = "";

        [DisplayName("旋转轴原点")]
        public ParamVector Origin { get; set; } = new ParamVector();

        [DisplayName("旋转轴方向")]
        public ParamVector Axis { get; set; } = new ParamVector();

        [DisplayName("前后面是否填充")]
        public bool IsClosed { get; set; }
        /// <summary>
        /// Angles are evaluated in degrees and converted to radians; the axis is normalized before
        /// it is compared and stored.
        /// </summary>
        public override bool Execute(ParamExecutor executor, LcSolid3d lcSolid, List<string> errors)
        {
            // lcSolid must be an LcRevolve3d; with another type solid is null and the next access
            // to it fails.
            var solid = lcSolid as LcRevolve3d;
            var isChanged = base.Execute(executor, lcSolid, errors);

            //轮廓对象
            var profiles = new LcList<Profile2>();

            // Profile is indexed by the solid's profile count, so it must have at least that many
            // entries; a null entry yields a null profile.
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

            //起始角度表达式求值
            var curStartAngle = executor.EvaluateAngleToRadian(solid.StartAngle, StartAngle, "起始角度", errors);
            //终止角度表达式求值
            var curEndAngle = executor.EvaluateAngleToRadian(solid.EndAngle, EndAngle, "终止角度", errors);
            //旋转轴位置
            var curOrigin = executor.ExecuteVector2(solid.Origin.ToVector2(), Origin, "旋转轴原点", errors);
            //旋转轴方向
            var curAxis = executor.ExecuteVector2(solid.Axis.ToVector2(), Axis, "旋转轴方向", errors);

          

           

            //如果有错误需要向上级抛出
            if (errors.Count > 0)
            {
                throw new Exception(string.Join("\n", errors));
            }

            //轮廓判断
            if ( profiles!=null&& !solid.Profile.Equals(profiles))
            {
                solid.Set(solid.StartAngle, solid.EndAngle, profiles, solid.Origin, solid.Axis, solid.Position, null, false);
                isChanged = true;
            }


            // 判断角度值
            if (!curStartAngle.FloatEQ(solid.StartAngle))
            {
                // Start and end are checked separately, so a change to both makes two Set calls,
                // the second carrying the first's stored result.
                solid.Set(curStartAngle, solid.EndAngle, solid.Profile, solid.Origin, solid.Axis, solid.Position, null, false);
                isChanged = true;
            }
            if (!curEndAngle.FloatEQ(solid.EndAngle))
            {
                solid.Set(solid.StartAngle, curEndAngle, solid.Profile, solid.Origin, solid.Axis, solid.Position, null, false);
                isChanged = true;
            }

            //旋转轴设置
            if (curOrigin != null && !curOrigin.ToVector3(0).Equals(solid.Origin))
            {
                // The origin is evaluated as a 2D point taken from the solid's origin and lifted
                // back with 0 as the third coordinate; a stored origin (1,2,5) with no edit
                // evaluates to (1,2), becomes (1,2,0), compares as different and is stored as
                // (1,2,0).
                solid.Set(solid.StartAngle, solid.EndAngle, solid.Profile, curOrigin.ToVector3(0), solid.Axis, solid.Position, null, false);
                isChanged = true;
            }

            // The normalized axis is compared, so an axis of (2,0) matches a stored (1,0,0) and
            // triggers no update.
            if (curAxis != null && !curAxis.ToVector3(0).Normalize().Equals(solid.Axis))
            {
                solid.Set(solid.StartAngle, solid.EndAngle, solid.Profile, solid.Origin, curAxis.ToVector3(0).Normalize(), solid.Position, null, false);
                isChanged = true;
            }

            // IsClosed is a plain flag with no expression and is copied straight onto the solid.
            if (solid.IsClosed != IsClosed)
            {
                // This check runs after every other Set, which pass false as their last argument,
                // so it compares IsClosed with the flag as those calls left it.
                solid.Set(solid.StartAngle, solid.EndAngle, solid.Profile, solid.Origin, solid.Axis, solid.Position, null, IsClosed);
                isChanged = true;
            }

            return isChanged;
        }



        public override bool Equals(ParamSolid other)
        {
            bool result = true;
            // other must be a ParamResolve; otherwise paramSweptBlend is null and the first
            // comparison throws.
            var paramSweptBlend = other as ParamResolve;

            // Angle expressions are compared as raw text, so "90" and " 90" count as different.
            result &= Origin.Equals(paramSweptBlend.Origin)
                && Axis.Equals(paramSweptBlend.Axis)
                && StartAngle == paramSweptBlend.StartAngle
                && EndAngle == paramSweptBlend.EndAngle;
            // The scalar and vector members are compared before the profile counts; unequal counts
            // still return false.
            if (Profile.Count != paramSweptBlend.Profile.Count)
            {
                return false;
            }
            for (int i = 0; i < paramSweptBlend.Profile.Count; i++)
            {
                result &= Profile[i].EQ(paramSweptBlend.Profile[i]);
            }
            return result;
        }

        public override ParamSolid Clone()
        {
            return new ParamResolve().Copy(this);
        }

        public override ParamSolid Copy(ParamSolid src)
        {
            base.Copy(src);
            var solid = src as ParamResolve;
            // Origin and Axis are cloned like Profile; the angle strings and the IsClosed flag are
            // assigned directly.
            Profile = solid.Profile.Clone();
            StartAngle = solid.StartAngle;
            EndAngle=solid.EndAngle;
            Origin = solid.Origin.Clone();
            Axis=solid.Axis.Clone();
            IsClosed = solid.IsClosed;
            return this;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // The dict argument is ignored; each key written here is read back by FromDictionary
            // under the same name.
            dict = base.ToDictionary(null);
            dict.Add("Profile", Profile);
            dict.Add("StartAngle", StartAngle);
            dict.Add("EndAngle", EndAngle);
            dict.Add("Origin", Origin);
            dict.Add("Axis", Axis);
            dict.Add("IsClosed", IsClosed);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            //获取轮廓对象
            var obj = props["Profile"].Value;
            // A list value loads as is; any other value is read as one profile and wrapped in a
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

            StartAngle = props.GetString("StartAngle");
            EndAngle = props.GetString("EndAngle");
            Origin = props.GetObject<ParamVector>("Origin");
            Axis = props.GetObject<ParamVector>("Axis");
            // IsClosed is read with GetBool, as it is the only member that is neither an
            // expression string nor a vector or profile.
            IsClosed = props.GetBool("IsClosed");
        }
    }
}
