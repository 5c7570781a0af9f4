/*
 * Treats keys that are Vector2 values as equal when they lie within a fixed tolerance of each
 * other, while other key types keep exact dictionary matching. The Vector2 path scans every stored
 * key, so lookups cost time in proportion to the dictionary size. GetContainsKey returns the
 * stored key that matched, so callers can index the dictionary with it exactly.
 */
using System;
using System.Collections.Generic;

namespace AlbeDor.MathLib
{	/// <summary>
    /// 自定义的字典，key是vector和指定误差范围内的也可以认为相等
    /// </summary>
    public class CustomDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        // 允许的误差范围
        const double Epsilon = 0.0001;
        /// <summary>
        /// 重写 ContainsKey 方法，遍历字典的键，检查是否有键与给定的 Vector2 在误差范围内相等
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public new bool ContainsKey(TKey key)
        {
            // Because ContainsKey is declared with new rather than override, this tolerant check
            // runs only when the call is made through a CustomDictionary reference; calls through
            // a Dictionary reference use exact matching.
            if(key is Vector2 keyVector)
            {
                // 遍历字典的键，检查是否有键与给定的 Vector2 在误差范围内相等
                foreach (var existingKey in this.Keys)
                {
                    // Keys that are not Vector2 are skipped, and the first key within Epsilon ends
                    // the scan.
                    if (existingKey is Vector2 existingVector && existingVector.Equals(keyVector, Epsilon))
                        return true;
                }
                return false;
            }
			else
			{
                 return base.ContainsKey(key);
            }
        }
        /// <summary>
        /// 获取存在的key
        /// </summary>
        /// <returns></returns>
        public TKey GetContainsKey(TKey key)
		{
            // A key that is not a Vector2 gets default even if an equal key is stored, since only
            // the Vector2 path searches.
            if (key is Vector2 keyVector)
            {
                // 遍历字典的键，检查是否有键与给定的 Vector2 在误差范围内相等
                foreach (var existingKey in this.Keys)
                {
                    if (existingKey is Vector2 existingVector)
                        if (existingVector.Equals(keyVector, Epsilon))
                            return existingKey;
                }
                return default;
            }
            else
            {
                return default;
            }

        }
    }
}
