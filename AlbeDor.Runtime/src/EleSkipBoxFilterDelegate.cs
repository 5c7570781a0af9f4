/*
 * Predicate over a single ModelNode that returns a bool to its caller.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public delegate bool EleSkipBoxFilterDelegate(ModelNode eleNode);
}
