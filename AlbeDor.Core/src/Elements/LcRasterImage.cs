/*
 * Models a raster image placed in a drawing as an element spanned by two corner points, together
 * with a size, a rotation, a scale factor and an image path. Set is the path for changes: it
 * compares each supplied value with the stored one and wraps each real change in before and after
 * property events. It then rebuilds the cached Box2D from the corners. Translate moves both
 * corners through Set, and the bounding-box and selection tests look only at the two corners.
 * ToDictionary and FromDictionary write and read the same seven keys, and FromDictionary assigns
 * the fields directly without events.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;

namespace AlbeDor.Core.Elements
{
    public class LcRasterImage : LcElement
    {
        public Vector2 FirstPoint;

        public Vector2 EndPoint;

        public double Width;

        public double Height;

        public double RotateAngle;

        public double ScaleValue;

        public string ImagePath;

        /// <summary>
        /// Cached box of the two corners, rebuilt in Set when events are on; FromDictionary and
        /// direct field writes leave it unchanged.
        /// </summary>
        public Box2 Box2D;

        public LcRasterImage() : base()
        {
            Type = BuiltinElementType.RasterImage;
        }

        public override LcElement Clone()
        {

            LcRasterImage img = new LcRasterImage();
            img.Copy(this);
            return img;
        }

        /// <summary>
        /// A null argument, or the empty default for imagePath, means that value stays unchanged.
        /// The events carry the parameter names ("start", "end", "width", ...), not the field
        /// names.
        /// </summary>
        public void Set(Vector2 start = null, Vector2 end = null, double? width = null, double? height = null, double? rotate = null, double? scale = null, string imagePath = "", bool fireChangedEvent = true)
        {
            // With events off, only the two corners are assigned, with no events and no Box2D
            // rebuild; the other arguments are not applied on this path.
            if (!fireChangedEvent)
            {
                if (start != null)
                {
                    FirstPoint = start;
                }
                if (end != null)
                {
                    EndPoint = end;
                }
                return;
            }
            if (start != null && start != FirstPoint)
            {
                OnPropertyChangedBefore(nameof(start), FirstPoint, start);
                var lastStart = FirstPoint;
                FirstPoint = start;
                OnPropertyChangedAfter(nameof(start), lastStart, FirstPoint);
            }
            if (end != null && end != EndPoint)
            {
                OnPropertyChangedBefore(nameof(end), EndPoint, end);
                var lastStart = EndPoint;
                EndPoint = end;
                OnPropertyChangedAfter(nameof(end), lastStart, EndPoint);
            }
            // Rebuilt after both corners are settled, even when neither changed, so the cache
            // follows the current corners.
            Box2D = new Box2().SetFromPoints(FirstPoint, EndPoint);
            // The test compares the unrounded value: with Width 12 and width 12.4, both events
            // fire and Width is still 12 after rounding.
            if (width != null && width != Width)
            {
                OnPropertyChangedBefore(nameof(width), Width, width);
                double lastValue = Width;
                // Math.Round rounds half to even by default, so 12.5 becomes 12 and 13.5 becomes
                // 14; Height below works the same way.
                Width = Math.Round(width.Value);
                OnPropertyChangedAfter(nameof(width), lastValue, Width);
            }
            if (height != null && height != Height)
            {
                OnPropertyChangedBefore(nameof(height), Height, height);
                double lastValue = Height;
                Height = Math.Round(height.Value);
                OnPropertyChangedAfter(nameof(height), lastValue, Height);
            }
            if (rotate != null && rotate != RotateAngle)
            {
                OnPropertyChangedBefore(nameof(rotate), RotateAngle, rotate);
                double lastValue = RotateAngle;
                // The angle is also rounded to a whole number, so 33.7 is stored as 34.
                RotateAngle = Math.Round(rotate.Value);
                OnPropertyChangedAfter(nameof(rotate), lastValue, RotateAngle);
            }
            if (scale != null && scale != ScaleValue)
            {
                OnPropertyChangedBefore(nameof(scale), ScaleValue, scale);
                double lastValue = ScaleValue;
                // Scale is stored as given, so fractional factors such as 0.4 or 1.5 are kept.
                ScaleValue = scale.Value;
                OnPropertyChangedAfter(nameof(scale), lastValue, ScaleValue);
            }
            if (imagePath != "" && imagePath != ImagePath)
            {
                OnPropertyChangedBefore(nameof(imagePath), ImagePath, imagePath);
                var last = ImagePath;
                ImagePath = imagePath;
                OnPropertyChangedAfter(nameof(imagePath), last, ImagePath);
            }
        }

        public override void Translate(double dx, double dy)
        {
            // The moved corners go through Set with events on, so listeners see the change and
            // Box2D follows the new corners.
            var newStart = new Vector2(FirstPoint.X + dx, FirstPoint.Y + dy);
            var newEnd = new Vector2(EndPoint.X + dx, EndPoint.Y + dy);
            Set(newStart, newEnd);
            ResetBoundingBox();
        }

        public override Box2 GetBoundingBox()
        {
            // Only the two corners count; Width, Height, RotateAngle and ScaleValue do not change
            // the box.
            return new Box2().SetFromPoints(FirstPoint, EndPoint);
        }

        /// <summary>
        /// All four corners are transformed, so under a rotation the box still encloses the image.
        /// </summary>
        public override Box2 GetBoundingBox(Matrix3 matrix)
        {
            return GetBoundingBox().ToPolygon(matrix).BoundingBox;
        }

        public override bool IntersectWithBox(Polygon2d testPoly, List<RefChildElement> intersectChildren = null)
        {
            // The cheap box test runs first, so the exact test runs only when the two boxes
            // overlap.
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }

            // The image is tested as the segment from FirstPoint to EndPoint, and it is a hit when
            // that segment crosses the polygon or lies inside it.
            return Intersect2d.IsPolygonWithLine(testPoly.Points, FirstPoint, EndPoint) || Polygon2d.ContainLine(testPoly.Points, FirstPoint, EndPoint);
        }

        public override bool IncludedByBox(Polygon2d testPoly, List<RefChildElement> includedChildren = null)
        {
            if (!BoundingBox.IntersectsBox(testPoly.BoundingBox))
            {
                return false;
            }
            // The image counts as enclosed only when the whole corner-to-corner segment lies
            // inside the polygon.
            return Polygon2d.ContainLine(testPoly.Points, FirstPoint, EndPoint);
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            // Dictionary.Add throws ArgumentException for a key that is already present, so these
            // names must differ from any key the base class writes.
            dict = base.ToDictionary(dict);
            dict.Add(nameof(FirstPoint), FirstPoint);
            dict.Add(nameof(EndPoint), EndPoint);
            dict.Add(nameof(Width), Width);
            dict.Add(nameof(Height), Height);
            dict.Add(nameof(RotateAngle), RotateAngle);
            dict.Add(nameof(ScaleValue), ScaleValue);
            dict.Add(nameof(ImagePath), ImagePath);
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // The fields are assigned directly, so no change events fire and Box2D is not rebuilt.
            base.FromDictionary(props);

            FirstPoint = props.GetVector2(nameof(FirstPoint));
            EndPoint = props.GetVector2(nameof(EndPoint));
            Width = props.GetDouble(nameof(Width));
            Height = props.GetDouble(nameof(Height));
            RotateAngle = props.GetDouble(nameof(RotateAngle));
            ScaleValue = props.GetDouble(nameof(ScaleValue));
            ImagePath = props.GetString(nameof(ImagePath));
        }
    }
}
