/*
 * A named uniform that holds child uniforms in seq and forwards a composite value to each of them.
 * setValue picks each child's part by the child's id: as a list index, as a key of a JsObj, or
 * otherwise through GetField on the value.
 */
using System.Collections;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class StructuredUniform : UniformContainer, IUniform
    {
        public string _id;
        public string id { get { return _id; } }

        public StructuredUniform(string id)
        {
            _id = id;
        }

        public void setValue(object value, WebGLTextures textures)
        {
            if(value is IList)
            {
                IList v = (IList)value;
                for(int i = 0, n = seq.Count; i != n; ++i)
                {
                    var u = seq[i];
                    // Child ids must parse as integers here; for example, id "2" reads v[2], and a
                    // non-numeric id makes int.Parse throw.
                    u.setValue(v[int.Parse(u.id)], textures);
                }
            }
            else if(value is JsObj<object>)
            {
                var v = (JsObj<object>)value;
                for(int i = 0, n = seq.Count; i != n; ++i)
                {
                    var u = seq[i];
                    u.setValue(v[u.id], textures);
                }
            }
            else
            {
                for(int i = 0, n = seq.Count; i != n; ++i)
                {
                    var u = seq[i];
                    u.setValue(value.GetField(u.id), textures);
                }
            }
        }
    }
}
