using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// A plain container with no geometry of its own. Only the type tag is set.
    /// </summary>
    public class Group : Object3D
    {
        public Group()
        {
            type = "Group";
        }

        /// <summary>
        /// Objects drawn with this group although they belong elsewhere: a borrowed object keeps its
        /// own parent, so several groups may show the same object.
        /// </summary>
        public ListEx<Object3D> borrowChildren = new ListEx<Object3D>();

        /// <summary>Shows obj with this group, once, without taking it from its parent.</summary>
        public void Borrow(Object3D obj)
        {
            if (obj != null && !borrowChildren.Contains(obj))
                borrowChildren.Add(obj);
        }

        /// <summary>Stops showing obj with this group; its parent is left as it is.</summary>
        public void RemoveBorrow(Object3D obj)
        {
            borrowChildren.Remove(obj);
        }
    }
}
