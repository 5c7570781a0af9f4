using AlbeDor.Core;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    internal static class ObjectExt
    {
        /// <summary>
        /// The component definition of the model node's component instance (null for a node
        /// without one).
        /// </summary>
        internal static LcComponentDefinition LcDef(this ModelNode node) => node.Component?.Definition;

        /// <summary>
        /// The object as T; an object of another type throws InvalidCastException.
        /// </summary>
        internal static T As<T>(this object obj) => (T)obj;

        /// <summary>
        /// The item as a sequence of one.
        /// </summary>
        internal static IEnumerable<T> ToEnumerable<T>(this T item)
        {
            yield return item;
        }
    }
}
