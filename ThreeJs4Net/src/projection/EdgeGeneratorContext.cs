/*
 * Gives each managed thread its own scratch Matrix4, stored in a static concurrent map keyed by
 * thread id, so no thread shares one.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using AlbeDor.MathLib;


namespace ThreeJs4Net.projection
{
    public sealed class EdgeGeneratorContext
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EdgeGeneratorContext GetCurrThreadContext()
        {
            return Contexts.GetOrAdd(Environment.CurrentManagedThreadId, (id) => new EdgeGeneratorContext());
        }

        public readonly Matrix4 BToA = new Matrix4();

        /// <summary>
        /// Entries are added per thread id and never removed here.
        /// </summary>
        private static readonly ConcurrentDictionary<int, EdgeGeneratorContext> Contexts 
            = new ConcurrentDictionary<int, EdgeGeneratorContext>();
    }
}
