// Stand-in for the AutoCAD .NET API, namespace Autodesk.AutoCAD.DatabaseServices (not the real library):
// single-line text, attributes and multiline text. The stand-in has no font engine: text extents come from
// an advance of one text height per wide (CJK) character and 0.7 height per other character, times the width factor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class TextMetrics
    {
        internal static double Advance(string text, double height, double widthFactor)
        {
            double w = 0;
            foreach (var c in text ?? "") w += (c >= 0x2E80 ? 1.0 : 0.7) * height;
            return w * (widthFactor == 0 ? 1 : widthFactor);
        }
    }

    public class DBText : Entity
    {
        Point3d _position, _alignment;
        double _height = 2.5, _rotation, _widthFactor = 1, _oblique, _thickness;
        string _text = "";
        ObjectId _style;
        Vector3d _normal = Vector3d.ZAxis;
        TextHorizontalMode _hmode = TextHorizontalMode.TextLeft;
        TextVerticalMode _vmode = TextVerticalMode.TextBase;
        bool _mirroredX, _mirroredY;

        public DBText() { }

        public Point3d Position { get => _position; set { Touch(); _position = value; } }
        public Point3d AlignmentPoint { get => IsDefaultAlignment ? _position : _alignment; set { Touch(); _alignment = value; } }
        public double Height { get => _height; set { Touch(); _height = value; } }
        public double Rotation { get => _rotation; set { Touch(); _rotation = value; } }
        public double WidthFactor { get => _widthFactor; set { Touch(); _widthFactor = value; } }
        public double Oblique { get => _oblique; set { Touch(); _oblique = value; } }
        public double Thickness { get => _thickness; set { Touch(); _thickness = value; } }
        public string TextString { get => _text; set { Touch(); _text = value ?? ""; } }
        public ObjectId TextStyleId { get => _style; set { Touch(); _style = value; } }
        public string TextStyleName => _style.Slot?.Object is SymbolTableRecord r ? r.Name : "";
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public TextHorizontalMode HorizontalMode { get => _hmode; set { Touch(); _hmode = value; } }
        public TextVerticalMode VerticalMode { get => _vmode; set { Touch(); _vmode = value; } }
        public bool IsMirroredInX { get => _mirroredX; set { Touch(); _mirroredX = value; } }
        public bool IsMirroredInY { get => _mirroredY; set { Touch(); _mirroredY = value; } }
        public bool IsDefaultAlignment => _hmode == TextHorizontalMode.TextLeft && _vmode == TextVerticalMode.TextBase;
        public override bool HasFields => _text.Contains("%<\\AcVar") || _text.Contains("%<\\AcObjProp");

        public AttachmentPoint Justify
        {
            get
            {
                switch (_hmode)
                {
                    case TextHorizontalMode.TextAlign: return AttachmentPoint.BaseAlign;
                    case TextHorizontalMode.TextFit: return AttachmentPoint.BaseFit;
                    case TextHorizontalMode.TextMid: return AttachmentPoint.BaseMid;
                }
                int col = (int)_hmode; // 0 left, 1 center, 2 right
                switch (_vmode)
                {
                    case TextVerticalMode.TextTop: return (AttachmentPoint)(1 + col);
                    case TextVerticalMode.TextVerticalMid: return (AttachmentPoint)(4 + col);
                    case TextVerticalMode.TextBottom: return (AttachmentPoint)(7 + col);
                    default: return (AttachmentPoint)(10 + col);
                }
            }
            set
            {
                Touch();
                var v = (int)value;
                if (v >= 1 && v <= 12)
                {
                    _hmode = (TextHorizontalMode)((v - 1) % 3);
                    _vmode = v <= 3 ? TextVerticalMode.TextTop : v <= 6 ? TextVerticalMode.TextVerticalMid : v <= 9 ? TextVerticalMode.TextBottom : TextVerticalMode.TextBase;
                }
                else if (value == AttachmentPoint.BaseAlign) { _hmode = TextHorizontalMode.TextAlign; _vmode = TextVerticalMode.TextBase; }
                else if (value == AttachmentPoint.BaseFit) { _hmode = TextHorizontalMode.TextFit; _vmode = TextVerticalMode.TextBase; }
                else if (value == AttachmentPoint.BaseMid) { _hmode = TextHorizontalMode.TextMid; _vmode = TextVerticalMode.TextBase; }
            }
        }

        Matrix3d Frame => Matrix3d.PlaneToWorld(_normal) ;
        Vector3d Dir => new Vector3d(Math.Cos(_rotation), Math.Sin(_rotation), 0).TransformBy(Frame);
        Vector3d Up => _normal.CrossProduct(Dir).GetNormal();
        double Width => TextMetrics.Advance(_text, _height, _widthFactor);

        /// <summary>Places Position from the alignment point and the (estimated) text size.</summary>
        public void AdjustAlignment(Database alignmentDb)
        {
            if (IsDefaultAlignment) return;
            Touch();
            if (_hmode == TextHorizontalMode.TextAlign || _hmode == TextHorizontalMode.TextFit) return;
            double dx = _hmode == TextHorizontalMode.TextCenter || _hmode == TextHorizontalMode.TextMid ? -Width / 2 :
                        _hmode == TextHorizontalMode.TextRight ? -Width : 0;
            double dy = _hmode == TextHorizontalMode.TextMid ? -_height / 2 :
                        _vmode == TextVerticalMode.TextTop ? -_height :
                        _vmode == TextVerticalMode.TextVerticalMid ? -_height / 2 :
                        _vmode == TextVerticalMode.TextBottom ? _height * 0.25 : 0;
            _position = _alignment + Dir * dx + Up * dy;
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var w = Width;
            var d = Dir; var u = Up;
            var p = _position;
            yield return p;
            yield return p + d * w;
            yield return p + u * _height;
            yield return p + d * w + u * _height;
        }

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend)
        {
            var pts = ExtentPoints().ToArray();
            yield return new LineSegment3d(pts[0], pts[1]);
            yield return new LineSegment3d(pts[1], pts[3]);
            yield return new LineSegment3d(pts[3], pts[2]);
            yield return new LineSegment3d(pts[2], pts[0]);
        }

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var dir = Dir.TransformBy(transform);
            var up = Up.TransformBy(transform);
            _position = _position.TransformBy(transform);
            _alignment = _alignment.TransformBy(transform);
            _height *= up.Length;
            var n = dir.CrossProduct(up);
            if (n.IsZeroLength()) return;
            var mirrored = transform.GetDeterminant() < 0;
            if (mirrored)
            {
                // A reflection keeps the text readable: it turns it to run the other way.
                _mirroredX = !_mirroredX;
                n = -n;
            }
            _normal = n.GetNormal();
            var local = dir.TransformBy(Matrix3d.WorldToPlane(_normal));
            _rotation = Math.Atan2(local.Y, local.X);
            if (_rotation < 0) _rotation += 2 * Math.PI;
        }

        public override Plane GetPlane() => new Plane(_position, _normal);

        internal override void OnAppended(Database database)
        {
            base.OnAppended(database);
            if (_style.IsNull) _style = database.Textstyle;
        }
    }

    public class AttributeDefinition : DBText
    {
        string _tag = "", _prompt = "";
        bool _constant, _invisible, _preset, _verifiable, _lockPosition, _isMText;
        MText _mtext;

        public AttributeDefinition() { }

        public AttributeDefinition(Point3d position, string text, string tag, string prompt, ObjectId style)
        {
            Position = position;
            TextString = text;
            _tag = tag ?? "";
            _prompt = prompt ?? "";
            TextStyleId = style;
        }

        public string Tag { get => _tag; set { Touch(); _tag = value ?? ""; } }
        public string Prompt { get => _prompt; set { Touch(); _prompt = value ?? ""; } }
        public bool Constant { get => _constant; set { Touch(); _constant = value; } }
        public bool Invisible { get => _invisible; set { Touch(); _invisible = value; } }
        public bool Preset { get => _preset; set { Touch(); _preset = value; } }
        public bool Verifiable { get => _verifiable; set { Touch(); _verifiable = value; } }
        public bool LockPositionInBlock { get => _lockPosition; set { Touch(); _lockPosition = value; } }
        public bool IsMTextAttributeDefinition { get => _isMText; set { Touch(); _isMText = value; } }
        public MText MTextAttributeDefinition { get => _mtext == null ? null : (MText)_mtext.Clone(); set { Touch(); _mtext = value == null ? null : (MText)value.Clone(); _isMText = value != null; } }
    }

    public class AttributeReference : DBText
    {
        string _tag = "";
        bool _invisible, _constant, _preset, _verifiable, _lockPosition, _isMText;
        MText _mtext;

        public AttributeReference() { }

        public AttributeReference(Point3d position, string text, string tag, ObjectId style)
        {
            Position = position;
            TextString = text;
            _tag = tag ?? "";
            TextStyleId = style;
        }

        public string Tag { get => _tag; set { Touch(); _tag = value ?? ""; } }
        public bool Invisible { get => _invisible; set { Touch(); _invisible = value; } }
        public bool IsConstant => _constant;
        public bool IsPreset => _preset;
        public bool IsVerifiable => _verifiable;
        public bool LockPositionInBlock { get => _lockPosition; set { Touch(); _lockPosition = value; } }
        public bool IsMTextAttribute { get => _isMText; set { Touch(); _isMText = value; } }
        public MText MTextAttribute { get => _mtext == null ? null : (MText)_mtext.Clone(); set { Touch(); _mtext = value == null ? null : (MText)value.Clone(); _isMText = value != null; } }

        /// <summary>Takes the definition's text, properties and flags, placed by the block transform.</summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            Touch();
            SetPropertiesFrom(definition);
            Position = definition.Position;
            AlignmentPoint = definition.AlignmentPoint;
            Height = definition.Height;
            Rotation = definition.Rotation;
            WidthFactor = definition.WidthFactor;
            Oblique = definition.Oblique;
            Thickness = definition.Thickness;
            Normal = definition.Normal;
            HorizontalMode = definition.HorizontalMode;
            VerticalMode = definition.VerticalMode;
            TextStyleId = definition.TextStyleId;
            TextString = definition.TextString;
            IsMirroredInX = definition.IsMirroredInX;
            IsMirroredInY = definition.IsMirroredInY;
            _tag = definition.Tag;
            _invisible = definition.Invisible;
            _constant = definition.Constant;
            _preset = definition.Preset;
            _verifiable = definition.Verifiable;
            _lockPosition = definition.LockPositionInBlock;
            _isMText = definition.IsMTextAttributeDefinition;
            _mtext = definition.IsMTextAttributeDefinition ? definition.MTextAttributeDefinition : null;
            TransformBy(blockTransform);
            _mtext?.TransformBy(blockTransform);
        }

        public void SetAttributeFromBlock(Matrix3d blockTransform) => TransformBy(blockTransform);

        /// <summary>Copies the single-line text into the multiline text of an MText attribute.</summary>
        public void UpdateMTextAttribute()
        {
            if (!_isMText) return;
            Touch();
            if (_mtext == null) _mtext = new MText();
            _mtext.Contents = TextString;
            _mtext.Location = Position;
            _mtext.TextHeight = Height;
        }

        public override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
        }
    }

    public delegate MTextFragmentCallbackStatus MTextFragmentCallback(MTextFragment fragment, object userData);

    public class MTextFragment
    {
        public string Text { get; set; } = "";
        public Point3d Location { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public Point2d Extents { get; set; }
        public double CapsHeight { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double TrackingFactor { get; set; } = 1;
        public double ObliqueAngle { get; set; }
        public string BigFont { get; set; } = "";
        public string ShxFont { get; set; } = "";
        public string TrueTypeFont { get; set; } = "";
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underlined { get; set; }
        public bool Overlined { get; set; }
        public bool Strikethrough { get; set; }
        public bool StackTop { get; set; }
        public bool StackBottom { get; set; }
        public EntityColor Color { get; set; }
    }

    public class MText : Entity
    {
        string _contents = "";
        Point3d _location;
        Vector3d _normal = Vector3d.ZAxis, _direction = Vector3d.XAxis;
        double _height = 2.5, _width, _lineSpacingFactor = 1, _backgroundScale = 1.5;
        ObjectId _style;
        AttachmentPoint _attachment = AttachmentPoint.TopLeft;
        LineSpacingStyle _lineSpacingStyle = LineSpacingStyle.AtLeast;
        bool _backgroundFill, _useBackgroundColor;
        Color _backgroundColor = Color.FromColorIndex(ColorMethod.ByAci, 1);

        public MText() { }

        public string Contents { get => _contents; set { Touch(); _contents = value ?? ""; } }
        /// <summary>The contents without format codes.</summary>
        public string Text => StripFormat(_contents);
        public Point3d Location { get => _location; set { Touch(); _location = value; } }
        public Vector3d Normal { get => _normal; set { Touch(); _normal = value.GetNormal(); } }
        public Vector3d Direction { get => _direction; set { Touch(); _direction = value.GetNormal(); } }
        public double Rotation
        {
            get { var l = _direction.TransformBy(Matrix3d.WorldToPlane(_normal)); var a = Math.Atan2(l.Y, l.X); return a < 0 ? a + 2 * Math.PI : a; }
            set { Touch(); _direction = new Vector3d(Math.Cos(value), Math.Sin(value), 0).TransformBy(Matrix3d.PlaneToWorld(_normal)); }
        }
        public double TextHeight { get => _height; set { Touch(); _height = value; } }
        public double Width { get => _width; set { Touch(); _width = value; } }
        public double Height { get => ActualHeight; set { } }
        public ObjectId TextStyleId { get => _style; set { Touch(); _style = value; } }
        public AttachmentPoint Attachment { get => _attachment; set { Touch(); _attachment = value; } }
        public double LineSpacingFactor { get => _lineSpacingFactor; set { Touch(); _lineSpacingFactor = value; } }
        public LineSpacingStyle LineSpacingStyle { get => _lineSpacingStyle; set { Touch(); _lineSpacingStyle = value; } }
        public bool BackgroundFill { get => _backgroundFill; set { Touch(); _backgroundFill = value; } }
        public bool UseBackgroundColor { get => _useBackgroundColor; set { Touch(); _useBackgroundColor = value; } }
        public double BackgroundScaleFactor { get => _backgroundScale; set { Touch(); _backgroundScale = value; } }
        public override bool HasFields => _contents.Contains("%<\\AcVar") || _contents.Contains("%<\\AcObjProp");

        internal static string StripFormat(string contents)
        {
            var s = Regex.Replace(contents ?? "", @"\\[PpNnXx]", "\n");
            s = Regex.Replace(s, @"\\S([^;]*?)[/#^]([^;]*?);", "$1/$2");
            s = Regex.Replace(s, @"\\[ACFHQTWfhqtwc][^;]*;", "");
            s = Regex.Replace(s, @"\\[LlOoKk]", "");
            s = s.Replace("{", "").Replace("}", "").Replace("\\\\", "\\");
            return s;
        }

        string[] Lines => Text.Split('\n');
        double LineHeight => _height * 5.0 / 3 * _lineSpacingFactor;
        public double ActualHeight => Lines.Length == 0 ? 0 : _height + (Lines.Length - 1) * LineHeight;
        public double ActualWidth => Lines.Select(l => TextMetrics.Advance(l, _height, 1)).DefaultIfEmpty(0).Max();

        Vector3d Up => _normal.CrossProduct(_direction).GetNormal();

        /// <summary>Top-left corner of the text box, from the attachment point.</summary>
        Point3d TopLeft
        {
            get
            {
                int a = (int)_attachment;
                int col = (a - 1) % 3, row = (a - 1) / 3;
                var w = _width > 0 ? _width : ActualWidth;
                var h = ActualHeight;
                return _location - _direction * (w * col / 2.0) + Up * (h * row / 2.0);
            }
        }

        /// <summary>The four corners: top left, top right, bottom left, bottom right.</summary>
        public Point3dCollection GetBoundingPoints()
        {
            var tl = TopLeft;
            var w = _width > 0 ? _width : ActualWidth;
            var h = ActualHeight;
            return new Point3dCollection(new[] { tl, tl + _direction * w, tl - Up * h, tl + _direction * w - Up * h });
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            var tl = TopLeft;
            var w = ActualWidth;
            var h = ActualHeight;
            return new[] { tl, tl + _direction * w, tl - Up * h, tl + _direction * w - Up * h };
        }

        internal override IEnumerable<Curve3d> IntersectionCurves(bool extend)
        {
            var p = GetBoundingPoints().Cast<Point3d>().ToArray();
            return new Curve3d[] { new LineSegment3d(p[0], p[1]), new LineSegment3d(p[1], p[3]), new LineSegment3d(p[3], p[2]), new LineSegment3d(p[2], p[0]) };
        }

        /// <summary>Hands each line of plain text to the callback as one fragment.</summary>
        public void ExplodeFragments(MTextFragmentCallback mTextFragmentCallback) => ExplodeFragments(mTextFragmentCallback, null);

        public void ExplodeFragments(MTextFragmentCallback mTextFragmentCallback, object userData)
        {
            var tl = TopLeft;
            var lines = Lines;
            for (int i = 0; i < lines.Length; i++)
            {
                var fragment = new MTextFragment
                {
                    Text = lines[i],
                    Location = tl - Up * (_height + i * LineHeight),
                    Normal = _normal,
                    Direction = _direction,
                    CapsHeight = _height,
                    Extents = new Point2d(TextMetrics.Advance(lines[i], _height, 1), _height),
                    Color = Color.EntityColor,
                };
                if (mTextFragmentCallback(fragment, userData) == MTextFragmentCallbackStatus.Terminate) return;
            }
        }

        /// <summary>Changes the attachment and moves the location so the text stays where it is.</summary>
        public void SetAttachmentMovingLocation(AttachmentPoint value)
        {
            Touch();
            var tl = TopLeft;
            _attachment = value;
            int a = (int)value;
            int col = (a - 1) % 3, row = (a - 1) / 3;
            var w = _width > 0 ? _width : ActualWidth;
            _location = tl + _direction * (w * col / 2.0) - Up * (ActualHeight * row / 2.0);
        }

        public override void TransformBy(Matrix3d transform)
        {
            Touch();
            var dir = _direction.TransformBy(transform);
            var up = Up.TransformBy(transform);
            _location = _location.TransformBy(transform);
            var scale = up.Length;
            _height *= scale;
            _width *= scale;
            var n = dir.CrossProduct(up);
            if (!n.IsZeroLength())
            {
                if (transform.GetDeterminant() < 0) { n = -n; dir = -dir; }
                _normal = n.GetNormal();
                _direction = dir.GetNormal();
            }
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            ExplodeFragments((f, _) =>
            {
                var text = new DBText { TextString = f.Text, Position = f.Location, Height = _height, Normal = _normal, TextStyleId = _style };
                text.SetPropertiesFrom(this);
                entitySet.Add(text);
                return MTextFragmentCallbackStatus.Continue;
            });
        }

        public override Plane GetPlane() => new Plane(_location, _normal);

        internal override void OnAppended(Database database)
        {
            base.OnAppended(database);
            if (_style.IsNull) _style = database.Textstyle;
        }
    }
}
