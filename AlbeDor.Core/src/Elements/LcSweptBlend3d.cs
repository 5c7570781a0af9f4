/*
 * Element for a swept blend: two closed 2D profiles blended along a 2D path, plus constraint
 * dimension lists for the path and for each profile. Every property setter routes through SetProps
 * into SetProp, which stores the field between before and after change notifications and resets
 * the cache. The list properties are also attached to this element and its document via Set.
 * UpdateSolid converts the path curves to 3D and pushes the profiles and path into the
 * SweptBlend3d made by the constructor. When no path is set, it does nothing beyond the base
 * rebuild. Copy clones the profiles and the path, and the dictionary round trip covers only those
 * three.
 */
using System;
using System.Linq;
using AlbeDor.MathLib;

using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 扫掠融合体图元。
    /// </summary>
    public class LcSweptBlend3d : LcSolid3d
    {
        //二维闭合曲线, 截面1
        public const int PN_BotProfile = 10110;
        //二维闭合曲线, 截面2
        public const int PN_TopProfile = 10111;
        //二维曲线组成的路径（开放的，第一条曲线起点与最后一条曲线终点应重合）
        public const int PN_Path = 10112;

        //路径约束标注
        public const int PN_PathDims = PN_Path + 1;
        //截面1约束标注
        public const int PN_BotProfileDims = PN_PathDims + 1;
        /// <summary>
        /// The dimension ids follow PN_Path one after another, giving 10113, 10114 and 10115.
        /// </summary>
        public const int PN_TopProfileDims = PN_BotProfileDims + 1;

        /// <summary>
        /// 扫掠融合体几何实现（MathLib原始类）。
        /// </summary>
        public SweptBlend3d SweptBlend => Solid3d as SweptBlend3d;

        /// <summary>
        /// 二维闭合曲线, 截面1。
        /// </summary>
        Profile2? _botProfile;

        /// <summary>
        /// 二维闭合曲线, 截面1。
        /// </summary>
        public Profile2? BotProfile 
        {
            // Reads the field directly, while the setter goes through SetProps so that the change
            // is notified and the cache is reset.
            get => _botProfile;
            set => SetProps((PN_BotProfile, value));
        }

        /// <summary>
        /// 二维闭合曲线, 截面2。
        /// </summary>
        Profile2? _topProfile;

        /// <summary>
        /// 二维闭合曲线, 截面2。
        /// </summary>
        public Profile2? TopProfile
        {
            get => _topProfile;
            set => SetProps((PN_TopProfile, value));
        }

        /// <summary>
        /// 二维曲线组成的路径（开放的，第一条曲线起点与最后一条曲线终点应重合）。
        /// </summary>
        LcList<Curve2d>? _path;

        /// <summary>
        /// 二维曲线组成的路径（开放的，第一条曲线起点与最后一条曲线终点应重合）。
        /// </summary>
        public LcList<Curve2d>? Path 
        {
            get => _path;
            set => SetProps((PN_Path, value));
        }

        /// <summary>
        /// 路径约束标注。
        /// </summary>
        LcList<LcDim>? _pathDims;

        /// <summary>
        /// 路径约束标注。
        /// </summary>
        public LcList<LcDim>? PathDims
        {
            get => _pathDims;
            set => SetProps((PN_PathDims, value));
        }

        /// <summary>
        /// 截面1约束标注。
        /// </summary>
        LcList<LcDim>? _botProfileDims;

        /// <summary>
        /// 截面1约束标注。
        /// </summary>
        public LcList<LcDim>? BotProfileDims
        {
            get => _botProfileDims;
            set => SetProps((PN_BotProfileDims, value));
        }

        /// <summary>
        /// 截面2约束标注。
        /// </summary>
        LcList<LcDim>? _topProfileDims;

        /// <summary>
        /// 截面2约束标注。
        /// </summary>
        public LcList<LcDim>? TopProfileDims
        {
            get => _topProfileDims;
            set => SetProps((PN_TopProfileDims, value));
        }

        #region 构造
        public LcSweptBlend3d() : base()
        {
            Type = BuiltinElementType.SweptBlend;
            // The geometry object is created once here. SweptBlend only casts Solid3d, so it reads
            // as null if Solid3d is replaced with another type.
            Solid3d = new SweptBlend3d();
        }

        /// <summary>
        /// 构造方法。
        /// </summary>
        /// <param name="botProfile">二维闭合曲线, 截面1。</param>
        /// <param name="topProfile">二维闭合曲线, 截面2。</param>
        /// <param name="path">二维曲线组成的路径（开放的，第一条曲线起点与最后一条曲线终点应重合）。</param>
        public LcSweptBlend3d(Profile2? botProfile, Profile2? topProfile, LcList<Curve2d>? path) : this()
        {
            // Assigned through the setters, so each one raises change notifications; null
            // arguments are stored as null.
            BotProfile = botProfile;
            TopProfile = topProfile;
            Path = path;
        }
        #endregion

        #region 属性读写
        protected override bool SetProp(int propId, object propVal)
        {
            // Ids known to the base are handled there, and only the rest reach this switch.
            if (base.SetProp(propId, propVal) == false)
            {
                switch (propId)
                {
                    case PN_BotProfile:
                        {
                            var propOld = BotProfile;
                            OnPropertyChangedBefore(nameof(BotProfile), propOld, propVal);
                            // A value that is not a Profile2 is stored as null.
                            _botProfile = propVal as Profile2;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(BotProfile), propOld, propVal);
                        }
                        break;
                    case PN_TopProfile:
                        {
                            var propOld = TopProfile;
                            OnPropertyChangedBefore(nameof(TopProfile), propOld, propVal);
                            _topProfile = propVal as Profile2;
                            ResetCache();
                            OnPropertyChangedAfter(nameof(TopProfile), propOld, propVal);
                        }
                        break;
                    case PN_Path:
                        {
                            var propOld = Path;
                            OnPropertyChangedBefore(nameof(Path), propOld, propVal);
                            _path = propVal as LcList<Curve2d>;
                            // Attaches the new list to this element under the property name. The
                            // document is supplied lazily through the lambda, so it is looked up
                            // when needed rather than now.
                            _path?.Set(() => GetDocument() ?? null, nameof(Path), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(Path), propOld, propVal);
                        }
                        break;
                    case PN_PathDims:
                        {
                            var propOld = PathDims;
                            OnPropertyChangedBefore(nameof(PathDims), propOld, propVal);
                            _pathDims = propVal as LcList<LcDim>;
                            _pathDims?.Set(() => GetDocument() ?? null, nameof(PathDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(PathDims), propOld, propVal);
                        }
                        break;
                    case PN_BotProfileDims:
                        {
                            var propOld = BotProfileDims;
                            OnPropertyChangedBefore(nameof(BotProfileDims), propOld, propVal);
                            _botProfileDims = propVal as LcList<LcDim>;
                            _botProfileDims?.Set(() => GetDocument() ?? null, nameof(BotProfileDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(BotProfileDims), propOld, propVal);
                        }
                        break;
                    case PN_TopProfileDims:
                        {
                            var propOld = TopProfileDims;
                            OnPropertyChangedBefore(nameof(TopProfileDims), propOld, propVal);
                            _topProfileDims = propVal as LcList<LcDim>;
                            _topProfileDims?.Set(() => GetDocument() ?? null, nameof(TopProfileDims), this);
                            ResetCache();
                            OnPropertyChangedAfter(nameof(TopProfileDims), propOld, propVal);
                        }
                        break;
                }
            }
            return true;
        }

        protected override object GetProp(int propId)
        {
            var result = base.GetProp(propId);

            // Local fields are consulted only when the base returns null.
            if (result == null)
            {
                switch (propId)
                {
                    case PN_BotProfile:
                        result = BotProfile;
                        break;
                    case PN_TopProfile:
                        result = TopProfile;
                        break;
                    case PN_Path:
                        result = Path;
                        break;
                    case PN_PathDims:
                        result = PathDims;
                        break;
                    case PN_BotProfileDims:
                        result = BotProfileDims;
                        break;
                    case PN_TopProfileDims:
                        result = TopProfileDims;
                        break;
                }
            }

            return result;
        }
        #endregion

        #region 方法
        /// <summary>
        /// 设置 扫掠融合体。
        /// </summary>
        /// <param name="botProfile">二维闭合曲线, 截面1。</param>
        /// <param name="topProfile">二维闭合曲线, 截面2。</param>
        /// <param name="path">二维曲线组成的路径（开放的，第一条曲线起点与最后一条曲线终点应重合）。</param>
        /// <param name="position">位置。</param>
        public LcSweptBlend3d Set(Profile2? botProfile, Profile2? topProfile, LcList<Curve2d>? path, Vector3 position, LcList<MaterialInfo> materials)
        {
            //1.1设置位置
            if (position != null && position != Position)
            {
                // Position is assigned only when a position is given and the != operator finds it
                // differs from the current one.
                Position = position;
            }
            //1.2设置面1
            if (botProfile != null && !botProfile.Equals(BotProfile))
            {
                // Profiles are compared with Equals, so an equal profile raises no notification
                // and no cache reset. Path and materials have no such check and are reassigned
                // whenever they are non-null.
                BotProfile = botProfile;
            }
            //1.3设置面2
            if (topProfile != null && !topProfile.Equals(TopProfile))
            {
                TopProfile = topProfile;
            }
            //1.4设置路径
            if (path != null)
            {
                Path = path;
            }
            //1.5设置材质
            if (materials != null)
            {
                Materials = materials;
            }
            // Returns this element so calls can be chained.
            return this;
        }

        /// <summary>
        /// 计算实体。
        /// （必须调用）
        /// </summary>
        public override Solid3d UpdateSolid()
        {
            // The base rebuild runs first, before the blend geometry is updated.
            base.UpdateSolid();
            //2.1无路径
            if (Path == null)
            {
                // Without a path, the geometry keeps whatever properties it already had.
                return SweptBlend;
            }
            //2.2创建
            var path2 = Path.Select(c => c.ToCurve3d()).ToList();
            // Null profiles are passed on as null.
            SweptBlend.SetProperty(BotProfile?.To3d(), TopProfile?.To3d(), path2);

            return SweptBlend;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var src_ = src as LcSweptBlend3d;

            // The path curves and profiles are cloned, so the copy shares no geometry with the
            // source. The dimension lists are not copied here.
            Path = src_.Path?.Select(x => x.Clone()).ToLcList();
            TopProfile = src_.TopProfile?.Clone() as Profile2;
            BotProfile = src_.BotProfile?.Clone() as Profile2;
        }

        public override LcElement Clone()
        {
            var result = new LcSweptBlend3d();
            result.Copy(this);
            return result;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);

            // Only the profiles and the path are written, so the dimension lists are not stored in
            // the dictionary.
            dict.Add(nameof(BotProfile), BotProfile);
            dict.Add(nameof(TopProfile), TopProfile);
            dict.Add(nameof(Path), Path);

            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            // Each value is assigned through its setter, whatever the reader returns, so every
            // property raises notifications and resets the cache.
            TopProfile = props.GetObject<Profile2>(nameof(TopProfile));
            BotProfile = props.GetObject<Profile2>(nameof(BotProfile));
            Path = props.GetCurve2dArray<LcList<Curve2d>>(nameof(Path));
        }
        #endregion
    }
}
