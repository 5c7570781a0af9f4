/*
 * Holds one uniform value with an update flag, plus offset and data slots.
 */
using AlbeDor.MathLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ThreeJs4Net
{
    public class Uniform
    {
        public object value;
        public JsObj<object> properties;
        public bool? needsUpdate;

        public int __offset;
        public IList __data;

        public bool checkUBOCahce = true;

        public Uniform() { }
        public Uniform(object value, bool needsUpdate = true)
        {
            this.value = value;
            this.needsUpdate = needsUpdate;
        }

        public Uniform clone()
        {
            // A null value clones to a new Uniform holding null.
            if (value == null) return new Uniform(null, true);

            // The copy holds what the value's clone returns when HasMethod finds one, else the
            // same reference; needsUpdate is true either way.
            if (value.HasMethod("clone"))
                return new Uniform(value.InvokeMethod("clone"), true);
            else
                return new Uniform(value, true);
        }

        /// <summary>
        /// GetFields returns public instance and static fields, so this map lists itself too.
        /// </summary>
        public static Dictionary<string, FieldInfo> fields =
        typeof(Uniform)
        .GetFields()
        .ToDictionary(f => f.Name, f => f);
    }
}
