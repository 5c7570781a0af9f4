/*
 * Vertex and fragment shaders for drawing a texture with adjustable opacity. The fragment shader
 * multiplies the sampled alpha by opacity and discards any fragment whose result falls below 0.1;
 * for example, alpha 0.5 with opacity 0.15 gives 0.075 and is dropped. The static constructor
 * builds one shared uniforms set, tDiffuse null and opacity 1, so every user reading it sees the
 * same values.
 */
namespace ThreeJs4Net
{
    public static class RenderTargetShader
    {
        public const string vertexShader = @"
			varying vec2 vUv;

			void main() {

				vUv = uv;
				gl_Position = projectionMatrix * modelViewMatrix * vec4( position, 1.0 );

			}
		";
        public const string fragmentShader = @"
			uniform float opacity;

			uniform sampler2D tDiffuse;

			varying vec2 vUv;

			void main() {

				vec4 texColor= texture2D( tDiffuse, vUv );
                texColor.a*=opacity;
                if(texColor.a<0.1)
                    discard;
				gl_FragColor= texColor;


			}
		";

        public static Uniforms uniforms;
        static RenderTargetShader()
        {
            Uniforms uniforms = new Uniforms();
            uniforms.Add("tDiffuse", new Uniform(null, true));
            uniforms.Add("opacity", new Uniform(1d, true));
            RenderTargetShader.uniforms = uniforms;
        }
    }
}
