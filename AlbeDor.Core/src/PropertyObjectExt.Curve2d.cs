using AlbeDor.MathLib;
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// The typed 2D curve readers, counterparts of GetCurve3d&lt;T&gt; and GetCurve3dArray&lt;T, T2&gt;.
    /// </summary>
    public static partial class PropertyObjectExt
    {
        public static T GetCurve2d<T>(this Dictionary<string, PropertyObject> dict, string name) where T : Curve2d
        {
            if (dict.ContainsKey(name))
            {
                return dict[name]?.ToCurve2d() as T;
            }
            return null;
        }

        /// <summary>
        /// Items that are not of type T2 are added as null, so the count matches the stored list.
        /// </summary>
        public static T GetCurve2dArray<T, T2>(this Dictionary<string, PropertyObject> dict, string name) where T : ICollection<T2>, new() where T2 : Curve2d
        {
            List<PropertyObject> curveProps = GetValue<List<PropertyObject>>(dict, name);
            if (curveProps == null)
            {
                return default;
            }
            var eleList = new T();
            foreach (var prop in curveProps)
            {
                eleList.Add(prop.ToCurve2d() as T2);
            }
            return eleList;
        }
    }
}
