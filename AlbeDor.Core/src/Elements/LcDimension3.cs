/*
 * Models a 3D dimension that measures a line or arc curve lying between referenced elements, and
 * exposes the measured value, its text decorations and an optional binding to a document
 * parameter. Most property setters call SetProps with a PN_ id. SetProp handles the id only when
 * the base class declines, assigning the field between before-change and after-change
 * notifications. Value is cached in _value and computed lazily from Curve and DimensionShape. When
 * a referenced element changes, OnReferenceEleChange leads to RefreshPresentationMeasurement,
 * which resolves one point per reference, fits the curve to them and rewrites the cached value or
 * the segment values. OnInsertAfter and OnRemoveAfter add and remove this dimension on each
 * referenced element, and FromDictionary and ToDictionary persist the state under string keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;
using static AlbeDor.MathLib.Matrix4;

namespace AlbeDor.Core.Elements
{
    public class LcDimension3 : LcElement, IElement3d
    {
        public string Name { get; set; }

        /// <summary>
        /// Resolved lazily from _workPlaneId through the parent element set, so after
        /// FromDictionary restores only the id, the object is found on first read. A failed lookup
        /// leaves the cache null and is retried on every later read. Assigning null stores id 0.
        /// </summary>
        public LcWorkPlane3d WorkPlane
        {
            get
            {
                if (_workPlane == null)
                    _workPlane = (Parent as IElementSet)?.GetElementById(_workPlaneId) as LcWorkPlane3d;
                return _workPlane;
            }
            set
            {
                _workPlaneId = value?.Id ?? 0;
                _workPlane = value;
            }
        }

        /// <summary>
        /// This setter and the similar ones below do not touch their fields directly; SetProps
        /// routes the value to SetProp, which assigns the backing field and raises the change
        /// notifications.
        /// </summary>
        public LcList<LcReference> ReferenceArray
        {
            get => _refArray;
            set
            {
                SetProps((PN_ReferenceArray, value));
            }
        }

        public string Above
        {
            get => _above;
            set
            {
                SetProps((PN_Above, value));
            }
        }

        public string Below
        {
            get => _below;
            set
            {
                SetProps((PN_Below, value));
            }
        }

        public bool AreSegmentsEqual
        {
            get => _areSegEq;
            set
            {
                SetProps((PN_AreSegmentsEqual, value));
            }
        }

        /// <summary>
        /// Only the parameter id is stored. Each read looks it up again in the document's global
        /// definitions, so it yields null when there is no document or the id no longer matches an
        /// entry.
        /// </summary>
        public ParameterDefinition Label
        {
            get => Document?.GlobalDef?.GetItemById(_labelId);
            set
            {
                SetProps((PN_Label, value));
            }
        }

        public string Prefix
        {
            get => _prefix;
            set
            {
                SetProps((PN_Prefix, value));
            }
        }

        public string Suffix
        {
            get => _suffix;
            set
            {
                SetProps((PN_Suffix, value));
            }
        }

        public Vector3 TextPosition { get; set; }

        public string ValueOverride
        {
            get => _valueOverride;
            set
            {
                SetProps((PN_ValueOverride, value));
            }
        }

        /// <summary>
        /// Null whenever Value is null, for example with more than one segment or with a shape for
        /// which no value could be computed.
        /// </summary>
        public string ValueString
        {
            get
            {
                if (Value != null)
                    return GetValueString((double)Value);
                return null;
            }
        }

        /// <summary>
        /// Cached: the switch runs only while _value is null. Assigning Curve through SetProp does
        /// not clear the cache; SetDimensionValue, the refresh methods and the PN_Value case are
        /// what change it.
        /// </summary>
        public double? Value
        {
            get
            {
                // With two or more segments the measurements live on Segments, so the single
                // cached value is discarded and null is returned.
                if (NumberOfSegments > 1)
                {
                    _value = null;
                }
                else if (_value == null)
                {
                    switch (DimensionShape)
                    {
                        // Unknown, and the arc-based shapes when Curve is not an Arc3d, leave
                        // _value null, so the next read tries again.
                        case DimensionShape.Unknown:
                            break;
                        case DimensionShape.Linear:
                        case DimensionShape.ArcLength:
                            _value = Curve.GetLength();
                            break;
                        case DimensionShape.Angular:
                            if (Curve is Arc3d arc3d)
                            {
                                double d1 = arc3d.StartAngle, d2 = arc3d.EndAngle;
                                // Swapping the angles makes a clockwise arc measure the same sweep
                                // as the equivalent counterclockwise arc from its end to its
                                // start.
                                if (arc3d.IsClockwise)
                                {
                                    double d = d1;
                                    d1 = d2;
                                    d2 = d;
                                }
                                // Wraps across zero. Example: start 3π/2 and end π/2,
                                // counterclockwise, gives d2 = π/2 + 2π = 5π/2, so the sweep is
                                // 5π/2 − 3π/2 = π.
                                if (d1 > d2)
                                    d2 += 2 * Math.PI;
                                _value = d2 - d1;
                            }
                            break;
                        case DimensionShape.Radial:
                            if (Curve is Arc3d r3d)
                            {
                                _value = r3d.Radius;
                            }
                            break;
                        case DimensionShape.Diameter:
                            if(Curve is Arc3d d3d)
                            {
                                _value = d3d.Radius * 2;
                            }
                            break;
                        default:
                            break;
                    }
                }
                return _value;
            }
            set
            {
                SetProps((PN_Value, value));
            }
        }

        /// <summary>
        /// True only while ExcuteLabelChange runs. OnReferenceEleChange checks it and ignores
        /// reference changes that the label value itself triggers.
        /// </summary>
        public bool IsLabelChanging { get; protected set; } = false;

        /// <summary>
        /// Applies a value coming from the bound label parameter through the virtual SetParamValue,
        /// with IsLabelChanging raised so reference callbacks during the update do not remeasure.
        /// </summary>
        public void ExcuteLabelChange(double val)
        {
            IsLabelChanging = true;
            SetParamValue(val);
            IsLabelChanging = false;
        }

        /// <summary>
        /// Goes through the Value setter, so unlike SetParamValue it raises Value change
        /// notifications and sets DirtyType to Change.
        /// </summary>
        public void SetPresentationValue(double value)
        {
            Value = value;
        }

        /// <summary>
        /// Matches the display name exactly (ordinal, case-sensitive) and passes the parameter's
        /// Name on. When nothing matches, the name is null, and SetLabelBinding then clears Label
        /// and removes any graph binding.
        /// </summary>
        public void BindLabelParameter(string labelDisplayName)
        {
            var parameterName = Document?.GlobalDef?
                .FirstOrDefault(d => string.Equals(d.DisplayName, labelDisplayName, StringComparison.Ordinal))?
                .Name;
            SetLabelBinding(parameterName);
        }

        /// <summary>
        /// The lookup by Name here ignores case. Label is set even for a detached or unsaved
        /// element; the graph binding is only touched once the element has a document and a
        /// positive Id.
        /// </summary>
        public void SetLabelBinding(string parameterName)
        {
            var parameter = string.IsNullOrWhiteSpace(parameterName)
                ? null
                : Document?.GlobalDef?.FirstOrDefault(d => string.Equals(d.Name, parameterName, StringComparison.OrdinalIgnoreCase));
            Label = parameter;

            if (Document == null || Id <= 0)
                return;

            var mutator = new GraphMutator(Document);
            // The graph id and the binding key are both derived from this element's Id, so removal
            // and binding address the same pair.
            var graphId = GraphMutator.CreateDimensionLabelGraphId(Id);
            var bindingKey = GraphMutator.CreateDimensionLabelBindingKey(Id);
            if (string.IsNullOrWhiteSpace(parameterName))
            {
                mutator.RemoveBinding(graphId, bindingKey);
                return;
            }

            var metadata = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["Usage"] = "DocumentDimensionLabelMvp",
                ["DimensionElementId"] = Id.ToString()
            };

            mutator.BindDimensionLabel(
                graphId: graphId,
                parameterKey: parameterName,
                dimensionKey: bindingKey,
                dimensionElementId: Id,
                metadata: metadata,
                priority: 0,
                name: null,
                source: "AlbeDor");
        }

        /// <summary>
        /// The local flag is set first and holds even without a document. While locked,
        /// RefreshPresentationMeasurement returns at once, so reference changes no longer rewrite
        /// the curve or value.
        /// </summary>
        public void SetLockedState(bool isLocked)
        {
            IsLocked = isLocked;
            if (Document == null || Id <= 0)
                return;

            var mutator = new GraphMutator(Document);
            mutator.SetDimensionConstraint(this, isLocked);
        }

        public virtual void SetParamValue(double value)
        {
            SetDimensionValue(value);
        }

        /// <summary>
        /// With segments present, every segment receives the same value and the cache is cleared,
        /// so Value recomputes on the next read and returns null when there are two or more
        /// segments. Without segments the value is cached directly.
        /// </summary>
        protected void SetDimensionValue(double value)
        {
            if (Segments?.Count > 0)
            {
                for (int i = 0; i < Segments.Length; i++)
                {
                    Segments[i].Value = value;
                }
                _value = null;
                return;
            }

            _value = value;
        }

        public Curve2d Curve2
        {
            get;
            set;
        }

        public Curve3d Curve
        {
            get => _curve;
            set
            {
                SetProps((PN_Curve, value));
            }
        }

        public DimensionShape DimensionShape
        {
            get;
            set;
        }

        public bool IsLocked { get; set; } = false;
        public Vector3 LeaderEndPosition { get; set; }

        /// <summary>
        /// Zero when Segments is null.
        /// </summary>
        public int NumberOfSegments => Segments?.Count ?? 0;

        public LcList<LcDimensionSegement> Segments { get; set; }

        /// <summary>
        /// Looked up by Type in the shared LcDocument.Element3dActions table on first read. A miss
        /// leaves _action null and is retried on later reads.
        /// </summary>
        public object Rt3DAction
        {
            get
            {
                if (_action == null)
                    LcDocument.Element3dActions.TryGetValue(Type, out _action);
                return _action;
            }
        }

        public ListEx<Vector3> Snap3dPoints
        {
            get
            {
                _ = snap3dPoints.Count;
                return snap3dPoints;
            }
        }

        public Transform3d Transform3d { get; set; }

        public Vector3 LockPosition { get; set; }

        /// <summary>
        /// _changedRef works as a reentrancy guard: while one matching reference is being
        /// processed, nested calls caused by the resulting curve and value changes return
        /// immediately. The ToArray snapshot keeps the loop valid if handlers alter ReferenceArray.
        /// The guard is reset after all matches for the element are handled.
        /// </summary>
        public void OnReferenceEleChange(LcElement ele)
        {
            if (IsLabelChanging)
                return; // set by parameter label

            if (_changedRef != null)
                return;

            foreach (var r in ReferenceArray.Where(r => r.Ele == ele).ToArray())
            {
                _changedRef = r;
                OnReferenceChanged(r);
            }
            _changedRef = null;
        }

        protected virtual void OnReferenceChanged(LcReference reference)
        {
            RefreshPresentationMeasurement();
        }

        /// <summary>
        /// Remeasures only when the dimension is unlocked, has at least two references and a curve,
        /// and every reference resolves to a point. Curves that are neither Line3d nor Arc3d are
        /// left unchanged.
        /// </summary>
        protected void RefreshPresentationMeasurement()
        {
            if (IsLocked)
                return;
            if (ReferenceArray == null || ReferenceArray.Count < 2)
                return;
            if (Curve == null)
                return;

            var referencePoints = ResolveReferenceMeasurementPoints();
            if (referencePoints == null || referencePoints.Count < 2)
                return;

            switch (Curve)
            {
                case Line3d line3d:
                    RefreshLinearPresentationMeasurement(line3d, referencePoints);
                    break;
                case Arc3d arc3d:
                    RefreshArcPresentationMeasurement(arc3d, referencePoints);
                    break;
            }
        }

        /// <summary>
        /// All or nothing: a single unresolvable reference makes the result null, which cancels the
        /// whole refresh.
        /// </summary>
        private List<Vector3> ResolveReferenceMeasurementPoints()
        {
            var points = new List<Vector3>();
            foreach (var reference in ReferenceArray)
            {
                var point = ResolveReferenceMeasurementPoint(reference);
                if (point == null)
                    return null;
                points.Add(point);
            }
            return points;
        }

        /// <summary>
        /// Starts from the first entry, which may be null, and replaces the current choice whenever
        /// CompareDriverpriority returns a negative value against a later reference; ties keep the
        /// earlier one. Example: with references A, B and C, if compare(A, B) &lt; 0 the choice
        /// becomes B, and if compare(B, C) ≥ 0 it stays B.
        /// </summary>
        internal LcReference GetPrimaryConstraintReference()
        {
            if (ReferenceArray == null || ReferenceArray.Count < 2)
                return null;

            LcReference primary = ReferenceArray[0];
            foreach (var reference in ReferenceArray.Skip(1))
            {
                if (reference == null)
                    continue;
                if (primary == null)
                {
                    primary = reference;
                    continue;
                }
                if (LcReference.CompareDriverpriority(primary, reference) < 0)
                    primary = reference;
            }
            return primary;
        }

        /// <summary>
        /// Lazily yields every non-null reference other than the primary one whose element has a
        /// positive Id. Nothing is evaluated until the sequence is enumerated, so it reflects
        /// ReferenceArray at that time.
        /// </summary>
        internal IEnumerable<LcReference> GetConstraintDrivenReferences()
        {
            var primaryReference = GetPrimaryConstraintReference();
            if (primaryReference == null)
                yield break;

            foreach (var reference in ReferenceArray)
            {
                if (reference == null || ReferenceEquals(reference, primaryReference))
                    continue;
                if (reference.Ele == null || reference.Ele.Id <= 0)
                    continue;
                yield return reference;
            }
        }

        /// <summary>
        /// Tried in this order: a work plane's origin, a line element's point, an explicit
        /// GlobalPoint, the start of the first outer-loop edge of a referenced surface (moved into
        /// place by the element's transform matrix), and finally the element's transform position.
        /// If none of these applies, the result is null.
        /// </summary>
        private Vector3 ResolveReferenceMeasurementPoint(LcReference reference)
        {
            if (reference == null)
                return null;

            if (reference.Ele is LcWorkPlane3d workPlane)
                return workPlane.WorkPlane?.Origin?.Clone();

            if (reference.Ele is LcLine3d line3d)
            {
                return ResolveLineReferenceMeasurementPoint(reference, line3d);
            }

            if (reference.GlobalPoint != null)
                return reference.GlobalPoint.Clone();

            var surface = reference.Ele?.GetObjByRef(reference) as Surface3d;
            if (surface != null)
            {
                var point = surface.Profiles?.FirstOrDefault()?.OuterLoop?.FirstOrDefault()?.Start?.Clone();
                if (point == null)
                    return null;
                if (reference.Ele is IElement3d element3d)
                    point.ApplyMatrix4(element3d.Transform3d.Matrix);
                return point;
            }

            if (reference.Ele is IElement3d element)
                return element.Transform3d?.Position?.Clone();

            return null;
        }

        /// <summary>
        /// A missing endpoint falls back to the other one. With a picked GlobalPoint and a line of
        /// nonzero length, the point is the line's closest point to the pick. Otherwise it is the
        /// midpoint; for example, start (0,0,0) and end (4,0,0) give (2,0,0).
        /// </summary>
        private static Vector3 ResolveLineReferenceMeasurementPoint(LcReference reference, LcLine3d line3d)
        {
            var start = line3d.Start?.Clone();
            var end = line3d.End?.Clone();
            if (start == null)
                return end;
            if (end == null)
                return start;

            if (reference?.GlobalPoint != null && line3d.Line != null && !MathEx.FloatEQ(line3d.Line.Length))
                return line3d.Line.ClosestPointToPoint(reference.GlobalPoint, false);

            return start.Add(end).MulScalar(0.5d);
        }

        /// <summary>
        /// Projects each reference point onto the line through Start along the unit axis, sorts
        /// them by signed distance from Start, and stretches the curve from the smallest to the
        /// largest. Example: line (0,0,0)→(10,0,0) with references (2,3,0), (8,−1,0) and (5,0,0)
        /// projects to distances 2, 8 and 5, sorted to 2, 5, 8, giving a new curve from (2,0,0) to
        /// (8,0,0) of length 6.
        /// </summary>
        private void RefreshLinearPresentationMeasurement(Line3d line, List<Vector3> referencePoints)
        {
            var axis = line.End.Clone().Sub(line.Start);
            // A degenerate line has no direction to project onto, so the dimension is left
            // unchanged.
            if (MathEx.FloatEQ(axis.Length(), 0d))
                return;
            axis.Normalize();

            var startAnchor = line.Start.Clone();
            var projectedPoints = referencePoints
                .Select(point => startAnchor.Clone().Add(axis.Clone().MulScalar(point.Clone().Sub(startAnchor).Dot(axis))))
                .ToList();
            if (projectedPoints.Count < 2)
                return;

            var ordered = projectedPoints
                .Select(point => new
                {
                    Point = point,
                    Dot = point.Clone().Sub(startAnchor).Dot(axis)
                })
                .OrderBy(item => item.Dot)
                .ToList();
            if (ordered.Count < 2)
                return;

            var updatedCurve = line.Clone();
            updatedCurve.Start = ordered.First().Point.Clone();
            updatedCurve.End = ordered.Last().Point.Clone();
            Curve = updatedCurve;

            // Used only when there is exactly one more point than segments. In the example, two
            // segments receive 3 and 3 and the cache is cleared; otherwise the full length, 6, is
            // cached.
            if (Segments?.Count > 0 && ordered.Count == Segments.Count + 1)
            {
                for (int i = 0; i < Segments.Count; i++)
                {
                    Segments[i].Value = ordered[i + 1].Point.DistanceTo(ordered[i].Point);
                }
                _value = null;
                return;
            }

            _value = updatedCurve.GetLength();
        }

        /// <summary>
        /// Only the first and last reference points are used. Their angles are measured in the
        /// arc's plane, using XAxis (or the global X axis when XAxis is absent) and Normal × XAxis
        /// as the axes. Example: center at the origin, x axis (1,0,0) and normal (0,0,1) give a y
        /// axis of (0,1,0); a start at (2,0,0) gets angle 0 and an end at (0,2,0) gets π/2.
        /// </summary>
        private void RefreshArcPresentationMeasurement(Arc3d arc, List<Vector3> referencePoints)
        {
            if (referencePoints.Count < 2)
                return;

            var start = referencePoints.First();
            var end = referencePoints.Last();
            if (start == null || end == null)
                return;

            var center = arc.Center;
            var startVec = start.Clone().Sub(center);
            var endVec = end.Clone().Sub(center);
            // A reference point at the center has no direction, so no angle can be derived from
            // it.
            if (MathEx.FloatEQ(startVec.Length(), 0d) || MathEx.FloatEQ(endVec.Length(), 0d))
                return;

            var xAxis = arc.XAxis?.Clone()?.Normalize() ?? Vector3.XAxis;
            var yAxis = arc.Normal.Clone().Cross(xAxis).Normalize();
            // A zero y axis means the normal is parallel to the x axis, so there is no plane in
            // which to measure the angles.
            if (MathEx.FloatEQ(yAxis.Length(), 0d))
                return;

            var updatedArc = arc.Clone() as Arc3d;
            updatedArc.StartAngle = Math.Atan2(startVec.Dot(yAxis), startVec.Dot(xAxis));
            updatedArc.EndAngle = Math.Atan2(endVec.Dot(yAxis), endVec.Dot(xAxis));
            updatedArc.Start = start.Clone();
            updatedArc.End = end.Clone();
            updatedArc.ArcLength = updatedArc.GetThetaLength() * updatedArc.Radius;
            Curve = updatedArc;
            // The cached value is the arc length whatever DimensionShape is.
            _value = updatedArc.ArcLength;
        }

        public override void OnInsertAfter(ILcCollection parent)
        {
            base.OnInsertAfter(parent);
            // Registers this dimension with each referenced element so their changes reach
            // OnReferenceEleChange; a null ReferenceArray registers nothing.
            if (ReferenceArray != null)
                foreach (var reference in ReferenceArray)
                    reference.Ele?.AddBindDimension3(this);
        }

        /// <summary>
        /// Mirrors OnInsertAfter by unregistering from each referenced element.
        /// </summary>
        public override void OnRemoveAfter(ILcCollection parent)
        {
            base.OnRemoveAfter(parent);
            if (ReferenceArray != null)
                foreach (var reference in ReferenceArray)
                    reference.Ele?.RemoveBindDimension3(this);
        }

        /// <summary>
        /// The cast throws when src is not an LcDimension3. Besides the base copy, this override
        /// transfers Type, the WorkPlane object and Transform3d. Transform3d is cloned when this
        /// element has none, copied into the existing one otherwise, and cleared when the source
        /// has none.
        /// </summary>
        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var scr = (LcDimension3)src;
            Type = scr.Type;
            WorkPlane = scr.WorkPlane;
            if (Transform3d == null)
            {
                if (scr.Transform3d != null)
                    Transform3d = scr.Transform3d.Clone();
            }
            else
            {
                if (scr.Transform3d != null)
                    Transform3d.Copy(scr.Transform3d);
                else
                    Transform3d = null;
            }
        }

        /// <summary>
        /// Carries only what Copy and base.Copy transfer.
        /// </summary>
        public override LcElement Clone()
        {
            LcDimension3 clone = new();
            clone.Copy(this);
            return clone;
        }

        public void ResetCache()
        {

        }

        /// <summary>
        /// Every key is optional except Transform3d, which is always read. WorkPlane and Label
        /// restore only ids and are resolved on later reads. Value is applied before Segments, so
        /// on a fresh element it lands in the cache; if the loaded Segments has more than one
        /// entry, the getter then returns null.
        /// </summary>
        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);

            if (props.ContainsKey("Name"))
                Name = props.GetString("Name");
            if (props.ContainsKey("WorkPlane"))
                _workPlaneId = props.GetLong("WorkPlane");
            if (props.ContainsKey("Curve"))
                Curve = props.GetCurve3d("Curve");
            if (props.ContainsKey("Above"))
                Above = props.GetString("Above");
            if (props.ContainsKey("Below"))
                Below = props.GetString("Below");
            if (props.ContainsKey("AreSegmentsEqual"))
                AreSegmentsEqual = props.GetBool("AreSegmentsEqual");
            if (props.ContainsKey("AreReferencesAvailable"))
                AreReferencesAvailable = props.GetBool("AreReferencesAvailable");
            if (props.ContainsKey("Prefix"))
                Prefix = props.GetString("Prefix");
            if (props.ContainsKey("Suffix"))
                Suffix = props.GetString("Suffix");
            if (props.ContainsKey("ValueOverride"))
                ValueOverride = props.GetString("ValueOverride");
            if (props.ContainsKey("DimensionShape"))
                DimensionShape = (DimensionShape)props.GetInt("DimensionShape");
            if (props.ContainsKey("HasLeader"))
                HasLeader = props.GetBool("HasLeader");
            if (props.ContainsKey("IsLocked"))
                IsLocked = props.GetBool("IsLocked");
            if (props.ContainsKey("TextPosition"))
                TextPosition = props.GetVector3("TextPosition");
            if (props.ContainsKey("LeaderEndPosition"))
                LeaderEndPosition = props.GetVector3("LeaderEndPosition");
            if (props.ContainsKey("Origin"))
                Origin = props.GetVector3("Origin");
            if (props.ContainsKey("Value"))
                Value = props.GetDouble("Value");
            if (props.ContainsKey("Segments"))
                Segments = props.GetList("Segments", item =>
                {
                    LcDimensionSegement dimensionSegement = new();
                    dimensionSegement.FromDictionary(item.Value as Dictionary<string, PropertyObject>);
                    return dimensionSegement;
                }).ToLcList();
            if (props.ContainsKey("ReferenceArray"))
                ReferenceArray = props.GetList("ReferenceArray", item =>
                {
                    LcReference reference = new();
                    reference.FromDictionary(item.Value as Dictionary<string, PropertyObject>);
                    return reference;
                }).ToLcList();
            if (props.ContainsKey("Label"))
                _labelId = props.GetInt("Label");
            Transform3d = props.GetTransform3("Transform3d");
        }

        /// <summary>
        /// Name is always written, even when null. Value is read through its getter, so it may be
        /// computed here and is omitted with two or more segments. Label is written as its id only
        /// when it still resolves in the document.
        /// </summary>
        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            dict.Add("Name", Name);
            if (WorkPlane != null)
                dict.Add("WorkPlane", WorkPlane.Id);
            if (Curve != null)
                dict.Add("Curve", Curve);
            if (Segments?.Count > 0)
                dict.Add("Segments", Segments);
            if (ReferenceArray?.Count > 0)
                dict.Add("ReferenceArray", ReferenceArray);
            if (Prefix != null)
                dict.Add("Prefix", Prefix);
            if (Suffix != null)
                dict.Add("Suffix", Suffix);
            dict.Add("DimensionShape", (int)DimensionShape);
            dict.Add("HasLeader", HasLeader);
            if (TextPosition != null)
                dict.Add("TextPosition", TextPosition);
            if (LeaderEndPosition != null)
                dict.Add("LeaderEndPosition", LeaderEndPosition);
            dict.Add("IsLocked", IsLocked);
            dict.Add("Origin", Origin);
            dict.Add("AreSegmentsEqual", AreSegmentsEqual);
            dict.Add("AreReferencesAvailable", AreReferencesAvailable);
            if (ValueOverride != null)
                dict.Add("ValueOverride", ValueOverride);
            if (Above != null)
                dict.Add("Above", Above);
            if (Below != null)
                dict.Add("Below", Below);
            if (Value != null)
                dict.Add("Value", (double)Value);
            if (Label != null)
                dict.Add("Label", _labelId);
            dict.Add("Transform3d", Transform3d);
            return dict;
        }

        /// <summary>
        /// The base class gets the first chance at every id, and true means the id was handled.
        /// Each case captures the old value, raises the before-change notification, assigns the
        /// field and raises the after-change notification.
        /// </summary>
        protected override bool SetProp(int propId, object propVal)
        {
            if (!base.SetProp(propId, propVal))
            {
                switch (propId)
                {
                    case PN_ReferenceArray:
                        {
                            var pv = _refArray;
                            OnPropertyChangedBefore(nameof(ReferenceArray), pv, propVal);
                            _refArray = propVal as LcList<LcReference>;
                            // Attaches the new list to the document and gives each reference a
                            // back-pointer to this dimension.
                            _refArray.Set(GetDocument, nameof(ReferenceArray), this);
                            _refArray.ForEach(r => r.Dimension3 = this);
                            OnPropertyChangedAfter(nameof(ReferenceArray), pv, propVal);
                        }
                        return true;
                    case PN_AreSegmentsEqual:
                        {
                            var pv = AreSegmentsEqual;
                            OnPropertyChangedBefore(nameof(AreSegmentsEqual), pv, propVal);
                            _areSegEq = (bool)propVal;
                            OnPropertyChangedAfter(nameof(AreSegmentsEqual), pv, propVal);
                        }
                        return true;
                    case PN_Above:
                        {
                            var pv = Above;
                            OnPropertyChangedBefore(nameof(Above), pv, propVal);
                            _above = propVal as string;
                            OnPropertyChangedAfter(nameof(Above), pv, propVal);
                        }
                        return true;
                    case PN_Below:
                        {
                            var pv = Below;
                            OnPropertyChangedBefore(nameof(Below), pv, propVal);
                            _below = propVal as string;
                            OnPropertyChangedAfter(nameof(Below), pv, propVal);
                        }
                        return true;
                    case PN_Curve:
                        {
                            var pv = _curve;
                            OnPropertyChangedBefore(nameof(Curve), pv, propVal);
                            _curve = propVal as Curve3d;
                            OnPropertyChangedAfter(nameof(Curve), pv, propVal);
                        }
                        return true;
                    case PN_Label:
                        {
                            var pv = Label;
                            OnPropertyChangedBefore(nameof(Label), pv, propVal);
                            // Only the id is stored. The first non-null label also creates a
                            // ParameterProvider for this element when none exists.
                            _labelId = (propVal as ParameterDefinition)?.Id ?? 0;
                            if (ParameterProvider == null && propVal != null)
                                ParameterProvider = AlbeDor.Core.ParameterProvider.CreateProvider(this);
                            OnPropertyChangedAfter(nameof(Label), pv, propVal);
                        }
                        return true;
                    case PN_Prefix:
                        {
                            var pv = _prefix;
                            OnPropertyChangedBefore(nameof(Prefix), pv, propVal);
                            _prefix = propVal as string;
                            OnPropertyChangedAfter(nameof(Prefix), pv, propVal);
                        }
                        return true;
                    case PN_Suffix:
                        {
                            var pv = _suffix;
                            OnPropertyChangedBefore(nameof(Suffix), pv, propVal);
                            _suffix = propVal as string;
                            OnPropertyChangedAfter(nameof(Suffix), pv, propVal);
                        }
                        return true;
                    case PN_ValueOverride:
                        {
                            var pv = _valueOverride;
                            OnPropertyChangedBefore(nameof(ValueOverride), pv, propVal);
                            _valueOverride = propVal as string;
                            OnPropertyChangedAfter(nameof(ValueOverride), pv, propVal);
                        }
                        return true;
                    case PN_Value:
                        {
                            var pv = Value;
                            OnPropertyChangedBefore(nameof(Value), pv, propVal);
                            // A double is applied through SetDimensionValue, null clears the
                            // cache, and other types are converted; for example, an int 5 becomes
                            // 5.0.
                            if (propVal is double dVal)
                            {
                                SetDimensionValue(dVal);
                            }
                            else if(propVal == null)
                            {
                                _value = null;
                            }
                            else
                            {
                                SetDimensionValue(Convert.ToDouble(propVal));
                            }
                            DirtyType = DirtyType.Change;
                            // The notification passes the Value getter's result rather than
                            // propVal, so with two or more segments it reports null.
                            OnPropertyChangedAfter(nameof(Value), pv, Value);
                        }
                        return true;
                }
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// A non-null base result takes precedence. Only the reference array and the value are
        /// served here; any other id yields null.
        /// </summary>
        protected override object GetProp(int propId)
        {
            object propVal = base.GetProp(propId);
            if (propVal != null)
                return propVal;

            switch (propId)
            {
                case PN_ReferenceArray:
                    propVal = _refArray;
                    break;
                case PN_Value:
                    propVal = Value;
                    break;
            }

            return propVal;
        }

        public void OnModelCreateAfter(ModelObject node)
        {
        }
        public void OnNodeRenderAfter(ModelNode node)
        {
        }
        public void OnModelRemoveAfter(ModelObject node)
        {
        }
        public void OnModelChangeAfter(ModelObject node)
        {
        }
        public void OnModelBatchNotify(IDictionary<DirtyType, List<ModelNode>> groupedNodes)
        {
            IElement3dExtensions.DefaultOnModelBatchNotify(this, groupedNodes);
        }

        /// <summary>
        /// F4 is the fallback, so Unknown also formats with four decimals; for example, 12.5
        /// becomes 12.5000. Angular values are converted from radians to degrees and use default
        /// number formatting followed by a degree sign, without F4.
        /// </summary>
        public string GetValueString(double value)
        {
            var result = value.ToString("F4");

            switch (DimensionShape)
            {
                case DimensionShape.Linear:
                case DimensionShape.Radial:
                case DimensionShape.ArcLength:
                case DimensionShape.Diameter:
                    result = value.ToString("F4");
                    break;

                case DimensionShape.Angular:
                    result = $"{MathEx.RadToDeg(value)}°";
                    break;
            }

            return result;
        }

        /// <summary>
        /// Ids dispatched by SetProp and GetProp. Because base.SetProp is tried first, an id that
        /// the base class also handles would never reach the cases here.
        /// </summary>
        public const int PN_ReferenceArray = 10101;
        public const int PN_AreSegmentsEqual = 10102;
        public const int PN_Label = 10103;
        public const int PN_ValueOverride = 10104;
        public const int PN_Above = 10105;
        public const int PN_Below = 10106;
        public const int PN_Prefix = 10107;
        public const int PN_Suffix = 10108;
        public const int PN_Curve = 10109;
        public const int PN_Value = 10110;

        public bool AreReferencesAvailable { get; set; } = true;
        public bool HasLeader { get; set; } = true;

        private long _workPlaneId;
        private LcWorkPlane3d _workPlane;
        private LcList<LcReference> _refArray;
        private string _above;
        private string _below;
        private bool _areSegEq = false;
        private int _labelId = 0;
        private string _prefix;
        private string _suffix;
        private string _valueOverride;
        /// <summary>
        /// The cached single measurement. Null means it will be computed on the next Value read,
        /// unless there are two or more segments.
        /// </summary>
        protected double? _value;
        public bool IsValid { get; private set; } = true;
        public Vector3 Origin { get; protected set; } = new Vector3();

        private Curve3d _curve;
        /// <summary>
        /// The list returned by Snap3dPoints.
        /// </summary>
        public ListEx<Vector3> snap3dPoints = new ListEx<Vector3>();
        private object _action;
        /// <summary>
        /// Set while OnReferenceEleChange processes a reference, and used as its reentrancy guard.
        /// </summary>
        protected LcReference _changedRef;
    }
}
