/*
 * Defines the stored model of constraints between elements: an abstract base that holds
 * references, axis and direction, value source, display, status, diagnostics and metadata, plus
 * geometric and lock subclasses. Reference properties are set through SetProps, and the matching
 * SetProp cases wrap InitializeReferences or InitializePrimaryReference in before and after change
 * notifications. Each path that installs references (SetProp, Copy, FromDictionary, OnInsertAfter)
 * leaves every non-null reference with ReferenceOwner set to this constraint. ToDictionary skips
 * empty optional fields, and FromDictionary restores them as empty or null defaults.
 * RemapElementIds rewrites stored element ids through a map of decimal id strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// Abstract model element representing a constraint relationship.
    /// 约束关系类模型元素的抽象基类。
    /// </summary>
    public abstract class LcConstraintElement : LcElement
    {
        /// <summary>
        /// Property ids passed to SetProps and matched in SetProp and GetProp. The base class is
        /// asked first, so an id it already handles never reaches the cases here.
        /// </summary>
        public const int PN_References = 12101;
        public const int PN_PrimaryReference = 12102;

        /// <summary>
        /// These fields are written only inside InitializeReferences and
        /// InitializePrimaryReference, so ownership is set in the same step as assignment.
        /// </summary>
        private LcList<LcConstraintReference> _references;
        private LcConstraintReference _primaryReference;

        public ConstraintKind ConstraintKind { get; set; }

        public LcList<LcConstraintReference> References
        {
            get { return _references; }
            // The setter does not assign directly. It routes through SetProps with PN_References,
            // whose SetProp case raises change notifications around InitializeReferences.
            set { SetProps( (PN_References, value) ); }
        }

        public LcConstraintReference PrimaryReference
        {
            get { return _primaryReference; }
            set { SetProps( (PN_PrimaryReference, value) ); }
        }

        public string Axis { get; set; }
        public Vector3 Direction { get; set; }
        /// <summary>
        /// Kept alongside Direction. ToDictionary writes Direction only when this flag is true and
        /// Direction is non-null, and FromDictionary sets the flag from whether the key is present.
        /// </summary>
        public bool HasDirection { get; set; }

        public ConstraintValueSource ValueSource { get; set; }
        public string ParameterName { get; set; }

        public ConstraintDisplayMode DisplayMode { get; set; }
        public Curve3d DisplayCurve { get; set; }
        public string DisplayText { get; set; }

        public ConstraintStatus Status { get; set; }
        /// <summary>
        /// Starts empty, and Copy and FromDictionary fall back to a new empty list, so these paths
        /// leave a non-null list. ToDictionary omits the list when it is empty.
        /// </summary>
        public List<ConstraintDiagnostic> Diagnostics { get; set; } = new List<ConstraintDiagnostic>();
        public long? SourceRevitConstraintId { get; set; }
        /// <summary>
        /// Keys compare case-insensitively, and Copy and FromDictionary rebuild the dictionary with
        /// the same comparer, so "Key" and "key" name one entry.
        /// </summary>
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Installs a reference list. A null list becomes an empty one, the list is bound to this
        /// element's document under the References name, and each non-null entry takes this
        /// constraint as owner. The instance passed in is stored as is.
        /// </summary>
        protected void InitializeReferences( LcList<LcConstraintReference> references )
        {
            _references = references ?? new LcList<LcConstraintReference>();
            _references.Set( GetDocument, nameof( References ), this );
            foreach ( var reference in _references )
            {
                if ( reference != null )
                {
                    reference.ReferenceOwner = this;
                }
            }
        }

        /// <summary>
        /// Null is allowed and clears the primary reference. A non-null reference is claimed by
        /// setting its owner.
        /// </summary>
        protected void InitializePrimaryReference( LcConstraintReference reference )
        {
            _primaryReference = reference;
            if ( _primaryReference != null )
            {
                _primaryReference.ReferenceOwner = this;
            }
        }

        /// <summary>
        /// Re-claims ownership on insertion, so references added straight to the list, which skips
        /// InitializeReferences, also point back here.
        /// </summary>
        public override void OnInsertAfter( ILcCollection parent )
        {
            base.OnInsertAfter( parent );
            EnsureReferenceOwners();
        }

        /// <summary>
        /// Copies constraint state from another LcConstraintElement. For any other source only the
        /// base fields are copied. References are cloned one by one, and null entries and clones
        /// that are not LcConstraintReference are dropped.
        /// </summary>
        public override void Copy( LcElement src )
        {
            base.Copy( src );
            if ( src is LcConstraintElement source == false )
            {
                return;
            }

            ConstraintKind = source.ConstraintKind;
            // A null source list makes the ?. chain yield null, which InitializeReferences turns
            // into an empty list.
            InitializeReferences( source.References?
                .Select( reference => reference?.Clone() as LcConstraintReference )
                .Where( reference => reference != null )
                .ToLcList() );
            InitializePrimaryReference( source.PrimaryReference?.Clone() as LcConstraintReference );
            Axis = source.Axis;
            Direction = source.Direction?.Clone();
            HasDirection = source.HasDirection;
            ValueSource = source.ValueSource;
            ParameterName = source.ParameterName;
            DisplayMode = source.DisplayMode;
            DisplayCurve = source.DisplayCurve?.Clone();
            DisplayText = source.DisplayText;
            Status = source.Status;
            // Each diagnostic is duplicated by a ToDictionary/FromDictionary round trip in
            // CreateDiagnosticCopy. Null entries stay null in the new list.
            Diagnostics = source.Diagnostics?
                .Select( CreateDiagnosticCopy )
                .ToList() ?? new List<ConstraintDiagnostic>();
            SourceRevitConstraintId = source.SourceRevitConstraintId;
            Metadata = source.Metadata != null
                ? new Dictionary<string, string>( source.Metadata, StringComparer.OrdinalIgnoreCase )
                : new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
        }

        /// <summary>
        /// Restores the constraint from a property map. Most scalar fields keep their current value
        /// when their key is absent. References, the primary reference, Direction and HasDirection,
        /// Diagnostics and Metadata are reset to empty or null instead. EnsureReferenceOwners runs
        /// last so every loaded reference points back here.
        /// </summary>
        public override void FromDictionary( Dictionary<string, PropertyObject> props )
        {
            base.FromDictionary( props );

            if ( props.ContainsKey( "ConstraintKind" ) )
            {
                ConstraintKind = (ConstraintKind)props.GetInt( "ConstraintKind" );
            }

            if ( props.ContainsKey( "References" ) )
            {
                var references = props.GetObjects<LcList<LcConstraintReference>, LcConstraintReference>( "References" );
                InitializeReferences( references );
            }
            else
            {
                InitializeReferences( new LcList<LcConstraintReference>() );
            }

            if ( props.ContainsKey( "PrimaryReference" ) )
            {
                InitializePrimaryReference( props.GetObject<LcConstraintReference>( "PrimaryReference" ) );
            }
            else
            {
                InitializePrimaryReference( null );
            }

            if ( props.ContainsKey( "Axis" ) )
            {
                Axis = props.GetString( "Axis" );
            }

            // HasDirection mirrors whether the key is present: a stored Direction sets it true,
            // and a missing one clears both fields.
            if ( props.ContainsKey( "Direction" ) )
            {
                Direction = props.GetVector3( "Direction" );
                HasDirection = true;
            }
            else
            {
                Direction = null;
                HasDirection = false;
            }

            if ( props.ContainsKey( "ValueSource" ) )
            {
                ValueSource = (ConstraintValueSource)props.GetInt( "ValueSource" );
            }

            if ( props.ContainsKey( "ParameterName" ) )
            {
                ParameterName = props.GetString( "ParameterName" );
            }

            if ( props.ContainsKey( "DisplayMode" ) )
            {
                DisplayMode = (ConstraintDisplayMode)props.GetInt( "DisplayMode" );
            }

            if ( props.ContainsKey( "DisplayCurve" ) )
            {
                DisplayCurve = props.GetCurve3d( "DisplayCurve" );
            }

            if ( props.ContainsKey( "DisplayText" ) )
            {
                DisplayText = props.GetString( "DisplayText" );
            }

            if ( props.ContainsKey( "Status" ) )
            {
                Status = (ConstraintStatus)props.GetInt( "Status" );
            }

            // A present key whose object list comes back null still yields an empty list.
            Diagnostics = props.ContainsKey( "Diagnostics" )
                ? props.GetObjects<List<ConstraintDiagnostic>, ConstraintDiagnostic>( "Diagnostics" ) ?? new List<ConstraintDiagnostic>()
                : new List<ConstraintDiagnostic>();
            if ( props.ContainsKey( "SourceRevitConstraintId" ) )
            {
                SourceRevitConstraintId = props.GetLong( "SourceRevitConstraintId" );
            }

            // Stored values become their ToString text, and null becomes an empty string. Keys
            // that differ only in case collide under the case-insensitive comparer, which
            // ToDictionary rejects with an exception.
            Metadata = props.ContainsKey( "Metadata" )
                ? props.GetDictionary( "Metadata" ).ToDictionary( kv => kv.Key, kv => kv.Value?.ToString() ?? string.Empty, StringComparer.OrdinalIgnoreCase )
                : new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
            EnsureReferenceOwners();
        }

        /// <summary>
        /// Writes the constraint after the base fields. ConstraintKind, ValueSource, DisplayMode
        /// and Status are always written as ints. Optional fields are skipped when null, empty or
        /// whitespace, and FromDictionary reads them back as empty or null defaults.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary( Dictionary<string, PropertyObject> dict = null )
        {
            dict = base.ToDictionary( dict );

            dict.Add( "ConstraintKind", (int)ConstraintKind );
            // References?.Count > 0 is false for a null list as well as an empty one, so neither
            // is written.
            if ( References?.Count > 0 )
            {
                dict.Add( "References", References );
            }

            if ( PrimaryReference != null )
            {
                dict.Add( "PrimaryReference", PrimaryReference );
            }

            if ( string.IsNullOrWhiteSpace( Axis ) == false )
            {
                dict.Add( "Axis", Axis );
            }

            // A Direction whose flag is false is not written and reads back as null with the flag
            // false.
            if ( HasDirection && Direction != null )
            {
                dict.Add( "Direction", Direction );
            }

            dict.Add( "ValueSource", (int)ValueSource );
            if ( string.IsNullOrWhiteSpace( ParameterName ) == false )
            {
                dict.Add( "ParameterName", ParameterName );
            }

            dict.Add( "DisplayMode", (int)DisplayMode );
            if ( DisplayCurve != null )
            {
                dict.Add( "DisplayCurve", DisplayCurve );
            }

            if ( string.IsNullOrWhiteSpace( DisplayText ) == false )
            {
                dict.Add( "DisplayText", DisplayText );
            }

            dict.Add( "Status", (int)Status );
            if ( Diagnostics != null && Diagnostics.Count > 0 )
            {
                dict.Add( "Diagnostics", Diagnostics );
            }

            if ( SourceRevitConstraintId.HasValue )
            {
                dict.Add( "SourceRevitConstraintId", SourceRevitConstraintId.Value );
            }

            if ( Metadata != null && Metadata.Count > 0 )
            {
                dict.Add( "Metadata", Metadata );
            }

            return dict;
        }

        /// <summary>
        /// Handles the two reference ids only after the base class declines them. It returns false
        /// for ids that neither level knows.
        /// </summary>
        protected override bool SetProp( int propId, object propVal )
        {
            if ( base.SetProp( propId, propVal ) )
            {
                return true;
            }

            switch ( propId )
            {
                case PN_References:
                    {
                        var oldVal = _references;
                        // Before the change, the raw incoming value is reported. After it, the
                        // stored list is reported, which for null or a non-LcList value (the as
                        // cast yields null) is the new empty list.
                        OnPropertyChangedBefore( nameof( References ), oldVal, propVal );
                        InitializeReferences( propVal as LcList<LcConstraintReference> );
                        OnPropertyChangedAfter( nameof( References ), oldVal, _references );
                        return true;
                    }
                case PN_PrimaryReference:
                    {
                        var oldVal = _primaryReference;
                        OnPropertyChangedBefore( nameof( PrimaryReference ), oldVal, propVal );
                        // A value that is not an LcConstraintReference becomes null through the as
                        // cast, which clears the primary reference.
                        InitializePrimaryReference( propVal as LcConstraintReference );
                        OnPropertyChangedAfter( nameof( PrimaryReference ), oldVal, _primaryReference );
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// A non-null base result wins. Only when the base returns null are the two reference ids
        /// checked here.
        /// </summary>
        protected override object GetProp( int propId )
        {
            var ret = base.GetProp( propId );
            if ( ret != null )
            {
                return ret;
            }

            switch ( propId )
            {
                case PN_References:
                    return _references;
                case PN_PrimaryReference:
                    return _primaryReference;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Copies a diagnostic through its own ToDictionary/FromDictionary round trip into a new
        /// instance. A null diagnostic maps to null.
        /// </summary>
        private static ConstraintDiagnostic CreateDiagnosticCopy( ConstraintDiagnostic diagnostic )
        {
            if ( diagnostic == null )
            {
                return null;
            }

            var copy = new ConstraintDiagnostic();
            copy.FromDictionary( diagnostic.ToDictionary() );
            return copy;
        }

        /// <summary>
        /// Applies the id map to references and to diagnostic related ids. LcLockConstraint
        /// overrides this to also map its linked dimension id.
        /// </summary>
        public virtual void RemapElementIds( IReadOnlyDictionary<string, string> elementIdMap )
        {
            RemapReferences( elementIdMap );
            RemapDiagnosticElementIds( elementIdMap );
        }

        /// <summary>
        /// A null or empty map does nothing. The primary reference is remapped even when the
        /// reference list is null.
        /// </summary>
        public void RemapReferences( IReadOnlyDictionary<string, string> elementIdMap )
        {
            if ( elementIdMap == null || elementIdMap.Count == 0 )
            {
                return;
            }

            RemapReference( _primaryReference, elementIdMap );
            if ( _references == null )
            {
                return;
            }

            foreach ( var reference in _references )
            {
                RemapReference( reference, elementIdMap );
            }
        }

        /// <summary>
        /// Looks up an id by its decimal text and accepts it only if the mapped text parses to a
        /// positive long. For example, the map {"42":"108"} with elementId 42 gives true and 108. A
        /// non-positive id, a missing key, a blank or non-numeric value, or a mapped value of 0 or
        /// less gives false. Callers read mappedElementId only on true, since it can hold a parsed
        /// non-positive value otherwise.
        /// </summary>
        protected static bool TryMapElementId( IReadOnlyDictionary<string, string> elementIdMap, long elementId, out long mappedElementId )
        {
            mappedElementId = 0;
            if ( elementIdMap == null
                || elementIdMap.Count == 0
                || elementId <= 0 )
            {
                return false;
            }

            return elementIdMap.TryGetValue( elementId.ToString(), out var mappedText )
                && string.IsNullOrWhiteSpace( mappedText ) == false
                && long.TryParse( mappedText, out mappedElementId )
                && mappedElementId > 0;
        }

        /// <summary>
        /// Rewrites one reference. When EleId maps, the element is looked up in the parent element
        /// set first and then in the document model space, and Ele and EleId are both replaced.
        /// EleId changes even if neither lookup finds an element. Each NestedPath entry is mapped
        /// in place on its own, and entries without a mapping are kept.
        /// </summary>
        private void RemapReference( LcConstraintReference reference, IReadOnlyDictionary<string, string> elementIdMap )
        {
            if ( reference == null )
            {
                return;
            }

            if ( TryMapElementId( elementIdMap, reference.EleId, out var mappedElementId ) )
            {
                var mappedElement = (Parent as IElementSet)?.GetElementById( mappedElementId, true )
                    ?? Document?.ModelSpace?.GetElementById( mappedElementId, true );
                reference.Ele = mappedElement;
                reference.EleId = mappedElementId;
            }

            if ( reference.NestedPath != null && reference.NestedPath.Count > 0 )
            {
                for ( var i = 0; i < reference.NestedPath.Count; i++ )
                {
                    if ( TryMapElementId( elementIdMap, reference.NestedPath[i], out var mappedNestedId ) )
                    {
                        reference.NestedPath[i] = mappedNestedId;
                    }
                }
            }

            // Ownership is set again whether or not anything was mapped.
            reference.ReferenceOwner = this;
        }

        /// <summary>
        /// Maps each diagnostic's RelatedElementIds in place. Null diagnostics and those without
        /// ids are skipped, and ids without a valid mapping stay as they were.
        /// </summary>
        private void RemapDiagnosticElementIds( IReadOnlyDictionary<string, string> elementIdMap )
        {
            if ( Diagnostics == null || Diagnostics.Count == 0 || elementIdMap == null || elementIdMap.Count == 0 )
            {
                return;
            }

            foreach ( var diagnostic in Diagnostics )
            {
                if ( diagnostic?.RelatedElementIds == null || diagnostic.RelatedElementIds.Count == 0 )
                {
                    continue;
                }

                for ( var i = 0; i < diagnostic.RelatedElementIds.Count; i++ )
                {
                    if ( TryMapElementId( elementIdMap, diagnostic.RelatedElementIds[i], out var mappedElementId ) )
                    {
                        diagnostic.RelatedElementIds[i] = mappedElementId;
                    }
                }
            }
        }

        /// <summary>
        /// Points every non-null reference, including the primary one, back at this constraint.
        /// Called after insertion and at the end of FromDictionary.
        /// </summary>
        private void EnsureReferenceOwners()
        {
            if ( _references != null )
            {
                foreach ( var reference in _references )
                {
                    if ( reference != null )
                    {
                        reference.ReferenceOwner = this;
                    }
                }
            }

            if ( _primaryReference != null )
            {
                _primaryReference.ReferenceOwner = this;
            }
        }
    }

    /// <summary>
    /// Model element representing a geometric constraint.
    /// 表示几何约束的模型元素。
    /// </summary>
    public class LcGeometricConstraint : LcConstraintElement
    {
        /// <summary>
        /// Detailed geometric relation. FromDictionary derives ConstraintKind from it when the kind
        /// is still Unknown.
        /// </summary>
        public GeometricConstraintType GeometricType { get; set; }

        public LcGeometricConstraint()
        {
            Type = BuiltinElementType.GeometricConstraint;
            DisplayMode = ConstraintDisplayMode.DebugOnly;
        }

        public override void Copy( LcElement src )
        {
            base.Copy( src );
            // Type is set again after base.Copy, so the copy stays tagged GeometricConstraint
            // whatever the base copy assigned.
            Type = BuiltinElementType.GeometricConstraint;
            if ( src is LcGeometricConstraint source )
            {
                GeometricType = source.GeometricType;
            }
        }

        public override LcElement Clone()
        {
            var ret = new LcGeometricConstraint();
            ret.Copy( this );
            return ret;
        }

        public override void FromDictionary( Dictionary<string, PropertyObject> props )
        {
            base.FromDictionary( props );
            // Type is forced after the base read for the same reason as in Copy.
            Type = BuiltinElementType.GeometricConstraint;
            if ( props.ContainsKey( "GeometricType" ) )
            {
                GeometricType = (GeometricConstraintType)props.GetInt( "GeometricType" );
            }

            // Fills in the kind after base.FromDictionary has applied any stored kind. For
            // example, GeometricType Parallel with kind Unknown yields ConstraintKind.Parallel.
            if ( ConstraintKind == ConstraintKind.Unknown )
            {
                ConstraintKind = MapConstraintKind( GeometricType );
            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary( Dictionary<string, PropertyObject> dict = null )
        {
            dict = base.ToDictionary( dict );
            dict.Add( "GeometricType", (int)GeometricType );
            return dict;
        }

        /// <summary>
        /// Maps each listed geometric type to the kind of the same name. Any other type gives
        /// Unknown.
        /// </summary>
        private static ConstraintKind MapConstraintKind( GeometricConstraintType type )
        {
            switch ( type )
            {
                case GeometricConstraintType.EqualLength:
                    return ConstraintKind.EqualLength;
                case GeometricConstraintType.Parallel:
                    return ConstraintKind.Parallel;
                case GeometricConstraintType.Perpendicular:
                    return ConstraintKind.Perpendicular;
                case GeometricConstraintType.Tangent:
                    return ConstraintKind.Tangent;
                case GeometricConstraintType.Concentric:
                    return ConstraintKind.Concentric;
                case GeometricConstraintType.Collinear:
                    return ConstraintKind.Collinear;
                case GeometricConstraintType.Coincident:
                    return ConstraintKind.Coincident;
                case GeometricConstraintType.FixedAngle:
                    return ConstraintKind.FixedAngle;
                default:
                    return ConstraintKind.Unknown;
            }
        }
    }

    /// <summary>
    /// Model element representing a lock constraint.
    /// 表示锁定约束的模型元素。
    /// </summary>
    public class LcLockConstraint : LcConstraintElement
    {
        /// <summary>
        /// Only positive ids are serialized, and RemapElementIds maps this id along with the
        /// references.
        /// </summary>
        public long LinkedDimensionId { get; set; }
        public double LockedValue { get; set; }

        /// <summary>
        /// Lock constraints start with kind Lock and Hidden display. A stored ConstraintKind read
        /// by FromDictionary can still replace the kind.
        /// </summary>
        public LcLockConstraint()
        {
            Type = BuiltinElementType.LockConstraint;
            ConstraintKind = ConstraintKind.Lock;
            DisplayMode = ConstraintDisplayMode.Hidden;
        }

        public override void Copy( LcElement src )
        {
            base.Copy( src );
            Type = BuiltinElementType.LockConstraint;
            if ( src is LcLockConstraint source )
            {
                LinkedDimensionId = source.LinkedDimensionId;
                LockedValue = source.LockedValue;
            }
        }

        public override LcElement Clone()
        {
            var ret = new LcLockConstraint();
            ret.Copy( this );
            return ret;
        }

        public override void FromDictionary( Dictionary<string, PropertyObject> props )
        {
            base.FromDictionary( props );
            Type = BuiltinElementType.LockConstraint;
            if ( props.ContainsKey( "LinkedDimensionId" ) )
            {
                LinkedDimensionId = props.GetLong( "LinkedDimensionId" );
            }

            if ( props.ContainsKey( "LockedValue" ) )
            {
                LockedValue = props.GetDouble( "LockedValue" );
            }
        }

        /// <summary>
        /// The base remap runs first, then the dimension id. A non-positive LinkedDimensionId is
        /// never mapped, because TryMapElementId rejects it.
        /// </summary>
        public override void RemapElementIds( IReadOnlyDictionary<string, string> elementIdMap )
        {
            base.RemapElementIds( elementIdMap );
            if ( TryMapElementId( elementIdMap, LinkedDimensionId, out var mappedDimensionId ) )
            {
                LinkedDimensionId = mappedDimensionId;
            }
        }

        public override Dictionary<string, PropertyObject> ToDictionary( Dictionary<string, PropertyObject> dict = null )
        {
            dict = base.ToDictionary( dict );
            // A zero or negative id is omitted, and FromDictionary then leaves LinkedDimensionId
            // at its current value. LockedValue is always written, even when zero.
            if ( LinkedDimensionId > 0 )
            {
                dict.Add( "LinkedDimensionId", LinkedDimensionId );
            }

            dict.Add( "LockedValue", LockedValue );
            return dict;
        }
    }
}
