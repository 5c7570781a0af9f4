/*
 * Holds shared per-polygon data and a string-keyed property bag for the CSG code. PolygonShared
 * hands out a lazily assigned tag, and Properties builds new bags by merging or copying entries
 * without changing the source bag.
 */
using Microsoft.Win32.SafeHandles;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static AlbeDor.MathLib.Csg.CsgSolid;

namespace AlbeDor.MathLib.Csg
{
    public class PolygonShared
    {
        public int Tag
        {
            get
            {
                // Zero marks an unassigned tag, so CsgSolid.GetTag runs on the first read and
                // later reads return the same cached number.
                if (tag == 0)
                {
                    tag = CsgSolid.GetTag();
                }
                return tag;
            }
        }

        private int tag;
        public PolygonShared(object color)
        {

        }
        public string Hash
        {
            get
            {
                return "null";
            }

        }
    }

    public class Properties
    {
        public readonly Dictionary<string, object> All = new Dictionary<string, object>();
        /// <summary>
        /// Returns a new bag holding this bag's entries first and then the other bag's, so for a
        /// key present in both the other bag's value wins.
        /// </summary>
        public Properties Merge(Properties otherproperties)
        {
            var result = new Properties();
            foreach (var item in All)
            {
                result.All.Add(item.Key, item.Value);
            }
            foreach (var item in otherproperties.All)
            {
                result.All[item.Key] = item.Value;
            }
            return result;
        }
        /// <summary>
        /// Copies every entry into a new bag and leaves this one untouched.
        /// </summary>
        public Properties Transform(Matrix4x4 matrix4x4)
        {
            Properties result = new Properties();
            foreach (var item in All)
            {
                result.All.Add(item.Key, item.Value);
            }
            return result;
        }
    }

}
