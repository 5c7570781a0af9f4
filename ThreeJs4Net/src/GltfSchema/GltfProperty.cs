/*
 * Carries only the extension dictionary and extras of a glTF property, without a name. Both sit in
 * private fields exposed through unchecked get/set properties, and each has a predicate that
 * returns true only when its field is not null.
 */
using System.Collections.Generic;

namespace GltfSchema
{
    public class GltfProperty : IExt
    {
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
        /// An empty dictionary still returns true; only a null reference reports the extensions as
        /// absent.
        /// </summary>
        public bool shouldSerializeextensions()
        {
            return _extensions != null;
        }
        public bool shouldSerializeextras()
        {
            return _extras != null;
        }
    }
}
