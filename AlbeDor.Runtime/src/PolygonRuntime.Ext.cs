/*
 * Stores and reads per-polygon metadata in the string-keyed Ext dictionary of a Polygon, with
 * typed get/set pairs for flags, tags, category, major code, material and a string parameter set.
 * Most boolean flags are written only as true and read back with ContainsKey plus a bool cast, so
 * an absent key reads as false. Several getters first take an explicitly stored value and, when it
 * is empty, derive one from the Mesh stored under "mesh" and that mesh's model element and
 * component. The same Ext data is carried across by CopyTo and Clone. Area is computed from a
 * ShapeObject that is cached on the polygon, and the area value itself is cached on the shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.MathLib;
using ThreeJs4Net;
namespace AlbeDor.Runtime;

//专业扩展
public static class PolygonRuntimeExt
{
    /// <summary>
    /// Goes through the Mesh stored under "mesh", returning null when none is attached and
    /// otherwise delegating to the mesh's own element lookup.
    /// </summary>
    public static ModelNode GetExtAlbElement(this Polygon poly)
    {
        var mesh = poly.GetExtMesh();
        if (mesh == null) return null;
        return mesh.GetExtAlbElement();
    }

    public static Mesh GetExtMesh(this Polygon poly)
    {
        // The as cast turns any stored value that is not a Mesh into null.
        return poly.Ext["mesh"] as Mesh;
    }
    public static void SetExtMesh(this Polygon poly, Mesh mesh)
    {
        poly.Ext["mesh"] = mesh;
    }

    /// <summary>
    /// One degree expressed in radians (π/180 ≈ 0.01745), used as the default slack in IsBack.
    /// </summary>
    const double BackEps = 1 * Math.PI / 180;
    /// <summary>
    /// Treats the polygon as facing away when the angle between cdir and the plane normal is at
    /// most 90 degrees plus backEps. With the default, an angle of 90.5° counts as back and 91.5°
    /// does not. A polygon without a plane is never back, while a NaN angle counts as back.
    /// </summary>
    public static bool IsBack(this Polygon poly, Vector3 cdir, double backEps = BackEps)
    {
        if (poly.Plane == null) return false;
        var a = cdir.AngleTo(poly.Plane.Normal);
        if (double.IsNaN(a)) return true;
        return a <= Math.PI / 2 + backEps;
    }




    /// <summary>
    /// Alias of SetExtMesh, so both names write the single "mesh" entry.
    /// </summary>
    public static void SetMesh(this Polygon polygon, Mesh mesh)
    {
        polygon.SetExtMesh(mesh);
    }

    public static Mesh GetMesh(this Polygon polygon)
    {
        return polygon.GetExtMesh();
    }

    /// <summary>
    /// An explicitly set material name wins. Otherwise the component's 2D solid material is looked
    /// up by the mesh's name, and the fixed fallback literal is returned when no such material
    /// exists. This fallback path needs both a mesh and an element to be attached.
    /// </summary>
    public static string GetMaterialName(this Polygon polygon)
    {
        var mat = polygon.GetExtMaterial(out _);
        if (!string.IsNullOrEmpty(mat))
        {
            return mat;
        }
        var mesh = polygon.GetMesh();
        var compo = polygon.GetExtAlbElement().Component;
        var mat2d = compo.GetSolidMaterial2d(mesh.name);
        return mat2d?.MaterialName ?? "砌体墙";
    }

    /// <summary>
    /// Follows the same order as GetMaterialName but returns an id. With no 2D solid material, it
    /// takes the Uuid of the first registered material whose name contains the fallback text.
    /// </summary>
    public static string GetMaterial2dId(this Polygon polygon)
    {
        var mat = polygon.GetExtMaterial(out var matId);
        if (!string.IsNullOrEmpty(mat))
        {
            return matId;
        }
        var mesh = polygon.GetMesh();
        var compo = polygon.GetExtAlbElement().Component;
        var mat2d = compo.GetSolidMaterial2d(mesh.name);
        var id = mat2d?.Uuid;
        if (id == null)
        {
            id = MaterialInfo2dManager.MaterialInfo2Ds.FirstOrDefault(m => m.MaterialName.Contains("砌体墙")).Uuid;
        }
        return id;
    }

    public static void SetExtCategory(this Polygon polygon, string category)
    {
        polygon.Ext["category"] = category;
    }
    /// <summary>
    /// An absent key yields string.Empty, which GetCategory treats as the signal to derive the
    /// category instead.
    /// </summary>
    public static string GetExtCategory(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("category"))
            return polygon.Ext["category"].ToString();
        return string.Empty;
    }

    /// <summary>
    /// An explicit category wins. Otherwise the result is the category name of the element's
    /// component definition. It is null when the document object is not an IComponentInstance or
    /// has no definition.
    /// </summary>
    public static string GetCategory(this Polygon polygon)
    {
        var cat = polygon.GetExtCategory();
        if (cat != string.Empty)
        {
            return cat;
        }
        var ele = polygon.GetExtAlbElement();
        var compo = ele.DocObj as IComponentInstance;
        return compo?.Definition?.CategoryName;
    }

    public static void SetExtMajorCode(this Polygon polygon, string major)
    {
        polygon.Ext["majorCode"] = major;
    }
    public static string GetExtMajorCode(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("majorCode"))
            return polygon.Ext["majorCode"].ToString();
        return string.Empty;
    }

    /// <summary>
    /// Material names that make GetMajorCode report "PC". They are matched by exact string
    /// equality, so spacing inside an entry must match the material name exactly: "PC - 楼梯" and
    /// "PC-楼梯" are different strings.
    /// </summary>
    static readonly string[] pcMats = { "PC-剪力墙", "PC-填充墙", "PC-叠合板", "PC - 凸窗", "PC - 楼梯", "预制板", "叠合板线盒", "预制柱", "预制梁", "构造柱",
        "墙线盒", "预制外墙", "预制凸窗", "预制内墙", "预制阳台", "预制空调板", "预制楼梯", "PC - 保温", "预制内隔墙" };

    /// <summary>
    /// Checks three sources in order: an explicit major code, then "PC" for any material name
    /// listed in pcMats, then the component definition's Major. GetMaterialName may itself fall
    /// back to the component lookup.
    /// </summary>
    public static string GetMajorCode(this Polygon polygon)
    {
        var major = polygon.GetExtMajorCode();
        if (major != string.Empty)
        {
            return major;
        }
        var mat = polygon.GetMaterialName();
        if (pcMats.Contains(mat))
            return "PC";
        var ele = polygon.GetExtAlbElement();
        var compo = ele.DocObj as IComponentInstance;
        return compo.Definition.Major;
    }

    public static void SetExtUseType(this Polygon polygon, string usetype)
    {
        polygon.Ext["usetype"] = usetype;
    }
    public static string GetExtUseType(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("usetype"))
            return polygon.Ext["usetype"].ToString();
        return string.Empty;
    }
    /// <summary>
    /// Returns the stored use type or string.Empty; no value is derived.
    /// </summary>
    public static string GetUseType(this Polygon polygon)
    {
        var uet = polygon.GetExtUseType();
        if (uet != string.Empty)
        {
            return uet;
        }
        return string.Empty;
    }
    // 洞口分隔板盖洞（内墙上的风道等预开洞）
    public static void SetIsCovered(this Polygon polygon, bool isCovered)
    {
        polygon.Ext["isCovered"] = isCovered;
    }
    /// <summary>
    /// An absent key reads as false. The cast expects the bool that SetIsCovered stores.
    /// </summary>
    public static bool IsCovered(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("isCovered") && (bool)polygon.Ext["isCovered"];
    }

    public static bool IsMEP(this Polygon polygon)
    {
        return false;
    }

    public static void SetIsElevation(this Polygon polygon)
    {
        polygon.Ext["isElevation"] = true;
    }

    public static bool IsElevation(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("isElevation") && (bool)polygon.Ext["isElevation"];
    }

    /// <summary>
    /// SetElevation stores a double, so this returns its ToString text, or "" when no elevation was
    /// set.
    /// </summary>
    public static string GetElevation(this Polygon polygon)
    {
        if (!polygon.Ext.ContainsKey("elevation")) return "";
        return polygon.Ext["elevation"].ToString();
    }
    public static string GetLevelName(this Polygon polygon)
    {
        if (!polygon.Ext.ContainsKey("levelName")) return "";
        return polygon.Ext["levelName"].ToString();
    }

    /// <summary>
    /// The presence of the key alone marks a grid, whatever value is stored.
    /// </summary>
    public static bool IsGrid(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("isGrid");
    }

    public static string GetGridAxles(this Polygon polygon)
    {
        if (!polygon.Ext.ContainsKey("bmdAxles")) return "";
        return polygon.Ext["bmdAxles"].ToString();
    }

    public static void SetElevation(this Polygon polygon, double elevation)
    {
        polygon.Ext["elevation"] = elevation;
    }
    public static void SetLevelName(this Polygon polygon, string levelName)
    {
        polygon.Ext["levelName"] = levelName;
    }

    public static void SetCoplaneIndex(this Polygon polygon, int coplaneIndex)
    {
        polygon.Ext["coplane"] = coplaneIndex;
    }

    /// <summary>
    /// -1 means no coplane index. SetCoplaneIndex stores a boxed int, so the unboxing cast matches
    /// it.
    /// </summary>
    public static int GetCoplaneIndex(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("coplane"))
            return (int)polygon.Ext["coplane"];
        return -1;
    }

    /// <summary>
    /// The key is removed only when present.
    /// </summary>
    public static void RemoveCoplaneIndex(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("coplane"))
            polygon.Ext.remove("coplane");
    }

    public static void SetIsComputeRoom(this Polygon polygon)
    {
        polygon.Ext["IsComputeRoom"] = true;
    }
    public static bool IsComputeRoom(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("IsComputeRoom") && (bool)polygon.Ext["IsComputeRoom"];
    }

    public static void SetIsArcFace(this Polygon polygon)
    {
        polygon.Ext["IsArcFace"] = true;
    }

    public static bool IsArcFace(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("IsArcFace") && (bool)polygon.Ext["IsArcFace"];
    }

    public static void SetFromPlaneKeys(this Polygon polygon, List<string> planeKeys)
    {
        polygon.Ext["FromPlaneKey"] = planeKeys;
    }

    public static List<string> GetFromPlaneKeys(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("FromPlaneKey"))
            return polygon.Ext["FromPlaneKey"] as List<string>;
        return null;
    }

    public static void SetIsClosed(this Polygon polygon, bool isClosed)
    {
        polygon.Ext["isClosed"] = isClosed;
    }

    /// <summary>
    /// Unlike the other flags, a missing key means closed; only an explicitly stored false makes
    /// the polygon open. GetArea relies on this and returns 0 for open polygons.
    /// </summary>
    public static bool IsClosed(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("isClosed"))
        {
            if (!(bool)polygon.Ext["isClosed"]) return false;
        }
        return true;
    }

    public static void RemoveIsClosed(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("isClosed"))
        {
            polygon.Ext.remove("isClosed");
        }
    }

    public static void SetIsCenterLine(this Polygon polygon)
    {
        polygon.Ext["isCenterLine"] = true;
    }
    public static void RemoveIsCenterLine(this Polygon polygon)
    {
        polygon.Ext.remove("isCenterLine");
    }

    public static bool IsCenterLine(this Polygon polygon)
    {
        var ext = polygon.Ext;
        return ext.ContainsKey("isCenterLine") && (bool)ext["isCenterLine"];
    }

    public static void SetIsCenterLine2(this Polygon polygon)
    {
        polygon.Ext["isCenterLine2"] = true;
    }

    public static bool IsCenterLine2(this Polygon polygon)
    {
        var ext = polygon.Ext;
        return ext.ContainsKey("isCenterLine2") && (bool)ext["isCenterLine2"];
    }

    public static void SetIsText(this Polygon polygon)
    {
        polygon.Ext["isText"] = true;
    }

    public static bool IsText(this Polygon polygon)
    {
        var ext = polygon.Ext;
        return ext.ContainsKey("isText") && (bool)ext["isText"];
    }

    public static bool IsStair(this Polygon polygon)
    {
        var ext = polygon.Ext;
        return ext.ContainsKey("isStair") && (bool)ext["isStair"];
    }

    public static bool IsEnStair(this Polygon polygon)
    {
        var ext = polygon.Ext;
        return ext.ContainsKey("isEnStair") && (bool)ext["isEnStair"];
    }

    /// <summary>
    /// Replaces any existing tag list with an empty one.
    /// </summary>
    public static void ResetMergeTag(this Polygon polygon)
    {
        polygon.Ext["MergeTag"] = new List<string>();
    }

    /// <summary>
    /// Appends to the stored list in place and keeps duplicates. A list is created on the first
    /// call.
    /// </summary>
    public static void AddMergeTag(this Polygon polygon, string tag)
    {
        if (polygon.Ext.ContainsKey("MergeTag"))
        {
            var list = polygon.Ext["MergeTag"] as List<string>;
            list.Add(tag);
        }
        else
        {
            polygon.Ext["MergeTag"] = new List<string>() { tag };
        }
    }

    /// <summary>
    /// Sorts the stored list in place before joining, so the text does not depend on the order tags
    /// were added: tags "b" then "a" give "a,b". The stored list stays sorted afterwards.
    /// </summary>
    public static string GetMergeTagStr(this Polygon polygon)
    {
        if (!polygon.Ext.ContainsKey("MergeTag"))
        {
            return "";
        }
        var list = polygon.Ext["MergeTag"] as List<string>;
        list.Sort();
        return string.Join(",", list.ToArray());
    }

    /// <summary>
    /// Accumulates a semicolon-terminated string: adding "A" and then "B" gives "A;B;".
    /// </summary>
    public static void AddSpecialDrawingMajor(this Polygon polygon, string majorCode)
    {
        if (!polygon.Ext.ContainsKey("SpecialDrawingMajors"))
        {
            polygon.Ext["SpecialDrawingMajors"] = string.Empty;
        }
        polygon.Ext["SpecialDrawingMajors"] = polygon.Ext["SpecialDrawingMajors"]?.ToString() + majorCode + ";";
    }

    /// <summary>
    /// Splits the accumulated text on ";". Returns null when no major was ever added.
    /// </summary>
    public static List<string> GetSpecialDrawingMajors(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("SpecialDrawingMajors"))
        {
            return polygon.Ext["SpecialDrawingMajors"].ToString().split(";").ToList();
        }
        return null;
    }

    public static void SetCoverEnd(this Polygon polygon)
    {
        polygon.Ext["CoverEnd"] = true;
    }

    public static bool IsCoverEnd(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("CoverEnd") && (bool)polygon.Ext["CoverEnd"];
    }

    public static void SetIsMatPoly(this Polygon polygon)
    {
        polygon.Ext["isMatPoly"] = true;
    }

    public static bool IsMatPoly(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("isMatPoly") && (bool)polygon.Ext["isMatPoly"];
    }

    public static void RemoveIsMatPoly(this Polygon polygon)
    {
        polygon.Ext.remove("isMatPoly");
    }

    public static void SetIsNotMerge(this Polygon polygon)
    {
        polygon.Ext["isNotMerge"] = true;
    }

    public static bool IsNotMerge(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("isNotMerge") && (bool)polygon.Ext["isNotMerge"];
    }

    public static void SetGroupPlaneConstant(this Polygon polygon, double constant)
    {
        polygon.Ext["groupConstant"] = constant;
    }

    /// <summary>
    /// Nullable so that an unset constant (null) stays distinct from a stored 0.
    /// </summary>
    public static double? GetGroupPlaneConstant(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("groupConstant"))
        {
            return (double)polygon.Ext["groupConstant"];
        }
        return null;
    }
    public static void SetIsNotCover(this Polygon polygon)
    {
        polygon.Ext["isNotCover"] = true;
    }

    public static bool IsNotCover(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("isNotCover") && (bool)polygon.Ext["isNotCover"];
    }

    public static void SetExtMaterial(this Polygon polygon, string matName)
    {
        polygon.Ext["matName"] = matName;
        // Throws if no registered material has exactly this name. The stored value is the material's
        // Uuid, which GetExtMaterial reads back as text.
        polygon.Ext["matId"] = MaterialInfo2dManager.MaterialInfo2Ds.First(m => m.MaterialName == matName).Uuid;
    }
    /// <summary>
    /// matId is read only when matName exists, which relies on SetExtMaterial having written both
    /// keys. Both results are string.Empty when no material was set.
    /// </summary>
    public static string GetExtMaterial(this Polygon polygon, out string matId)
    {
        matId = string.Empty;
        if (polygon.Ext.ContainsKey("matName"))
        {
            matId = polygon.Ext["matId"].ToString();
            return polygon.Ext["matName"].ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// 多洞解集的原始楼板三角
    /// </summary>
    public static Polygon SetIsOriginalTri(this Polygon polygon)
    {
        // Returns the same polygon so calls can be chained.
        polygon.Ext["isOriginalTri"] = true;
        return polygon;
    }
    public static bool IsOriginalTri(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("isOriginalTri") && (bool)polygon.Ext["isOriginalTri"];
    }
    public static Polygon RemoveIsOriginalTri(this Polygon polygon)
    {
        polygon.Ext.remove("isOriginalTri");
        return polygon;
    }

    /// <summary>
    /// Copies the source data into newPolygon, then projects the result to world space with
    /// prjPlane.
    /// </summary>
    public static Polygon CopyTo(this Polygon polygon, Polygon newPolygon, WorkPlane prjPlane)
    {
        var polygon2 = polygon.CopyTo(newPolygon);
        polygon2.projectToWorld(prjPlane);
        return polygon2;
    }

    /// <summary>
    /// Fills in and returns newPolygon itself; no new object is created.
    /// </summary>
    public static Polygon CopyTo(this Polygon polygon, Polygon newPolygon)
    {
        var polygon2 = newPolygon;
        var mesh = polygon.GetMesh();
        polygon2.Ext["mesh"] = mesh;
        // The geometry comes from the source's mesh, so the source must have a mesh attached.
        polygon2.geo = mesh.geometry;
        polygon2.Ext = polygon.Ext.clone();
        polygon2.Type = polygon.Type;
        // From is taken from GetTopFrom rather than copied from the source's From.
        polygon2.From = polygon.GetTopFrom();
        return polygon2;
    }

    /// <summary>
    /// Clones each point, each projected point and the shape into a new Polygon.
    /// </summary>
    public static Polygon Clone(this Polygon polygon)
    {
        var points = polygon.Points?.Select(p => p.Clone()).ToListEx();
        var prjPoints = polygon.PrjPoints?.Select(p => p.Clone() as Vector23D).ToListEx();
        var polygon2 = new Polygon(points, prjPoints);
        polygon2.shape = polygon.shape?.Clone();
        // Ext becomes a new dictionary with the same values. Only "ParameterSet" gets its own
        // Dictionary copy, so SetExtParameterSet on the clone leaves the original unchanged. Other
        // entries, such as the MergeTag list, remain shared references, so AddMergeTag on either
        // polygon shows on both.
        polygon2.Ext = new JsObj<object>();
        foreach (var kv in polygon.Ext)
        {
            if (kv.Key.ToString() == "ParameterSet")
            {
                var dicVal = kv.Value as Dictionary<string, string>;
                polygon2.Ext["ParameterSet"] = new Dictionary<string, string>();
                var dicVal2 = polygon2.Ext["ParameterSet"] as Dictionary<string, string>;
                foreach (var kv2 in dicVal)
                {
                    dicVal2.Add(kv2.Key, kv2.Value);
                }
                continue;
            }
            polygon2.Ext.Add(kv.Key, kv.Value);
        }
        // geo is shared with the source, not copied.
        polygon2.geo = polygon.geo;
        polygon2.Type = polygon.Type;
        polygon2.From = polygon.GetTopFrom();
        return polygon2;
    }

    /// <summary>
    /// On first use, builds a ShapeObject from PrjPoints and stores it on the polygon, so later
    /// calls reuse both the shape and its cached area.
    /// </summary>
    public static double GetArea(this Polygon polygon, bool useCache = true)
    {
        if (!polygon.IsClosed())
        {
            return 0;
        }

        var shape = polygon.shape;
        if (shape == null)
        {
            shape = new ShapeObject(polygon.PrjPoints, null);
            polygon.shape = shape;
        }
        return shape.GetArea(useCache);
    }

    /// <summary>
    /// With useCache, the first call computes the area and stores it in ExtProps["Area"], and later
    /// calls return that stored value even if the shape's points change. Passing false recomputes
    /// the area without updating the cache.
    /// </summary>
    public static double GetArea(this ShapeObject shape, bool useCache = true)
    {
        if (useCache)
        {
            if (!shape.ExtProps.ContainsKey("Area"))
            {
                var area = shape.GetAreaNoCache();
                shape.ExtProps["Area"] = area;
                return area;
            }
            else
            {
                return (double)shape.ExtProps["Area"];
            }
        }
        return shape.GetAreaNoCache();
    }

    /// <summary>
    /// Returns the outer area minus the sum of the hole areas. Each area is taken as an absolute
    /// value, so winding direction does not matter: an outer area of 100 with holes of 10 and 5
    /// gives 85.
    /// </summary>
    public static double GetAreaNoCache(this ShapeObject shape)
    {
        var area1 = System.Math.Abs(ShapeUtils.area(shape.Points.Cast<Vector2>().ToListEx()));
        var area2 = shape.Holes.Sum(p => System.Math.Abs(ShapeUtils.area(p.Cast<Vector2>().ToListEx())));
        return area1 - area2;
    }

    public static void SetDrawingMajor(this Polygon polygon, string drawingMajor)
    {
        polygon.Ext["drawingMajor"] = drawingMajor;
    }
    public static string GetDrawingMajor(this Polygon polygon)
    {
        if (polygon.Ext.ContainsKey("drawingMajor"))
            return polygon.Ext["drawingMajor"].ToString();
        return string.Empty;
    }

    public static void SetOverCoverTri(this Polygon polygon)
    {
        polygon.Ext["IsOverCoverTri"] = true;
    }
    public static bool IsOverCoverTri(this Polygon polygon)
    {
        return polygon.Ext.ContainsKey("IsOverCoverTri") && (bool)polygon.Ext["IsOverCoverTri"];
    }
    /// <summary>
    /// Creates the parameter dictionary on first use; writing an existing key overwrites its value.
    /// </summary>
    public static void SetExtParameterSet(this Polygon polygon, string key, string value)
    {
        if (!polygon.Ext.ContainsKey("ParameterSet"))
        {
            polygon.Ext["ParameterSet"] = new Dictionary<string, string>();
        }
        var dic = polygon.Ext["ParameterSet"] as Dictionary<string, string>;
        dic[key] = value;
    }
    /// <summary>
    /// Returns string.Empty when either the dictionary or the key is missing.
    /// </summary>
    public static string GetExtParameter(this Polygon polygon, string key)
    {
        if (!polygon.Ext.ContainsKey("ParameterSet"))
        {
            return string.Empty;
        }
        var dic = polygon.Ext["ParameterSet"] as Dictionary<string, string>;
        if (dic.ContainsKey(key))
        {
            return dic[key];
        }
        return string.Empty;
    }

    /// <summary>
    /// True only when the "ForStairDim" parameter equals the exact text "true", which is what
    /// SetIsForDim writes.
    /// </summary>
    public static bool IsForDim(this Polygon polygon)
    {
        if (polygon.GetExtParameter("ForStairDim") == "true")
        {
            return true;
        }
        return false;
    }
    public static void SetIsForDim(this Polygon polygon)
    {
        polygon.SetExtParameterSet("ForStairDim", "true");
    }
}
