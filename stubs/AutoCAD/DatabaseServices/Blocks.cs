// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// block references with their transform and attributes, and dimensions measured from their own points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference _owner;

        internal AttributeCollection(BlockReference owner) { _owner = owner; }

        IEnumerable<ObjectId> Live => _owner.AttributeIds.Where(id => id.IsValid && !id.IsErased);

        public int Count => Live.Count();
        public ObjectId this[int index] => Live.ElementAt(index);
        public ObjectId AppendAttribute(AttributeReference attributeToAdd) => _owner.AppendAttribute(attributeToAdd);
        public IEnumerator<ObjectId> GetEnumerator() => Live.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class DynamicBlockReferenceProperty
    {
        internal DynamicBlockReferenceProperty(string name, object value) { PropertyName = name; Value = value; }

        public string PropertyName { get; }
        public object Value { get; set; }
        /// <summary>
        /// Description, ReadOnly, Show and UnitsType return fixed values in this stub, whatever the
        /// property, unlike AutoCAD, where each reflects the parameter the dynamic block defines
        /// for it.
        /// </summary>
        public string Description => "";
        public bool ReadOnly => false;
        public bool Show => true;
        public DynamicBlockReferencePropertyUnitsType UnitsType => DynamicBlockReferencePropertyUnitsType.NoUnits;
        /// <summary>
        /// This stub always returns an empty array, unlike AutoCAD, which returns the values a
        /// parameter's value set or lookup allows.
        /// </summary>
        public object[] GetAllowedValues() => new object[0];
    }

    public enum DynamicBlockReferencePropertyUnitsType { NoUnits = 0, Angular = 1, Distance = 2, Area = 3 }

    /// <summary>The properties of a dynamic block; the stand-in has no dynamic blocks, so it is always empty.</summary>
    public sealed class DynamicBlockReferencePropertyCollection : DisposableWrapper, IEnumerable<DynamicBlockReferenceProperty>
    {
        readonly List<DynamicBlockReferenceProperty> _items = new List<DynamicBlockReferenceProperty>();
        public int Count => _items.Count;
        public DynamicBlockReferenceProperty this[int index] => _items[index];
        public IEnumerator<DynamicBlockReferenceProperty> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockReference : Entity
    {
        ObjectId _block;
        Point3d _position;
        double _rotation;
        Scale3d _scale = new Scale3d(1);
        Vector3d _normal = Vector3d.ZAxis;
        [Owns] internal List<ObjectId> AttributeIds = new List<ObjectId>();

        public BlockReference() { }

        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            _position = position;
            _block = blockTableRecord;
        }

        public ObjectId BlockTableRecord { get => _block; set { Touch(); _block = value; } }
        /// <summary>
        /// This stub returns the same id as BlockTableRecord, unlike AutoCAD, which returns the
        /// dynamic block definition when the reference points to an anonymous representation of it.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => _block;
        public string Name => _block.Slot?.Object is BlockTableRecord b ? b.Name : "";
        public Point3d Position { get => _position; set { Touch(); _position = value; } }
        public double Rotation { get => _rotation; set { Touch(); _rotation = value; } }
        public Scale3d ScaleFactors { get => _scale; set { Touch(); _scale = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        /// <summary>
        /// Always false in this stub, so callers never take a dynamic block path, unlike AutoCAD,
        /// which returns true for references to dynamic blocks.
        /// </summary>
        public bool IsDynamicBlock => false;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        public DynamicBlockReferencePropertyCollection DynamicBlockReferencePropertyCollection => new DynamicBlockReferencePropertyCollection();

        Point3d BlockOrigin => _block.Slot?.Object is BlockTableRecord b ? b.Origin : Point3d.Origin;

        /// <summary>Block coordinates to world: origin shift, scale, rotation in the normal's plane, then position.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                var scale = new Matrix3d(new double[] { _scale.X, 0, 0, 0, 0, _scale.Y, 0, 0, 0, 0, _scale.Z, 0, 0, 0, 0, 1 });
                return Matrix3d.Displacement(_position.GetAsVector()) * Matrix3d.PlaneToWorld(_normal) *
                       Matrix3d.Rotation(_rotation, Vector3d.ZAxis, Point3d.Origin) * scale *
                       Matrix3d.Displacement(-BlockOrigin.GetAsVector());
            }
            set => SetTransform(value * Matrix3d.Displacement(BlockOrigin.GetAsVector()));
        }

        /// <summary>Position, normal, rotation and scale from a transform without the origin shift.</summary>
        void SetTransform(Matrix3d m)
        {
            Touch();
            var cx = Vector3d.XAxis.TransformBy(m);
            var cy = Vector3d.YAxis.TransformBy(m);
            var cz = Vector3d.ZAxis.TransformBy(m);
            _position = Point3d.Origin.TransformBy(m);
            var z = cz.GetNormal();
            var y = cy.GetNormal();
            var x = y.CrossProduct(z).GetNormal();
            _normal = z;
            _scale = new Scale3d(cx.DotProduct(x), cy.Length, cz.Length);
            var local = x.TransformBy(Matrix3d.WorldToPlane(z));
            _rotation = Math.Atan2(local.Y, local.X);
            if (_rotation < 0) _rotation += 2 * Math.PI;
        }

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var current = BlockTransform * Matrix3d.Displacement(BlockOrigin.GetAsVector());
            SetTransform(transform * current);
            foreach (var id in AttributeIds)
                if (id.IsValid && !id.IsErased && id.Slot.Object is AttributeReference a) a.TransformBy(transform);
        }

        internal ObjectId AppendAttribute(AttributeReference attribute)
        {
            if (Slot == null) throw new Runtime.Exception(ErrorStatus.NotInDatabase, "Append the block reference first.");
            Touch();
            var id = Database.AddInternal(attribute, ObjectId);
            AttributeIds.Add(id);
            return id;
        }

        IEnumerable<Entity> BlockEntities()
        {
            if (!(_block.Slot?.Object is BlockTableRecord b)) yield break;
            foreach (var id in b) if (id.Slot.Object is Entity e && !(e is AttributeDefinition)) yield return e;
        }

        public override Extents3d GeometricExtents => GeometryExtentsBestFit(Matrix3d.Identity);

        /// <summary>Extents of the block's entities placed by this reference, in the given coordinate system.</summary>
        public Extents3d GeometryExtentsBestFit(Matrix3d parentXform)
        {
            var m = parentXform * BlockTransform;
            var points = new List<Point3d>();
            foreach (var e in BlockEntities())
            {
                Extents3d ext;
                try { ext = e.GetTransformedCopy(m).GeometricExtents; }
                catch (Runtime.Exception) { continue; }
                points.Add(ext.MinPoint);
                points.Add(ext.MaxPoint);
            }
            foreach (var id in AttributeIds)
                if (id.IsValid && !id.IsErased && id.Slot.Object is AttributeReference a && !a.Invisible)
                {
                    var ext = a.GetTransformedCopy(parentXform).GeometricExtents;
                    points.Add(ext.MinPoint);
                    points.Add(ext.MaxPoint);
                }
            return Extents3d.FromPoints(points);
        }

        public Extents3d GeometryExtentsBestFit() => GeometryExtentsBestFit(Matrix3d.Identity);

        public override void Explode(DBObjectCollection entitySet)
        {
            var m = BlockTransform;
            if (_block.Slot?.Object is BlockTableRecord b)
                foreach (var id in b)
                    if (id.Slot.Object is Entity e) entitySet.Add(e.GetTransformedCopy(m));
        }

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend)
        {
            var m = BlockTransform;
            return BlockEntities().SelectMany(e => e.GetTransformedCopy(m).IntersectionCurves(false)).ToList();
        }

        internal override void AfterClone() { AttributeIds = new List<ObjectId>(); }

        public override Plane GetPlane() => new Plane(_position, _normal);
    }

    public class MInsertBlock : BlockReference
    {
        public MInsertBlock() { }
        public MInsertBlock(Point3d position, ObjectId blockTableRecord, int columns, int rows, double columnSpacing, double rowSpacing)
            : base(position, blockTableRecord)
        {
            Columns = columns;
            Rows = rows;
            ColumnSpacing = columnSpacing;
            RowSpacing = rowSpacing;
        }

        public int Columns { get; set; } = 1;
        public int Rows { get; set; } = 1;
        public double ColumnSpacing { get; set; }
        public double RowSpacing { get; set; }
    }

    public abstract partial class Dimension : Entity
    {
        ObjectId _style, _dimBlock;
        string _text = "";
        Point3d _textPosition;
        bool _defaultTextPosition = true, _dynamic;
        double _textRotation, _horizontalRotation, _elevation, _textDefinedSize, _textLineSpacingFactor = 1;
        Vector3d _normal = Vector3d.ZAxis;
        AttachmentPoint _textAttachment = AttachmentPoint.MiddleCenter;
        LineSpacingStyle _textLineSpacingStyle = LineSpacingStyle.AtLeast;

        /// <summary>A dimension can be annotative, so it is not annotative (False) until set.</summary>
        protected Dimension() { Annotative = AnnotativeStates.False; }

        public ObjectId DimensionStyle { get => _style; set { Touch(); _style = value; } }
        public string DimensionText { get => _text; set { Touch(); _text = value ?? ""; } }
        public Point3d TextPosition { get => _defaultTextPosition ? DefaultTextPosition : _textPosition; set { Touch(); _textPosition = value; _defaultTextPosition = false; } }
        public bool UsingDefaultTextPosition
        {
            get => _defaultTextPosition;
            set
            {
                Touch();
                // Leaving the default position keeps the text where it now is.
                if (!value && _defaultTextPosition) _textPosition = DefaultTextPosition;
                _defaultTextPosition = value;
            }
        }
        public double TextRotation { get => _textRotation; set { Touch(); _textRotation = value; } }
        public double HorizontalRotation { get => _horizontalRotation; set { Touch(); _horizontalRotation = value; } }
        public double Elevation { get => _elevation; set { Touch(); _elevation = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public ObjectId DimBlockId { get => _dimBlock; set { Touch(); _dimBlock = value; } }
        public bool DynamicDimension { get => _dynamic; set { Touch(); _dynamic = value; } }
        public AttachmentPoint TextAttachment { get => _textAttachment; set { Touch(); _textAttachment = value; } }
        public double TextDefinedSize { get => _textDefinedSize; set { Touch(); _textDefinedSize = value; } }
        public double TextLineSpacingFactor { get => _textLineSpacingFactor; set { Touch(); _textLineSpacingFactor = value; } }
        public LineSpacingStyle TextLineSpacingStyle { get => _textLineSpacingStyle; set { Touch(); _textLineSpacingStyle = value; } }

        /// <summary>The measured value (without the linear scale factor).</summary>
        public abstract double Measurement { get; }

        internal abstract Point3d DefaultTextPosition { get; }
        internal abstract IEnumerable<Point3d> DefiningPoints();
        internal abstract void TransformPoints(Matrix3d m);

        /// <summary>A linear dimension's parts: its extension lines, its dimension line from
        /// <paramref name="a"/> to <paramref name="b"/>, and its text (an MText at the text position).</summary>
        internal void ExplodeLinear(DBObjectCollection entitySet, Point3d x1, Point3d x2, Point3d a, Point3d b)
        {
            // The exploded set holds only these up to three lines and one MText, with no
            // arrowheads, unlike AutoCAD, whose exploded dimensions also yield their arrowhead
            // entities.
            foreach (var (from, to) in new[] { (x1, a), (x2, b), (a, b) })
            {
                if (from.IsEqualTo(to)) continue;
                var line = new Line(from, to);
                line.SetPropertiesFrom(this);
                entitySet.Add(line);
            }
            // The number is formatted with Dimdec fixed decimals in the invariant culture only, so
            // settings such as zero suppression and unit format have no effect here, unlike
            // AutoCAD.
            var value = (Measurement * Dimlfac).ToString("F" + Math.Max(0, Dimdec), System.Globalization.CultureInfo.InvariantCulture);
            // The text always uses MiddleCenter and follows the dimension line's direction, so
            // TextRotation and TextAttachment are ignored, unlike AutoCAD, which applies both to
            // the drawn text.
            var text = new MText
            {
                Contents = _text.Length == 0 ? value : _text.Replace("<>", value),
                Location = TextPosition,
                Normal = _normal,
                Direction = a.IsEqualTo(b) ? Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(_normal)) : (b - a).GetNormal(),
                TextHeight = Dimtxt * (Dimscale > 0 ? Dimscale : 1),
                Attachment = AttachmentPoint.MiddleCenter,
            };
            if (!Dimtxsty.IsNull) text.TextStyleId = Dimtxsty;
            text.SetPropertiesFrom(this);
            entitySet.Add(text);
        }

        /// <summary>The stand-in draws no dimension blocks, so there is nothing to rebuild.</summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }

        internal override IEnumerable<Point3d> ExtentPoints() => DefiningPoints().Concat(new[] { TextPosition });

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            TransformPoints(transform);
            _textPosition = _textPosition.TransformBy(transform);
            _normal = _normal.TransformBy(transform).GetNormal();
        }

        internal override void OnAppended(Database database)
        {
            base.OnAppended(database);
            if (_style.IsNull) _style = database.Dimstyle;
        }

        public override Plane GetPlane() => new Plane(DefiningPoints().First(), _normal);
    }

    public class RotatedDimension : Dimension
    {
        Point3d _x1, _x2, _line;
        double _rotation, _oblique;

        public RotatedDimension() { }

        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            _rotation = rotation; _x1 = line1Point; _x2 = line2Point; _line = dimensionLinePoint;
            DimensionText = dimensionText;
            DimensionStyle = dimensionStyle;
        }

        public Point3d XLine1Point { get => _x1; set { Touch(); _x1 = value; } }
        public Point3d XLine2Point { get => _x2; set { Touch(); _x2 = value; } }
        public Point3d DimLinePoint { get => _line; set { Touch(); _line = value; } }
        public double Rotation { get => _rotation; set { Touch(); _rotation = value; } }
        /// <summary>
        /// Oblique is only stored in this stub; Explode still draws the extension lines straight,
        /// unlike AutoCAD, where an oblique angle slants them.
        /// </summary>
        public double Oblique { get => _oblique; set { Touch(); _oblique = value; } }

        Vector3d Dir => new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(Matrix3d.PlaneToWorld(Normal));

        public override double Measurement => Math.Abs((_x2 - _x1).DotProduct(Dir));

        internal override Point3d DefaultTextPosition
        {
            get
            {
                var d = Dir;
                var a = _line + d * (_x1 - _line).DotProduct(d);
                var b = _line + d * (_x2 - _line).DotProduct(d);
                return a + (b - a) * 0.5;
            }
        }

        internal override IEnumerable<Point3d> DefiningPoints() => new[] { _x1, _x2, _line };

        internal override void TransformPoints(Matrix3d m)
        {
            var d = Dir.TransformBy(m);
            _x1 = _x1.TransformBy(m); _x2 = _x2.TransformBy(m); _line = _line.TransformBy(m);
            var n = Normal.TransformBy(m).GetNormal();
            var local = d.TransformBy(Matrix3d.WorldToPlane(n));
            _rotation = Math.Atan2(local.Y, local.X);
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            var d = Dir;
            ExplodeLinear(entitySet, _x1, _x2, _line + d * (_x1 - _line).DotProduct(d), _line + d * (_x2 - _line).DotProduct(d));
        }
    }

    public class AlignedDimension : Dimension
    {
        Point3d _x1, _x2, _line;
        double _oblique;

        public AlignedDimension() { }

        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint, string dimensionText, ObjectId dimensionStyle)
        {
            _x1 = line1Point; _x2 = line2Point; _line = dimensionLinePoint;
            DimensionText = dimensionText;
            DimensionStyle = dimensionStyle;
        }

        public Point3d XLine1Point { get => _x1; set { Touch(); _x1 = value; } }
        public Point3d XLine2Point { get => _x2; set { Touch(); _x2 = value; } }
        public Point3d DimLinePoint { get => _line; set { Touch(); _line = value; } }
        /// <summary>
        /// As with RotatedDimension, Oblique is only stored here and leaves the exploded extension
        /// lines unslanted, unlike AutoCAD.
        /// </summary>
        public double Oblique { get => _oblique; set { Touch(); _oblique = value; } }

        public override double Measurement => _x1.DistanceTo(_x2);

        internal override Point3d DefaultTextPosition
        {
            get
            {
                var d = (_x2 - _x1).GetNormal();
                var offset = (_line - _x1) - d * (_line - _x1).DotProduct(d);
                return _x1 + (_x2 - _x1) * 0.5 + offset;
            }
        }

        internal override IEnumerable<Point3d> DefiningPoints() => new[] { _x1, _x2, _line };

        internal override void TransformPoints(Matrix3d m)
        {
            _x1 = _x1.TransformBy(m); _x2 = _x2.TransformBy(m); _line = _line.TransformBy(m);
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            var d = (_x2 - _x1).GetNormal();
            var offset = (_line - _x1) - d * (_line - _x1).DotProduct(d);
            ExplodeLinear(entitySet, _x1, _x2, _x1 + offset, _x2 + offset);
        }
    }

    public class RadialDimension : Dimension
    {
        Point3d _center, _chord;
        double _leader;

        public RadialDimension() { }

        public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        {
            _center = center; _chord = chordPoint; _leader = leaderLength;
            DimensionText = dimensionText;
            DimensionStyle = dimensionStyle;
        }

        public Point3d Center { get => _center; set { Touch(); _center = value; } }
        public Point3d ChordPoint { get => _chord; set { Touch(); _chord = value; } }
        public override double Measurement => _center.DistanceTo(_chord);
        internal override Point3d DefaultTextPosition => _chord + (_chord - _center).GetNormal() * _leader;
        internal override IEnumerable<Point3d> DefiningPoints() => new[] { _center, _chord };
        internal override void TransformPoints(Matrix3d m) { _center = _center.TransformBy(m); _chord = _chord.TransformBy(m); _leader *= m.GetScale(); }
    }

    public class DiametricDimension : Dimension
    {
        Point3d _chord, _far;
        double _leader;

        public DiametricDimension() { }

        public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimensionText, ObjectId dimensionStyle)
        {
            _chord = chordPoint; _far = farChordPoint; _leader = leaderLength;
            DimensionText = dimensionText;
            DimensionStyle = dimensionStyle;
        }

        public Point3d ChordPoint { get => _chord; set { Touch(); _chord = value; } }
        public Point3d FarChordPoint { get => _far; set { Touch(); _far = value; } }
        public override double Measurement => _chord.DistanceTo(_far);
        internal override Point3d DefaultTextPosition => _chord + (_chord - _far).GetNormal() * _leader;
        internal override IEnumerable<Point3d> DefiningPoints() => new[] { _chord, _far };
        internal override void TransformPoints(Matrix3d m) { _chord = _chord.TransformBy(m); _far = _far.TransformBy(m); _leader *= m.GetScale(); }
    }
}
