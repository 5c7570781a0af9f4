using AlbeDor.MathLib;
using AlbeDor.MathLib.Hatch;
using System.Collections.Generic;
using System.Linq;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// 填充: boundary loops filled with a pattern (or solid). The pattern lines are evaluated
    /// from the loops on demand (HatchCurves).
    /// </summary>
    public class LcHatch : LcElement
    {
        public const int PN_BoundaryLoops = 10111;
        public const int PN_Pattern = 10112;

        private BoundaryLoops _boundaryLoops = new BoundaryLoops();
        private HatchPattern _pattern = new HatchPattern();
        private List<Curve2d> _hatchCurves;

        public BoundaryLoops BoundaryLoops
        {
            get => _boundaryLoops;
            set => SetProps((PN_BoundaryLoops, value));
        }

        public HatchPattern Pattern
        {
            get => _pattern;
            set => SetProps((PN_Pattern, value));
        }

        public double PatternScale
        {
            get => _pattern?.Scale ?? 1;
            set { var p = _pattern.Clone(); p.Scale = value; Pattern = p; }
        }

        /// <summary>Radians.</summary>
        public double PatternAngle
        {
            get => _pattern?.Angle ?? 0;
            set { var p = _pattern.Clone(); p.Angle = value; Pattern = p; }
        }

        public Vector2 PatternOrigin
        {
            get => _pattern?.Origin;
            set { var p = _pattern.Clone(); p.Origin = value; Pattern = p; }
        }

        /// <summary>The pattern lines clipped to the boundary, or the solid fill's curves.</summary>
        public List<Curve2d> HatchCurves
        {
            get
            {
                if (_hatchCurves == null)
                {
                    bool solid = _pattern?.Fill == HatchFillType.SolidFill;
                    var lines = new List<Curve2d>();
                    EvalHatch(ref solid, ref lines);
                    _hatchCurves = lines;
                }
                return _hatchCurves;
            }
        }

        public LcHatch() : base()
        {
            Type = BuiltinElementType.Hatch;
        }

        /// <summary>Whether the pattern is a solid fill.</summary>
        public bool IsSolidFill => _pattern?.Fill == HatchFillType.SolidFill;

        /// <summary>Makes sure HatchCurves is evaluated (it stays cached until the boundary or pattern changes).</summary>
        public void EvalHatch()
        {
            _ = HatchCurves;
        }

        /// <summary>Evaluates the pattern lines inside the boundary loops.</summary>
        public void EvalHatch(ref bool isSolid, ref List<Curve2d> lines)
        {
            if (_boundaryLoops == null || _pattern == null || _boundaryLoops.numLoops() == 0)
                return;
            HatchToolsApi.evalHatch(_boundaryLoops, _pattern.LineDefinitions, _pattern.Origin ?? new Vector2(), _pattern.Angle, _pattern.Scale, ref isSolid, ref lines);
        }

        protected override bool SetProp(int propId, object propVal)
        {
            if (base.SetProp(propId, propVal))
                return true;
            switch (propId)
            {
                case PN_BoundaryLoops:
                    OnPropertyChangedBefore(nameof(BoundaryLoops), _boundaryLoops, propVal);
                    var oldLoops = _boundaryLoops;
                    _boundaryLoops = propVal as BoundaryLoops;
                    _hatchCurves = null;
                    ResetBoundingBox();
                    OnPropertyChangedAfter(nameof(BoundaryLoops), oldLoops, _boundaryLoops);
                    return true;
                case PN_Pattern:
                    OnPropertyChangedBefore(nameof(Pattern), _pattern, propVal);
                    var oldPattern = _pattern;
                    _pattern = propVal as HatchPattern;
                    _hatchCurves = null;
                    OnPropertyChangedAfter(nameof(Pattern), oldPattern, _pattern);
                    return true;
                default:
                    return false;
            }
        }

        protected override object GetProp(int propId)
        {
            var value = base.GetProp(propId);
            if (value != null)
                return value;
            switch (propId)
            {
                case PN_BoundaryLoops: return _boundaryLoops;
                case PN_Pattern: return _pattern;
                default: return null;
            }
        }

        public override Box2 GetBoundingBox()
        {
            return _boundaryLoops?.BoundingBox() ?? new Box2(null, null);
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            return _boundaryLoops.TestWithPolygon(testPoly)
                || LoopPoints().Any(p => Polygon2d.ContainPoint(testPoly.Points, p));
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
                return false;
            var points = LoopPoints().ToArray();
            return points.Length > 0 && Polygon2d.ContainPolygon(testPoly.Points, points);
        }

        private IEnumerable<Vector2> LoopPoints()
        {
            for (int i = 0; i < (_boundaryLoops?.numLoops() ?? 0); i++)
            {
                foreach (var curve in _boundaryLoops.getLoopListAt(i))
                {
                    foreach (var p in curve.GetPoints())
                        yield return p;
                }
            }
        }

        public override LcElement ApplyMatrix(Matrix3 matrix)
        {
            var loops = _boundaryLoops.Clone();
            loops.ApplyMatrix(matrix);
            var pattern = _pattern.Clone();
            pattern.Origin = matrix.MultiplyPoint(pattern.Origin ?? new Vector2());
            SetProps((PN_BoundaryLoops, loops), (PN_Pattern, pattern));
            return this;
        }

        public override void Translate(double dx, double dy)
        {
            var offset = new Vector2(dx, dy);
            var loops = _boundaryLoops.Clone();
            loops.Translate(offset);
            var pattern = _pattern.Clone();
            pattern.Origin = (pattern.Origin ?? new Vector2()).Clone().Add(offset);
            SetProps((PN_BoundaryLoops, loops), (PN_Pattern, pattern));
        }

        public override LcElement Clone()
        {
            var hatch = this.Document != null ? this.Document.CreateObject<LcHatch>() : new LcHatch();
            hatch.Copy(this);
            if (this.Document != null)
                hatch.Initilize(this.Document);
            return hatch;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var hatch = (LcHatch)src;
            _boundaryLoops = hatch._boundaryLoops?.Clone();
            _pattern = hatch._pattern?.Clone();
            _hatchCurves = null;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            var loops = new List<Dictionary<string, PropertyObject>>();
            for (int i = 0; i < (_boundaryLoops?.numLoops() ?? 0); i++)
            {
                int loopType = 0;
                _boundaryLoops.getTypeLoopAt(i, ref loopType);
                loops.Add(new Dictionary<string, PropertyObject>
                {
                    { "Type", loopType.ToPropertyObject() },
                    { "Curves", _boundaryLoops.getLoopListAt(i).ToPropertyObject() },
                });
            }
            dict.Add("BoundaryLoops", loops);
            if (_pattern != null)
                dict.Add("Pattern", _pattern);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            _boundaryLoops = new BoundaryLoops();
            var loops = props.GetList("BoundaryLoops", p => p?.Value as Dictionary<string, PropertyObject>);
            foreach (var loop in loops ?? new List<Dictionary<string, PropertyObject>>())
            {
                if (loop == null)
                    continue;
                var curves = loop.GetCurve2dArray<List<Curve2d>>("Curves") ?? new List<Curve2d>();
                _boundaryLoops.appendLoop(curves, loop.GetInt("Type"));
            }
            if (props.ContainsKey("Pattern"))
                _pattern = props.GetObject<HatchPattern>("Pattern");
            _hatchCurves = null;
        }
    }
}
