/*
 * Dictionary subclass with a JavaScript Map-style API: reads of missing keys yield default(K)
 * instead of throwing, writes add or overwrite, and set and remove return the instance for
 * chaining. Other helpers bulk-load entries, iterate, project into a new JsObj or make a shallow
 * copy.
 */
using System;
using System.Collections.Generic;
namespace AlbeDor.MathLib
{

    public class JsObj<T, K> : Dictionary<T, K>
    {

        public new K get(T key)
        {
            // TryGetValue leaves val at default(K) on a miss, so a missing key and a key stored
            // with the default value read the same; has tells them apart.
            K val = default(K);
            base.TryGetValue(key, out val);

            return val;
        }

        /// <summary>
        /// This indexer hides Dictionary's only when the object is typed as JsObj; through a
        /// Dictionary reference the base indexer and its KeyNotFoundException apply.
        /// </summary>
        public new K this[T t]
        {
            get { return get(t); }
            set { set(t, value); }
        }
        public JsObj<T, K> set(T key, K value)
        {
            if (base.ContainsKey(key))
                base[key] = value;
            else
                base.Add(key, value);
            return this;
        }

        public JsObj<T, K> remove(T key)
        {
            if (base.ContainsKey(key))
                base.Remove(key);
            return this;
        }

        public bool has(T key)
        {
            return base.ContainsKey(key);
        }

        /// <summary>
        /// Values are passed as object, so value types are boxed.
        /// </summary>
        public void forEach(Action<T, object> action)
        {
            foreach (var item in this)
            {
                action(item.Key, item.Value);
            }
        }

        public void setKeyValues(params object[] keyValues)
        {
            // Arguments alternate key, value, key, value, and Add throws on a key that is already
            // present, unlike set.
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                this.Add((T)keyValues[i], (K)keyValues[i + 1]);
            }
        }
        public void setObject(object obj)
        {
            if (obj == null) return;
            var fields = obj.GetFields();
            for (int i = 0; i < fields.Length; i++)
            {
                Add((T)(object)fields[i], (K)obj.GetField(fields[i]));
            }
        }

        public void delete(T key)
        {
            remove(key);
        }


        // LINQ扩展方法，或者是自定义的方法集合
        public JsObj<T, TRtn> toJsObj<TRtn>(Func<KeyValuePair<T, K>, T> keyGetter,
            Func<KeyValuePair<T, K>, TRtn> valGetter)
        {
            var newJsObj = new JsObj<T, TRtn>();
            foreach (KeyValuePair<T, K> kvp in this)
            {
                T key = keyGetter(kvp);
                TRtn val = valGetter(kvp);
                // Writing through the indexer means entries that map to the same new key keep only
                // the later value.
                newJsObj[key] = val;
            }
            return newJsObj;
        }

        public JsObj<T, K> clone()
        {
            var newJsObj = new JsObj<T, K>();
            foreach (KeyValuePair<T, K> kvp in this)
            {
                // Shallow copy: reference-type values are shared by both dictionaries.
                newJsObj.Add(kvp.Key, kvp.Value);
            }
            return newJsObj;
        }
    }

}
