/*
 * Fills the light uniform set with empty lists for each light kind, their shadow data, shadow maps
 * and matrices, and null ltc_1 and ltc_2. Light and shadow uniforms also get a properties map of
 * key names, each bound to its own empty JsObj, and these maps add no list entries. All uniforms
 * are built with object initializers, so needsUpdate stays null instead of the true the value
 * constructor sets.
 */
using AlbeDor.MathLib;
namespace ThreeJs4Net
{
    public class UniformLightsValues : Uniforms
    {
        public UniformLightsValues() : base()
        {
            // ambientLightColor is the only list typed to Color; all the others hold object.
            ambientLightColor =
            new Uniform { value = new ListEx<Color>() };

            lightProbe = new Uniform
            {
                value = new ListEx<object>()
            };

            // Keys are direction and color, and each key gets a separate JsObj, so no two keys
            // share an instance.
            directionalLights = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object>
                {
                    {"direction",new JsObj<object>()},
                    {"color",new JsObj<object>()}
                }
            };

            // These four shadow keys match spotLightShadows; pointLightShadows adds
            // shadowCameraNear and shadowCameraFar.
            directionalLightShadows = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object>
                {
                    {"shadowBias",new JsObj<object>()},
                    {"shadowNormalBias",new JsObj<object>()},
                    {"shadowRadius",new JsObj<object>()},
                    {"shadowMapSize",new JsObj<object>()}
                }
            };

            // Shadow map and matrix lists get no properties map, so properties stays null for
            // them, as it does for ambientLightColor and lightProbe.
            directionalShadowMap = new Uniform { value = new ListEx<object>() };
            directionalShadowMatrix = new Uniform { value = new ListEx<object>() };

            // Spot lights have seven keys, more than any other uniform here.
            spotLights = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object> {
                    {"color",new JsObj<object>() },
                    {"position",new JsObj<object>() },
                    {"direction",new JsObj<object>() },
                    {"distance",new JsObj<object>() },
                    {"coneCos",new JsObj<object>() },
                    {"penumbraCos",new JsObj<object>() },
                    {"decay",new JsObj<object>() }
                }
            };

            spotLightShadows = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object>
                {
                    {"shadowBias",new JsObj<object>()},
                    {"shadowNormalBias",new JsObj<object>()},
                    {"shadowRadius",new JsObj<object>()},
                    {"shadowMapSize",new JsObj<object>()}
                }
            };

            // Three separate lists with no properties map.
            spotLightMap = new Uniform { value = new ListEx<object>() };
            spotShadowMap = new Uniform { value = new ListEx<object>() };
            spotLightMatrix = new Uniform { value = new ListEx<object>() };

            // Point lights use color, position, decay and distance.
            pointLights = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object>
                {
                    {"color",new JsObj<object>()},
                    {"position",new JsObj<object>()},
                    {"decay",new JsObj<object>()},
                    {"distance",new JsObj<object>()}
                }
            };

            // Six keys: the four shared shadow keys plus shadowCameraNear and shadowCameraFar.
            pointLightShadows = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object>
                {
                    {"shadowBias",new JsObj<object>()},
                    {"shadowNormalBias",new JsObj<object>()},
                    {"shadowRadius",new JsObj<object>()},
                    {"shadowMapSize",new JsObj<object>()},
                    {"shadowCameraNear",new JsObj<object>()},
                    {"shadowCameraFar",new JsObj<object>()}
                }
            };

            pointShadowMap = new Uniform { value = new ListEx<object>() };
            pointShadowMatrix = new Uniform { value = new ListEx<object>() };

            // Hemisphere lights use skyColor and groundColor in place of a single color.
            hemisphereLights = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object> {
                    {"direction",new JsObj<object>() },
                    {"skyColor",new JsObj<object>() },
                    {"groundColor",new JsObj<object>() }
                }
            };

            // Keys are color, position, width and height.
            rectAreaLights = new Uniform
            {
                value = new ListEx<object>(),
                properties = new JsObj<object>
                {
                    {"color",new JsObj<object>()},
                    {"position",new JsObj<object>()},
                    {"width",new JsObj<object>()},
                    {"height",new JsObj<object>()}
                }
            };

            // Unlike every other uniform in this set, these two hold no list.
            ltc_1 = new Uniform { value = null };
            ltc_2 = new Uniform { value = null };
        }
    }
}
