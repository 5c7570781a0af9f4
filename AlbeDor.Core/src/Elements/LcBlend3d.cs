/*
 * Wraps a blend solid as a document element built from a bottom and a top 2D profile plus a depth,
 * with optional dimension objects for the profiles and the top and bottom. The public setters pass
 * a PN_ id and the value to SetProps, and SetProp stores each value between a before and an after
 * change notification and resets the cache. UpdateSolid later rebuilds the solid from whichever
 * profiles are stored. Set applies several optional changes in one call, Copy and Clone duplicate
 * the depth and the profiles, and ToDictionary and FromDictionary persist the two profiles and the
 * depth under their property names.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcBlend3d : LcSolid3d
    {
        #region constants
        /// <summary>
        /// Property ids used by the setters and by the SetProp and GetProp switches; each id has
        /// exactly one case in both switches.
        /// </summary>
        public const int PN_BotProfile = 10110;
        public const int PN_TopProfile = 10111;
        public const int PN_Depth = 10112;
        public const int PN_TopDim = 10113;
        public const int PN_BottomDim = 10114;
        public const int PN_TopProfileDims = 10115;
        public const int PN_BotProfileDims = 10116;
        #endregion

        #region properties
        /// <summary>
        /// Typed view of the solid created in the constructor; because it uses `as`, it yields null
        /// instead of throwing if Solid3d ever holds another kind of solid.
        /// </summary>
        public Blend3d Blend3d => Solid3d as Blend3d;

        /// <summary>
        /// Backing field written only by the PN_BotProfile case of SetProp; the public setter never
        /// assigns it directly.
        /// </summary>
        private Profile2 _botProfile;
        public Profile2 BotProfile
        {
            get => _botProfile;

            set => SetProps((PN_BotProfile, value));
        }

        private Profile2 _topProfile;
        public Profile2 TopProfile
        {
            get => _topProfile;

            set => SetProps((PN_TopProfile, value));
        }

        private double _depth;
        public double Depth
        {
            get => _depth;

            set => SetProps((PN_Depth, value));
        }

        private LcDim _topDim;
        public LcDim TopDim
        {
            get => _topDim;

            set => SetProps((PN_TopDim, value));
        }

        private LcDim _bottomDim;
        public LcDim BottomDim
        {
            get => _bottomDim;

            set => SetProps((PN_BottomDim, value));
        }

        /// <summary>
        /// Dimension list for the top profile; when one is assigned, SetProp passes it the document
        /// getter, the property name and this element.
        /// </summary>
        private LcList<LcDim> _topProfileDims;
        public LcList<LcDim> TopProfileDims
        {
            get => _topProfileDims;

            set => SetProps((PN_TopProfileDims, value));
        }

        private LcList<LcDim> _botProfileDims;
        public LcList<LcDim> BotProfileDims
        {
            get => _botProfileDims;

            set => SetProps((PN_BotProfileDims, value));
        }


        #endregion

        #region constructors
        /// <summary>
        /// Type and Solid3d are set here so that UpdateSolid and the Blend3d view have a solid to
        /// fill; the three-argument constructor runs this one first.
        /// </summary>
        public LcBlend3d()
        {
            Type = BuiltinElementType.Blend;
            Solid3d = new Blend3d();
        }

        /// <summary>
        /// Each assignment goes through its property setter, so construction raises the same
        /// notifications and cache resets as a later edit.
        /// </summary>
        public LcBlend3d(Profile2 botProfile, Profile2 topProfile, double depth):this()
        {
            BotProfile = botProfile;
            TopProfile = topProfile;
            Depth = depth;
        }

        #endregion

        #region override
        /// <summary>
        /// Rebuilds after base.UpdateSolid has run. Both profiles are converted with To3d(null),
        /// which falls back to the Z axis normal, so each lies on the plane through the origin, and
        /// Depth is passed alongside them.
        /// </summary>
        public override Solid3d UpdateSolid()
        {
            base.UpdateSolid();

            // With either profile missing, the solid is returned without SetProperty being called.
            if (BotProfile == null || TopProfile == null)
            {
                return Blend3d;
            }

            Blend3d.SetProperty(BotProfile.To3d(null), 
                TopProfile.To3d(null), Depth);

            return Blend3d;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // The base class gets the first chance at the id, and this class tries its own ids
            // only when the base returns false. An unknown id reaches default and returns false,
            // so the caller can tell that nothing was applied.
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_BotProfile:
                        {
                            // Every case keeps the same order: capture the old value, notify
                            // before, store the new value, reset the cache, notify after.
                            // Listeners of the after event therefore see the stored value with the
                            // cache already reset.
                            var oldVal = BotProfile;
                            OnPropertyChangedBefore(nameof(BotProfile), oldVal, propVal);
                            // `as` turns a value of the wrong type into null rather than throwing,
                            // and UpdateSolid then treats it as a missing profile.
                            _botProfile = propVal as Profile2;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(BotProfile), oldVal, propVal);
                        }
                        break;
                    case PN_TopProfile:
                        {
                            var oldVal = TopProfile;
                            OnPropertyChangedBefore(nameof(TopProfile), oldVal, propVal);
                            _topProfile = propVal as Profile2;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(TopProfile), oldVal, propVal);
                        }
                        break;
                    case PN_Depth:
                        {
                            var oldVal = Depth;
                            OnPropertyChangedBefore(nameof(Depth), oldVal, propVal);
                            // This is an unboxing cast, unlike the reference cases, so propVal
                            // must be a boxed double; a boxed int or null throws.
                            _depth = (double)propVal;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Depth), oldVal, propVal);
                        }
                        break;
                    case PN_TopDim:
                        {
                            var oldVal = TopDim;
                            OnPropertyChangedBefore(nameof(TopDim), oldVal, propVal);
                            _topDim = propVal as LcDim;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(TopDim), oldVal, propVal);
                        }
                        break;
                    case PN_BottomDim:
                        {
                            var oldVal = BottomDim;
                            OnPropertyChangedBefore(nameof(BottomDim), oldVal, propVal);
                            _bottomDim = propVal as LcDim;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(BottomDim), oldVal, propVal);
                        }
                        break;
                    case PN_TopProfileDims:
                        {
                            var oldVal = TopProfileDims;
                            OnPropertyChangedBefore(nameof(TopProfileDims), oldVal, propVal);
                            _topProfileDims = propVal as LcList<LcDim>;
                            // Runs only for a non-null list; it passes the list the document
                            // getter, the property name and this element.
                            _topProfileDims?.Set(GetDocument, nameof(TopProfileDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(TopProfileDims), oldVal, propVal);
                        }
                        break;
                    case PN_BotProfileDims:
                        {
                            var oldVal = BotProfileDims;
                            OnPropertyChangedBefore(nameof(BotProfileDims), oldVal, propVal);
                            _botProfileDims = propVal as LcList<LcDim>;
                            _botProfileDims?.Set(GetDocument, nameof(BotProfileDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(BotProfileDims), oldVal, propVal);
                        }
                        break;
                    default:
                        return false;
                }
            }

            // Reached only when the base or one of the cases above applied the value.
            return true;
        }

        protected override object GetProp(int propId)
        {
            var ret = base.GetProp(propId);
            // Own properties are looked up only when the base returned null for the id. Depth
            // comes back boxed, so a depth of 0 is still a non-null result.
            if (ret == null)
            {
                switch (propId)
                {
                    case PN_BotProfile:
                        ret = BotProfile;
                        break;
                    case PN_TopProfile:
                        ret = TopProfile;
                        break;
                    case PN_Depth:
                        ret = Depth;
                        break;
                    case PN_TopDim:
                        ret = TopDim;
                        break;
                    case PN_BottomDim:
                        ret = BottomDim;
                        break;
                    case PN_TopProfileDims:
                        ret = TopProfileDims;
                        break;
                    case PN_BotProfileDims:
                        ret = BotProfileDims;
                        break;
                }
            }

            return ret;
        }

        #endregion

        #region Set units

        /// <summary>
        /// Applies each argument only when it is non-null and differs from the current value, so
        /// null means keep as is. Position is written straight into the transform matrix. The other
        /// values go through their property setters inside a before and after pair raised here.
        /// Returns this so that calls can be chained.
        /// </summary>
        public LcBlend3d Set(
            Profile2 botProfile,
             Profile2 topProfile,
             double? depth,
             Vector3 position,
             LcList<MaterialInfo> materials)
        {
            if (position != null && position != Position)
            {
                var oldVal = Position;
                OnPropertyChangedBefore(nameof(Position), oldVal, position);
                Transform3d.Matrix.SetPosition(position);
                OnPropertyChangedAfter(nameof(Position), oldVal, position);
            }

            // Profile2.Equals compares the inner loops index by index, so the same loops in a
            // different order count as a change.
            if (botProfile != null && !botProfile.Equals(BotProfile))
            {
                var oldVal = BotProfile;
                OnPropertyChangedBefore(nameof(BotProfile), oldVal, botProfile);
                BotProfile = botProfile;
                OnPropertyChangedAfter(nameof(BotProfile), oldVal, botProfile);
            }

            if (topProfile != null && !topProfile.Equals(TopProfile))
            {
                var oldVal = TopProfile;
                OnPropertyChangedBefore(nameof(TopProfile), oldVal, topProfile);
                TopProfile = topProfile;
                OnPropertyChangedAfter(nameof(TopProfile), oldVal, topProfile);
            }

            //不能等于null
            if (depth != null && depth != Depth)
            {
                // Reached only for a non-null depth that differs from Depth; with the lifted != on
                // double?, repeating the current value raises no notifications.
                var oldVal = Depth;
                OnPropertyChangedBefore(nameof(Depth), oldVal, depth.Value);
                Depth = depth.Value;
                OnPropertyChangedAfter(nameof(Depth), oldVal, depth);
            }

            // Materials are replaced only when the list's Equals reports a difference from the
            // current Materials.
            if (materials != null && !materials.Equals(Materials))
            {
                var oldVal = Materials;
                OnPropertyChangedBefore(nameof(Materials), oldVal, materials);
                Materials = materials;
                OnPropertyChangedAfter(nameof(Materials), oldVal, materials);
            }

            return this;
        }
        #endregion


        /// <summary>
        /// Converts each 2D curve with ToCurve3d, in list order, and places the curves in one
        /// planar surface on the plane through the origin with the Z axis normal. An empty list
        /// passes an empty curve list to the surface.
        /// </summary>
        public PlanarSurface3d CurveTo3d(List<Curve2d> curves)
        {
            List<Curve3d> result = new List<Curve3d>();
            for (int i = 0; i < curves.Count; i++)
            {
                result.Add(curves[i].ToCurve3d());
            }

            return new PlanarSurface3d(new Plane(Vector3.ZAxis, 0), result);
        }

        #region copy
        /// <summary>
        /// src must be an LcBlend3d, because srcEle is used without a null check. The profiles are
        /// assigned as Profile2 clones, with null kept as null. Only Depth and the two profiles are
        /// taken here, not the dimension properties.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcEle = src as LcBlend3d;
            Depth = srcEle.Depth;
            TopProfile = srcEle.TopProfile?.Clone() as Profile2;
            BotProfile = srcEle.BotProfile?.Clone() as Profile2;
        }

        /// <summary>
        /// The default constructor gives the copy its own Blend3d before Copy fills in the values.
        /// </summary>
        public override LcElement Clone()
        {
            var ret = new LcBlend3d();
            ret.Copy(this);
            return ret;
        }
        #endregion

        #region serialize
        /// <summary>
        /// Base entries are written first, then the two profiles and the depth; Dictionary.Add
        /// throws if the base already used one of these keys. The dimension properties are not
        /// written.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            dict.Add(nameof(TopProfile), TopProfile);
            dict.Add(nameof(BotProfile), BotProfile);
            dict.Add(nameof(Depth), Depth);

            return dict;
        }

        /// <summary>
        /// Reads back the same three keys through the property setters, so loading raises the same
        /// notifications and cache resets as editing.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            TopProfile = props.GetObject<Profile2>(nameof(TopProfile));
            BotProfile = props.GetObject<Profile2>(nameof(BotProfile));
            Depth = props.GetDouble(nameof(Depth));
        }
        #endregion
    }
}
