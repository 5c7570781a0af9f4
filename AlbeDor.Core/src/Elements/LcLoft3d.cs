/*
 * LcLoft3d holds the inputs of a swept solid and turns them into a MathLib Loft3d in UpdateSolid.
 * The cross-section is given either as a list of 2D profiles or as one 3D profile, and the path
 * either as 2D curves or as a 3D path. An optional profile center and two dimension lists complete
 * the inputs. Each property setter passes its id and value to SetProps, and SetProp handles these
 * ids by raising before/after notifications, storing the value and calling ResetCache. Set,
 * SetPaht3d and SetProfile3d apply several inputs at once, while Copy, Clone, ToDictionary and
 * FromDictionary duplicate and serialize them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    //扫略类
    public class LcLoft3d : LcSolid3d
    {
        //截面线（数组）
        public const int PN_Profile = 10110;
        //扫描路径（数组）
        public const int PN_Path = 10112;
        //3D截面
        public const int PN_Profile3d = 10111;
        // 3D扫描路径
        public const int PN_Path3d = 10113;
        //轮廓中心点
        public const int PN_ProfileCenter = 10114;
        //路径标注
        public const int PN_PathDims = 10115;
        // 路径端面标注
        public const int PN_ProfileDims = 10116;


        //截面线
        LcList<Profile2> _profile = null;
        //3D截面线
        Profile3d _profile3d = null;
        //扫描路径
        LcList<Curve2d> _path = null;
        //3D扫描路径
        Path3d _path3d = null;
        //轮廓中心-原始轮廓没有中心的概念，为了方便操作添加此参数
        Vector2 _profileCenter = null;
        //路径标注
        LcList<LcDim> _pathDims = null;
        // 路径端面标注
        LcList<LcDim> _profileDims = null;
        /// <summary>
        /// Casts Solid3d with as, so it is null if Solid3d holds anything but a Loft3d; the default
        /// constructor installs one, and UpdateSolid calls SetProperty on it without a null check.
        /// </summary>
        public AlbeDor.MathLib.Loft3d Loft3d { get => Solid3d as AlbeDor.MathLib.Loft3d; }

        /// <summary>
        /// Like the other properties below, the getter reads the backing field directly, while the
        /// setter goes through SetProps so that SetProp raises change notifications and resets the
        /// cache.
        /// </summary>
        public LcList<Profile2> Profile
        {
            get => _profile;
            set => SetProps((PN_Profile, value));
        }
        public Profile3d Profile3d
        {
            get => _profile3d;
            set => SetProps((PN_Profile3d, value));
        }
        public LcList<Curve2d> Path
        {
            get => _path;
            set => SetProps((PN_Path, value));
        }
        public Path3d Path3d
        {
            get => _path3d;
            set => SetProps((PN_Path3d, value));
        }
        public Vector2 ProfileCenter
        {
            get => _profileCenter;
            set => SetProps((PN_ProfileCenter, value));
        }

        public LcList<LcDim> PathDims
        {
            get => _pathDims;
            set => SetProps((PN_PathDims, value));
        }
        public LcList<LcDim> ProfileDims
        {
            get => _profileDims;
            set => SetProps((PN_ProfileDims, value));
        }
        /// <summary>
        /// Every other constructor chains here, so Type and an empty Loft3d exist before any
        /// property setter runs.
        /// </summary>
        public LcLoft3d()
        {
            Type = BuiltinElementType.Loft;
            Solid3d = new MathLib.Loft3d();
        }

        /// <summary>
        /// 2D profiles swept along 2D curves; the curves are lifted to 3D only when UpdateSolid
        /// runs.
        /// </summary>
        public LcLoft3d(LcList<Profile2> profile, LcList<Curve2d> path, Vector2 profileCenter)
            : this()
        {
            Profile = profile;
            Path = path;
            ProfileCenter = profileCenter;
        }

        /// <summary>
        /// 2D profiles swept along a 3D path.
        /// </summary>
        public LcLoft3d(LcList<Profile2> profile, Path3d path3d, Vector2 profileCenter)
               : this()
        {
            Profile = profile;
            Path3d = path3d;
            ProfileCenter = profileCenter;
        }
        /// <summary>
        /// Fully 3D inputs; ProfileCenter stays null, and UpdateSolid then passes null as the
        /// center.
        /// </summary>
        public LcLoft3d(Profile3d profile3d, Path3d path3d)
               : this()
        {
            Profile3d = profile3d;
            Path3d = path3d;
        }

        /// <summary>
        /// Chooses one profile source and one path source, with the 3D forms winning: Profile3d
        /// over Profile, and Path3d over Path.
        /// </summary>
        public override Solid3d UpdateSolid()
        {
            base.UpdateSolid();
            // With no profile of either kind, or no path of either kind, the solid is returned as
            // base.UpdateSolid left it and the Loft3d is not reconfigured.
            if ((Profile3d == null && Profile == null) || (Path == null && Path3d == null))
            {
                return Solid3d;
            }

            PlanarSurface3d profile3d = null;
            if (Profile3d != null)
            {
                profile3d = Profile3d.ToPlanarSurface3d();
            }
            else if (Profile != null)
            {
                // The 2D profiles are merged into one planar surface, then turned by π/2 about an
                // X-parallel axis through the profile center (the origin when the center is null).
                // This moves a profile from the XY plane into a plane parallel to XZ.
                profile3d = Profile2.Union3d(Profile);
                var profileCenter = ProfileCenter?.ToVector3() ?? new Vector3();
                profile3d.RotateRoundAxis(profileCenter, Vector3.XAxis, Math.PI / 2);
            }

            if (Path3d != null)
            {
                // Unlike the rotation above, the center is passed here as null when ProfileCenter
                // is null, not replaced by the origin.
                Loft3d.SetProperty(profile3d, Path3d, ProfileCenter?.ToVector3(), false);
            }
            else if (Path != null)
            {
                // Each 2D path curve is converted to 3D separately, keeping the order of the list.
                var curve3ds = Path.Select(c => c.ToCurve3d()).ToList();
                Loft3d.SetProperty(profile3d, curve3ds, ProfileCenter?.ToVector3(), false);
            }
            // Loft3d is the same object as Solid3d, only typed as MathLib.Loft3d.
            return Loft3d;
        }
        /// <summary>
        /// The base class gets the first chance at every id; only when it declines are these ids
        /// tried, and an unknown id returns false. Every case keeps the old value, raises the
        /// before-event with the current value, stores the new one, resets the cache so the solid
        /// is rebuilt, and raises the after-event with the old value.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal) == false)
            {
                switch (propId)
                {
                    case PN_Profile:
                        {
                            var old = Profile;
                            OnPropertyChangedBefore(nameof(Profile), Profile, propVal);
                            // The as cast turns a value of the wrong type into null instead of
                            // throwing.
                            _profile = propVal as LcList<Profile2>;
                            // List values are bound to the document under the property name; the
                            // non-list values Profile3d, Path3d and ProfileCenter are not.
                            _profile?.Set(GetDocument, nameof(Profile), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Profile), old, propVal);
                        }
                        break;
                    case PN_Profile3d:
                        {
                            var old = Profile3d;
                            OnPropertyChangedBefore(nameof(Profile3d), Profile3d, propVal);
                            _profile3d = propVal as Profile3d;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Profile3d), old, propVal);
                        }
                        break;

                    case PN_Path:
                        {
                            var old = Path;
                            OnPropertyChangedBefore(nameof(Path), Path, propVal);
                            _path = propVal as LcList<Curve2d>;
                            _path?.Set(GetDocument, nameof(Path), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Path), old, propVal);
                        }
                        break;
                    case PN_Path3d:
                        {
                            var old = Path3d;
                            OnPropertyChangedBefore(nameof(Path3d), Path3d, propVal);
                            _path3d = propVal as Path3d;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Path3d), old, propVal);
                        }
                        break;
                    case PN_ProfileCenter:
                        {
                            var old = ProfileCenter;
                            OnPropertyChangedBefore(nameof(ProfileCenter), ProfileCenter, propVal);
                            _profileCenter = propVal as Vector2;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(ProfileCenter), old, propVal);
                        }
                        break;

                    case PN_PathDims:
                        {
                            var old = PathDims;

                            OnPropertyChangedBefore(nameof(PathDims), PathDims, propVal);
                            _pathDims = propVal as LcList<LcDim>;
                            _pathDims?.Set(GetDocument, nameof(PathDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(PathDims), old, propVal);
                        }
                        break;

                    case PN_ProfileDims:
                        {
                            var old = ProfileDims;

                            OnPropertyChangedBefore(nameof(ProfileDims), ProfileDims, propVal);
                            _profileDims = propVal as LcList<LcDim>;
                            _profileDims?.Set(GetDocument, nameof(ProfileDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(ProfileDims), old, propVal);
                        }
                        break;
                    default:
                        return false;
                }
            }

            // Reached only when the base or one of the cases above applied the value.
            return true;
        }

        /// <summary>
        /// The base lookup runs first, and these ids are consulted only when it returns null. An
        /// unknown id therefore yields null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            var vobj = base.GetProp(propId);
            if (vobj == null)
            {
                switch (propId)
                {
                    case PN_Profile:
                        vobj = Profile;
                        break;
                    case PN_Profile3d:
                        vobj = Profile3d;
                        break;
                    case PN_Path:
                        vobj = Path;
                        break;
                    case PN_Path3d:
                        vobj = Path3d;
                        break;
                    case PN_ProfileCenter:
                        vobj = ProfileCenter;
                        break;
                    case PN_PathDims:
                        vobj = PathDims;
                        break;
                    case PN_ProfileDims:
                        vobj = ProfileDims;
                        break;
                    default:
                        break;
                }
            }

            return vobj;
        }
        /// <summary>
        /// Each argument is applied only when non-null, so null means "keep the current value".
        /// Path is reassigned whenever given, even if equal, which always raises notifications.
        /// UpdateSolid prefers Path3d, so a path given here only shapes the solid while Path3d is
        /// null. The method returns this for chaining.
        /// </summary>
        public LcLoft3d Set(Vector2 profileCenter, LcList<Curve2d> path,LcList<Profile2> profile, Vector3 position, LcList<MaterialInfo> materials)
        {
            if (position!=null && position != Position)
            {
                Position = position;
            }
            if(profileCenter!=null && !profileCenter.Equals(ProfileCenter))
            {
                ProfileCenter = profileCenter;
            }
            if (path != null)
            {
                Path = path;
            }
            if (profile != null && !profile.Equals(Profile))
            {
                Profile = profile;
            }
            if(materials != null )
            {
                Materials = materials;
            }
            return this;
        }
        /// <summary>
        /// Same as Set but for a 3D path; a Profile given here only takes effect while Profile3d is
        /// null, since UpdateSolid prefers Profile3d.
        /// </summary>
        public LcLoft3d SetPaht3d(Vector2 profileCenter, Path3d path3d,LcList<Profile2> profile, Vector3 position, LcList<MaterialInfo> materials)
        {
            if (position != null && position != Position)
            {
                Position = position;
            }
            if (profileCenter != null && !profileCenter.Equals(ProfileCenter))
            {
                ProfileCenter = profileCenter;
            }
            if (path3d != null)
            {
                Path3d = path3d;
            }
            if (profile != null && !profile.Equals(Profile))
            {
                Profile = profile;
            }
            if (materials != null)
            {
                Materials = materials;
            }
            return this;
        }

        /// <summary>
        /// Fully 3D variant with no profile center argument; Path3d is reassigned whenever
        /// non-null, while Profile3d is skipped when Equals reports it unchanged.
        /// </summary>
        public LcLoft3d SetProfile3d(Profile3d profile3d, Path3d path3d, Vector3 position, LcList<MaterialInfo> materials)
        {
            if (position != null && position != Position)
            {
                Position = position;
            }
            if (path3d != null)
            {
                Path3d = path3d;
            }
            if (profile3d != null && !profile3d.Equals(Profile3d))
            {
                Profile3d = profile3d;
            }

            if (materials != null)
            {
                Materials = materials;
            }
            return this;
        }
        /// <summary>
        /// Each geometric input is cloned, so the copy and the source do not share profile or path
        /// objects. PathDims and ProfileDims are not part of the copy.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var loft = src as LcLoft3d;
            Profile = loft.Profile?.Clone();
            Path = loft.Path?.Clone();
            ProfileCenter = loft.ProfileCenter?.Clone();
            //新添加参数
            Profile3d = loft.Profile3d?.Clone();
            Path3d = loft.Path3d?.Clone();
        }
        /// <summary>
        /// A fresh element is created and filled through Copy, so it gets its own Loft3d from the
        /// default constructor.
        /// </summary>
        public override LcElement Clone()
        {
            var loft = new LcLoft3d();
            loft.Copy(this);
            return loft;
        }
        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so the base dictionary must not already
        /// contain these names. Entries are added even when their value is null.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add(nameof(Profile), Profile);
            dict.Add(nameof(Path), Path);
            //扫描路径
            dict.Add(nameof(Path3d), Path3d);
            dict.Add(nameof(Profile3d), Profile3d);

            dict.Add(nameof(ProfileCenter), ProfileCenter);

            return dict;
        }
        /// <summary>
        /// The profile is restored with this precedence: a non-null Profile3d entry, then a Profile
        /// entry holding a list, and otherwise a single Profile2 wrapped in a one-item list. When
        /// Profile3d is absent, the Profile key must exist, because it is read with the indexer
        /// without a ContainsKey check.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            if (props.ContainsKey(nameof(Profile3d)) && props[nameof(Profile3d)]?.Value != null)
            {
                // The factory lambda builds a Profile3d from the nested dictionary of the entry.
                this.Profile3d = props.GetObject<MathLib.Profile3d>(nameof(Profile3d), dict =>
                {
                    var profile3d = new MathLib.Profile3d();
                    profile3d.FromDictionary(dict);
                    return profile3d;
                });
            }
            else if (props[nameof(Profile)] != null && props[nameof(Profile)].Value is List<PropertyObject>)
            {
                this.Profile = props.GetObjects<LcList<Profile2>, Profile2>(nameof(Profile));
            }
            else
            {
                var profile = props.GetObject<Profile2>(nameof(Profile));
                this.Profile = new LcList<Profile2>() { profile };
            }
            // Path and Path3d are restored only when their keys are present, so a dictionary
            // holding just Path3d leaves Path as it was.
            if (props.ContainsKey(nameof(Path)))
            {
                this.Path = props.GetCurve2dArray<LcList<Curve2d>>(nameof(Path));
            }
            if (props.ContainsKey(nameof(Path3d)))
            {
                this.Path3d = props.GetObject<MathLib.Path3d>(nameof(Path3d), dic =>
                {
                    var path3d = new MathLib.Path3d();
                    path3d.FromDictionary(dic);
                    return path3d;
                });
            }
            ProfileCenter = props.GetVector2(nameof(ProfileCenter));
        }
    }
}
