/*
 * Converts between in-memory values and PropertyObject trees, and reads typed values back out of
 * Dictionary<string, PropertyObject> property bags. ToPropertyObject is the writing side: it maps
 * scalars, geometry, colours, dictionaries and collections into PropertyObject nodes tagged
 * String, Bool, numeric, Dictionary or List, recursing into nested values and falling back to JSON
 * text. The Get* readers go the other way, mostly through GetValue and ConvertValue or through the
 * PropertyObject To* converters, and usually give null, zero or default for a missing key. The
 * parameter helpers use each ParameterDefinition's DataType to rebuild points, curves, materials
 * and colours from stored nodes.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography;

using System.Text.Json;
using System;

namespace AlbeDor.Core
{
    /// <summary>
    /// 属性对象扩展
    /// </summary>
    public static partial class PropertyObjectExt
	{
		/// <summary>
		/// Type tests run in order and the first match wins, so the order matters: UInt32 is tested
		/// before int, IConvertDictionary before the collection interfaces, and IDictionary before
		/// ICollection because a dictionary is also a collection. Early-return branches either hand
		/// back an existing node or rebuild obj as a simpler value and recurse. The other branches
		/// set propertyType and sometimes replace obj, and then they all meet at the final
		/// constructor.
		/// </summary>
		public static PropertyObject ToPropertyObject(this object obj)
		{
			// String is the starting kind so that both the string branch and the JSON fallback in
			// the final else end up tagged String.
			PropertyObjectType propertyType = PropertyObjectType.String;

			if (obj is PropertyObject)
			{
				// An existing PropertyObject is returned as the same instance rather than wrapped
				// again.
				return obj as PropertyObject;
			}
			else if (obj is string)
			{
				propertyType = PropertyObjectType.String;
			}
			else if (obj is bool)
			{
				propertyType = PropertyObjectType.Bool;
			}
			else if (obj is UInt32)
			{
				propertyType = PropertyObjectType.UInt;
			}
			else if (obj is int)
			{
				propertyType = PropertyObjectType.Int;
			}
			else if (obj is Int64)
			{
				propertyType = PropertyObjectType.Long;
			}
			else if (obj is float)
			{
				propertyType = PropertyObjectType.Float;
			}
			else if (obj is double)
			{
				propertyType = PropertyObjectType.Double;
			}
			else if (obj is System.DateTime)
			{
				propertyType = PropertyObjectType.DateTime;
			}
			else if (obj is IIOArray)
			{
				var vec2Array = obj as IIOArray;
				// Whatever ToArray returns goes back through this same dispatch, so the array
				// shape decides the final node kind.
				return ToPropertyObject(vec2Array.ToArray());
			}
			else if (obj is Curve2d)
			{
				// JsonUtils flattens the curve into a dictionary that is stored as-is under the
				// Dictionary tag; its values are not passed back through this method.
				var curveDict = JsonUtils.ToDictionary(obj as Curve2d);
				propertyType = PropertyObjectType.Dictionary;
				obj = curveDict;
			}
			else if (obj is Curve3d)
			{
				var curveDict = JsonUtils.ToDictionary(obj as Curve3d);
				propertyType = PropertyObjectType.Dictionary;
				obj = curveDict;
			}
			else if (obj is LcLineTypeDefinition)
			{
				var lineDef = obj as LcLineTypeCommonDefinition;
				// Each field is converted first, so the outer call sees a dictionary whose values
				// are already PropertyObjects. The IDictionary branch then hands each value back
				// unchanged through the first test.
				return ToPropertyObject(new Dictionary<string, PropertyObject>
				{
					{ nameof(LcLineTypeDefinition.Name), lineDef.Name.ToPropertyObject()},
					{ nameof(LcLineTypeDefinition.Description), lineDef.Description.ToPropertyObject()},
					{ nameof(LcLineTypeCommonDefinition.Length), lineDef.Length.ToPropertyObject()},
					{ nameof(LcLineTypeCommonDefinition.DrawCommands), lineDef.DrawCommands.ToPropertyObject()},
				});
			}
			else if (obj is Transform3d)
			{
				var transf = obj as Transform3d;
				// Traced: the Dictionary<string, double[]> hits the IDictionary branch, each
				// double[] hits the ICollection branch, and each double becomes a Double node. A
				// Transform3d is therefore stored as a Dictionary node with four List entries of
				// Double nodes, keyed by the property names.
				return ToPropertyObject(new Dictionary<string, double[]>
				{
					{ nameof(Transform3d.Origin), transf.Origin.ToArray() },
					{ nameof(Transform3d.Position),transf.Position.ToArray()},
					{ nameof(Transform3d.Euler), transf.Euler.ToArray() },
					{ nameof(Transform3d.Scales),transf.Scales.ToArray()},
				});
			}
			else if (obj is WorkPlane)
			{
				var wp = obj as WorkPlane;
				// Same shape as Transform3d: four named List entries of doubles, here holding the
				// origin and the three axes.
				return ToPropertyObject(new Dictionary<string, double[]>
				{
					{ nameof(WorkPlane.Origin), wp.Origin.ToArray() },
					{ nameof(WorkPlane.XAxis), wp.XAxis.ToArray()},
					{ nameof(WorkPlane.YAxis), wp.YAxis.ToArray() },
					{ nameof(WorkPlane.ZAxis), wp.ZAxis.ToArray()},
				});
			}
			else if (obj is MaterialInfo)
			{
				// As in the curve branches, the JsonUtils dictionary is stored without further
				// conversion; the Path3d, Path3dSegment and profile branches below do the same.
				var dict = JsonUtils.ToDictionary(obj as MaterialInfo);
				obj = dict;
				propertyType = PropertyObjectType.Dictionary;
			}
			else if (obj is Path3d)
			{
				var dict = JsonUtils.ToDictionary(obj as Path3d);
				obj = dict;
				propertyType = PropertyObjectType.Dictionary;
			}
			else if (obj is Path3dSegment)
			{
				var dict = JsonUtils.ToDictionary(obj as Path3dSegment);
				obj = dict;
				propertyType = PropertyObjectType.Dictionary;
			}
			else if (obj is Profile3d)
			{
				var dict = JsonUtils.ToDictionary(obj as Profile3d);
				obj = dict;
				propertyType = PropertyObjectType.Dictionary;
			}
			else if (obj is Profile2d)
			{
				var dict = JsonUtils.ToDictionary(obj as Profile2d);
				obj = dict;
				propertyType = PropertyObjectType.Dictionary;
			}
			else if (obj is Color)
			{
				var color = obj as Color;
				// A colour is written as its numeric array, so it lands as a List node; GetColor
				// reads it back with GetDoubleArray and FromArray.
				return ToPropertyObject(color.ToArray());
			}
			else if (obj is IConvertDictionary iConvertObj)
			{
				// The object supplies its own dictionary, which is stored without further
				// conversion. Because this test comes before the collection tests, such an object
				// is not walked as a collection even if it also implements one.
				propertyType = PropertyObjectType.Dictionary;
				obj = iConvertObj.ToDictionary();
			}
			else if (obj is ICollection<IConvertDictionary> propertyObjectList)
			{
				propertyType = PropertyObjectType.List;
				// ToListPropertyObject converts each item and wraps the results; only its Value is
				// kept here because the node is rebuilt with the List tag at the end.
				obj = ToListPropertyObject(propertyObjectList).Value;
			}
			else if (obj is System.Collections.IDictionary dict1)
			{
				// Every key is turned into a string with ToString, and every value is converted
				// recursively, so nested dictionaries and lists become nested nodes. Two keys with
				// the same ToString text make Add throw ArgumentException.
				Dictionary<string, PropertyObject> dict = new Dictionary<string, PropertyObject>();
				foreach (var key in dict1.Keys)
				{
					var item = ToPropertyObject(dict1[key]);
					dict.Add(key.ToString(), item);

				}
				propertyType = PropertyObjectType.Dictionary;
				obj = dict;
			}
			else if (obj is System.Collections.ICollection propertyObjects)
			{
				List<PropertyObject> list = new List<PropertyObject>();
				var arr = new object[propertyObjects.Count];
				// The items are copied into an object array through the non-generic CopyTo and
				// then converted one by one. For example, a List<int> {1, 2} becomes a List node
				// holding two Int nodes.
				propertyObjects.CopyTo(arr, 0);
				foreach (var item in arr)
				{
					var p = ToPropertyObject(item);
					list.Add(p);
				}
				propertyType = PropertyObjectType.List;
				obj = list;
			}
			else
			{
				// Any value of a type not handled above is serialized to JSON text with
				// SaveManager.Soptions and kept under the String tag set at the top, so it reads
				// back as a string rather than its original type.
				obj = JsonSerializer.Serialize(obj, SaveManager.Soptions);
			}

			return new PropertyObject(propertyType, obj);
		}

		/// <summary>
		/// A value whose static type is PropertyObject binds to Dictionary's own Add instead,
		/// because C# prefers instance methods; this overload handles everything passed as object.
		/// A null value is stored as a null entry, and a repeated name throws as with any
		/// Dictionary.Add.
		/// </summary>
		public static void Add(this Dictionary<string, PropertyObject> dict, string name, object value)
		{
			if (value is PropertyObject pObj)
			{
				dict.Add(name, pObj);
				return;
			}
			// IConvertDictionary values are wrapped directly, giving the same Dictionary node that
			// ToPropertyObject builds for them.
			if (value is IConvertDictionary iConvertObj)
			{
				var objDict = iConvertObj.ToDictionary();
				dict.Add(name, new PropertyObject(PropertyObjectType.Dictionary, objDict));
				return;
			}
			dict.Add(name, value != null ? value.ToPropertyObject() : null);
		}

		/// <summary>
		/// A missing key and a key holding null both yield default(T), so the caller cannot tell
		/// them apart from the result.
		/// </summary>
		public static T GetValue<T>(this Dictionary<string, PropertyObject> dict, string name)
		{
			
			if (dict.TryGetValue(name, out PropertyObject? propertyObject) && propertyObject != null)
			{
				return ConvertValue<T>(propertyObject.Value);
			}
			return default;
		}

		/// <summary>
		/// Conversion goes from narrowest to broadest. A value already of type T is returned
		/// unchanged; then enums are handled, then IConvertible values through Convert.ChangeType.
		/// Last comes a plain cast, which throws InvalidCastException if nothing fits.
		/// </summary>
		private static T ConvertValue<T>(object value)
		{
			if (value == null)
			{
				return default;
			}

			if(value is T tValue)
			{
				return tValue;
			}

			Type underlyingType = typeof(T);
			// Nullable targets are converted against their underlying type, and the boxed result
			// still casts to T. For example, a stored long 5 read with T = int? becomes int 5 and
			// then int? 5.
			Type nullableType = Nullable.GetUnderlyingType(underlyingType);
			if (nullableType != null) 
			{
				underlyingType = nullableType;
			}
			// 处理枚举
			if (underlyingType.IsEnum)
			{
				if (value is string strValue)
				{
					// Enum.Parse is case-sensitive here and throws on a name that is not a member;
					// non-string values go to Enum.ToObject instead.
					return (T)Enum.Parse(underlyingType, strValue);
				}
				// 也可以支持直接传递枚举值
				return (T)Enum.ToObject(underlyingType, value);
			}

			// 处理基本类型（如int、double、bool等）
			if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(underlyingType))
			{
				// Both the value and the target must be IConvertible. For example, a stored long 3
				// read as int gives 3, and a string read as double is parsed with the current
				// culture.
				return (T)Convert.ChangeType(value, underlyingType);
			}

			// 兜底
			return (T)value;
		}

		/// <summary>
		/// An entry that exists but holds null gives null; otherwise the text comes from
		/// PropertyObject.ToString.
		/// </summary>
		public static string GetString(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToString();
			}
			return null;
		}

		public static Color GetColor(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				// The colour is stored as a list of numbers (see the Color branch of
				// ToPropertyObject), read back here as doubles and passed to FromArray from offset
				// 0. A key holding null gives null through GetDoubleArray.
				var arry = dict.GetDoubleArray<List<double>>(name);
				if (arry == null)
				{
					return null;
				}
				var arr = arry.ToArray();
				return new Color().FromArray(arr, 0);
			}
			return null;
		}

		/// <summary>
		/// A missing key gives false. The scalar getters below follow the same pattern, returning
		/// 0, or an empty DateTime for GetDateTime.
		/// </summary>
		public static bool GetBool(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name].ToBool();
			}
			return false;
		}

		public static uint GetUInt(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name].ToUInt();
			}
			return 0;
		}

		public static int GetInt(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				// The null-conditional makes a key stored with a null entry read as 0 instead of
				// calling ToInt on null; GetInt is the only scalar getter that does this.
				return dict[name]?.ToInt() ?? 0;
			}
			return 0;
		}

		public static long GetLong(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name].ToLong();
			}
			return 0;
		}

		public static float GetFloat(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name].ToFloat();
			}
			return 0;
		}

		public static double GetDouble(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name].ToDouble();
			}
			return 0;
		}

		public static DateTime GetDateTime(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name].ToDateTime();
			}
			// new DateTime() equals DateTime.MinValue, which is the result for a missing key.
			return new DateTime();
		}

		public static T GetDoubleArray<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<double>, new()
		{
			if (GetValue<List<PropertyObject>>(dict, name) is not List<PropertyObject> doubleProps)
			{
				return default;
			}
			var doubleList = new T();
			foreach (var prop in doubleProps)
			{
				doubleList.Add(prop.ToDouble());
			}
			return doubleList;
		}

		/// <summary>
		/// Same walk as GetDoubleArray, with each element converted by ToInt; GetLongArray below
		/// uses ToLong.
		/// </summary>
		public static T GetIntArray<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<int>, new()
		{
			if (GetValue<List<PropertyObject>>(dict, name) is not List<PropertyObject> intProps)
			{
				return default;
			}
			var intList = new T();
			foreach (var prop in intProps)
			{
				intList.Add(prop.ToInt());
			}
			return intList;
		}

		public static T GetLongArray<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<long>, new()
		{
			if (GetValue<List<PropertyObject>>(dict, name) is not List<PropertyObject> intProps)
			{
				return default;
			}
			var intList = new T();
			foreach (var prop in intProps)
			{
				intList.Add(prop.ToLong());
			}
			return intList;
		}

		public static T GetVector2Array<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<Vector2>, new()
		{
			if (GetValue<List<PropertyObject>>(dict, name) is not List<PropertyObject> vex2Props)
			{
				return default;
			}
			var vex2List = new T();
			foreach (var prop in vex2Props)
			{
				// Each element is decoded as a whole vector by ToVector2, so the stored list holds
				// one node per point.
				vex2List.Add(prop.ToVector2());
			}
			return vex2List;
		}

		public static T GetVector3Array<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<Vector3>, new()
		{
			List<PropertyObject> vex3Props = GetValue<List<PropertyObject>>(dict, name);
			if (vex3Props == null)
			{
				return default;
			}
			var vex3List = new T();
			foreach (var prop in vex3Props)
			{
				vex3List.Add(prop.ToVector3());
			}
			return vex3List;
		}

		public static T GetCurve2dArray<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<Curve2d>, new()
		{
			List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
			if (curveProps == null)
			{
				return default;
			}
			var eleList = new T();
			foreach (var prop in curveProps)
			{
				eleList.Add(prop.ToCurve2d());
			}
			return eleList;
		}

		public static T GetCurve3dArray<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<Curve3d>, new()
		{
			List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
			if (curveProps == null)
			{
				return default;
			}
			var eleList = new T();
			foreach (var prop in curveProps)
			{
				eleList.Add(prop.ToCurve3d());
			}
			return eleList;
		}

		/// <summary>
		/// Elements are decoded as Curve3d and then cast with as, so an element of another curve
		/// class is added as null instead of throwing.
		/// </summary>
		public static T GetCurve3dArray<T, T2>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<T2>, new() where T2 : Curve3d
		{
			List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
			if (curveProps == null)
			{
				return default;
			}
			var eleList = new T();
			foreach (var prop in curveProps)
			{
				var obj = prop.ToCurve3d() as T2;
				eleList.Add(obj);
			}
			return eleList;
		}

		public static T GetParamCurveArray<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<ParamCurve>, new()
		{
			List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
			if (curveProps == null)
			{
				return default;
			}
			var eleList = new T();
			foreach (var prop in curveProps)
			{
				eleList.Add(prop.ToParamCurve());
			}
			return eleList;
		}

		/// <summary>
		/// As with GetCurve3dArray&lt;T, T2&gt;, an element that is not a T2 is added as null.
		/// </summary>
		public static T GetParamCurveArray<T, T2>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<T2>, new() where T2 : ParamCurve
		{
			List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
			if (curveProps == null)
			{
				return default;
			}
			var eleList = new T();
			foreach (var prop in curveProps)
			{
				var obj = prop.ToParamCurve() as T2;
				eleList.Add(obj);
			}
			return eleList;
		}

		public static T GetParamPLineCurveArray<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<ParamPLineCurve>, new()
		{
			List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
			if (curveProps == null)
			{
				return default;
			}
			var eleList = new T();
			foreach (var prop in curveProps)
			{
				eleList.Add(prop.ToParamPLineCurve());
			}
			return eleList;
		}

		/// <summary>
		/// As with GetCurve3dArray&lt;T, T2&gt;, an element that is not a T2 is added as null.
		/// </summary>
		public static T GetParamPLineCurveArray<T, T2>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<T2>, new() where T2 : ParamPLineCurve
		{
			List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
			if (curveProps == null)
			{
				return default;
			}
			var eleList = new T();
			foreach (var prop in curveProps)
			{
				var obj = prop.ToParamPLineCurve() as T2;
				eleList.Add(obj);
			}
			return eleList;
		}

		/// <summary>
		/// A missing key and a key holding null both give null, as in the other single-object
		/// getters that follow.
		/// </summary>
		public static Matrix3 GetMatrix3(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToMatrix3();
			}
			return null;
		}

		public static Matrix4 GetMatrix4(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToMatrix4();
			}
			return null;
		}

		public static (double, double) GetTupleDouble2(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				// For a tuple the fallback is (0, 0), used both for a missing key and for a null
				// entry.
				return dict[name]?.ToTupleDouble2() ?? default;
			}
			return default;
		}

		public static Vector2 GetVector2(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToVector2();
			}
			return null;
		}

		public static Vector3 GetVector3(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToVector3();
			}
			return null;
		}

		public static Euler GetEuler(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToEuler();
			}
			return null;
		}

		public static Quaternion GetQuaternion(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToQuaternion();
			}
			return null;
		}

		public static Transform3d GetTransform3(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToTransform3();
			}
			return null;
		}

		public static WorkPlane GetWorkPlane(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToWorkPlane();
			}
			return null;
		}

		public static Curve2d GetCurve2d(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToCurve2d();
			}

			return null;
		}

		public static Curve3d GetCurve3d(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToCurve3d();
			}

			return null;
		}

		public static T GetCurve3d<T>(this Dictionary<string, PropertyObject> dict, string name) where T : Curve3d
		{
			if (dict.ContainsKey(name))
			{
				// The decoded curve is cast with as, so a stored curve of a different class
				// returns null instead of throwing.
				return dict[name]?.ToCurve3d() as T;
			}
			return null;
		}

		public static ParamCurve GetParamCurve(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToParamCurve();
			}

			return null;
		}

		public static T GetParamCurve<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ParamCurve
		{
			if (dict.ContainsKey(name))
			{
				// A stored curve that is not a T returns null through the as cast.
				return dict[name]?.ToParamCurve() as T;
			}
			return null;
		}

		public static ParamPLineCurve GetParamPLineCurve(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToParamPLineCurve();
			}

			return null;
		}

		public static T GetParamPLineCurve<T>(this Dictionary<string, PropertyObject> dict, string name) where T : ParamPLineCurve
		{
			if (dict.ContainsKey(name))
			{
				// A stored curve that is not a T returns null through the as cast.
				return dict[name]?.ToParamPLineCurve() as T;
			}
			return null;
		}

		public static LcLineTypeCommonDefinition GetLcLineTypeDefinition(this Dictionary<string, PropertyObject> dict, string name)
		{
			if (dict.ContainsKey(name))
			{
				return dict[name]?.ToLcLineTypeDefinition();
			}
			return null;
		}

		public static Dictionary<string, object> GetDictionary(this Dictionary<string, PropertyObject> dict, string name)
		{
			// The copy is shallow: values stay PropertyObject instances, and the parameter readers
			// below cast them back with as PropertyObject. A missing key or null value returns
			// null.
			Dictionary<string, object> newDict = new Dictionary<string, object>();
			Dictionary<string, PropertyObject> propertyDict = GetValue<Dictionary<string, PropertyObject>>(dict, name);
			if (propertyDict == null)
			{
				return null;
			}	
			foreach (var pair in propertyDict)
			{
				newDict.Add(pair.Key, pair.Value);
			}
			return newDict;
		}

		public static List<T> GetList<T>(this Dictionary<string, PropertyObject> dict, string name)
		{
			// Unlike GetObjects, a missing key gives null rather than an empty list. Each element
			// goes through ConvertValue, so a null element becomes default(T) and the list keeps
			// its length and order.
			List<T> newList = new List<T>();
			List<PropertyObject> propertyList = GetValue<List<PropertyObject>>(dict, name);
			if (propertyList == null)
			{
				return null;
			}
			foreach (var prop in propertyList)
			{
				T obj = ConvertValue<T>(prop?.Value);
				newList.Add(obj);
			}
			return newList;
		}

		/// <summary>
		/// 一个属性对象列表转换为一个T类型的列表，转换规则由func决定
		/// </summary>
		public static List<T> GetList<T>(this Dictionary<string, PropertyObject> dict, string name, Func<PropertyObject, T> func)
		{
			List<T> newList = new List<T>();
			List<PropertyObject> propertyList = GetValue<List<PropertyObject>>(dict, name);
			if (propertyList == null)
			{
				return null;
			}
			foreach (var prop in propertyList)
			{
				T obj = default(T);
				// Without a func every element becomes default(T), so the result still has one
				// entry per stored element.
				if (func != null)
				{
					obj = func(prop);
				}
				newList.Add(obj);
			}
			return newList;
		}

		public static T GetElement<T>(this Dictionary<string, PropertyObject> dict, string name, LcDocument doc = null) where T : LcElement
		{
			if (dict.ContainsKey(name))
			{
				PropertyObject lcEleProp = dict[name];
				if (lcEleProp != null)
				{
					// The element is built by ToElement with the optional document; a missing key
					// or null entry gives null.
					return lcEleProp.ToElement<T>(doc);
				}
			}
			return null;
		}

		public static K GetElements<K, T>(this Dictionary<string, PropertyObject> dict, string name, LcDocument doc = null, LcObject parent = null, K list = default)
			where K : ICollection<T>, new()
			where T : LcElement
		{
			
			// All loading is delegated to ElementLoadPipeline, which receives the caller's
			// document, parent and optional target collection.
			return ElementLoadPipeline.LoadFromPropertyObjects<K, T>(dict, name, doc, parent, list, false);
			
		}

		public static T GetLcObject<T>(this Dictionary<string, PropertyObject> dict, string name, LcDocument doc = null) where T : LcObject, new()
		{
			if (dict.ContainsKey(name))
			{
				PropertyObject lcObjProp = dict[name];
				if (lcObjProp != null)
				{
					var lcObjDict = lcObjProp.Value as Dictionary<string, PropertyObject>;
					T obj = new T();
					// Initilize runs before FromDictionary, so the object is attached to the
					// document before its fields load; without a document it is only loaded. A
					// value that is not a dictionary reaches FromDictionary as null.
					if (doc != null)
					{
						obj.Initilize(doc);
					}
					obj.FromDictionary(lcObjDict);
					return obj;
				}
			}
			return null;
		}

		public static T GetObject<T>(this Dictionary<string, PropertyObject> dict, string name) where T : IConvertDictionary, new()
		{
			if (dict.ContainsKey(name))
			{
				PropertyObject pObj = dict[name];
				if (pObj != null)
				{
					var objDict = pObj.Value as Dictionary<string, PropertyObject>;
					// A fresh T is filled by its own FromDictionary; a missing key or null entry
					// gives default(T).
					T iObj = new T();
					iObj.FromDictionary(objDict);
					return iObj;
				}
			}
			return default(T);
		}

		/// <summary>
		/// 根据Dictionary创建对象
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="dict"></param>
		/// <param name="name"></param>
		/// <param name="func">创建对象的方法</param>
		/// <returns></returns>
		public static T GetObject<T>(this Dictionary<string, PropertyObject> dict, string name, Func<Dictionary<string, PropertyObject>, T> func)
		{
			if (dict.TryGetValue(name, out PropertyObject? pObj) && pObj != null)
			{
				// func receives the stored dictionary, or null if the value is not a
				// Dictionary<string, PropertyObject>, and decides how to build T.
				var objDict = pObj.Value as Dictionary<string, PropertyObject>;
				return func(objDict);
			}
			return default;
		}

		public static void SetObjectProperty(this Dictionary<string, PropertyObject> dict, string name, IConvertDictionary obj)
		{
			// Loads into an existing object instead of creating one; when the key is missing or
			// holds null, the object is left untouched.
			if (dict.ContainsKey(name))
			{
				PropertyObject pObj = dict[name];
				if (pObj != null)
				{
					var objDict = pObj.Value as Dictionary<string, PropertyObject>;
					obj.FromDictionary(objDict);
				}
			}
		}

		public static K GetObjects<K, T>(this Dictionary<string, PropertyObject> dict, string name)
			where K : ICollection<T>, new()
			where T : IConvertDictionary, new()
		{
			K list = new K();
			if (dict.ContainsKey(name))
			{
				// The result is never null: it is empty when the key is missing, holds null or
				// holds an empty list. Each element is loaded inside JsonReaderExt.TryLoadItem,
				// which receives the property name, the element's index and the target type along
				// with the raw value.
				List<PropertyObject> pObjList = dict[name]?.Value as List<PropertyObject>;
				if (pObjList != null && pObjList.Count > 0)
				{
					int idx = 0;
					foreach (var eleProp in pObjList)
					{
						JsonReaderExt.TryLoadItem(name, idx, typeof(T), eleProp?.Value, () =>
						{
							var eleDict = eleProp.Value as Dictionary<string, PropertyObject>;
							var ele = new T();
							ele.FromDictionary(eleDict);
							list.Add(ele);
						});
						// The index counts every stored element, so it matches the element's
						// position in the stored list.
						idx++;
					}
				}
			}

			return list;
		}

		public static K GetObjects<K, T>(this Dictionary<string, PropertyObject> dict, string name, Func<Dictionary<string, PropertyObject>, T> func) where K : ICollection<T>, new()
		{
			K list = new K();
			if (dict.ContainsKey(name))
			{
				List<PropertyObject> pObjList = dict[name]?.Value as List<PropertyObject>;
				if (pObjList != null && pObjList.Count > 0)
				{
					int idx = 0;
					foreach (var eleProp in pObjList)
					{
						// A null element adds default(T) directly, so it still takes a slot in the
						// result.
						if (eleProp != null)
						{
							JsonReaderExt.TryLoadItem(name, idx, typeof(T), eleProp.Value, () =>
							{
								T obj = default(T);
								if (func != null)
								{
									// A dictionary element is built by func. A string element is
									// accepted only when T is MaterialInfo, and is looked up by
									// name in MaterialManager. Any other form leaves obj as
									// default(T), which is still added.
									if (eleProp.Value is Dictionary<string, PropertyObject> eleDict)
									{
										obj = func(eleDict);
									}
									else if (typeof(T) == typeof(MaterialInfo) && eleProp.Type == PropertyObjectType.String)
									{
										obj = (T)(object)MaterialManager.GetMaterial(eleProp.ToString());
									}
								}
								list.Add(obj);
							});
						}
						else
						{
							list.Add(default(T));
						}

						idx++;
					}
				}
			}

			return list;
		}

		/// <summary>
		/// 以func创建并返回一个T类型对象的列表, <T>, <cref=""></cref>
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="dict"></param>
		/// <param name="name">属性对象名称</param>
		/// <param name="func">创建对象的方法</param>
		/// <returns></returns>
		public static K GetObjects<K, T>(this Dictionary<string, PropertyObject> dict, string name, Func<PropertyObject, T> func) where K : ICollection<T>, new()
		{
			// Same walk as the dictionary-based overload, but func gets the whole element node, so
			// it can handle values that are not dictionaries.
			K list = new K();
			if (dict.ContainsKey(name))
			{
				List<PropertyObject> pObjList = dict[name]?.Value as List<PropertyObject>;
				if (pObjList != null && pObjList.Count > 0)
				{
					int idx = 0;
					foreach (var eleProp in pObjList)
					{
						if (eleProp != null)
						{
							JsonReaderExt.TryLoadItem(name, idx, typeof(T), eleProp.Value, () =>
							{
								T obj;
								obj = default(T);
								if (func != null)
								{
									obj = func(eleProp);
								}
								list.Add(obj);
							});
						}
						else
						{
							list.Add(default(T));
						}

						idx++;
					}
				}
			}

			return list;
		}

		/// <summary>
		/// 以func创建并返回一个T类型对象的列表<T>, <cref=""></cref>
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="dict"></param>
		/// <param name="name">属性对象名称</param>
		/// <param name="func">创建对象的方法</param>
		/// <returns></returns>
		public static List<T> GetObjectList<T>(this Dictionary<string, PropertyObject> dict, string name, Func<PropertyObject, T> func)
		{
			// Same loop as the GetObjects overload above, returning a List<T>; a missing or empty
			// entry gives an empty list.
			List<T> list = new List<T>();
			if (dict.ContainsKey(name))
			{
				List<PropertyObject> pObjList = dict[name]?.Value as List<PropertyObject>;
				if (pObjList != null && pObjList.Count > 0)
				{
					int idx = 0;
					foreach (var eleProp in pObjList)
					{
						if (eleProp != null)
						{
							JsonReaderExt.TryLoadItem(name, idx, typeof(T), eleProp.Value, () =>
							{
								T obj;
								obj = default(T);
								if (func != null)
								{
									obj = func(eleProp);
								}

								list.Add(obj);
							});
						}
						else
						{
							list.Add(default(T));
						}

						idx++;
					}
				}
			}

			return list;
		}



		public static object GetParameterValue(this Dictionary<string, PropertyObject> dict, string name, ParameterDefinition def)
		{
			if (dict.ContainsKey(name))
			{
				// The raw value is converted according to the definition's data type through
				// ConvertToParameterValue.
				return ConvertToParameterValue(dict[name]?.Value, def);
			}
			return null;
		}

		// 数据类型为double或int的参数值
		public static List<string> GetParameterValues(this Dictionary<string, PropertyObject> dict, string name, ParameterDefinition def)
		{
			List<string> newList = new List<string>();
			// The stored list is first read as strings through ConvertValue. Each string is then
			// converted by def and turned back into text with ToString, so values come back in
			// their converted textual form.
			List<string> propertyList = GetList<string>(dict, name);
			if (propertyList == null)
			{
				return null;
			}
			for (var i = 0; i < propertyList.Count; i++)
			{
				var obj = ConvertToParameterValue(propertyList[i], def);
				newList.Add(obj.ToString());
			}
			return newList;
		}

		public static List<object> GetParameterList(this Dictionary<string, PropertyObject> dict, string name, ParameterSetDefinition def)
		{
			List<object> newList = new List<object>();
			List<object> propertyList = GetList<object>(dict, name);
			if (propertyList == null)
			{
				return null;
			}
			for (var i = 0; i < propertyList.Count; i++)
			{
				// Values and definitions are paired by position: element i uses def[i], so def
				// needs at least as many entries as the stored list.
				var obj = ConvertToParameterValue(propertyList[i], def[i]);
				newList.Add(obj);
			}
			return newList;
		}

		/// <summary>
		/// 转换为参数字典，key为参数id
		/// </summary>
		public static Dictionary<int, object> GetParameterDictionary(this Dictionary<string, PropertyObject> dict, string name, ParameterSetDefinition parmDef)
		{
			// The stored dictionary is keyed by the definition Id as text, while the result is
			// keyed by the integer Id. Definitions with no entry or a null value are skipped. For
			// example, Id 7 with DataType Double and a stored long 3 gives 7 → 3.0.
			Dictionary<int, object> newList = new Dictionary<int, object>();
			Dictionary<string, object> propertyList = GetDictionary(dict, name);
			if (propertyList == null)
			{
				return null;
			}
			foreach (var def in parmDef)
			{
				if (propertyList.TryGetValue(def.Id.ToString(), out object valueProperty))
				{
					// GetDictionary keeps values as PropertyObject, so this cast recovers the node
					// and its raw Value.
					var value = (valueProperty as PropertyObject)?.Value;
					if (value == null)
					{
						continue;
					}
					StorageType storageType = def.DataType;
					switch (storageType)
					{
						case StorageType.Material:
							value = MaterialManager.GetMaterial(Convert.ToString(value));
							break;

						case StorageType.Curve2d:
							// The raw value is rewrapped as a Dictionary node so the ordinary
							// PropertyObject converters can decode it; the Point2d and Point3d
							// cases do the same.
							var curve2dProperty = new PropertyObject(PropertyObjectType.Dictionary, value);
							value = curve2dProperty.ToCurve2d();
							break;

						case StorageType.CurveArray:
							var newValuePoly = new List<Curve2d>();
							// Curve arrays are stored as lists of curve nodes and come back as
							// arrays.
							foreach (var curve in value as List<PropertyObject>)
							{
								var pobj = curve.ToCurve2d();
								newValuePoly.Add(pobj);
							}
							value = newValuePoly.ToArray();
							break;

						case StorageType.Curve3dArray:
							var newValue = new List<Curve3d>();
							foreach (var curve in value as List<PropertyObject>)
							{
								var pobj = curve.ToCurve3d();
								newValue.Add(pobj);
							}
							value = newValue.ToArray();
							break;

						case StorageType.Point2d:
							var point2dProperty = new PropertyObject(PropertyObjectType.Dictionary, value);
							value = point2dProperty.ToVector2();
							break;

						case StorageType.Point3d:
							var point3dProperty = new PropertyObject(PropertyObjectType.Dictionary, value);
							value = point3dProperty.ToVector3();
							break;
					
						case StorageType.Int:
							value = Convert.ToInt32(value);
							break;
						
						case StorageType.Double:
							value = Convert.ToDouble(value);
							break;
					}
					// Data types without a case keep the raw stored value. Two definitions with
					// the same Id make Add throw.
					newList.Add(def.Id, value);
				}
			}
			return newList;
		}

		/// <summary>
		/// 从属性对象的字典创建参数列表
		/// </summary>
		/// <param name="dict"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static List<object> GetParameterDictionary2(this Dictionary<string, PropertyObject> dict, string name, ParameterSetDefinition parmDef)
		{
			List<object> list = new List<object>();
			Dictionary<string, object> propertyList = GetDictionary(dict, name);
			if (propertyList == null)
			{
				return null;
			}
			for (var i = 0; i < parmDef.Count; i++)
			{
				var def = parmDef[i];
				// Definition i is paired with the i-th dictionary entry by enumeration order, not
				// by key, so the stored entries must enumerate in parmDef order. ElementAt throws
				// ArgumentOutOfRangeException if the dictionary has fewer entries than parmDef.
				var valueProperty = propertyList.ElementAt(i).Value;

				var obj = ConvertToParameterValue((valueProperty as PropertyObject)?.Value, def);
				list.Add(obj);
			}
			return list;
		}

		public static object ConvertToParameterValue(object obj, ParameterDefinition def)
		{
			// Null input stays null. Scalar data types are delegated to def.ConvertText,
			// structured types are rebuilt from their stored node form, and data types with no
			// case return obj unchanged.
			if (obj == null)
			{
				return null;
			}
			StorageType storageType = def.DataType;

			switch (storageType)
			{
				case StorageType.String:
				case StorageType.Int:
				case StorageType.Double:
				case StorageType.Bool:
				case StorageType.ElementId:
				case StorageType.None:
					return def.ConvertText(obj);

				case StorageType.Point2d:
					// Wrapping the raw value as a Dictionary node lets ToVector2 decode it;
					// ToVector3 is used the same way for Point3d.
					var point2dProperty = new PropertyObject(PropertyObjectType.Dictionary, obj);
					obj = point2dProperty.ToVector2();
					break;

				case StorageType.Point3d:
					var point3dProperty = new PropertyObject(PropertyObjectType.Dictionary, obj);
					obj = point3dProperty.ToVector3();
					break;

				case StorageType.CurveArray:
					var newValuePoly = new List<Curve2d>();
					// Curve arrays are stored as lists of curve nodes and come back as arrays.
					foreach (var curve in obj as List<PropertyObject>)
					{
						var pobj = curve.ToCurve2d();
						newValuePoly.Add(pobj);
					}
					obj = newValuePoly.ToArray();
					break;

				case StorageType.Curve3dArray:
					var newValue = new List<Curve3d>();
					foreach (var curve in obj as List<PropertyObject>)
					{
						var pobj = curve.ToCurve3d();
						newValue.Add(pobj);
					}
					obj = newValue.ToArray();
					break;

				case StorageType.Curve2d:
					var curve2dProperty = new PropertyObject(PropertyObjectType.Dictionary, obj);
					obj = curve2dProperty.ToCurve2d();
					break;

				case StorageType.Material:
					// A material may be stored by name, which is looked up in MaterialManager, or
					// as a full dictionary loaded through JsonUtils; any other form yields null.
					MaterialInfo meterialInfo = null;
					if (obj is string name)
					{
						meterialInfo = MaterialManager.GetMaterial(name);
					}
					else if (obj is Dictionary<string, PropertyObject> dict)
					{
						meterialInfo = new MaterialInfo();
						JsonUtils.FromDictionary(meterialInfo, dict);
					}
					obj = meterialInfo;
					break;

				case StorageType.Color:
					// A colour must be a list of exactly three numbers, read in order as r, g and
					// b doubles; any other shape gives null. For example, [1, 0, 0] becomes new
					// Color(1.0, 0.0, 0.0).
					if (obj is List<PropertyObject> rgbArr && rgbArr.Count == 3)
					{
						var r = rgbArr[0].ToDouble();
						var g = rgbArr[1].ToDouble();
						var b = rgbArr[2].ToDouble();
						return new Color(r, g, b);
					}
					return null;
			}
			return obj;
		}

		public static PropertyObject ToListPropertyObject<T>(this ICollection<T> list) where T : IConvertDictionary
		{
			// Each item is converted with ToPropertyObject, and the results are wrapped in one
			// List node.
			List<PropertyObject> pObjs = new List<PropertyObject>();
			foreach (var iObj in list)
			{
				pObjs.Add(iObj.ToPropertyObject());
			}
			return new PropertyObject(PropertyObjectType.List, pObjs);
		}
	}
}
