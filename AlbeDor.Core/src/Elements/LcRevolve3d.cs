/*
 * Wraps a revolved solid as a document element: a profile list, an origin, an axis, start and end
 * angles and a closed flag are stored as numbered properties, and every public setter passes its
 * id and value to SetProps, which reaches SetProp, where change notifications are raised and
 * ResetCache is called. UpdateSolid feeds the merged profile and the other inputs into the
 * underlying Revolve3d through SetSize. Set applies only the arguments that are given and differ,
 * Copy and Clone duplicate an element, and ToDictionary and FromDictionary write and read the
 * geometric inputs by name.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace AlbeDor.Core.Elements {
    public class LcRevolve3d : LcSolid3d {
        /// <summary>
        /// Cast of the base Solid3d with as; it yields null if Solid3d ever holds something other
        /// than a Revolve3d, which the parameterless constructor assigns.
        /// </summary>
        public Revolve3d Revolve3d => Solid3d as Revolve3d;

        /// <summary>
        /// Property ids matched by the SetProp and GetProp switches; each setter below hands one of
        /// them with its value to SetProps instead of writing the field directly.
        /// </summary>
        public const int PN_Profile = 11110;
        public const int PN_Origin = 11111;
        public const int PN_Axis = 11112;
        public const int PN_StartAngle = 11113;
        public const int PN_EndAngle = 11114;
        public const int PN_IsClosed = 11115;
        public const int PN_AxisDim = 11116;
        public const int PN_ProfileDims = 11117;

        LcList<Profile2> _profile;
        public LcList<Profile2> Profile {
            get => _profile;
            set {
                SetProps((PN_Profile, value));
            }
        }
        Vector3 _origin;
        public Vector3 Origin {
            get => _origin;
            set {
                SetProps((PN_Origin, value));
            }
        }
        Vector3 _axis;
        public Vector3 Axis {
            get => _axis;
            set {
                SetProps((PN_Axis, value));
            }
        }
        double _startAngle;
        public double StartAngle {
            get => _startAngle;
            set {
                SetProps((PN_StartAngle, value));
            }
        }
        double _endAngle;
        public double EndAngle {
            get => _endAngle;
            set {
                SetProps((PN_EndAngle, value));
            }
        }
        bool _isClosed;
        public bool IsClosed {
            get => _isClosed;
            set {
                SetProps((PN_IsClosed, value));
            }
        }

        LcDim _axisDim;
        public LcDim AxisDim {
            get => _axisDim;
            set {
                SetProps((PN_AxisDim, value));
            }
        }

        LcList<LcDim> _profileDims;
        public LcList<LcDim> ProfileDims {
            get => _profileDims;
            set {
                SetProps((PN_ProfileDims, value));
            }
        }

        /// <summary>
        /// Runs the base setup, then tags the element type and installs a fresh Revolve3d so that
        /// the Revolve3d property and UpdateSolid have a target.
        /// </summary>
        public LcRevolve3d() : base() {
            Type = BuiltinElementType.Revolve;
            Solid3d = new Revolve3d();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so Solid3d exists before the six
        /// properties are assigned through their setters, each of which raises its own change
        /// notifications.
        /// </summary>
        public LcRevolve3d(LcList<Profile2> profile, AlbeDor.MathLib.Vector3 Origin, AlbeDor.MathLib.Vector3 Axis, double StartAngle, double EndAngle, bool IsClosed) : this() {
            Profile = profile;
            this.Origin = Origin;
            this.Axis = Axis;
            this.StartAngle = StartAngle;
            this.EndAngle = EndAngle;
            this.IsClosed = IsClosed;
        }

        /// <summary>
        /// Lets the base refresh run, then, when a profile is present, merges the profile list into
        /// one shape with Profile2.Union3d and passes it with origin, axis, both angles and the
        /// closed flag to SetSize; with a null profile the solid is returned as it was.
        /// </summary>
        public override Solid3d UpdateSolid() {
            base.UpdateSolid();
            if (Profile == null) {
                return Revolve3d;
            }
            Revolve3d.SetSize(Profile2.Union3d(Profile), Origin, Axis, StartAngle, EndAngle, IsClosed);
            return Revolve3d;
        }

        /// <summary>
        /// The base handles its own ids first, and only when it returns false is the id matched
        /// here. Each case reads the old value, raises the before notification, stores the new
        /// value, calls ResetCache and raises the after notification, in that order. The method
        /// returns true whether or not any case matched.
        /// </summary>
        protected override bool SetProp(int propId, object propVal) {
            if (!base.SetProp(propId, propVal)) {
                switch (propId) {
                    case PN_Profile: {
                            var oldVal = this.Profile;
                            OnPropertyChangedBefore("Profile", oldVal, propVal);
                            // The as cast stores null for a value of another type; a non-null list
                            // is then bound to this element and its document under the name
                            // Profile.
                            _profile = propVal as LcList<Profile2>;
                            _profile?.Set(GetDocument, "Profile", this);
                            ResetCache();
                            OnPropertyChangedAfter("Profile", oldVal, propVal);
                            break;
                        }
                    case PN_Origin: {
                            var oldVal = this.Origin;
                            OnPropertyChangedBefore("Origin", oldVal, propVal);
                            _origin = propVal as Vector3;
                            ResetCache();
                            OnPropertyChangedAfter("Origin", oldVal, propVal);
                            break;
                        }
                    case PN_Axis: {
                            var oldVal = this.Axis;
                            OnPropertyChangedBefore("Axis", oldVal, propVal);
                            _axis = propVal as Vector3;
                            ResetCache();
                            OnPropertyChangedAfter("Axis", oldVal, propVal);
                            break;
                        }
                    case PN_StartAngle: {
                            var oldVal = this.StartAngle;
                            OnPropertyChangedBefore("StartAngle", oldVal, propVal);
                            // The unboxing cast needs a boxed double: a boxed int such as 5 throws
                            // InvalidCastException rather than converting to 5.0.
                            _startAngle = (double)propVal;
                            ResetCache();
                            OnPropertyChangedAfter("StartAngle", oldVal, propVal);
                            break;
                        }
                    case PN_EndAngle: {
                            var oldVal = this.EndAngle;
                            OnPropertyChangedBefore("EndAngle", oldVal, propVal);
                            _endAngle = (double)propVal;
                            ResetCache();
                            OnPropertyChangedAfter("EndAngle", oldVal, propVal);
                            break;
                        }
                    case PN_IsClosed: {
                            var oldVal = this.IsClosed;
                            OnPropertyChangedBefore("IsClosed", oldVal, propVal);
                            // Likewise needs a boxed bool; any other boxed type throws.
                            _isClosed = (bool)propVal;
                            ResetCache();
                            OnPropertyChangedAfter("IsClosed", oldVal, propVal);
                            break;
                        }
                    case PN_AxisDim: {
                            var oldVal = this.AxisDim;
                            OnPropertyChangedBefore("AxisDim", oldVal, propVal);
                            _axisDim = propVal as LcDim;
                            ResetCache();
                            OnPropertyChangedAfter("AxisDim", oldVal, propVal);
                            break;
                        }
                    case PN_ProfileDims: {
                            var oldVal = this.ProfileDims;
                            OnPropertyChangedBefore("ProfileDims", oldVal, propVal);
                            _profileDims = propVal as LcList<LcDim>;
                            // Bound to this element and its document the same way as Profile.
                            _profileDims?.Set(GetDocument, "ProfileDims", this);
                            ResetCache();
                            OnPropertyChangedAfter("ProfileDims", oldVal, propVal);
                            break;
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Only consulted when the base yields null for the id; an id not listed here falls through
        /// and returns that null.
        /// </summary>
        protected override object GetProp(int propId) {
            var ret = base.GetProp(propId);
            if (ret == null) {
                switch (propId) {
                    case PN_Profile: return Profile;
                    case PN_Origin: return Origin;
                    case PN_Axis: return Axis;
                    case PN_StartAngle: return StartAngle;
                    case PN_EndAngle: return EndAngle;
                    case PN_IsClosed: return IsClosed;
                    case PN_AxisDim: return AxisDim;
                    case PN_ProfileDims: return ProfileDims;
                }
            }
            return ret;
        }

        /// <summary>
        /// Partial update: null arguments and values equal to the current ones are skipped, so only
        /// real changes go through the setters. For example, Set(null, 90, null, null, null, null,
        /// null) on an element whose EndAngle is 45 changes EndAngle alone.
        /// </summary>
        public LcRevolve3d Set(double? startAngle, double? endAngle, LcList<Profile2> profile, AlbeDor.MathLib.Vector3 origin, AlbeDor.MathLib.Vector3 axis, AlbeDor.MathLib.Vector3 position, LcList<MaterialInfo> materials, bool isCLosed = false) {
            if (position != null && position != Position) {
                Position = position;
            }
            if (profile != null && !object.Equals(Profile, profile)) {
                Profile = profile;
            }
            if (startAngle != null && startAngle != StartAngle) {
                StartAngle = startAngle.Value;
            }
            if (endAngle != null && endAngle != EndAngle) {
                EndAngle = endAngle.Value;
            }
            if (origin != null && !object.Equals(origin, Origin)) {
                Origin = origin;
            }
            if (axis != null && !object.Equals(axis, Axis)) {
                Axis = axis;
            }
            // isCLosed is not nullable, so a call that omits it sets IsClosed to false when it was
            // true.
            if (isCLosed != IsClosed) {
                IsClosed = isCLosed;
            }
            // Materials is assigned whenever a list is given, without the equality check used for
            // the other arguments.
            if (materials != null) {
                Materials = materials;
            }
            return this;
        }

        /// <summary>
        /// Runs base.Copy first, then assigns through the setters so notifications fire; profile,
        /// origin and axis take the results of their Clone() calls. src must be an LcRevolve3d with
        /// non-null Profile, Origin and Axis, since these are used without null checks.
        /// </summary>
        public override void Copy(LcElement src) {
            base.Copy(src);
            var revolve = src as LcRevolve3d;
            Profile = revolve.Profile.Clone();
            Origin = revolve.Origin.Clone();
            Axis = revolve.Axis.Clone();
            StartAngle = revolve.StartAngle;
            EndAngle = revolve.EndAngle;
            IsClosed = revolve.IsClosed;
        }

        /// <summary>
        /// Builds a bare element and fills it with Copy, so the constructor's setup runs before the
        /// values are copied in.
        /// </summary>
        public override LcElement Clone() {
            var revolve = new LcRevolve3d();
            revolve.Copy(this);
            return revolve;
        }

        /// <summary>
        /// Adds to the dictionary returned by the base; Dictionary.Add throws if a key such as
        /// Profile is already present.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
            dict = base.ToDictionary(dict);
            dict.Add("Profile", Profile);
            dict.Add("Origin", Origin);
            dict.Add("Axis", Axis);
            dict.Add("StartAngle", StartAngle);
            dict.Add("EndAngle", EndAngle);
            dict.Add("IsClosed", IsClosed);
            return dict;
        }

        /// <summary>
        /// The Profile key must exist, because the indexer throws otherwise. A stored list is read
        /// as a profile list, while a single stored profile is wrapped in a one-element list, so
        /// Profile is a list after loading either form.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props) {
            base.FromDictionary(props);
            if (props["Profile"].Value is List<PropertyObject>) {
                Profile = props.GetObjects<LcList<Profile2>, Profile2>("Profile");
            } else {
                var profile = props.GetObject<Profile2>("Profile");
                Profile = new LcList<Profile2> { profile };
            }
            Origin = props.GetVector3("Origin");
            Axis = props.GetVector3("Axis");
            StartAngle = props.GetDouble("StartAngle");
            EndAngle = props.GetDouble("EndAngle");
            IsClosed = props.GetBool("IsClosed");
        }
    }
}
