/*
 * A shader material that paints every fragment of a mesh in one flat color carrying an integer id.
 * Blending is off, so each drawn fragment replaces what the target held. MeshVisibilityCuller
 * reads these colors back to tell which mesh covers each pixel.
 */
using System.Runtime.CompilerServices;
using AlbeDor.MathLib;
using System.Collections.Concurrent;

namespace ThreeJs4Net.projection;

public class IDMaterial : ShaderMaterial
{
    public int ObjectId
    {
        // Rebuilds the id by scaling each channel back by 255 and shifting it into its byte.
        get => ((int)(_objectId.X * 255.0)) | ((int)(_objectId.Y * 255.0) << 8) | ((int)(_objectId.Z * 255.0) << 16);
        set
        {
            IdCodec.EncodeId(value, _objectId);
            uniforms["objectId"].value = _objectId;
        }
    }

    private Vector4 _objectId = new Vector4();

    public IDMaterial()
    {
        glslVersion = "300 es";
        blending = Blending.NoBlending;
        uniforms = new Uniforms
        {
            ["objectId"] = new Uniform { value = new Vector4() }
        };

        vertexShader = @"
                void main() {
                    gl_Position = projectionMatrix * modelViewMatrix * vec4(position, 1.0);
                }";

        fragmentShader = @"
                layout(location = 0) out vec4 out_id;
                uniform vec4 objectId;

                void main() {
                    out_id = objectId;
                }";
    }
}
