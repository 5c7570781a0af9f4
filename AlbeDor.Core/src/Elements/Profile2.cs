/*
 * Describes a planar region as one outer polyline loop with an optional list of inner loops. To3d
 * turns the loops into a planar surface holding a single profile, and Union3d merges several
 * regions into the surface of the first one. Translate, Equals, Clone and the dictionary methods
 * move, compare, duplicate and persist the two loop fields.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public sealed class Profile2 : IConvertDictionary, ICloneable
    {
        /// <summary>
        /// To3d, Translate and Equals read this loop without a null check, so it must be set before
        /// any of them runs.
        /// </summary>
        public Polyline2d OutLoop;
        /// <summary>
        /// May be null; To3d, Translate and Equals all treat null as having no inner loops.
        /// </summary>
        public List<Polyline2d> InnerLoops;

        public Profile2()
        {

        }

        public Profile2(Polyline2d outLoop, List<Polyline2d> innerLoops)
        {
            OutLoop = outLoop;
            InnerLoops = innerLoops;
        }

        #region Set unit
        public Profile2 Copy(Profile2 src)
        {
            OutLoop = src.OutLoop?.Clone() as Polyline2d;
            // InnerLoops stays null when the source has none; otherwise a clone of the source list
            // is assigned.
            InnerLoops = src.InnerLoops?.Clone();
            return this;
        }

        public object Clone()
        {
            return new Profile2().Copy(this);
        }
        #endregion

        /// <summary>
        /// Inner loops are compared by index, so the same loops in a different order are unequal. A
        /// null InnerLoops counts as zero loops, so null and an empty list match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            Profile2 prof = obj as Profile2;
            bool ret = true;

            ret &= OutLoop.Equals(prof.OutLoop);

            if((InnerLoops?.Count ?? 0) != (prof.InnerLoops?.Count ?? 0))
            {
                return false;
            }

            for (int i = 0; i < (InnerLoops?.Count ?? 0); i++)
            {
                ret &= InnerLoops[i].Equals(prof.InnerLoops[i]);
            }

            return ret;
        }

        /// <summary>
        /// The curves of each loop are converted with ToCurve3d in order and packed into one
        /// Profile3. A null normal falls back to the Z axis, and the plane passes through the
        /// origin.
        /// </summary>
        public PlanarSurface3d To3d(Vector3 normal = null)
        {
            List<Curve3d> outLoop = new List<Curve3d>();
            foreach(var curve in OutLoop.Curve2ds)
            {
                outLoop.Add(curve.ToCurve3d());
            }

            List<List<Curve3d>> innerLoops = new List<List<Curve3d>>();
            if(InnerLoops!=null)
            {
                foreach(var loop in InnerLoops)
                {
                    var curves = new List<Curve3d>();

                    foreach(var curve in loop.Curve2ds)
                    {
                        curves.Add(curve.ToCurve3d());
                    }

                    innerLoops.Add(curves);
                }
            }

            List<Profile3> profs = new List<Profile3>() { new Profile3() { OuterLoop = outLoop, InnerLoops = innerLoops } };
            if(normal == null)
            {
                normal = Vector3.ZAxis;
            }
            return new PlanarSurface3d(new Plane(normal, 0), profs);
        }

        /// <summary>
        /// Expects at least one profile. The surface of profiles[0] is kept, and each later profile
        /// adds only its Profile3 entries to it, so all regions end up on that one plane.
        /// </summary>
        public static PlanarSurface3d Union3d(LcList<Profile2> profiles)
        {
            var result = profiles[0].To3d();
            for (int i = 1; i < profiles.Count; i++)
            {           
                var tempRet = profiles[i].To3d();
                result.Profiles.AddRange(tempRet.Profiles);
            }

            return result;
        }

        /// <summary>
        /// Moves the outer loop and every inner loop by the same offset, in place.
        /// </summary>
        public void Translate(Vector2 offset)
        {
            OutLoop.Translate(offset);
            if (InnerLoops == null)
            {
                return;
            }
            foreach (var innerLoop in InnerLoops)
            {
                innerLoop.Translate(offset);
            }
        }

        #region serialize

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Creates a new dictionary when none is given; Add throws if either key is already
            // present.
            dict = (dict == null) ? new Dictionary<string, PropertyObject>() : dict;
            dict.Add(nameof(OutLoop), OutLoop);
            dict.Add(nameof(InnerLoops), InnerLoops);
            return dict;
        }

        /// <summary>
        /// Reads back the two keys that ToDictionary writes.
        /// </summary>
        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            this.OutLoop = props.GetCurve2d<Polyline2d>(nameof(OutLoop));
            this.InnerLoops = props.GetCurve2dArray<List<Polyline2d>, Polyline2d>(nameof(InnerLoops));
        }
        #endregion
    }
}
