/*
 * Wraps an extruded solid as a document element built from a list of 2D profiles and two offsets,
 * with optional dimension objects. The public setters pass a PN_ id to SetProps, and SetProp
 * stores each value between before and after notifications and resets the cache. UpdateSolid
 * merges all profiles into one planar surface and extrudes it along Z by the difference of the
 * offsets. GetObjByRef resolves a textual reference to one surface of the rebuilt solid, and the
 * dictionary methods persist the profiles and the offsets.
 */
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcExtrude3d: LcSolid3d
    {
        #region constants
        /// <summary>
        /// Ids matched in this class's SetProp and GetProp switches. Several share numeric values
        /// with LcBlend3d's ids, and each class reads them only in its own switches.
        /// </summary>
        public const int PN_Profile = 10111;
        public const int PN_TopOffset = 10112;
        public const int PN_BottomOffset = 10113;
        public const int PN_TopDim = 10114;
        public const int PN_BottomDim = 10115;
        public const int PN_ProfileDims= 10116;
        #endregion

        #region properties
        public Extrude3d Extrude3d => Solid3d as Extrude3d;

        /// <summary>
        /// Several profiles may be stored, and UpdateSolid merges all of them into one surface.
        /// </summary>
        private LcList<Profile2> _profile;
        public LcList<Profile2> Profile
        {
            get => _profile;

            set => SetProps((PN_Profile, value));
        }

        private double _topOffset;
        public double TopOffset
        {
            get => _topOffset;

            set => SetProps((PN_TopOffset, value));
        }

        private double _bottomOffset;
        public double BottomOffset
        {
            get => _bottomOffset;

            set => SetProps((PN_BottomOffset, value));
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

        private LcList<LcDim> _profileDims;
        public LcList<LcDim> ProfileDims
        {
            get => _profileDims;

            set => SetProps((PN_ProfileDims, value));
        }
        #endregion

        #region constructors
        /// <summary>
        /// Type and Solid3d are set before any property so that UpdateSolid and the Extrude3d view
        /// have a solid to size; the other constructor runs this one first.
        /// </summary>
        public LcExtrude3d()
        {
            Type = BuiltinElementType.Extrude;
            Solid3d = new Extrude3d();
        }

        public LcExtrude3d(LcList<Profile2> profile, double topoffset, double botoffset) : this()
        {
            Profile = profile;
            TopOffset = topoffset;
            BottomOffset = botoffset;
        }
        #endregion

        #region property
        /// <summary>
        /// This class handles its own ids only when base.SetProp returns false. The Profile and
        /// ProfileDims cases use direct casts, so a value of another type throws instead of
        /// becoming null.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_Profile:
                        {
                            var oldVal = Profile;
                            OnPropertyChangedBefore(nameof(Profile), oldVal, propVal);
                            _profile = (LcList<Profile2>)propVal;
                            // Runs only for a non-null list; it passes the list the document
                            // getter, the name Profile and this element.
                            _profile?.Set(GetDocument, nameof(Profile), this);
                            ResetCache();
                            // After the cache reset and before the after notification, each entry
                            // of BingDimmensions3, when that collection is non-null, gets
                            // OnReferenceEleChange with this element.
                            BingDimmensions3?.ForEach(d => d.OnReferenceEleChange(this));
                            OnPropertyChangedAfter(nameof(Profile), oldVal, propVal);
                        }
                        break;
                    case PN_TopOffset:
                        {
                            var oldVal = TopOffset;
                            OnPropertyChangedBefore(nameof(TopOffset), oldVal, propVal);
                            _topOffset = (double)propVal;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(TopOffset), oldVal, propVal);
                        }
                        break;
                    case PN_BottomOffset:
                        {
                            var oldVal = BottomOffset;
                            OnPropertyChangedBefore(nameof(BottomOffset), oldVal, propVal);
                            _bottomOffset = (double)propVal;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(BottomOffset), oldVal, propVal);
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
                    case PN_ProfileDims:
                        {
                            var oldVal = ProfileDims;
                            OnPropertyChangedBefore(nameof(ProfileDims), oldVal, propVal);
                            _profileDims = (LcList<LcDim>)propVal;
                            _profileDims?.Set(GetDocument, nameof(ProfileDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(ProfileDims), oldVal, propVal);
                        }
                        break;
                }
            }

            return true;
        }

        protected override object GetProp(int propId)
        {
            object ret = base.GetProp(propId);

            // Unlike LcBlend3d, this switch runs whatever the base returned, so for these ids this
            // class's value replaces the base result; other ids keep the base result.
            switch (propId)
            {
                case PN_Profile:
                    ret = Profile;
                    break;
                case PN_TopOffset:
                    ret = TopOffset;
                    break;
                case PN_BottomOffset:
                    ret = BottomOffset;
                    break;
                case PN_TopDim:
                    ret = TopDim;
                    break;
                case PN_BottomDim:
                    ret = BottomDim;
                    break;
                case PN_ProfileDims:
                    ret = ProfileDims;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Each non-null argument that differs from the current value goes through its property
        /// setter, so the notifications come from the setters alone. Profile is replaced when none
        /// is set yet or when LcList.Equals reports a difference. Materials are assigned whenever
        /// non-null, without a comparison.
        /// </summary>
        public LcExtrude3d Set(double? bottomOffset, 
            double? topOffset,
         LcList<Profile2> profile,
         Vector3 position,
         LcList<MaterialInfo> materials)
        {
            if (position != null && position != Position)
            {
                Position = position;
            }
            if (bottomOffset != null && bottomOffset != BottomOffset)
            {
                BottomOffset = bottomOffset.Value;
            }
            if(topOffset != null && topOffset != TopOffset)
            {
                TopOffset = topOffset.Value;
            }
            if (profile != null && (Profile == null || !Profile.Equals(profile)))
            {
                Profile = profile;
            }
            if (materials != null)
            {
                Materials = materials;
            }

            return this;
        }
        #endregion

        #region update
        /// <summary>
        /// Rebuilds after base.UpdateSolid has run. All profiles are merged by Profile2.Union3d and
        /// extruded along Z by TopOffset minus BottomOffset, and then the origin is set to z =
        /// -BottomOffset. For example, TopOffset 3000 and BottomOffset 500 give a height of 2500
        /// with the origin at z = -500.
        /// </summary>
        public override Solid3d UpdateSolid()
        {
            base.UpdateSolid();

            // Without a profile list, the solid is returned without being resized.
            if (Profile == null)
            {
                return Extrude3d;
            }

            Extrude3d.SetSize(Profile2.Union3d(Profile), 
                Vector3.ZAxis, 
                TopOffset- BottomOffset, 
                1, 1, 12);
            Extrude3d.Origin.Set(0, 0, -BottomOffset);
            return Extrude3d;
        }
        #endregion

        #region copy

        /// <summary>
        /// src must be an LcExtrude3d, because srcEle is used without a null check. Both offsets
        /// are copied, Profile is assigned a clone of the source list, and the dimension properties
        /// are not taken.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var srcEle = src as LcExtrude3d;
            TopOffset = srcEle.TopOffset;
            BottomOffset = srcEle.BottomOffset;
            Profile = srcEle.Profile?.Clone();
        }

        /// <summary>
        /// The default constructor gives the copy its own Extrude3d before Copy fills in the
        /// values.
        /// </summary>
        public override LcElement Clone()
        {
            var ret = new LcExtrude3d();
            ret.Copy(this);
            return ret;
        }
        #endregion

        #region dictionary
        /// <summary>
        /// Writes the profile list and both offsets after the base entries; FromDictionary reads
        /// the same keys back.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(Profile), Profile);
            dict.Add(nameof(TopOffset), TopOffset);
            dict.Add(nameof(BottomOffset), BottomOffset);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // The Profile entry may be stored either as a list of objects or as a single profile.
            // A single profile is wrapped in a one-element list, so Profile holds a list after
            // loading in both cases.
            if (props[nameof(Profile)].Value is List<PropertyObject>)
            {
                Profile = props.GetObjects<LcList<Profile2>, Profile2>(nameof(Profile));
            }
            else
            {
                var firstPro = props.GetObject<Profile2>(nameof(Profile));
                Profile = new LcList<Profile2>() { firstPro };
            }
            
            TopOffset = props.GetDouble(nameof(TopOffset));
            BottomOffset = props.GetDouble(nameof(BottomOffset));
        }

        /// <summary>
        /// Resolves a colon-separated reference to a surface of this solid, and only the last three
        /// words are used. The third word must be Surface and the second is parsed as the surface
        /// index. For example, a:b:2:Surface keeps b, 2 and Surface and returns
        /// Extrude3d.Surfaces[2]; any other third word returns null.
        /// </summary>
        public override object GetObjByRef(string stableRespresentation)
        {
            var words = stableRespresentation.split(":");
            if(words.Count > 3)
            {
                words = words.Skip(words.Count - 3).ToListEx();
            }

            if (words[2] != "Surface")
            {
                return null;
            }

            var subId = int.Parse(words[1]);
            // The solid is rebuilt before indexing so that the index refers to the surfaces of the
            // current profiles and offsets.
            UpdateSolid();
            return Extrude3d.Surfaces[subId];
        }
        #endregion
    }
}
