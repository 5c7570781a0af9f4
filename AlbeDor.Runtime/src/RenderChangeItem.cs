/*
 * Internal records for render-tree edits: an add pairs a parent with child objects, and a remove
 * holds an array of objects.
 */
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    internal class RenderChangeItem
    {
    }
    internal sealed class RenderAddItem: RenderChangeItem
    {
        internal Object3D parent;

        internal IEnumerable<Object3D> chidren;

    }
    internal sealed class RenderRemoveItem:RenderChangeItem
    {
        internal Object3D[] Objs;
    }
}
