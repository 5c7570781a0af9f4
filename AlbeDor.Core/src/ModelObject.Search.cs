using System.Collections.Generic;

namespace AlbeDor.Core
{
    public abstract partial class ModelObject
    {
        /// <summary>
        /// Walks up from start (itself included) to the first T, stopping with null at a TStop
        /// that is not a T. The document object ids passed on the way are pushed onto stack, so
        /// popping it runs from the top of the tree down to start.
        /// </summary>
        public static T SerachTypeUp<T, TStop>(ModelObject start, out Stack<long> stack)
            where T : ModelObject
            where TStop : ModelObject
        {
            stack = new Stack<long>();
            for (var current = start; current != null; current = current.Parent)
            {
                if (current.DocObj != null)
                    stack.Push(current.DocObj.Id);
                if (current is T found)
                    return found;
                if (current is TStop)
                    return null;
            }
            return null;
        }
    }
}
