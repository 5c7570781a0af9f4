using System.Collections.Generic;

namespace GltfSchema
{
    /// <summary>
    /// Holds an orthographic or a perspective block, with type telling which applies. Nothing in
    /// this class keeps type in step with which of the two is set.
    /// </summary>
    public class Camera : IExt
    {
        private CameraOrthographic _orthographic;
        /// <summary>
        /// An orthographic camera containing properties to create an orthographic projection matrix.
        /// </summary>
        public CameraOrthographic orthographic
        {
            get
            {
                return _orthographic;
            }
            set
            {
                _orthographic = value;
            }
        }
        private CameraPerspective _perspective;
        /// <summary>
        /// A perspective camera containing properties to create a perspective projection matrix.
        /// </summary>
        public CameraPerspective perspective
        {
            get
            {
                return _perspective;
            }
            set
            {
                _perspective = value;
            }
        }
        /// <summary>
        /// Member names are lowercase, spelled the same as the glTF camera type strings.
        /// </summary>
        public enum TypeEnum
        {
            perspective,
            orthographic,
        }
        /// <summary>
        /// Nullable so an unset type can be told apart from perspective, which is the enum's zero
        /// value.
        /// </summary>
        private TypeEnum? _type;
        /// <summary>
        /// Specifies if the camera uses a perspective or orthographic projection.
        /// </summary>
        public TypeEnum? type
        {
            get
            {
                return _type;
            }
            set
            {
                _type = value;
            }
        }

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
        /// Each shouldSerialize method returns false only while its backing field is null. An empty
        /// dictionary or empty string still counts as set.
        /// </summary>
        public bool shouldSerializeorthographic()
        {
            return _orthographic != null;
        }
        public bool shouldSerializeperspective()
        {
            return _perspective != null;
        }
        public bool shouldSerializename()
        {
            return _name != null;
        }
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
