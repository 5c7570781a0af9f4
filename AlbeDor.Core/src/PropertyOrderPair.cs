/*
 * Pairs a property name with its display order so that PropertySorter can sort names by order and
 * then by name.
 */
using System;

namespace AlbeDor.Core
{
    public class PropertyOrderPair : IComparable
    {
        private int _order;
        private string _name;
        public string Name
        {
            get
            {
                return _name;
            }
        }

        public PropertyOrderPair(string name, int order)
        {
            _order = order;
            _name = name;
        }

        /// <summary>
        /// Lower order sorts first. For example, ("Width", 0) against ("Base", 1) gives -1, and two
        /// order-0 pairs fall back to string.Compare on their names.
        /// </summary>
        public int CompareTo(object obj)
        {
            int order = ((PropertyOrderPair)obj)._order;
            if (order == _order)
            {
                string name = ((PropertyOrderPair)obj)._name;
                return string.Compare(_name, name);
            }
            else if (order > _order)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
    }
}
