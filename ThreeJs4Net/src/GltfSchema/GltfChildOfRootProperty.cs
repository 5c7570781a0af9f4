/*
 * Holds the optional name, extension dictionary and extras of a glTF object. Each value lives in a
 * private field behind a property that stores and returns it unchanged, with no checks. Each field
 * also has a predicate that reports whether it is set.
 */
using System.Collections.Generic;

namespace GltfSchema
{
    public class GltfChildOfRootProperty : IExt
    {
        private string _name;
        /// <summary>
        /// The user-defined name of this object.
        /// </summary>
        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        private Dictionary<string, object> _extensions;
        /// <summary>
        /// Dictionary object with extension-specific objects.
        /// </summary>
        public Dictionary<string, object> extensions
        {
            get
            {
                return _extensions;
            }
            set
            {
                _extensions = value;
            }
        }
        private object _extras;
        /// <summary>
        /// Application-specific data.
        /// </summary>
        public object extras
        {
            get
            {
                return _extras;
            }
            set
            {
                _extras = value;
            }
        }
        /// <summary>
        /// True only while a name is assigned; an empty string still counts as set, since only null
        /// is tested.
        /// </summary>
        public bool shouldSerializename()
        {
            return _name != null;
        }
        public bool shouldSerializeextensions()
        {
            return _extensions != null;
        }
        /// <summary>
        /// Because extras is typed object, any value counts as set, even a boxed zero or false;
        /// only null gives false.
        /// </summary>
        public bool shouldSerializeextras()
        {
            return _extras != null;
        }
    }
}
