using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>three.js Curve over Vector2: points by parameter t in [0, 1], lengths by sampling.</summary>
    public abstract class Curve
    {
        public int arcLengthDivisions = 200;
        protected ListEx<double> cacheArcLengths;

        public abstract Vector2 getPoint(double t, Vector2 optionalTarget = null);

        public Vector2 getPointAt(double u, Vector2 optionalTarget = null) => getPoint(getUtoTmapping(u), optionalTarget);

        public virtual ListEx<Vector2> getPoints(int divisions = 5)
        {
            var points = new ListEx<Vector2>();
            for (int d = 0; d <= divisions; d++)
                points.Add(getPoint(d / (double)divisions));
            return points;
        }

        public virtual ListEx<Vector2> getSpacedPoints(int divisions = 5)
        {
            var points = new ListEx<Vector2>();
            for (int d = 0; d <= divisions; d++)
                points.Add(getPointAt(d / (double)divisions));
            return points;
        }

        public virtual double getLength()
        {
            var lengths = getLengths();
            return lengths[lengths.Count - 1];
        }

        public virtual ListEx<double> getLengths(int divisions = -1)
        {
            if (divisions < 0) divisions = arcLengthDivisions;
            if (cacheArcLengths != null && cacheArcLengths.Count == divisions + 1) return cacheArcLengths;
            var cache = new ListEx<double> { 0 };
            var last = getPoint(0);
            double sum = 0;
            for (int p = 1; p <= divisions; p++)
            {
                var current = getPoint(p / (double)divisions);
                sum += current.DistanceTo(last);
                cache.Add(sum);
                last = current;
            }
            cacheArcLengths = cache;
            return cache;
        }

        public void updateArcLengths()
        {
            cacheArcLengths = null;
            getLengths();
        }

        /// <summary>Parameter t at the fraction u of the curve's length.</summary>
        public double getUtoTmapping(double u)
        {
            var arcLengths = getLengths();
            int il = arcLengths.Count;
            double target = u * arcLengths[il - 1];
            int low = 0, high = il - 1;
            while (low <= high)
            {
                int i = low + (high - low) / 2;
                double comparison = arcLengths[i] - target;
                if (comparison < 0) low = i + 1;
                else if (comparison > 0) high = i - 1;
                else { high = i; break; }
            }
            int index = Math.Max(0, high);
            if (arcLengths[index] == target || index >= il - 1) return index / (double)(il - 1);
            double before = arcLengths[index];
            double after = arcLengths[index + 1];
            double segment = after - before;
            double fraction = segment == 0 ? 0 : (target - before) / segment;
            return (index + fraction) / (il - 1);
        }

        public virtual Vector2 getTangent(double t)
        {
            double delta = 0.0001;
            double t1 = Math.Max(0, t - delta), t2 = Math.Min(1, t + delta);
            return getPoint(t2).Sub(getPoint(t1)).Normalize();
        }
    }

    public class LineCurve : Curve
    {
        public Vector2 v1;
        public Vector2 v2;
        public double cacheLength = -1;

        public LineCurve() : this(new Vector2(), new Vector2()) { }

        public LineCurve(Vector2 v1, Vector2 v2)
        {
            this.v1 = v1;
            this.v2 = v2;
        }

        public Vector2 direction => v2.Clone().Sub(v1).Normalize();

        public override Vector2 getPoint(double t, Vector2 optionalTarget = null)
        {
            var point = optionalTarget ?? new Vector2();
            if (t == 1) return point.Copy(v2);
            return point.Copy(v2).Sub(v1).MultiplyScalar(t).Add(v1);
        }

        public override double getLength() => v1.DistanceTo(v2);

        public override Vector2 getTangent(double t) => direction;
    }

    /// <summary>three.js EllipseCurve: angles in radians, counter-clockwise unless aClockwise.</summary>
    public class EllipseCurve : Curve
    {
        public double aX, aY, xRadius, yRadius, aStartAngle, aEndAngle, aRotation;
        public bool aClockwise;

        public EllipseCurve(double aX = 0, double aY = 0, double xRadius = 1, double yRadius = 1, double aStartAngle = 0, double aEndAngle = Math.PI * 2, bool aClockwise = false, double aRotation = 0)
        {
            this.aX = aX; this.aY = aY; this.xRadius = xRadius; this.yRadius = yRadius;
            this.aStartAngle = aStartAngle; this.aEndAngle = aEndAngle; this.aClockwise = aClockwise; this.aRotation = aRotation;
        }

        public override Vector2 getPoint(double t, Vector2 optionalTarget = null)
        {
            var point = optionalTarget ?? new Vector2();
            double twoPi = Math.PI * 2;
            double deltaAngle = aEndAngle - aStartAngle;
            bool samePoints = Math.Abs(deltaAngle) < double.Epsilon;
            while (deltaAngle < 0) deltaAngle += twoPi;
            while (deltaAngle > twoPi) deltaAngle -= twoPi;
            if (deltaAngle < double.Epsilon)
                deltaAngle = samePoints ? 0 : twoPi;
            if (aClockwise && !samePoints)
                deltaAngle = deltaAngle == twoPi ? -twoPi : deltaAngle - twoPi;
            double angle = aStartAngle + t * deltaAngle;
            double x = aX + xRadius * Math.Cos(angle);
            double y = aY + yRadius * Math.Sin(angle);
            if (aRotation != 0)
            {
                double cos = Math.Cos(aRotation), sin = Math.Sin(aRotation);
                double tx = x - aX, ty = y - aY;
                x = tx * cos - ty * sin + aX;
                y = tx * sin + ty * cos + aY;
            }
            return point.Set(x, y);
        }
    }

    public class ArcCurve : EllipseCurve
    {
        public ArcCurve(double aX = 0, double aY = 0, double aRadius = 1, double aStartAngle = 0, double aEndAngle = Math.PI * 2, bool aClockwise = false)
            : base(aX, aY, aRadius, aRadius, aStartAngle, aEndAngle, aClockwise)
        {
        }
    }

    public class QuadraticBezierCurve : Curve
    {
        public Vector2 v0, v1, v2;

        public QuadraticBezierCurve(Vector2 v0 = null, Vector2 v1 = null, Vector2 v2 = null)
        {
            this.v0 = v0 ?? new Vector2(); this.v1 = v1 ?? new Vector2(); this.v2 = v2 ?? new Vector2();
        }

        public override Vector2 getPoint(double t, Vector2 optionalTarget = null)
        {
            var point = optionalTarget ?? new Vector2();
            double k = 1 - t;
            return point.Set(k * k * v0.X + 2 * k * t * v1.X + t * t * v2.X, k * k * v0.Y + 2 * k * t * v1.Y + t * t * v2.Y);
        }
    }

    public class CubicBezierCurve : Curve
    {
        public Vector2 v0, v1, v2, v3;

        public CubicBezierCurve(Vector2 v0 = null, Vector2 v1 = null, Vector2 v2 = null, Vector2 v3 = null)
        {
            this.v0 = v0 ?? new Vector2(); this.v1 = v1 ?? new Vector2(); this.v2 = v2 ?? new Vector2(); this.v3 = v3 ?? new Vector2();
        }

        public override Vector2 getPoint(double t, Vector2 optionalTarget = null)
        {
            var point = optionalTarget ?? new Vector2();
            double k = 1 - t;
            double a = k * k * k, b = 3 * k * k * t, c = 3 * k * t * t, d = t * t * t;
            return point.Set(a * v0.X + b * v1.X + c * v2.X + d * v3.X, a * v0.Y + b * v1.Y + c * v2.Y + d * v3.Y);
        }
    }

    /// <summary>three.js CurvePath: curves joined end to end.</summary>
    public class CurvePath : Curve
    {
        public ListEx<Curve> curves = new ListEx<Curve>();
        public bool autoClose;

        public void add(Curve curve) => curves.Add(curve);

        public override Vector2 getPoint(double t, Vector2 optionalTarget = null)
        {
            double d = t * getLength();
            var curveLengths = getCurveLengths();
            for (int i = 0; i < curveLengths.Count; i++)
            {
                if (curveLengths[i] >= d)
                {
                    double diff = curveLengths[i] - d;
                    var curve = curves[i];
                    double segmentLength = curve.getLength();
                    double u = segmentLength == 0 ? 0 : 1 - diff / segmentLength;
                    return curve.getPointAt(u, optionalTarget);
                }
            }
            return null;
        }

        public override double getLength()
        {
            var lens = getCurveLengths();
            return lens.Count == 0 ? 0 : lens[lens.Count - 1];
        }

        public ListEx<double> getCurveLengths()
        {
            var lengths = new ListEx<double>();
            double sums = 0;
            foreach (var c in curves)
            {
                sums += c.getLength();
                lengths.Add(sums);
            }
            return lengths;
        }

        /// <summary>Points along each curve in turn (lines give their ends, arcs divisions*2 points, others divisions).</summary>
        public override ListEx<Vector2> getPoints(int divisions = 12)
        {
            var points = new ListEx<Vector2>();
            Vector2 last = null;
            foreach (var curve in curves)
            {
                int resolution = curve is EllipseCurve ? divisions * 2
                    : curve is LineCurve ? 1
                    : divisions;
                var pts = curve.getPoints(resolution);
                foreach (var point in pts)
                {
                    if (last != null && last.Equals(point)) continue;
                    points.Add(point);
                    last = point;
                }
            }
            if (autoClose && points.Count > 1 && !points[points.Count - 1].Equals(points[0]))
                points.Add(points[0].Clone());
            return points;
        }
    }

    /// <summary>three.js Shape (with the pen commands of three.js Path): an outline drawn from curves, with holes.</summary>
    public class Shape : CurvePath
    {
        public Vector2 currentPoint = new Vector2();


        public Shape setFromPoints(IList<Vector2> points)
        {
            if (points.Count == 0) return this;
            moveTo(points[0].X, points[0].Y);
            for (int i = 1; i < points.Count; i++) lineTo(points[i].X, points[i].Y);
            return this;
        }

        public Shape moveTo(double x, double y)
        {
            currentPoint.Set(x, y);
            return this;
        }

        public Shape lineTo(double x, double y)
        {
            curves.Add(new LineCurve(currentPoint.Clone(), new Vector2(x, y)));
            currentPoint.Set(x, y);
            return this;
        }

        public Shape quadraticCurveTo(double aCPx, double aCPy, double aX, double aY)
        {
            curves.Add(new QuadraticBezierCurve(currentPoint.Clone(), new Vector2(aCPx, aCPy), new Vector2(aX, aY)));
            currentPoint.Set(aX, aY);
            return this;
        }

        public Shape bezierCurveTo(double aCP1x, double aCP1y, double aCP2x, double aCP2y, double aX, double aY)
        {
            curves.Add(new CubicBezierCurve(currentPoint.Clone(), new Vector2(aCP1x, aCP1y), new Vector2(aCP2x, aCP2y), new Vector2(aX, aY)));
            currentPoint.Set(aX, aY);
            return this;
        }

        /// <summary>Arc centred relative to the current point.</summary>
        public Shape arc(double aX, double aY, double aRadius, double aStartAngle, double aEndAngle, bool aClockwise)
        {
            return absarc(aX + currentPoint.X, aY + currentPoint.Y, aRadius, aStartAngle, aEndAngle, aClockwise);
        }

        public Shape absarc(double aX, double aY, double aRadius, double aStartAngle, double aEndAngle, bool aClockwise)
        {
            return absellipse(aX, aY, aRadius, aRadius, aStartAngle, aEndAngle, aClockwise);
        }

        public Shape absellipse(double aX, double aY, double xRadius, double yRadius, double aStartAngle, double aEndAngle, bool aClockwise, double aRotation = 0)
        {
            var curve = new EllipseCurve(aX, aY, xRadius, yRadius, aStartAngle, aEndAngle, aClockwise, aRotation);
            if (curves.Count > 0)
            {
                var firstPoint = curve.getPoint(0);
                if (!firstPoint.Equals(currentPoint)) lineTo(firstPoint.X, firstPoint.Y);
            }
            curves.Add(curve);
            currentPoint.Copy(curve.getPoint(1));
            return this;
        }
    
        /// <summary>Points of an outline and of its holes.</summary>
        public class ShapePoints
        {
            public ListEx<Vector2> shape;
            public ListEx<ListEx<Vector2>> holes;
        }

        public string uuid = Guid.NewGuid().ToString();
        public ListEx<Shape> holes = new ListEx<Shape>();
        public JsObj<object> ext = new JsObj<object>();

        public Shape(ListEx<Vector2> points = null)
        {
            if (points != null) setFromPoints(points);
        }

        public ListEx<ListEx<Vector2>> getPointsHoles(int divisions)
        {
            var holesPts = new ListEx<ListEx<Vector2>>();
            foreach (var hole in holes) holesPts.Add(hole.getPoints(divisions));
            return holesPts;
        }

        public ShapePoints extractPoints(int divisions)
        {
            return new ShapePoints { shape = getPoints(divisions), holes = getPointsHoles(divisions) };
        }
    }

    /// <summary>Pen-command paths collected into shapes (outer outlines with their holes).</summary>
    public class ShapePath
    {
        public ListEx<Shape> subPaths = new ListEx<Shape>();
        public Shape currentPath;
        public Color color;

        public ShapePath moveTo(double x, double y)
        {
            currentPath = new Shape();
            subPaths.Add(currentPath);
            currentPath.moveTo(x, y);
            return this;
        }

        public ShapePath lineTo(double x, double y) { currentPath.lineTo(x, y); return this; }
        public ShapePath quadraticCurveTo(double cx, double cy, double x, double y) { currentPath.quadraticCurveTo(cx, cy, x, y); return this; }
        public ShapePath bezierCurveTo(double c1x, double c1y, double c2x, double c2y, double x, double y) { currentPath.bezierCurveTo(c1x, c1y, c2x, c2y, x, y); return this; }

        /// <summary>
        /// Clockwise subpaths are outlines, the others holes of the outline before them (isCCW flips that).
        /// </summary>
        public ListEx<Shape> toShapes(bool isCCW = false)
        {
            var shapes = new ListEx<Shape>();
            Shape current = null;
            foreach (var path in subPaths)
            {
                var pts = path.getPoints();
                if (pts.Count < 3) continue;
                bool solid = ShapeUtils.isClockWise(pts);
                if (isCCW) solid = !solid;
                if (solid || current == null)
                {
                    current = new Shape();
                    current.curves = path.curves;
                    current.currentPoint = path.currentPoint;
                    shapes.Add(current);
                }
                else
                {
                    current.holes.Add(path);
                }
            }
            return shapes;
        }
    }

    /// <summary>three.js Curve over Vector3.</summary>
    public abstract class Curve3
    {
        public int arcLengthDivisions = 200;

        public abstract Vector3 getPoint(double t, Vector3 optionalTarget = null);

        public ListEx<double> getLengths(int divisions = -1)
        {
            if (divisions < 0) divisions = arcLengthDivisions;
            var cache = new ListEx<double> { 0 };
            var last = getPoint(0);
            double sum = 0;
            for (int p = 1; p <= divisions; p++)
            {
                var current = getPoint(p / (double)divisions);
                sum += current.DistanceTo(last);
                cache.Add(sum);
                last = current;
            }
            return cache;
        }

        public double getUtoTmapping(double u)
        {
            var arcLengths = getLengths();
            int il = arcLengths.Count;
            double target = u * arcLengths[il - 1];
            int index = 0;
            while (index < il - 1 && arcLengths[index + 1] < target) index++;
            if (index >= il - 1) return 1;
            double before = arcLengths[index], after = arcLengths[index + 1];
            double fraction = after == before ? 0 : (target - before) / (after - before);
            return (index + fraction) / (il - 1);
        }

        public Vector3 getPointAt(double u, Vector3 optionalTarget = null) => getPoint(getUtoTmapping(u), optionalTarget);

        public Vector3 getTangentAt(double u)
        {
            double t = getUtoTmapping(u);
            double delta = 0.0001;
            double t1 = Math.Max(0, t - delta), t2 = Math.Min(1, t + delta);
            return getPoint(t2).Sub(getPoint(t1)).Normalize();
        }

        /// <summary>Tangents, normals and binormals at segments+1 points (three.js parallel transport).</summary>
        public FrenetFrame computeFrenetFrames(int segments, bool closed)
        {
            var tangents = new ListEx<Vector3>();
            var normals = new ListEx<Vector3>();
            var binormals = new ListEx<Vector3>();
            for (int i = 0; i <= segments; i++)
                tangents.Add(getTangentAt(i / (double)segments));

            normals.Add(new Vector3());
            binormals.Add(new Vector3());
            double min = double.MaxValue;
            double tx = Math.Abs(tangents[0].X), ty = Math.Abs(tangents[0].Y), tz = Math.Abs(tangents[0].Z);
            var normal = new Vector3();
            if (tx <= min) { min = tx; normal.Set(1, 0, 0); }
            if (ty <= min) { min = ty; normal.Set(0, 1, 0); }
            if (tz <= min) { normal.Set(0, 0, 1); }
            var vec = tangents[0].Clone().Cross(normal).Normalize();
            normals[0] = tangents[0].Clone().Cross(vec);
            binormals[0] = tangents[0].Clone().Cross(normals[0]);

            for (int i = 1; i <= segments; i++)
            {
                normals.Add(normals[i - 1].Clone());
                binormals.Add(binormals[i - 1].Clone());
                var v = tangents[i - 1].Clone().Cross(tangents[i]);
                if (v.Length() > double.Epsilon)
                {
                    v.Normalize();
                    double theta = Math.Acos(Math.Max(-1, Math.Min(1, tangents[i - 1].Dot(tangents[i]))));
                    normals[i].ApplyMatrix4(new Matrix4().MakeRotationAxis(v, theta));
                }
                binormals[i] = tangents[i].Clone().Cross(normals[i]);
            }

            if (closed)
            {
                double theta = Math.Acos(Math.Max(-1, Math.Min(1, normals[0].Dot(normals[segments])))) / segments;
                if (tangents[0].Dot(normals[0].Clone().Cross(normals[segments])) > 0) theta = -theta;
                for (int i = 1; i <= segments; i++)
                {
                    normals[i].ApplyMatrix4(new Matrix4().MakeRotationAxis(tangents[i], theta * i));
                    binormals[i] = tangents[i].Clone().Cross(normals[i]);
                }
            }
            return new FrenetFrame { tangents = tangents, normals = normals, binormals = binormals };
        }
    }

    public class QuadraticBezierCurve3 : Curve3
    {
        public Vector3 v0, v1, v2;

        public QuadraticBezierCurve3(Vector3 v0 = null, Vector3 v1 = null, Vector3 v2 = null)
        {
            this.v0 = v0 ?? new Vector3(); this.v1 = v1 ?? new Vector3(); this.v2 = v2 ?? new Vector3();
        }

        public override Vector3 getPoint(double t, Vector3 optionalTarget = null)
        {
            var point = optionalTarget ?? new Vector3();
            double k = 1 - t;
            return point.Set(k * k * v0.X + 2 * k * t * v1.X + t * t * v2.X,
                             k * k * v0.Y + 2 * k * t * v1.Y + t * t * v2.Y,
                             k * k * v0.Z + 2 * k * t * v1.Z + t * t * v2.Z);
        }
    }

    /// <summary>three.js ShapeGeometry: the triangulated shapes in the z = 0 plane.</summary>
    public class ShapeGeometry : BufferGeometry
    {
        public ShapeGeometry(Shape shape, int curveSegments = 12) : this(new ListEx<Shape> { shape }, curveSegments) { }

        public ShapeGeometry(IEnumerable<Shape> shapes, int curveSegments = 12)
        {
            type = "ShapeGeometry";
            var indices = new List<int>();
            var vertices = new List<double>();
            var normals = new List<double>();
            var uvs = new List<double>();
            int groupStart = 0, groupCount = 0, materialIndex = 0;
            foreach (var shape in shapes)
            {
                var points = shape.extractPoints(curveSegments);
                var shapeVertices = points.shape;
                var shapeHoles = points.holes;
                if (!ShapeUtils.isClockWise(shapeVertices)) shapeVertices.Reverse();
                foreach (var hole in shapeHoles)
                    if (ShapeUtils.isClockWise(hole)) hole.Reverse();
                var faces = ShapeUtils.triangulateShape(shapeVertices, shapeHoles);
                int indexOffset = vertices.Count / 3;
                var all = new List<Vector2>(shapeVertices);
                foreach (var hole in shapeHoles) all.AddRange(hole);
                foreach (var v in all)
                {
                    vertices.Add(v.X); vertices.Add(v.Y); vertices.Add(0);
                    normals.Add(0); normals.Add(0); normals.Add(1);
                    uvs.Add(v.X); uvs.Add(v.Y);
                }
                foreach (var face in faces)
                {
                    indices.Add(face[0] + indexOffset);
                    indices.Add(face[1] + indexOffset);
                    indices.Add(face[2] + indexOffset);
                    groupCount += 3;
                }
                addGroup(groupStart, groupCount, materialIndex++);
                groupStart += groupCount;
                groupCount = 0;
            }
            setIndex(indices.ToArray());
            setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3));
            setAttribute("normal", new Float32BufferAttribute(normals.ToArray(), 3));
            setAttribute("uv", new Float32BufferAttribute(uvs.ToArray(), 2));
        }
    }
}
