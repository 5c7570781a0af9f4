/*
 * Converts the program's material, texture, curve, profile, surface, mesh and solid-model objects
 * to and from trees of Dictionary<string, PropertyObject>, with one ToDictionary/FromDictionary
 * extension pair per type and nested objects stored as nested dictionaries or PropertyObject
 * lists. Polymorphic curves and surfaces are read in two steps: a Create* factory builds an empty
 * instance from a stored type tag, then that instance's own Type picks which fields to fill. The
 * SUSolid types share one SUSolidSerializationContext that maps string ids to component
 * definitions, materials and tags. Each shared object is written once by id, and reading links
 * every reference back to one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /// <summary>
    /// Static holder for the extension methods; it keeps no state of its own, and the shared id
    /// lookups live in a SUSolidSerializationContext created for each call that needs one.
    /// </summary>
    public static class JsonUtils
    {
        /// <summary>
        /// Writes a MaterialInfo as a flat dictionary. Colors go out as sRGB hex integers through
        /// GetHex, and Map goes out as a nested TextureInfo dictionary. The key names here, Opcity
        /// included, are the ones FromDictionary reads, so renaming a key on one side must be
        /// mirrored on the other.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this MaterialInfo matInfo)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Uuid", matInfo.Uuid);
            dict.Add("Name", matInfo.Name);
            // Color and Map are written only when set, so a reader sees a missing key rather than
            // a null value; FromDictionary then gives Color a default instead of leaving it null.
            if (matInfo.Color != null )
            {
                dict.Add("Color", matInfo.Color.GetHex(ColorSpace.SRGB));
            }
            dict.Add("RepeatTexture", matInfo.RepeatTexture);
            if (matInfo.Map !=null)
            {
                dict.Add("Map", matInfo.Map.ToDictionary());
            }
            // Specular has no null check, unlike Color, so a MaterialInfo must carry a Specular
            // before it is written or the GetHex call throws.
            dict.Add("Specular", matInfo.Specular.GetHex(ColorSpace.SRGB));
            dict.Add("Shininess", matInfo.Shininess);
            dict.Add("Opcity", matInfo.Opcity);
            dict.Add("Metalness", matInfo.Metalness);
            dict.Add("Roughness", matInfo.Roughness);
            dict.Add("Clearcoat", matInfo.Clearcoat);
            dict.Add("ClearcoatRoughness", matInfo.ClearcoatRoughness);
            return dict;
        }

        /// <summary>
        /// Fills an existing MaterialInfo in place and returns it, so it can be chained after new
        /// MaterialInfo(). A stored Color falls into one of three cases: absent, equal to -1000000,
        /// or any other integer. The first two cases produce the same default Color.
        /// </summary>
        public static MaterialInfo FromDictionary(this MaterialInfo matInfo, Dictionary<string, PropertyObject> dict)
        {
            matInfo.Uuid = dict.GetString("Uuid");
            matInfo.Name = dict.GetString("Name");
            if (dict.ContainsKey("Color"))
            {
                // A stored -1000000 is handled exactly like a missing Color key, so both build a
                // Color from 0xffffff with the same remaining constructor arguments, while any
                // other integer is passed through unchanged.
                if(dict.GetInt("Color") == -1000000)
                {
                    matInfo.Color = new Color(0xffffff, -1, -1, 1);
                }
                else
                {
                    matInfo.Color = new Color(dict.GetInt("Color"), -1, -1, 1);
                }
            }
            else
            {
                matInfo.Color = new Color(0xffffff, -1, -1, 1);
            }
            matInfo.RepeatTexture = dict.GetString("RepeatTexture");
            // GetObject receives a factory that builds a fresh TextureInfo and fills it through
            // the TextureInfo overload below, so the rules for reading a nested map live in one
            // place.
            matInfo.Map = dict.GetObject<TextureInfo>("Map", (dic) => { return new TextureInfo().FromDictionary(dic); });
            // Metalness and Roughness are read with GetFloat while the other numeric settings use
            // GetDouble; the getter chosen for each key has to fit the type of the property it is
            // assigned to.
            matInfo.Shininess = dict.GetDouble("Shininess");
            matInfo.Opcity = dict.GetDouble("Opcity");
            matInfo.Metalness = dict.GetFloat("Metalness");
            matInfo.Roughness = dict.GetFloat("Roughness");
            matInfo.Clearcoat = dict.GetDouble("Clearcoat");
            matInfo.ClearcoatRoughness = dict.GetDouble("ClearcoatRoughness");
            return matInfo;
        }

        /// <summary>
        /// Writes the texture settings. The two wrap modes go out as their enum integer values, and
        /// the Repeat and Offset tuples as two-element double arrays. For example, Repeat (2, 3)
        /// becomes [2.0, 3.0], which GetTupleDouble2 turns back into a tuple on read.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this TextureInfo textureinfo)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Map", textureinfo.Map);
            dict.Add("WrapS", (int)textureinfo.WrapS);
            dict.Add("WrapT", (int)textureinfo.WrapT);
            dict.Add("Center", textureinfo.Center);
            var repeat = textureinfo.Repeat;
            dict.Add("Repeat", new double[] { repeat.Item1, repeat.Item2 });
            var offset = textureinfo.Offset;
            dict.Add("Offset", new double[] { offset.Item1, offset.Item2 });
            dict.Add("Rotation", textureinfo.Rotation);
            return dict;
        }

        /// <summary>
        /// Reads texture settings in place. Repeat is read unconditionally, while Offset and
        /// Rotation fall back to (0, 0) and 0 when their keys are absent, so dictionaries written
        /// without those keys still load. The wrap integers are cast straight back to WrapType, so
        /// a number outside the enum comes back as an unnamed enum value.
        /// </summary>
        public static TextureInfo FromDictionary(this TextureInfo textureinfo, Dictionary<string, PropertyObject> dict)
        {
            textureinfo.Map = dict.GetString("Map");
            textureinfo.WrapS = (WrapType)dict.GetInt("WrapS");
            textureinfo.WrapT = (WrapType)dict.GetInt("WrapT");
            textureinfo.Center = dict.GetVector2("Center");
            textureinfo.Repeat = dict.GetTupleDouble2("Repeat");
            textureinfo.Offset = dict.ContainsKey("Offset") ? dict.GetTupleDouble2("Offset") : (0, 0);
            textureinfo.Rotation = dict.ContainsKey("Rotation") ? dict.GetDouble("Rotation") : (0);
            return textureinfo;
        }

        /// <summary>
        /// A Path3d is stored as its Segments collection under one key; the reader rebuilds each
        /// element through the Path3dSegment overload.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Path3d path3d)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Segments", path3d.Segments);
            return dict;
        }

        /// <summary>
        /// GetObjects is handed a factory, so each nested segment dictionary becomes a new
        /// Path3dSegment filled by the overload below, and the results are gathered into a
        /// List&lt;Path3dSegment&gt;.
        /// </summary>
        public static Path3d FromDictionary(this Path3d path3d, Dictionary<string, PropertyObject> dict)
        {
            path3d.Segments = dict.GetObjects<List<Path3dSegment>, Path3dSegment>("Segments", (dic) => {
                var path3dSeg = new Path3dSegment();
                path3dSeg.FromDictionary(dic);
                return path3dSeg;
            });
            return path3d;
        }

        /// <summary>
        /// A segment is its datum plane plus its list of 2D curves; FromDictionary reads the same
        /// two keys back through GetWorkPlane and GetCurve2dArray.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Path3dSegment path3dSeg)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("DatumPlane", path3dSeg.DatumPlane);
            dict.Add("Curves", path3dSeg.Curves);
            return dict;
        }

        public static Path3dSegment FromDictionary(this Path3dSegment path3dSeg, Dictionary<string, PropertyObject> dict)
        {
            path3dSeg.DatumPlane = dict.GetWorkPlane("DatumPlane");
            path3dSeg.Curves = dict.GetCurve2dArray<List<Curve2d>>("Curves");
            return path3dSeg;
        }

        /// <summary>
        /// A Profile3d pairs a work plane with its 2D profiles; both are written under WorkPlane
        /// and Profiles and read back in the same shape.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Profile3d profile3d)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("WorkPlane", profile3d.WorkPlane);
            dict.Add("Profiles", profile3d.Profiles);
            return dict;
        }

        /// <summary>
        /// Each element of Profiles is rebuilt as a new Profile2d filled by the Profile2d overload,
        /// the same factory pattern Path3d uses for its segments.
        /// </summary>
        public static Profile3d FromDictionary(this Profile3d profile3d, Dictionary<string, PropertyObject> dict)
        {
            profile3d.WorkPlane = dict.GetWorkPlane("WorkPlane");
            profile3d.Profiles = dict.GetObjects<List<Profile2d>, Profile2d>("Profiles", (dic) => {
                var profile2d = new Profile2d();
                profile2d.FromDictionary(dic);
                return profile2d;
            });
            return profile3d;
        }

        /// <summary>
        /// Writes the outer loop and the list of inner loops under two keys; each loop is a
        /// sequence of 2D curves.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Profile2d profile3d)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Outloop", profile3d.Outloop);
            dict.Add("Innerloops", profile3d.Innerloops);
            return dict;
        }

        /// <summary>
        /// Outloop is read as one list of curves, each element converted with ToCurve2d. Innerloops
        /// is a list of lists, so its converter unpacks one more level.
        /// </summary>
        public static Profile2d FromDictionary(this Profile2d profile2d, Dictionary<string, PropertyObject> dict)
        {
            profile2d.Outloop = dict.GetObjectList("Outloop", (pro) => { return pro.ToCurve2d(); });
            // Each inner-loop element is expected to wrap a List<PropertyObject>. An element that
            // is null or holds anything else becomes an empty loop rather than an error, and every
            // curve inside a valid element is converted with ToCurve2d.
            profile2d.Innerloops = dict.GetObjectList("Innerloops", (pro) => {
                var list = new List<Curve2d>();
                var proList = pro?.Value as List<PropertyObject>;
                if (proList != null && proList.Count > 0)
                {
                    foreach (var p in proList)
                    {
                        list.Add(p.ToCurve2d());
                    }
                }
                return list;
            });
            return profile2d;
        }

        /// <summary>
        /// Writes a 2D curve as its integer Type tag plus the fields of its concrete class, chosen
        /// by Type. The reader passes that tag to CreateCurve2d, so it is written for every curve.
        /// Types without a case here, such as Ray2d and XLine2d, get only Type and the optional
        /// Name.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Curve2d curve2d)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Type", (int)curve2d.Type);
            // Name is optional: null or empty names are left out, and FromDictionary leaves Name
            // untouched when the key is absent.
            if (!string.IsNullOrEmpty(curve2d.Name))
            {
                dict.Add("Name", curve2d.Name);
            }

            switch (curve2d.Type)
            {
                case Curve2dType.Point2d:
                    // Each branch casts with as on the strength of Type, so Type must agree with
                    // the runtime class; for a mismatched object the cast yields null and the
                    // member access that follows throws.
                    var point2d = curve2d as Point2d;
                    dict.Add("XY", point2d.XY);
                    break;
                case Curve2dType.Line2d:
                    var line2d = curve2d as Line2d;
                    dict.Add("Start", line2d.Start);
                    dict.Add("End", line2d.End);
                    break;
                case Curve2dType.Rect2d:
                    var rect2d = curve2d as Rect2d;
                    dict.Add("Min", rect2d.Min);
                    dict.Add("Max", rect2d.Max);
                    break;
                case Curve2dType.Arc2d:
                    var arc2d = curve2d as Arc2d;
                    dict.Add("Center", arc2d.Center);
                    dict.Add("Radius", arc2d.Radius);
                    dict.Add("StartAngle", arc2d.StartAngle);
                    dict.Add("EndAngle", arc2d.EndAngle);
                    dict.Add("IsClockwise", arc2d.IsClockwise);
                    // The three sample points of an arc are optional and written only when set;
                    // the reader restores each one only when its key is present, leaving the
                    // others as they were.
                    if (arc2d.Startp != null)
                    {
                        dict.Add("Startp", arc2d.Startp);
                    }
                    if (arc2d.Endp != null)
                    {
                        dict.Add("Endp", arc2d.Endp);
                    }
                    if (arc2d.Midp != null)
                    {
                        dict.Add("Midp", arc2d.Midp);
                    }
                    break;
                case Curve2dType.Circle2d:
                    var circle2d = curve2d as Circle2d;
                    dict.Add("Center", circle2d.Center);
                    dict.Add("Radius", circle2d.Radius);
                    break;
                case Curve2dType.Spline2d:
                    var spline2d = curve2d as Spline2d;
                    dict.Add("SplineType", spline2d.SplineType);
                    dict.Add("Degree", spline2d.Degree);
                    dict.Add("Knots", spline2d.Knots);
                    dict.Add("ControlPoints", spline2d.ControlPoints);
                    dict.Add("Weights", spline2d.Weights);
                    break;
                case Curve2dType.Polygon2d:
                    var polygon2d = curve2d as Polygon2d;
                    dict.Add("Points", polygon2d.Points);
                    break;
                case Curve2dType.Polyline2d:
                    var polyline2d = curve2d as Polyline2d;
                    // A polyline with no sub-curves writes no Curve2ds key at all, and the reader
                    // then keeps whatever Curve2ds list the object already had.
                    if (polyline2d.Curve2ds != null && polyline2d.Curve2ds.Count > 0)
                    {
                        var dicts = new List<PropertyObject>();
                        foreach(var curve1 in polyline2d.Curve2ds)
                        {
                            // Each sub-curve is wrapped in its own one-entry dictionary under
                            // Curve, and the reader unwraps it with GetCurve2d("Curve"); both
                            // sides must keep this extra level in step.
                            var pars = new Dictionary<string, PropertyObject>();
                            pars.Add("Curve", curve1);
                            dicts.Add(new PropertyObject(PropertyObjectType.Dictionary, pars));
                        }
                        dict.Add("Curve2ds", dicts);
                    }
                    break;
                case Curve2dType.Path2d:
                    var path2d = curve2d as Path2d;
                    dict.Add("Curves", path2d.Curves);
                    break;
                case Curve2dType.Ellipse2d:
                    var ellipse2d = curve2d as Ellipse2d;
                    dict.Add("IsClockwise", ellipse2d.IsClockwise);
                    dict.Add("Center", ellipse2d.Center);
                    dict.Add("Rotation", ellipse2d.Rotation);
                    dict.Add("RadiusX", ellipse2d.RadiusX);
                    dict.Add("RadiusY", ellipse2d.RadiusY);
                    dict.Add("StartAngle", ellipse2d.StartAngle);
                    dict.Add("EndAngle", ellipse2d.EndAngle);
                    break;
            }
            return dict;
        }

        /// <summary>
        /// Maps a stored Curve2dType to an empty instance of the matching class so FromDictionary
        /// can fill it. Ray2d and XLine2d are built with null constructor arguments. Any value
        /// without a case, including an out-of-range integer cast to the enum, returns null, so
        /// callers must check the result before filling it.
        /// </summary>
        public static Curve2d CreateCurve2d(Curve2dType type)
        {
            switch (type)
            {
                case Curve2dType.Point2d:
                    return new Point2d();
                case Curve2dType.Line2d:
                    return new Line2d();
                case Curve2dType.Rect2d:
                    return new Rect2d();
                case Curve2dType.Arc2d:
                    return new Arc2d();
                case Curve2dType.Circle2d:
                    return new Circle2d();
                case Curve2dType.Ellipse2d:
                    return new Ellipse2d();
                case Curve2dType.Spline2d:
                    return new Spline2d();
                case Curve2dType.Polygon2d:
                    return new Polygon2d();
                case Curve2dType.Polyline2d:
                    return new Polyline2d();
                case Curve2dType.Path2d:
                    return new Path2d();
                case Curve2dType.Ray2d:
                    return new Ray2d(null, null);
                case Curve2dType.XLine2d:
                    return new XLine2d(null, null);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Fills a curve already created by CreateCurve2d. It never reads the Type key: the branch
        /// follows the instance's own Type, so the instance must already be of the stored type. For
        /// types without a case, only the optional Name is restored.
        /// </summary>
        public static Curve2d FromDictionary(this Curve2d curve2d, Dictionary<string, PropertyObject> dict)
        {
            // Name is restored through PropertyObject.ToString, and only when the key exists.
            if (dict.TryGetValue("Name", out PropertyObject worldTagPro))
                curve2d.Name = worldTagPro.ToString();
            switch (curve2d.Type)
            {
                case Curve2dType.Point2d:
                    (curve2d as Point2d).XY = dict.GetVector2("XY");
                    break;
                case Curve2dType.Line2d:
                    (curve2d as Line2d).Start = dict.GetVector2("Start");
                    (curve2d as Line2d).End = dict.GetVector2("End");
                    break;
                case Curve2dType.Rect2d:
                    (curve2d as Rect2d).Min = dict.GetVector2("Min");
                    (curve2d as Rect2d).Max = dict.GetVector2("Max");
                    break;
                case Curve2dType.Arc2d:
                    var arc2d = curve2d as Arc2d;
                    arc2d.Center = dict.GetVector2("Center");
                    arc2d.Radius = dict.GetDouble("Radius");
                    arc2d.StartAngle = dict.GetDouble("StartAngle");
                    arc2d.EndAngle = dict.GetDouble("EndAngle");
                    arc2d.IsClockwise = dict.GetBool("IsClockwise");
                    if (dict.ContainsKey("Startp"))
                    {
                        arc2d.Startp = dict.GetVector2("Startp");
                    }
                    if (dict.ContainsKey("Endp"))
                    {
                        arc2d.Endp = dict.GetVector2("Endp");
                    }
                    if (dict.ContainsKey("Midp"))
                    {
                        arc2d.Midp = dict.GetVector2("Midp");
                    }
                    break;
                case Curve2dType.Circle2d:
                    (curve2d as Circle2d).Center = dict.GetVector2("Center");
                    (curve2d as Circle2d).Radius = dict.GetDouble("Radius");
                    break;
                case Curve2dType.Ellipse2d:
                    (curve2d as Ellipse2d).IsClockwise = dict.GetBool("IsClockwise");
                    (curve2d as Ellipse2d).Center = dict.GetVector2("Center");
                    (curve2d as Ellipse2d).Rotation = dict.GetDouble("Rotation");
                    (curve2d as Ellipse2d).RadiusX = dict.GetDouble("RadiusX");
                    (curve2d as Ellipse2d).RadiusY = dict.GetDouble("RadiusY");
                    (curve2d as Ellipse2d).StartAngle = dict.GetDouble("StartAngle");
                    (curve2d as Ellipse2d).EndAngle = dict.GetDouble("EndAngle");
                    break;
                // The spline's end parameters and end points are derived rather than stored.
                // StartParameter and EndParameter come from the first and last knot, StartPoint
                // and EndPoint from the first and last control point. With knots [0, 0, 0, 1, 1,
                // 1], the parameter range is 0 to 1. First and Last throw on an empty sequence, so
                // a spline dictionary must carry at least one knot and one control point.
                case Curve2dType.Spline2d:
                    (curve2d as Spline2d).SplineType = (SplineType)dict.GetInt("SplineType");
                    (curve2d as Spline2d).Degree = dict.GetInt("Degree");
                    (curve2d as Spline2d).Knots = dict.GetDoubleArray<List<double>>("Knots");
                    (curve2d as Spline2d).ControlPoints = dict.GetList<Vector2>("ControlPoints");
                    (curve2d as Spline2d).Weights = dict.GetDoubleArray<List<double>>("Weights");
                    (curve2d as Spline2d).StartParameter = (curve2d as Spline2d).Knots.First();
                    (curve2d as Spline2d).EndParameter = (curve2d as Spline2d).Knots.Last();
                    (curve2d as Spline2d).StartPoint = (curve2d as Spline2d).ControlPoints.First();
                    (curve2d as Spline2d).EndPoint = (curve2d as Spline2d).ControlPoints.Last();
                    break;
                // The points are read as a List<Vector2> and copied into an array because
                // Polygon2d.Points holds an array.
                case Curve2dType.Polygon2d:
                    var polygon2d = curve2d as Polygon2d;
                    var points = dict.GetVector2Array<List<Vector2>>("Points");
                    polygon2d.Points = points.ToArray();
                    break;
                case Curve2dType.Polyline2d:
                    var polyline2d = curve2d as Polyline2d;
                    // Curve2ds is read as the raw PropertyObject list. Each element's Value is
                    // cast to a dictionary and its Curve entry decoded, undoing the wrapping in
                    // ToDictionary. A missing key keeps the existing list.
                    var propertyArr = dict.GetValue<List<PropertyObject>>("Curve2ds");
                    if (propertyArr != null)
                    {
                        var curves = new List<Curve2d>();
                        foreach (var prop in propertyArr)
                        {
                            var geo = (prop.Value as Dictionary<string, PropertyObject>).GetCurve2d("Curve");
                            curves.Add(geo);
                        }
                        polyline2d.Curve2ds = curves;
                    }
                    break;
                // Path2d elements are plain curve dictionaries without the Curve wrapper that
                // polylines use, so each goes straight through ToCurve2d; the collected list then
                // passes through ToListEx before assignment.
                case Curve2dType.Path2d:
                    var path2d = curve2d as Path2d;
                    var ps = dict.GetValue<List<PropertyObject>>("Curves");
                    var curveList = new List<Curve2d>();
                    foreach (var p in ps)
                    {
                        var cur2d = p.ToCurve2d();
                        curveList.Add(cur2d);
                    }
                    path2d.Curves = curveList.ToListEx();
                    break;
            }
            return curve2d;
        }

        /// <summary>
        /// Writes a 3D curve as its integer Type tag, the IsRefLine flag for every type, and the
        /// fields of its concrete class. Types without a case here, such as the splines, the helix
        /// and the elliptical arc, write just Type and IsRefLine.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Curve3d curve3d)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Type", (int)curve3d.Type);
            dict.Add("IsRefLine", curve3d.IsRefLine);
            switch (curve3d.Type)
            {
                case Curve3dType.Line3d:
                    var line3d = curve3d as Line3d;
                    dict.Add("Start", line3d.Start);
                    dict.Add("End", line3d.End);
                    break;
                case Curve3dType.Arc3d:
                    var arc3d = curve3d as Arc3d;
                    dict.Add("Center", arc3d.Center);
                    dict.Add("Radius", arc3d.Radius);
                    dict.Add("StartAngle", arc3d.StartAngle);
                    dict.Add("EndAngle", arc3d.EndAngle);
                    dict.Add("Normal", arc3d.Normal);
                    dict.Add("XAxis", arc3d.XAxis);
                    dict.Add("IsClockwise", arc3d.IsClockwise);
                    break;
                case Curve3dType.Circle3d:
                    var circle3d = curve3d as Circle3d;
                    dict.Add("Center", circle3d.Center);
                    dict.Add("Radius", circle3d.Radius);
                    break;
                case Curve3dType.Ellipse3d:
                    var ellipse3d = curve3d as Ellipse3d;
                    dict.Add("IsClockwise", ellipse3d.IsClockwise);
                    dict.Add("Center", ellipse3d.Center);
                    dict.Add("Normal", ellipse3d.Normal);
                    dict.Add("Rotation", ellipse3d.Rotation);
                    dict.Add("RadiusX", ellipse3d.RadiusX);
                    dict.Add("RadiusY", ellipse3d.RadiusY);
                    dict.Add("StartAngle", ellipse3d.StartAngle);
                    dict.Add("EndAngle", ellipse3d.EndAngle);
                    break;
                case Curve3dType.PointLine3d:
                    var pointLine3d = curve3d as PointLine3d;
                    dict.Add("Points", pointLine3d.Points);
                    break;
                // Polyline3d writes its sub-curves directly under Curve3ds, without the one-entry
                // wrappers Polyline2d uses, and the reader takes them back with GetCurve3dArray.
                case Curve3dType.Polyline3d:
                    var polyline3d = curve3d as Polyline3d;
                    dict.Add("Curve3ds", polyline3d.Curve3ds);
                    break;
                case Curve3dType.XLine3d:
                    var xLine3d = curve3d as XLine3d;
                    dict.Add("Origin", xLine3d.Origin);
                    dict.Add("Dir", xLine3d.Dir);
                    break;
                default:
                    break;
            }
            return dict;
        }

        /// <summary>
        /// Factory for the 3D curve reader. It returns an empty instance of the class named by the
        /// stored type, with PointLine3d starting from a null point list, or null for any value
        /// without a case.
        /// </summary>
        public static Curve3d CreateCurve3d(Curve3dType type)
        {
            switch (type)
            {
                case Curve3dType.Line3d:
                    return new Line3d();
                case Curve3dType.Arc3d:
                    return new Arc3d();
                case Curve3dType.Circle3d:
                    return new Circle3d();
                case Curve3dType.CylindricalHelix3d:
                    return new CylindricalHelix3d();
                case Curve3dType.Ellipse3d:
                    return new Ellipse3d();
                case Curve3dType.EllipseArc3d:
                    return new EllipseArc3d();
                case Curve3dType.HermiteSpline3d:
                    return new HermiteSpline3d();
                case Curve3dType.NurbSpline3d:
                    return new NurbSpline3d();
                case Curve3dType.PointLine3d:
                    return new PointLine3d(null);
                case Curve3dType.Polyline3d:
                    return new Polyline3d();
                case Curve3dType.XLine3d:
                    return new XLine3d();
                default:
                    return null;
            }
        }

        /// <summary>
        /// Fills a curve built by CreateCurve3d. Like the 2D reader, it switches on the instance's
        /// own Type and never reads the Type key. The helix, spline and elliptical-arc classes get
        /// only IsRefLine, which is all the writer stores for them.
        /// </summary>
        public static Curve3d FromDictionary(this Curve3d curve3d, Dictionary<string, PropertyObject> dict)
        {
            curve3d.IsRefLine = dict.GetBool("IsRefLine");
            switch (curve3d.Type)
            {
                case Curve3dType.Line3d:
                    (curve3d as Line3d).Start = dict.GetVector3("Start");
                    (curve3d as Line3d).End = dict.GetVector3("End");
                    break;
                case Curve3dType.Arc3d:
                    (curve3d as Arc3d).Center = dict.GetVector3("Center");
                    (curve3d as Arc3d).Radius = dict.GetDouble("Radius");
                    (curve3d as Arc3d).StartAngle = dict.GetDouble("StartAngle");
                    (curve3d as Arc3d).EndAngle = dict.GetDouble("EndAngle");
                    (curve3d as Arc3d).Normal = dict.GetVector3("Normal");
                    (curve3d as Arc3d).XAxis = dict.GetVector3("XAxis");
                    (curve3d as Arc3d).IsClockwise = dict.GetBool("IsClockwise");
                    break;
                case Curve3dType.Circle3d:
                    (curve3d as Circle3d).Center = dict.GetVector3("Center");
                    (curve3d as Circle3d).Radius = dict.GetDouble("Radius");
                    break;
                case Curve3dType.Ellipse3d:
                    (curve3d as Ellipse3d).IsClockwise = dict.GetBool("IsClockwise");
                    (curve3d as Ellipse3d).Center = dict.GetVector3("Center");
                    (curve3d as Ellipse3d).Normal = dict.GetVector3("Normal");
                    (curve3d as Ellipse3d).Rotation = dict.GetDouble("Rotation");
                    (curve3d as Ellipse3d).RadiusX = dict.GetDouble("RadiusX");
                    (curve3d as Ellipse3d).RadiusY = dict.GetDouble("RadiusY");
                    (curve3d as Ellipse3d).StartAngle = dict.GetDouble("StartAngle");
                    (curve3d as Ellipse3d).EndAngle = dict.GetDouble("EndAngle");
                    break;
                case Curve3dType.PointLine3d:
                    var pointLine3d = curve3d as PointLine3d;
                    pointLine3d.Points = dict.GetVector3Array<List<Vector3>>("Points");
                    break;
                case Curve3dType.Polyline3d:
                    var polyline3d = curve3d as Polyline3d;
                    var propertyArr = dict.GetCurve3dArray<List<Curve3d>>("Curve3ds");
                    polyline3d.Curve3ds = propertyArr;
                    break;
                case Curve3dType.XLine3d:
                    (curve3d as XLine3d).Origin = dict.GetVector3("Origin");
                    (curve3d as XLine3d).Dir = dict.GetVector3("Dir");
                    break;
                default:
                    break;
            }
            return curve3d;
        }

        /// <summary>
        /// Writes a Profile3 as an outer loop of 3D curve dictionaries plus a list of inner loops,
        /// each inner loop itself a list of curve dictionaries. Null or empty loops are left out
        /// entirely, so a profile with no holes has no InnerLoops key.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Profile3 profile3)
        {
            var dict = new Dictionary<string, PropertyObject>();

            // OuterLoop
            if (profile3.OuterLoop != null && profile3.OuterLoop.Count > 0)
            {
                var outerLoopList = new List<PropertyObject>();
                foreach (var curve in profile3.OuterLoop)
                {
                    outerLoopList.Add(new PropertyObject(PropertyObjectType.Dictionary, curve.ToDictionary()));
                }
                dict.Add("OuterLoop", new PropertyObject(PropertyObjectType.List, outerLoopList));
            }

            // InnerLoops
            if (profile3.InnerLoops != null && profile3.InnerLoops.Count > 0)
            {
                var innerLoopsList = new List<PropertyObject>();
                foreach (var innerLoop in profile3.InnerLoops)
                {
                    var innerLoopList = new List<PropertyObject>();
                    foreach (var curve in innerLoop)
                    {
                        innerLoopList.Add(new PropertyObject(PropertyObjectType.Dictionary, curve.ToDictionary()));
                    }
                    innerLoopsList.Add(new PropertyObject(PropertyObjectType.List, innerLoopList));
                }
                dict.Add("InnerLoops", new PropertyObject(PropertyObjectType.List, innerLoopsList));
            }

            return dict;
        }

        /// <summary>
        /// Reads the two loop keys back. A present key replaces the property with a new list; an
        /// absent key leaves the current value alone. Curve items whose Value is not a dictionary
        /// are skipped. An inner-loop item that is not a list still adds an empty loop, so
        /// inner-loop positions line up with the stored ones.
        /// </summary>
        public static Profile3 FromDictionary(this Profile3 profile3, Dictionary<string, PropertyObject> dict)
        {
            // OuterLoop
            if (dict.TryGetValue("OuterLoop", out PropertyObject outerLoopPro))
            {
                profile3.OuterLoop = new List<Curve3d>();
                var outerLoopList = outerLoopPro.Value as List<PropertyObject>;
                if (outerLoopList != null)
                {
                    foreach (var item in outerLoopList)
                    {
                        var curveDict = item.Value as Dictionary<string, PropertyObject>;
                        if (curveDict != null)
                        {
                            var typeInt = curveDict.GetInt("Type");
                            // Each curve is rebuilt in two steps: the stored Type integer picks
                            // the class through CreateCurve3d, then the instance's FromDictionary
                            // fills it.
                            var curve = JsonUtils.CreateCurve3d((Curve3dType)typeInt);
                            curve.FromDictionary(curveDict);
                            profile3.OuterLoop.Add(curve);
                        }
                    }
                }
            }

            // InnerLoops
            if (dict.TryGetValue("InnerLoops", out PropertyObject innerLoopsPro))
            {
                profile3.InnerLoops = new List<List<Curve3d>>();
                var innerLoopsList = innerLoopsPro.Value as List<PropertyObject>;
                if (innerLoopsList != null)
                {
                    foreach (var innerLoopItem in innerLoopsList)
                    {
                        var innerLoop = new List<Curve3d>();
                        var innerLoopList = innerLoopItem.Value as List<PropertyObject>;
                        if (innerLoopList != null)
                        {
                            foreach (var item in innerLoopList)
                            {
                                var curveDict = item.Value as Dictionary<string, PropertyObject>;
                                if (curveDict != null)
                                {
                                    var typeInt = curveDict.GetInt("Type");
                                    var curve = JsonUtils.CreateCurve3d((Curve3dType)typeInt);
                                    curve.FromDictionary(curveDict);
                                    innerLoop.Add(curve);
                                }
                            }
                        }
                        profile3.InnerLoops.Add(innerLoop);
                    }
                }
            }

            return profile3;
        }

        /// <summary>
        /// A plane is stored as its normal vector and its constant, the two values FromDictionary
        /// reads back.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this Plane plane)
        {
            var dict = new Dictionary<string, PropertyObject>();
            dict.Add("Normal", plane.Normal);
            dict.Add("Constant", plane.Constant);
            return dict;
        }

        public static Plane FromDictionary(this Plane plane, Dictionary<string, PropertyObject> dict)
        {
            plane.Normal = dict.GetVector3("Normal");
            plane.Constant = dict.GetDouble("Constant");
            return plane;
        }

        /// <summary>
        /// Writes a planar surface with a literal SurfaceType tag, which CreateSurface3d can map
        /// back to a class, together with its plane and profiles. A null plane or an empty profile
        /// list is simply omitted.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this PlanarSurface3d surface)
        {
            var dict = new Dictionary<string, PropertyObject>();

            // SurfaceType為"PlanarSurface3d"
            dict.Add("SurfaceType", "PlanarSurface3d");

            // 寫入Plane
            if (surface.Plane != null)
            {
                dict.Add("Plane", surface.Plane.ToDictionary());
            }

            // 寫入Profiles
            if (surface.Profiles != null && surface.Profiles.Count > 0)
            {
                var profilesList = new List<PropertyObject>();
                foreach (var profile in surface.Profiles)
                {
                    profilesList.Add(new PropertyObject(PropertyObjectType.Dictionary, profile.ToDictionary()));
                }
                dict.Add("Profiles", new PropertyObject(PropertyObjectType.List, profilesList));
            }

            return dict;
        }

        /// <summary>
        /// Builds a PlanarSurface3d from a dictionary written by the method above. It ignores
        /// SurfaceType and reads only Plane and Profiles, skipping profile items whose Value is not
        /// a dictionary.
        /// </summary>
        public static PlanarSurface3d CreatePlanarSurface3d(Dictionary<string, PropertyObject> dict)
        {
            // Plane
            Plane plane = null;
            if (dict.TryGetValue("Plane", out PropertyObject planePro))
            {
                var planeDict = planePro.Value as Dictionary<string, PropertyObject>;
                if (planeDict != null)
                {
                    plane = new Plane().FromDictionary(planeDict);
                }
            }

            // Profiles
            List<Profile3> profiles = null;
            if (dict.TryGetValue("Profiles", out PropertyObject profilesPro))
            {
                profiles = new List<Profile3>();
                var profilesList = profilesPro.Value as List<PropertyObject>;
                if (profilesList != null)
                {
                    foreach (var item in profilesList)
                    {
                        var profileDict = item.Value as Dictionary<string, PropertyObject>;
                        if (profileDict != null)
                        {
                            var profile = new Profile3().FromDictionary(profileDict);
                            profiles.Add(profile);
                        }
                    }
                }
            }

            // The plane decides whether any surface is made. Without a readable Plane the result
            // is null, whatever Profiles holds. A plane with no profiles gets an empty list, never
            // a null one.
            if (plane != null && profiles != null && profiles.Count > 0)
            {
                return new PlanarSurface3d(plane, profiles);
            }
            else if (plane != null)
            {
                return new PlanarSurface3d(plane, new List<Profile3>());
            }

            return null;
        }

        /// <summary>
        /// Maps a SurfaceType string to an empty surface. Only PlanarSurface3d is known, built with
        /// a default Plane and no profiles; any other string, null included, reaches default and
        /// gives null.
        /// </summary>
        public static Surface3d CreateSurface3d(string surfaceType)
        {
            switch (surfaceType)
            {
                case "PlanarSurface3d":
                    return new PlanarSurface3d(new Plane(), new List<Profile3>());
                default:
                    return null;
            }
        }

        /// <summary>
        /// Writes a GeometryGroup's index range, smoothing flag and material index. A null Name is
        /// stored as an empty string, so after a round trip the group holds "" rather than null.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this GeometryGroup group)
        {
            var dict = new Dictionary<string, PropertyObject>();

            dict.Add("Name", group.Name ?? string.Empty);
            dict.Add("IsSmooth", group.IsSmooth);
            dict.Add("Start", group.Start);
            dict.Add("Count", group.Count);
            dict.Add("MaterialIndex", group.MaterialIndex);

            return dict;
        }

        public static GeometryGroup FromDictionary(this GeometryGroup group, Dictionary<string, PropertyObject> dict)
        {
            group.Name = dict.GetString("Name");
            group.IsSmooth = dict.GetBool("IsSmooth");
            group.Start = dict.GetInt("Start");
            group.Count = dict.GetInt("Count");
            group.MaterialIndex = dict.GetInt("MaterialIndex");

            return group;
        }

        /// <summary>
        /// Writes the mesh buffers as flat PropertyObject lists, one list element per array
        /// element. Verteics, Normals and Uvs hold doubles and Indics holds ints. Null or empty
        /// arrays are left out, while IsMesh is always written.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this GeometryData geoData)
        {
            var dict = new Dictionary<string, PropertyObject>();

            // Verteics
            if (geoData.Verteics != null && geoData.Verteics.Length > 0)
            {
                var list = new List<PropertyObject>();
                foreach (var v in geoData.Verteics)
                {
                    list.Add(v.ToPropertyObject());
                }
                dict.Add("Verteics", new PropertyObject(PropertyObjectType.List, list));
            }

            // Indics
            if (geoData.Indics != null && geoData.Indics.Length > 0)
            {
                var list = new List<PropertyObject>();
                foreach (var i in geoData.Indics)
                {
                    list.Add(i.ToPropertyObject());
                }
                dict.Add("Indics", new PropertyObject(PropertyObjectType.List, list));
            }

            // Normals
            if (geoData.Normals != null && geoData.Normals.Length > 0)
            {
                var list = new List<PropertyObject>();
                foreach (var n in geoData.Normals)
                {
                    list.Add(n.ToPropertyObject());
                }
                dict.Add("Normals", new PropertyObject(PropertyObjectType.List, list));
            }

            // Uvs
            if (geoData.Uvs != null && geoData.Uvs.Length > 0)
            {
                var list = new List<PropertyObject>();
                foreach (var u in geoData.Uvs)
                {
                    list.Add(u.ToPropertyObject());
                }
                dict.Add("Uvs", new PropertyObject(PropertyObjectType.List, list));
            }

            // Groups
            if (geoData.Groups != null && geoData.Groups.Length > 0)
            {
                var groupsList = new List<PropertyObject>();
                foreach (var group in geoData.Groups)
                {
                    groupsList.Add(new PropertyObject(PropertyObjectType.Dictionary, group.ToDictionary()));
                }
                dict.Add("Groups", new PropertyObject(PropertyObjectType.List, groupsList));
            }

            // FaceRanges
            if (geoData.FaceRanges != null && geoData.FaceRanges.Length > 0)
            {
                var faceRangesList = new List<PropertyObject>();
                foreach (var fr in geoData.FaceRanges)
                {
                    var frDict = new Dictionary<string, PropertyObject>();
                    // Each FaceRange becomes a small dictionary of Start and Count, which the
                    // reader turns back into a FaceRange with GetInt.
                    frDict.Add("Start", fr.Start.ToPropertyObject());
                    frDict.Add("Count", fr.Count.ToPropertyObject());
                    faceRangesList.Add(new PropertyObject(PropertyObjectType.Dictionary, frDict));
                }
                dict.Add("FaceRanges", new PropertyObject(PropertyObjectType.List, faceRangesList));
            }

            dict.Add("IsMesh", geoData.IsMesh);

            return dict;
        }

        public static GeometryData FromDictionary(this GeometryData geoData, Dictionary<string, PropertyObject> dict)
        {
            // Verteics
            if (dict.TryGetValue("Verteics", out PropertyObject versPro))
            {
                var versList = versPro.Value as List<PropertyObject>;
                if (versList != null && versList.Count > 0)
                {
                    geoData.Verteics = new double[versList.Count];
                    for (int i = 0; i < versList.Count; i++)
                    {
                        geoData.Verteics[i] = versList[i].ToDouble();
                    }
                }
            }

            // Indics
            if (dict.TryGetValue("Indics", out PropertyObject indicsPro))
            {
                var indicsList = indicsPro.Value as List<PropertyObject>;
                if (indicsList != null && indicsList.Count > 0)
                {
                    geoData.Indics = new int[indicsList.Count];
                    for (int i = 0; i < indicsList.Count; i++)
                    {
                        geoData.Indics[i] = indicsList[i].ToInt();
                    }
                }
            }

            // Normals
            if (dict.TryGetValue("Normals", out PropertyObject normalsPro))
            {
                var normalsList = normalsPro.Value as List<PropertyObject>;
                if (normalsList != null && normalsList.Count > 0)
                {
                    geoData.Normals = new double[normalsList.Count];
                    for (int i = 0; i < normalsList.Count; i++)
                    {
                        geoData.Normals[i] = normalsList[i].ToDouble();
                    }
                }
            }

            // Uvs
            if (dict.TryGetValue("Uvs", out PropertyObject uvsPro))
            {
                var uvsList = uvsPro.Value as List<PropertyObject>;
                if (uvsList != null && uvsList.Count > 0)
                {
                    geoData.Uvs = new double[uvsList.Count];
                    for (int i = 0; i < uvsList.Count; i++)
                    {
                        geoData.Uvs[i] = uvsList[i].ToDouble();
                    }
                }
            }

            // Groups
            if (dict.TryGetValue("Groups", out PropertyObject groupsPro))
            {
                var groupsList = groupsPro.Value as List<PropertyObject>;
                if (groupsList != null && groupsList.Count > 0)
                {
                    // The array is sized to the whole list, and an item whose Value is not a
                    // dictionary leaves a null slot, so group i still matches stored entry i.
                    geoData.Groups = new GeometryGroup[groupsList.Count];
                    for (int i = 0; i < groupsList.Count; i++)
                    {
                        var groupDict = groupsList[i].Value as Dictionary<string, PropertyObject>;
                        if (groupDict != null)
                        {
                            geoData.Groups[i] = new GeometryGroup().FromDictionary(groupDict);
                        }
                    }
                }
            }

            // FaceRanges
            if (dict.TryGetValue("FaceRanges", out PropertyObject faceRangesPro))
            {
                var faceRangesList = faceRangesPro.Value as List<PropertyObject>;
                if (faceRangesList != null && faceRangesList.Count > 0)
                {
                    geoData.FaceRanges = new FaceRange[faceRangesList.Count];
                    for (int i = 0; i < faceRangesList.Count; i++)
                    {
                        var frDict = faceRangesList[i].Value as Dictionary<string, PropertyObject>;
                        if (frDict != null)
                        {
                            geoData.FaceRanges[i] = new FaceRange
                            {
                                Start = frDict.GetInt("Start"),
                                Count = frDict.GetInt("Count")
                            };
                        }
                    }
                }
            }

            // IsMesh is read unconditionally, since the writer always emits it.
            geoData.IsMesh = dict.GetBool("IsMesh");

            return geoData;
        }

        /// <summary>
        /// Writes a material under its id; a null material yields an empty dictionary.
        /// EnsureMaterialId runs first, so a material without an id is given a new one on the
        /// object itself, and references written elsewhere can use that same id.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidMaterial material)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (material == null)
                return dict;

            string materialId = EnsureMaterialId(material);
            dict.Add("Id", materialId ?? string.Empty);
            dict.Add("Name", material.Name ?? string.Empty);
            if (material.Color != null)
            {
                dict.Add("Color", material.Color);
            }

            dict.Add("Opacity", material.Opacity);
            dict.Add("UseOpacity", material.UseOpacity);

            // TexturePath is dropped when null or empty and Color when null, while the opacity and
            // texture scale values are always written.
            if (!string.IsNullOrEmpty(material.TexturePath))
            {
                dict.Add("TexturePath", material.TexturePath);
            }

            dict.Add("TextureSScale", material.TextureSScale);
            dict.Add("TextureTScale", material.TextureTScale);

            return dict;
        }

        /// <summary>
        /// Reads a material, creating one when the target is null and returning it untouched when
        /// the dictionary is null. After reading, EnsureMaterialId replaces a blank stored Id with
        /// a generated one, so every material returned here has a usable key for the id maps.
        /// </summary>
        public static SUSolidMaterial FromDictionary(this SUSolidMaterial material, Dictionary<string, PropertyObject> dict)
        {
            if (material == null)
                material = new SUSolidMaterial();
            if (dict == null)
                return material;

            material.Id = dict.GetString("Id");
            material.Name = dict.GetString("Name");
            material.Color = dict.GetColor("Color");
            material.Opacity = dict.GetDouble("Opacity");
            material.UseOpacity = dict.GetBool("UseOpacity");
            material.TexturePath = dict.GetString("TexturePath");
            material.TextureSScale = dict.GetDouble("TextureSScale");
            material.TextureTScale = dict.GetDouble("TextureTScale");
            EnsureMaterialId(material);
            return material;
        }

        /// <summary>
        /// Tags carry only an id and a name. As with materials, writing a tag that lacks an id
        /// assigns it a generated one.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidTag tag)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (tag == null)
                return dict;

            dict.Add("Id", EnsureTagId(tag) ?? string.Empty);
            dict.Add("Name", tag.Name ?? string.Empty);
            return dict;
        }

        /// <summary>
        /// Mirrors the material reader: a null target or a null dictionary is tolerated, and a
        /// blank stored Id is replaced by a generated one.
        /// </summary>
        public static SUSolidTag FromDictionary(this SUSolidTag tag, Dictionary<string, PropertyObject> dict)
        {
            if (tag == null)
                tag = new SUSolidTag();
            if (dict == null)
                return tag;

            tag.Id = dict.GetString("Id");
            tag.Name = dict.GetString("Name");
            EnsureTagId(tag);
            return tag;
        }

        /// <summary>
        /// Writes a texture mapping. The three flags are always present, while MaterialId,
        /// Projection, Points and UvCoords are written only when they hold something; a
        /// whitespace-only MaterialId counts as absent.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidTextureMapping mapping)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (mapping == null)
                return dict;

            if (!string.IsNullOrWhiteSpace(mapping.MaterialId))
            {
                dict.Add("MaterialId", mapping.MaterialId);
            }
            dict.Add("IsPositioned", mapping.IsPositioned);
            dict.Add("IsProjected", mapping.IsProjected);
            dict.Add("IsAffine", mapping.IsAffine);

            if (mapping.Projection != null)
            {
                dict.Add("Projection", mapping.Projection);
            }

            if (mapping.Points != null && mapping.Points.Length > 0)
            {
                dict.Add("Points", mapping.Points);
            }

            if (mapping.UvCoords != null && mapping.UvCoords.Length > 0)
            {
                dict.Add("UvCoords", mapping.UvCoords);
            }

            return dict;
        }

        /// <summary>
        /// Reads a mapping back. Unlike GeometryData's reader, missing arrays become empty arrays
        /// rather than keeping their old values, and a missing Projection becomes null.
        /// </summary>
        public static SUSolidTextureMapping FromDictionary(this SUSolidTextureMapping mapping, Dictionary<string, PropertyObject> dict)
        {
            if (mapping == null)
                mapping = new SUSolidTextureMapping();
            if (dict == null)
                return mapping;

            mapping.MaterialId = dict.GetString("MaterialId");
            mapping.IsPositioned = dict.GetBool("IsPositioned");
            mapping.IsProjected = dict.GetBool("IsProjected");
            mapping.IsAffine = dict.GetBool("IsAffine");
            mapping.Projection = dict.ContainsKey("Projection") ? dict.GetVector3("Projection") : null;
            // Points resolves in two steps: an absent key gives an empty array, and a present key
            // that GetVector3Array turns into null also gives an empty array, so Points is never
            // null after this call. UvCoords follows the same rule.
            mapping.Points = dict.ContainsKey("Points") ? dict.GetVector3Array<List<Vector3>>("Points")?.ToArray() ?? Array.Empty<Vector3>() : Array.Empty<Vector3>();
            mapping.UvCoords = dict.ContainsKey("UvCoords") ? dict.GetVector2Array<List<Vector2>>("UvCoords")?.ToArray() ?? Array.Empty<Vector2>() : Array.Empty<Vector2>();
            return mapping;
        }

        /// <summary>
        /// Writes a face: its planar surface as a nested dictionary, its front and back materials
        /// as ids only, its tag id, and its two texture mappings. The material objects themselves
        /// are written once, in the solid's Materials list.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidFace face)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (face == null)
                return dict;

            if (face.Face != null)
            {
                dict.Add("Face", face.Face.ToDictionary());
            }

            // A face that holds a material object but no id takes the material's id, generating
            // one if needed. This assigns to both the material and the face, so serializing a face
            // changes the model.
            if (string.IsNullOrWhiteSpace(face.FrontMaterialId) && face.FrontMaterial != null)
            {
                face.FrontMaterialId = EnsureMaterialId(face.FrontMaterial);
            }
            if (!string.IsNullOrWhiteSpace(face.FrontMaterialId))
            {
                dict.Add("FrontMaterialId", face.FrontMaterialId);
            }

            if (string.IsNullOrWhiteSpace(face.BackMaterialId) && face.BackMaterial != null)
            {
                face.BackMaterialId = EnsureMaterialId(face.BackMaterial);
            }
            if (!string.IsNullOrWhiteSpace(face.BackMaterialId))
            {
                dict.Add("BackMaterialId", face.BackMaterialId);
            }

            if (!string.IsNullOrWhiteSpace(face.TagId))
            {
                dict.Add("TagId", face.TagId);
            }

            if (face.FrontTextureMapping != null)
            {
                dict.Add("FrontTextureMapping", face.FrontTextureMapping.ToDictionary());
            }

            if (face.BackTextureMapping != null)
            {
                dict.Add("BackTextureMapping", face.BackTextureMapping.ToDictionary());
            }

            return dict;
        }

        /// <summary>
        /// Reads a face with a null context, so ResolveMaterial finds nothing. FrontMaterial and
        /// BackMaterial end up null, and only the ids are kept for a later lookup.
        /// </summary>
        public static SUSolidFace FromDictionary(this SUSolidFace face, Dictionary<string, PropertyObject> dict)
        {
            return ReadSUSolidFace(face ?? new SUSolidFace(), dict, null);
        }

        /// <summary>
        /// Writes a component definition with its id, name, description and inline entities. Null
        /// strings become empty strings, and a definition without an id is assigned one here.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidComponentDef compDef)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (compDef == null)
                return dict;

            dict.Add("Id", EnsureComponentDefId(compDef) ?? string.Empty);
            dict.Add("Name", compDef.Name ?? string.Empty);
            dict.Add("Description", compDef.Description ?? string.Empty);
            if (compDef.Entities != null)
            {
                dict.Add("Entities", compDef.Entities.ToDictionary());
            }

            return dict;
        }

        /// <summary>
        /// Standalone read with a fresh context that has no solid. The definition registers itself
        /// in that context, so instances in its own entities that carry its id link back to it. No
        /// materials are registered, so material references inside stay unresolved.
        /// </summary>
        public static SUSolidComponentDef FromDictionary(this SUSolidComponentDef compDef, Dictionary<string, PropertyObject> dict)
        {
            return ReadSUSolidComponentDef(compDef ?? new SUSolidComponentDef(), dict, new SUSolidSerializationContext());
        }

        /// <summary>
        /// Writes an instance purely as references: definition id, tag id, transform and material
        /// id. The definition's entities are not repeated here; they are written once with the
        /// definition.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidCompontInstance instance)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (instance == null)
                return dict;

            if (string.IsNullOrWhiteSpace(instance.ComponentDefId) && instance.ComponentDef != null)
            {
                instance.ComponentDefId = EnsureComponentDefId(instance.ComponentDef);
            }
            if (!string.IsNullOrWhiteSpace(instance.ComponentDefId))
            {
                dict.Add("ComponentDefId", instance.ComponentDefId);
            }

            if (!string.IsNullOrWhiteSpace(instance.TagId))
            {
                dict.Add("TagId", instance.TagId);
            }
            if (instance.Transform != null)
            {
                dict.Add("Transform", instance.Transform);
            }
            if (string.IsNullOrWhiteSpace(instance.MaterialId) && instance.Material != null)
            {
                instance.MaterialId = EnsureMaterialId(instance.Material);
            }
            if (!string.IsNullOrWhiteSpace(instance.MaterialId))
            {
                dict.Add("MaterialId", instance.MaterialId);
            }

            return dict;
        }

        /// <summary>
        /// Reads an instance on its own. The fresh context holds no definitions or materials, so
        /// ComponentDef and Material come back null while the ids and the Transform are restored.
        /// </summary>
        public static SUSolidCompontInstance FromDictionary(this SUSolidCompontInstance instance, Dictionary<string, PropertyObject> dict)
        {
            return ReadSUSolidComponentInstance(instance ?? new SUSolidCompontInstance(), dict, new SUSolidSerializationContext());
        }

        /// <summary>
        /// Unlike an instance, a group writes its entities inline, so nested groups produce nested
        /// dictionaries; its material is still stored by id.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidGrop group)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (group == null)
                return dict;

            if (group.Entities != null)
            {
                dict.Add("Entities", group.Entities.ToDictionary());
            }
            if (group.Transform != null)
            {
                dict.Add("Transform", group.Transform);
            }
            if (!string.IsNullOrWhiteSpace(group.TagId))
            {
                dict.Add("TagId", group.TagId);
            }
            if (string.IsNullOrWhiteSpace(group.MaterialId) && group.Material != null)
            {
                group.MaterialId = EnsureMaterialId(group.Material);
            }
            if (!string.IsNullOrWhiteSpace(group.MaterialId))
            {
                dict.Add("MaterialId", group.MaterialId);
            }

            return dict;
        }

        /// <summary>
        /// Standalone group read: with an empty context, materials and definitions referenced
        /// inside the group keep their ids but stay unlinked.
        /// </summary>
        public static SUSolidGrop FromDictionary(this SUSolidGrop group, Dictionary<string, PropertyObject> dict)
        {
            return ReadSUSolidGroup(group ?? new SUSolidGrop(), dict, new SUSolidSerializationContext());
        }

        /// <summary>
        /// Writes the three child collections as lists of dictionaries, leaving out each one that
        /// is null or empty.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolidEntities entities)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (entities == null)
                return dict;

            if (entities.Faces != null && entities.Faces.Count > 0)
            {
                var faces = new List<PropertyObject>();
                foreach (var item in entities.Faces)
                {
                    faces.Add(new PropertyObject(PropertyObjectType.Dictionary, item.ToDictionary()));
                }

                dict.Add("Faces", new PropertyObject(PropertyObjectType.List, faces));
            }

            if (entities.CompontInstances != null && entities.CompontInstances.Count > 0)
            {
                var instances = new List<PropertyObject>();
                foreach (var item in entities.CompontInstances)
                {
                    instances.Add(new PropertyObject(PropertyObjectType.Dictionary, item.ToDictionary()));
                }

                dict.Add("CompontInstances", new PropertyObject(PropertyObjectType.List, instances));
            }

            if (entities.Groups != null && entities.Groups.Count > 0)
            {
                var groups = new List<PropertyObject>();
                foreach (var item in entities.Groups)
                {
                    groups.Add(new PropertyObject(PropertyObjectType.Dictionary, item.ToDictionary()));
                }

                dict.Add("Groups", new PropertyObject(PropertyObjectType.List, groups));
            }

            return dict;
        }

        /// <summary>
        /// Reads entities with a fresh context; as with the other standalone readers, references
        /// keep their ids but are not linked to objects.
        /// </summary>
        public static SUSolidEntities FromDictionary(this SUSolidEntities entities, Dictionary<string, PropertyObject> dict)
        {
            return ReadSUSolidEntities(entities ?? new SUSolidEntities(), dict, new SUSolidSerializationContext());
        }

        /// <summary>
        /// Writes a whole solid. NormalizeSUSolidReferences runs first, so every material, tag and
        /// definition reached from the entity tree gets an id and appears once in the top-level
        /// lists. After that, faces, instances and groups can be written with ids alone. This call
        /// therefore modifies the solid it writes.
        /// </summary>
        public static Dictionary<string, PropertyObject> ToDictionary(this SUSolid3d suSolid)
        {
            var dict = new Dictionary<string, PropertyObject>();
            if (suSolid == null)
                return dict;

            NormalizeSUSolidReferences(suSolid);

            dict.Add("SolidType", "SUSolid3d");
            // A null SuVersion is written as the same fixed default string that the reader falls
            // back to for a blank version.
            dict.Add("SuVersion", suSolid.SuVersion ?? "2022.0.0");

            if (suSolid.RootEntities != null)
            {
                dict.Add("RootEntities", suSolid.RootEntities.ToDictionary());
            }

            if (suSolid.ComponentDefinitions != null && suSolid.ComponentDefinitions.Count > 0)
            {
                // The shared lists go through CreateDictionaryListProperty, which skips null
                // items.
                dict.Add("ComponentDefinitions", CreateDictionaryListProperty(suSolid.ComponentDefinitions, item => item.ToDictionary()));
            }

            if (suSolid.Materials != null && suSolid.Materials.Count > 0)
            {
                dict.Add("Materials", CreateDictionaryListProperty(suSolid.Materials, item => item.ToDictionary()));
            }

            if (suSolid.Tags != null && suSolid.Tags.Count > 0)
            {
                dict.Add("Tags", CreateDictionaryListProperty(suSolid.Tags, item => item.ToDictionary()));
            }

            if (suSolid.Geometry != null)
            {
                dict.Add("Geometry", suSolid.Geometry.ToDictionary());
            }
            if (suSolid.Edge != null)
            {
                dict.Add("Edge", suSolid.Edge.ToDictionary());
            }
            if (suSolid.Curve != null)
            {
                dict.Add("Curve", suSolid.Curve.ToDictionary());
            }
            if (suSolid.Origin != null)
            {
                dict.Add("Origin", suSolid.Origin);
            }
            if (!string.IsNullOrEmpty(suSolid.Name))
            {
                dict.Add("Name", suSolid.Name);
            }

            return dict;
        }

        /// <summary>
        /// Rebuilds a solid from a dictionary. The top-level lists and RootEntities are first
        /// replaced with empty ones, and the context is bound to this solid, so each registration
        /// appends to those lists. Definitions are read first, then materials and tags, then the
        /// entity tree and the geometry buffers. A final normalization links what the earlier steps
        /// could not.
        /// </summary>
        public static SUSolid3d FromDictionary(this SUSolid3d suSolid, Dictionary<string, PropertyObject> dict)
        {
            if (suSolid == null)
                suSolid = new SUSolid3d();
            if (dict == null)
                return suSolid;

            suSolid.ComponentDefinitions = new List<SUSolidComponentDef>();
            suSolid.Materials = new List<SUSolidMaterial>();
            suSolid.Tags = new List<SUSolidTag>();
            suSolid.RootEntities = new SUSolidEntities();

            // Every read below shares this one context, so an id met in one place resolves to the
            // same object everywhere later in the pass.
            var context = new SUSolidSerializationContext(suSolid);
            suSolid.SuVersion = dict.GetString("SuVersion");
            if (string.IsNullOrWhiteSpace(suSolid.SuVersion))
                suSolid.SuVersion = "2022.0.0";

            if (dict.TryGetValue("ComponentDefinitions", out PropertyObject compDefsPro))
            {
                var compDefsList = compDefsPro.Value as List<PropertyObject>;
                if (compDefsList != null)
                {
                    foreach (var item in compDefsList)
                    {
                        var compDefDict = item.Value as Dictionary<string, PropertyObject>;
                        if (compDefDict != null)
                        {
                            // Each definition registers itself as it is read. Materials are not
                            // registered yet, so material references inside definition entities
                            // stay null here, and so do instances pointing at a definition later
                            // in the list. The closing normalization resolves both from their ids.
                            ReadSUSolidComponentDef(new SUSolidComponentDef(), compDefDict, context);
                        }
                    }
                }
            }

            if (dict.TryGetValue("Materials", out PropertyObject materialsPro))
            {
                var materialsList = materialsPro.Value as List<PropertyObject>;
                if (materialsList != null)
                {
                    foreach (var item in materialsList)
                    {
                        var materialDict = item.Value as Dictionary<string, PropertyObject>;
                        if (materialDict != null)
                        {
                            // FromDictionary gives the material an id before RegisterMaterial
                            // runs. If two entries share an id, the first one read is kept and the
                            // later ones are dropped.
                            RegisterMaterial(new SUSolidMaterial().FromDictionary(materialDict), context);
                        }
                    }
                }
            }

            if (dict.TryGetValue("Tags", out PropertyObject tagsPro))
            {
                var tagsList = tagsPro.Value as List<PropertyObject>;
                if (tagsList != null)
                {
                    foreach (var item in tagsList)
                    {
                        var tagDict = item.Value as Dictionary<string, PropertyObject>;
                        if (tagDict != null)
                        {
                            RegisterTag(new SUSolidTag().FromDictionary(tagDict), context);
                        }
                    }
                }
            }

            Dictionary<string, PropertyObject> rootEntitiesDict = null;
            if (dict.TryGetValue("RootEntities", out PropertyObject rootEntitiesPro))
            {
                rootEntitiesDict = rootEntitiesPro.Value as Dictionary<string, PropertyObject>;
            }

            if (rootEntitiesDict != null)
            {
                // The root tree is read after definitions, materials and tags, so its references
                // resolve directly through the context as they are read.
                suSolid.RootEntities = ReadSUSolidEntities(new SUSolidEntities(), rootEntitiesDict, context);
            }

            if (dict.TryGetValue("Geometry", out PropertyObject geometryPro))
            {
                var geometryDict = geometryPro.Value as Dictionary<string, PropertyObject>;
                if (geometryDict != null)
                {
                    suSolid.Geometry = new GeometryData().FromDictionary(geometryDict);
                }
            }

            if (dict.TryGetValue("Edge", out PropertyObject edgePro))
            {
                var edgeDict = edgePro.Value as Dictionary<string, PropertyObject>;
                if (edgeDict != null)
                {
                    suSolid.Edge = new GeometryData().FromDictionary(edgeDict);
                }
            }

            if (dict.TryGetValue("Curve", out PropertyObject curvePro))
            {
                var curveDict = curvePro.Value as Dictionary<string, PropertyObject>;
                if (curveDict != null)
                {
                    suSolid.Curve = new GeometryData().FromDictionary(curveDict);
                }
            }

            if (dict.TryGetValue("Origin", out PropertyObject originPro))
            {
                // Origin is not assigned; the stored vector is passed to Copy on the solid's
                // existing Origin object, which therefore must not be null.
                var origin = dict.GetVector3("Origin");
                suSolid.Origin.Copy(origin);
            }
            suSolid.Name = dict.GetString("Name");

            // This normalization resolves references left null above, such as materials used
            // inside definitions or instances of a definition read later, and gives ids to
            // anything still lacking one.
            NormalizeSUSolidReferences(suSolid);
            return suSolid;
        }

        /// <summary>
        /// Turns a collection into a List-typed PropertyObject of dictionaries, skipping null
        /// items; a null collection gives an empty list rather than a missing value.
        /// </summary>
        private static PropertyObject CreateDictionaryListProperty<T>(IEnumerable<T> items, Func<T, Dictionary<string, PropertyObject>> serializer)
        {
            var list = new List<PropertyObject>();
            if (items != null)
            {
                foreach (var item in items)
                {
                    if (item != null)
                    {
                        list.Add(new PropertyObject(PropertyObjectType.Dictionary, serializer(item)));
                    }
                }
            }

            return new PropertyObject(PropertyObjectType.List, list);
        }

        /// <summary>
        /// Face reader shared by the standalone and solid paths. The context may be null, in which
        /// case material lookups return null and only the ids survive. The surface is rebuilt with
        /// CreatePlanarSurface3d, so only planar surfaces are read back.
        /// </summary>
        private static SUSolidFace ReadSUSolidFace(SUSolidFace face, Dictionary<string, PropertyObject> dict, SUSolidSerializationContext context)
        {
            if (dict == null)
                return face;

            if (dict.TryGetValue("Face", out PropertyObject facePro))
            {
                var surfaceDict = facePro.Value as Dictionary<string, PropertyObject>;
                if (surfaceDict != null)
                {
                    face.Face = JsonUtils.CreatePlanarSurface3d(surfaceDict);
                }
            }

            face.FrontMaterialId = dict.GetString("FrontMaterialId");
            face.BackMaterialId = dict.GetString("BackMaterialId");
            face.TagId = dict.GetString("TagId");
            // Materials are only looked up here, never registered, so a face can link only to a
            // material already in the context.
            face.FrontMaterial = ResolveMaterial(context, face.FrontMaterialId);
            face.BackMaterial = ResolveMaterial(context, face.BackMaterialId);

            if (dict.TryGetValue("FrontTextureMapping", out PropertyObject frontMapPro))
            {
                face.FrontTextureMapping = new SUSolidTextureMapping().FromDictionary(frontMapPro.Value as Dictionary<string, PropertyObject>);
            }

            if (dict.TryGetValue("BackTextureMapping", out PropertyObject backMapPro))
            {
                face.BackTextureMapping = new SUSolidTextureMapping().FromDictionary(backMapPro.Value as Dictionary<string, PropertyObject>);
            }

            return face;
        }

        /// <summary>
        /// Reads a definition's own fields, guarantees it an id, and registers it before its
        /// entities are read, so instances inside those entities can resolve the definition being
        /// read. If the id is already registered, the merge happens on the existing object, but
        /// this method keeps filling and returns the object it was given.
        /// </summary>
        private static SUSolidComponentDef ReadSUSolidComponentDef(SUSolidComponentDef compDef, Dictionary<string, PropertyObject> dict, SUSolidSerializationContext context)
        {
            if (dict == null)
                return compDef;

            compDef.Id = dict.GetString("Id");
            compDef.Name = dict.GetString("Name");
            compDef.Description = dict.GetString("Description");
            EnsureComponentDefId(compDef);
            RegisterComponentDefinition(compDef, context);

            if (dict.TryGetValue("Entities", out PropertyObject entitiesPro))
            {
                var entitiesDict = entitiesPro.Value as Dictionary<string, PropertyObject>;
                if (entitiesDict != null)
                {
                    compDef.Entities = ReadSUSolidEntities(compDef.Entities ?? new SUSolidEntities(), entitiesDict, context);
                }
            }
            else
            {
                // Without an Entities key the definition still ends up with an entity set rather
                // than null.
                compDef.Entities ??= new SUSolidEntities();
            }

            return compDef;
        }

        /// <summary>
        /// Reads an instance's references and looks them up in the context; an id that is not
        /// registered yet leaves ComponentDef or Material null.
        /// </summary>
        private static SUSolidCompontInstance ReadSUSolidComponentInstance(SUSolidCompontInstance instance, Dictionary<string, PropertyObject> dict, SUSolidSerializationContext context)
        {
            if (dict == null)
                return instance;

            instance.ComponentDefId = dict.GetString("ComponentDefId");
            instance.ComponentDef = ResolveComponentDefinition(context, instance.ComponentDefId);
            instance.TagId = dict.GetString("TagId");
            // A missing Transform becomes a new Matrix4, so an instance never comes out of here
            // with a null transform.
            instance.Transform = dict.TryGetValue("Transform", out PropertyObject trsPro) ? dict.GetMatrix4("Transform") : new Matrix4();
            instance.MaterialId = dict.GetString("MaterialId");
            instance.Material = ResolveMaterial(context, instance.MaterialId);

            return instance;
        }

        /// <summary>
        /// Handles references like the instance reader, plus the group's inline entities, which are
        /// read recursively with the same context so nested groups share its maps.
        /// </summary>
        private static SUSolidGrop ReadSUSolidGroup(SUSolidGrop group, Dictionary<string, PropertyObject> dict, SUSolidSerializationContext context)
        {
            if (dict == null)
                return group;

            group.TagId = dict.GetString("TagId");
            group.Transform = dict.TryGetValue("Transform", out PropertyObject trsPro) ? dict.GetMatrix4("Transform") : new Matrix4();
            group.MaterialId = dict.GetString("MaterialId");
            group.Material = ResolveMaterial(context, group.MaterialId);

            if (dict.TryGetValue("Entities", out PropertyObject entitiesPro))
            {
                var entitiesDict = entitiesPro.Value as Dictionary<string, PropertyObject>;
                if (entitiesDict != null)
                {
                    group.Entities = ReadSUSolidEntities(group.Entities ?? new SUSolidEntities(), entitiesDict, context);
                }
            }
            else
            {
                group.Entities ??= new SUSolidEntities();
            }

            return group;
        }

        /// <summary>
        /// Reads the three child collections. The lists are always replaced with new empty ones
        /// first, even when the dictionary is null, so no old children survive a read. Items whose
        /// Value is not a dictionary are skipped.
        /// </summary>
        private static SUSolidEntities ReadSUSolidEntities(SUSolidEntities entities, Dictionary<string, PropertyObject> dict, SUSolidSerializationContext context)
        {
            entities.Faces = new List<SUSolidFace>();
            entities.CompontInstances = new List<SUSolidCompontInstance>();
            entities.Groups = new List<SUSolidGrop>();

            if (dict == null)
                return entities;

            if (dict.TryGetValue("Faces", out PropertyObject facesPro))
            {
                var faces = facesPro.Value as List<PropertyObject>;
                if (faces != null)
                {
                    foreach (var item in faces)
                    {
                        var faceDict = item.Value as Dictionary<string, PropertyObject>;
                        if (faceDict != null)
                        {
                            entities.Faces.Add(ReadSUSolidFace(new SUSolidFace(), faceDict, context));
                        }
                    }
                }
            }

            if (dict.TryGetValue("CompontInstances", out PropertyObject instancesPro))
            {
                var instances = instancesPro.Value as List<PropertyObject>;
                if (instances != null)
                {
                    foreach (var item in instances)
                    {
                        var insDict = item.Value as Dictionary<string, PropertyObject>;
                        if (insDict != null)
                        {
                            entities.CompontInstances.Add(ReadSUSolidComponentInstance(new SUSolidCompontInstance(), insDict, context));
                        }
                    }
                }
            }

            if (dict.TryGetValue("Groups", out PropertyObject subGroupsPro))
            {
                var subGroups = subGroupsPro.Value as List<PropertyObject>;
                if (subGroups != null)
                {
                    foreach (var item in subGroups)
                    {
                        var subGroupDict = item.Value as Dictionary<string, PropertyObject>;
                        if (subGroupDict != null)
                        {
                            entities.Groups.Add(ReadSUSolidGroup(new SUSolidGrop(), subGroupDict, context));
                        }
                    }
                }
            }

            return entities;
        }

        /// <summary>
        /// Makes a solid's references consistent. It fills null collections and registers the
        /// existing definitions, materials and tags in a new context keyed by id. It then walks the
        /// root entity tree and every definition's entities, registering or resolving each
        /// referenced object. Finally the three top-level lists are rebuilt from the context maps,
        /// so id duplicates vanish and objects found only through references are added.
        /// </summary>
        private static void NormalizeSUSolidReferences(SUSolid3d suSolid)
        {
            if (suSolid == null)
                return;

            suSolid.RootEntities ??= new SUSolidEntities();
            suSolid.ComponentDefinitions ??= new List<SUSolidComponentDef>();
            suSolid.Materials ??= new List<SUSolidMaterial>();
            suSolid.Tags ??= new List<SUSolidTag>();

            var context = new SUSolidSerializationContext(suSolid);
            foreach (var compDef in suSolid.ComponentDefinitions)
            {
                RegisterComponentDefinition(compDef, context);
            }

            foreach (var material in suSolid.Materials)
            {
                RegisterMaterial(material, context);
            }

            foreach (var tag in suSolid.Tags)
            {
                RegisterTag(tag, context);
            }

            NormalizeSUSolidEntities(suSolid.RootEntities, context);

            // Walking one definition's entities can register more definitions found on its
            // instances, so the loop repeats until a pass finds no unprocessed id. processedDefIds
            // ensures each definition is walked once, so mutual references cannot loop forever.
            // Example: a root instance uses A, and A holds an instance of B. Pass one walks A and
            // registers B, pass two walks B, and pass three changes nothing and ends.
            var processedDefIds = new HashSet<string>(StringComparer.Ordinal);
            bool changed;
            do
            {
                changed = false;
                // The ToList snapshot is needed because walking entities can add to
                // ComponentDefsById, and changing a Dictionary while enumerating it throws.
                foreach (var compDef in context.ComponentDefsById.Values.ToList())
                {
                    string compDefId = EnsureComponentDefId(compDef);
                    if (processedDefIds.Add(compDefId))
                    {
                        NormalizeSUSolidEntities(compDef.Entities, context);
                        changed = true;
                    }
                }
            }
            while (changed);

            // The lists are replaced by the map contents, so each id appears once, represented by
            // the first object registered under it.
            suSolid.ComponentDefinitions = context.ComponentDefsById.Values.ToList();
            suSolid.Materials = context.MaterialsById.Values.ToList();
            suSolid.Tags = context.TagsById.Values.ToList();
        }

        /// <summary>
        /// Walks one entity set with a shared context. For each face, instance and group, an object
        /// it holds is registered, which may swap it for an existing object with the same id, and a
        /// missing object is looked up from its id. Nested groups are walked recursively.
        /// Definitions reached through instances are only registered here; their entities are
        /// walked by the caller's loop.
        /// </summary>
        private static void NormalizeSUSolidEntities(SUSolidEntities entities, SUSolidSerializationContext context)
        {
            if (entities == null)
                return;

            entities.Faces ??= new List<SUSolidFace>();
            entities.CompontInstances ??= new List<SUSolidCompontInstance>();
            entities.Groups ??= new List<SUSolidGrop>();

            foreach (var face in entities.Faces)
            {
                if (face == null)
                    continue;

                if (string.IsNullOrWhiteSpace(face.FrontMaterialId) && face.FrontMaterial != null)
                {
                    face.FrontMaterialId = EnsureMaterialId(face.FrontMaterial);
                }
                // When both an object and an id are present, the object wins: after registration
                // the id is overwritten with the registered material's Id, which may belong to
                // another object with the same id.
                if (face.FrontMaterial != null)
                {
                    face.FrontMaterial = RegisterMaterial(face.FrontMaterial, context);
                    face.FrontMaterialId = face.FrontMaterial?.Id ?? face.FrontMaterialId;
                }
                else
                {
                    face.FrontMaterial = ResolveMaterial(context, face.FrontMaterialId);
                }

                if (string.IsNullOrWhiteSpace(face.BackMaterialId) && face.BackMaterial != null)
                {
                    face.BackMaterialId = EnsureMaterialId(face.BackMaterial);
                }
                if (face.BackMaterial != null)
                {
                    face.BackMaterial = RegisterMaterial(face.BackMaterial, context);
                    face.BackMaterialId = face.BackMaterial?.Id ?? face.BackMaterialId;
                }
                else
                {
                    face.BackMaterial = ResolveMaterial(context, face.BackMaterialId);
                }

                // Texture mappings are handled after the face's materials so each can fall back to
                // the material on its own side.
                if (face.FrontTextureMapping != null)
                {
                    face.FrontTextureMapping.MaterialId = NormalizeTextureMappingMaterial(face.FrontTextureMapping, face.FrontMaterial, context);
                }

                if (face.BackTextureMapping != null)
                {
                    face.BackTextureMapping.MaterialId = NormalizeTextureMappingMaterial(face.BackTextureMapping, face.BackMaterial, context);
                }
            }

            foreach (var instance in entities.CompontInstances)
            {
                if (instance == null)
                    continue;

                // Null transforms are replaced with new Matrix4 values, the same value the readers
                // use for a missing Transform.
                instance.Transform ??= new Matrix4();
                if (instance.ComponentDef != null)
                {
                    // Registering may return an existing definition with the same id; the instance
                    // then points at that shared object and takes its id from it.
                    instance.ComponentDef = RegisterComponentDefinition(instance.ComponentDef, context);
                    instance.ComponentDefId = instance.ComponentDef?.Id ?? instance.ComponentDefId;
                }
                else if (!string.IsNullOrWhiteSpace(instance.ComponentDefId))
                {
                    instance.ComponentDef = ResolveComponentDefinition(context, instance.ComponentDefId);
                }

                if (string.IsNullOrWhiteSpace(instance.MaterialId) && instance.Material != null)
                {
                    instance.MaterialId = EnsureMaterialId(instance.Material);
                }
                if (instance.Material != null)
                {
                    instance.Material = RegisterMaterial(instance.Material, context);
                    instance.MaterialId = instance.Material?.Id ?? instance.MaterialId;
                }
                else
                {
                    instance.Material = ResolveMaterial(context, instance.MaterialId);
                }
            }

            foreach (var group in entities.Groups)
            {
                if (group == null)
                    continue;

                group.Transform ??= new Matrix4();
                group.Entities ??= new SUSolidEntities();

                if (string.IsNullOrWhiteSpace(group.MaterialId) && group.Material != null)
                {
                    group.MaterialId = EnsureMaterialId(group.Material);
                }
                if (group.Material != null)
                {
                    group.Material = RegisterMaterial(group.Material, context);
                    group.MaterialId = group.Material?.Id ?? group.MaterialId;
                }
                else
                {
                    group.Material = ResolveMaterial(context, group.MaterialId);
                }

                // Recurses into nested groups. Group entities are inline and have no ids, so they
                // are never shared and need no processed set.
                NormalizeSUSolidEntities(group.Entities, context);
            }
        }

        /// <summary>
        /// Adds a definition to the context under its id, generating the id if needed, and returns
        /// the object callers should reference. With a null context it only ensures the id.
        /// </summary>
        private static SUSolidComponentDef RegisterComponentDefinition(SUSolidComponentDef compDef, SUSolidSerializationContext context)
        {
            if (compDef == null)
                return null;

            string compDefId = EnsureComponentDefId(compDef);
            if (context == null)
                return compDef;

            // On a duplicate id the first registered object stays canonical. It borrows a Name or
            // Description from the newcomer only when its own is blank, and the newcomer's
            // Entities only when its own are null. For example, a blank-named existing definition
            // takes the name of a later copy.
            if (context.ComponentDefsById.TryGetValue(compDefId, out var existingDef))
            {
                if (string.IsNullOrWhiteSpace(existingDef.Name) && !string.IsNullOrWhiteSpace(compDef.Name))
                {
                    existingDef.Name = compDef.Name;
                }
                if (string.IsNullOrWhiteSpace(existingDef.Description) && !string.IsNullOrWhiteSpace(compDef.Description))
                {
                    existingDef.Description = compDef.Description;
                }
                existingDef.Entities ??= compDef.Entities ?? new SUSolidEntities();
                return existingDef;
            }

            context.ComponentDefsById[compDefId] = compDef;
            // When the context is bound to a solid, the definition is also appended to that
            // solid's list unless an entry with the same id is already there, keeping list and map
            // in step during reading.
            if (context.Solid != null && !context.Solid.ComponentDefinitions.Any(item => string.Equals(item.Id, compDefId, StringComparison.Ordinal)))
            {
                context.Solid.ComponentDefinitions.Add(compDef);
            }

            return compDef;
        }

        /// <summary>
        /// Looks a definition up by id; a null context, a blank id or an unknown id gives null
        /// rather than an exception.
        /// </summary>
        private static SUSolidComponentDef ResolveComponentDefinition(SUSolidSerializationContext context, string compDefId)
        {
            if (context == null)
                return null;

            if (!string.IsNullOrWhiteSpace(compDefId) && context.ComponentDefsById.TryGetValue(compDefId, out var definition))
            {
                return definition;
            }

            return null;
        }

        /// <summary>
        /// Follows RegisterComponentDefinition, except that a duplicate id returns the existing
        /// material without copying any field from the newcomer.
        /// </summary>
        private static SUSolidMaterial RegisterMaterial(SUSolidMaterial material, SUSolidSerializationContext context)
        {
            if (material == null)
                return null;

            string materialId = EnsureMaterialId(material);
            if (context == null)
                return material;

            if (context.MaterialsById.TryGetValue(materialId, out var existingMaterial))
            {
                return existingMaterial;
            }

            context.MaterialsById[materialId] = material;
            if (context.Solid != null && !context.Solid.Materials.Any(item => string.Equals(item.Id, materialId, StringComparison.Ordinal)))
            {
                context.Solid.Materials.Add(material);
            }

            return material;
        }

        /// <summary>
        /// Looks up a material by id; a blank id or a null context returns null at once, and
        /// TryGetValue leaves null for an unknown id.
        /// </summary>
        private static SUSolidMaterial ResolveMaterial(SUSolidSerializationContext context, string materialId)
        {
            if (context == null || string.IsNullOrWhiteSpace(materialId))
                return null;

            context.MaterialsById.TryGetValue(materialId, out var material);
            return material;
        }

        /// <summary>
        /// Tag registration follows the material rule: the first tag per id wins, no fields are
        /// merged, and a bound solid's Tags list gains the tag. Tags are never looked up; faces,
        /// instances and groups keep them as plain TagId strings.
        /// </summary>
        private static SUSolidTag RegisterTag(SUSolidTag tag, SUSolidSerializationContext context)
        {
            if (tag == null)
                return null;

            string tagId = EnsureTagId(tag);
            if (context == null)
                return tag;

            if (context.TagsById.TryGetValue(tagId, out var existingTag))
            {
                return existingTag;
            }

            context.TagsById[tagId] = tag;
            if (context.Solid != null && !context.Solid.Tags.Any(item => string.Equals(item.Id, tagId, StringComparison.Ordinal)))
            {
                context.Solid.Tags.Add(tag);
            }

            return tag;
        }

        /// <summary>
        /// Chooses the material id for a texture mapping. A blank MaterialId falls back to the id
        /// of the material on the same face side. A set id is looked up first, with that side's
        /// material used only if the lookup fails, and the result is registered. Example: a mapping
        /// with no id on a face whose front material has id m1 ends with MaterialId m1.
        /// </summary>
        private static string NormalizeTextureMappingMaterial(SUSolidTextureMapping mapping, SUSolidMaterial fallbackMaterial, SUSolidSerializationContext context)
        {
            if (mapping == null)
                return null;

            if (string.IsNullOrWhiteSpace(mapping.MaterialId) && fallbackMaterial != null)
            {
                mapping.MaterialId = EnsureMaterialId(fallbackMaterial);
            }

            if (!string.IsNullOrWhiteSpace(mapping.MaterialId))
            {
                var material = ResolveMaterial(context, mapping.MaterialId) ?? fallbackMaterial;
                if (material != null)
                {
                    material = RegisterMaterial(material, context);
                    mapping.MaterialId = material?.Id ?? mapping.MaterialId;
                }
            }

            return mapping.MaterialId;
        }

        /// <summary>
        /// Assigns a new id when the current one is null, empty or whitespace, formatting a Guid
        /// with "N" as 32 hex digits without hyphens, then returns the id. EnsureMaterialId and
        /// EnsureTagId below follow the same rule.
        /// </summary>
        private static string EnsureComponentDefId(SUSolidComponentDef compDef)
        {
            if (compDef == null)
                return null;

            if (string.IsNullOrWhiteSpace(compDef.Id))
            {
                compDef.Id = Guid.NewGuid().ToString("N");
            }

            return compDef.Id;
        }

        private static string EnsureMaterialId(SUSolidMaterial material)
        {
            if (material == null)
                return null;

            if (string.IsNullOrWhiteSpace(material.Id))
            {
                material.Id = Guid.NewGuid().ToString("N");
            }

            return material.Id;
        }

        private static string EnsureTagId(SUSolidTag tag)
        {
            if (tag == null)
                return null;

            if (string.IsNullOrWhiteSpace(tag.Id))
            {
                tag.Id = Guid.NewGuid().ToString("N");
            }

            return tag.Id;
        }

        /// <summary>
        /// Lookup state for one read or normalization pass. The three maps compare ids ordinally,
        /// so matching is case-sensitive and character by character. Solid, when set, is the object
        /// whose top-level lists the Register methods also append to.
        /// </summary>
        private sealed class SUSolidSerializationContext
        {
            /// <summary>
            /// Solid defaults to null for the standalone readers, so registrations there touch only
            /// the maps.
            /// </summary>
            public SUSolidSerializationContext(SUSolid3d solid = null)
            {
                Solid = solid;
            }

            public SUSolid3d Solid { get; }
            public Dictionary<string, SUSolidComponentDef> ComponentDefsById { get; } = new Dictionary<string, SUSolidComponentDef>(StringComparer.Ordinal);
            public Dictionary<string, SUSolidMaterial> MaterialsById { get; } = new Dictionary<string, SUSolidMaterial>(StringComparer.Ordinal);
            public Dictionary<string, SUSolidTag> TagsById { get; } = new Dictionary<string, SUSolidTag>(StringComparer.Ordinal);
        }
    }
}
