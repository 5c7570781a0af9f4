/*
 * Gives named access to a string-keyed store of Uniform entries. Each property reads and writes
 * the entry whose key is the exact text of its own name, through the indexer it inherits from
 * JsObj<Uniform>. Neither class keeps any other state. A value set through a property is therefore
 * the same one reached by indexing with that string, and the reverse also holds.
 * UniformScrLineValues extends the same store with two more keys, pattern and resolution. What a
 * read of a never-assigned key gives back is decided by the JsObj indexer, not by this code.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// Declares no fields of its own, and every property is a pass-through to the base indexer.
    /// Which entries actually exist therefore depends on what callers have assigned, not on which
    /// properties are declared. Each key literal is typed out twice per property, once in the
    /// getter and once in the setter. If the two ever differed, a value written through the
    /// property could not be read back through it.
    /// </summary>
    public class Uniforms : JsObj<Uniform>
	{
		/// <summary>
		/// The properties from here through specularIntensityMapTransform all end in MapTransform.
		/// Most pair by name with a map key further down, so mapTransform goes with map and
		/// aoMapTransform goes with aoMap. That pairing exists only in the names; nothing in this
		/// class links the two entries, so setting one never updates the other.
		/// </summary>
		public Uniform mapTransform
		{
			// The property name and the string literal are separate pieces of text. Renaming the
			// property leaves the stored key as it was, while editing the literal alone moves the
			// property onto a different entry.
			get { return this["mapTransform"]; }
			set { this["mapTransform"] = value; }
		}

		public Uniform alphaMapTransform
		{
			get { return this["alphaMapTransform"]; }
			set { this["alphaMapTransform"] = value; }
		}

		public Uniform bumpMapTransform
		{
			get { return this["bumpMapTransform"]; }
			set { this["bumpMapTransform"] = value; }
		}

		public Uniform normalMapTransform
		{
			get { return this["normalMapTransform"]; }
			set { this["normalMapTransform"] = value; }
		}

		public Uniform displacementMapTransform
		{
			get { return this["displacementMapTransform"]; }
			set { this["displacementMapTransform"] = value; }
		}

		public Uniform emissiveMapTransform
		{
			get { return this["emissiveMapTransform"]; }
			set { this["emissiveMapTransform"] = value; }
		}

		public Uniform specularMapTransform
		{
			get { return this["specularMapTransform"]; }
			set { this["specularMapTransform"] = value; }
		}

		public Uniform lightMapTransform
		{
			get { return this["lightMapTransform"]; }
			set { this["lightMapTransform"] = value; }
		}

		public Uniform aoMapTransform
		{
			get { return this["aoMapTransform"]; }
			set { this["aoMapTransform"] = value; }
		}

		public Uniform metalnessMapTransform
		{
			get { return this["metalnessMapTransform"]; }
			set { this["metalnessMapTransform"] = value; }
		}

		public Uniform roughnessMapTransform
		{
			get { return this["roughnessMapTransform"]; }
			set { this["roughnessMapTransform"] = value; }
		}

		public Uniform sheenColorMapTransform
		{
			get { return this["sheenColorMapTransform"]; }
			set { this["sheenColorMapTransform"] = value; }
		}

		public Uniform sheenRoughnessMapTransform
		{
			get { return this["sheenRoughnessMapTransform"]; }
			set { this["sheenRoughnessMapTransform"] = value; }
		}

		public Uniform clearcoatMapTransform
		{
			get { return this["clearcoatMapTransform"]; }
			set { this["clearcoatMapTransform"] = value; }
		}

		public Uniform clearcoatRoughnessMapTransform
		{
			get { return this["clearcoatRoughnessMapTransform"]; }
			set { this["clearcoatRoughnessMapTransform"] = value; }
		}

		public Uniform clearcoatNormalMapTransform
		{
			get { return this["clearcoatNormalMapTransform"]; }
			set { this["clearcoatNormalMapTransform"] = value; }
		}

		public Uniform iridescenceMapTransform
		{
			get { return this["iridescenceMapTransform"]; }
			set { this["iridescenceMapTransform"] = value; }
		}

		public Uniform iridescenceThicknessMapTransform
		{
			get { return this["iridescenceThicknessMapTransform"]; }
			set { this["iridescenceThicknessMapTransform"] = value; }
		}

		public Uniform transmissionMapTransform
		{
			get { return this["transmissionMapTransform"]; }
			set { this["transmissionMapTransform"] = value; }
		}

		public Uniform thicknessMapTransform
		{
			get { return this["thicknessMapTransform"]; }
			set { this["thicknessMapTransform"] = value; }
		}

		public Uniform specularColorMapTransform
		{
			get { return this["specularColorMapTransform"]; }
			set { this["specularColorMapTransform"] = value; }
		}

		public Uniform specularIntensityMapTransform
		{
			get { return this["specularIntensityMapTransform"]; }
			set { this["specularIntensityMapTransform"] = value; }
		}

		/// <summary>
		/// From here the keys no longer share one suffix. Each is still looked up by the literal
		/// that matches the property name, so the same renaming rule applies.
		/// </summary>
		public Uniform diffuse
		{
			get { return this["diffuse"]; }
			set { this["diffuse"] = value; }
		}

		public Uniform opacity
		{
			get { return this["opacity"]; }
			set { this["opacity"] = value; }
		}

		public Uniform map
		{
			get { return this["map"]; }
			set { this["map"] = value; }
		}

		/// <summary>
		/// uvTransform and uv2Transform are two independent keys, and writing one leaves the other
		/// entry untouched.
		/// </summary>
		public Uniform uvTransform
		{
			get { return this["uvTransform"]; }
			set { this["uvTransform"] = value; }
		}

		public Uniform uv2Transform
		{
			get { return this["uv2Transform"]; }
			set { this["uv2Transform"] = value; }
		}

		public Uniform alphaMap
		{
			get { return this["alphaMap"]; }
			set { this["alphaMap"] = value; }
		}

		public Uniform alphaTest
		{
			get { return this["alphaTest"]; }
			set { this["alphaTest"] = value; }
		}

		public Uniform specularMap
		{
			get { return this["specularMap"]; }
			set { this["specularMap"] = value; }
		}

		/// <summary>
		/// envMap, flipEnvMap, envMapIntensity and reflectivity are four separate entries. This
		/// class does not require them to be set together or in any order.
		/// </summary>
		public Uniform envMap
		{
			get { return this["envMap"]; }
			set { this["envMap"] = value; }
		}

		public Uniform flipEnvMap
		{
			get { return this["flipEnvMap"]; }
			set { this["flipEnvMap"] = value; }
		}

		public Uniform reflectivity
		{
			get { return this["reflectivity"]; }
			set { this["reflectivity"] = value; }
		}

		/// <summary>
		/// ior and refractionRatio are separate properties with separate key strings. No value is
		/// derived from the other here, so both must be assigned if both are to be read.
		/// </summary>
		public Uniform ior
		{
			get { return this["ior"]; }
			set { this["ior"] = value; }
		}

		public Uniform refractionRatio
		{
			get { return this["refractionRatio"]; }
			set { this["refractionRatio"] = value; }
		}

		public Uniform aoMap
		{
			get { return this["aoMap"]; }
			set { this["aoMap"] = value; }
		}

		public Uniform aoMapIntensity
		{
			get { return this["aoMapIntensity"]; }
			set { this["aoMapIntensity"] = value; }
		}

		public Uniform lightMap
		{
			get { return this["lightMap"]; }
			set { this["lightMap"] = value; }
		}

		public Uniform lightMapIntensity
		{
			get { return this["lightMapIntensity"]; }
			set { this["lightMapIntensity"] = value; }
		}

		public Uniform emissiveMap
		{
			get { return this["emissiveMap"]; }
			set { this["emissiveMap"] = value; }
		}

		public Uniform bumpMap
		{
			get { return this["bumpMap"]; }
			set { this["bumpMap"] = value; }
		}

		/// <summary>
		/// bumpScale is its own key, distinct from bumpMap and bumpMapTransform. A caller that sets
		/// only the map still has to assign the scale entry separately.
		/// </summary>
		public Uniform bumpScale
		{
			get { return this["bumpScale"]; }
			set { this["bumpScale"] = value; }
		}

		public Uniform normalMap
		{
			get { return this["normalMap"]; }
			set { this["normalMap"] = value; }
		}

		public Uniform normalScale
		{
			get { return this["normalScale"]; }
			set { this["normalScale"] = value; }
		}

		public Uniform displacementMap
		{
			get { return this["displacementMap"]; }
			set { this["displacementMap"] = value; }
		}

		/// <summary>
		/// Four keys carry the displacement prefix: displacementMapTransform, displacementMap,
		/// displacementScale and displacementBias. Each is a stand-alone entry.
		/// </summary>
		public Uniform displacementScale
		{
			get { return this["displacementScale"]; }
			set { this["displacementScale"] = value; }
		}

		public Uniform displacementBias
		{
			get { return this["displacementBias"]; }
			set { this["displacementBias"] = value; }
		}

		public Uniform gradientMap
		{
			get { return this["gradientMap"]; }
			set { this["gradientMap"] = value; }
		}

		public Uniform metalnessMap
		{
			get { return this["metalnessMap"]; }
			set { this["metalnessMap"] = value; }
		}

		public Uniform roughnessMap
		{
			get { return this["roughnessMap"]; }
			set { this["roughnessMap"] = value; }
		}

		/// <summary>
		/// scale is a bare key, distinct from bumpScale, normalScale, displacementScale and
		/// clearcoatNormalScale. Writing it changes none of those entries.
		/// </summary>
		public Uniform scale
		{
			get { return this["scale"]; }
			set { this["scale"] = value; }
		}

		public Uniform color
		{
			get { return this["color"]; }
			set { this["color"] = value; }
		}

		public Uniform size
		{
			get { return this["size"]; }
			set { this["size"] = value; }
		}

		public Uniform emissive
		{
			get { return this["emissive"]; }
			set { this["emissive"] = value; }
		}

		public Uniform specular
		{
			get { return this["specular"]; }
			set { this["specular"] = value; }
		}

		public Uniform shininess
		{
			get { return this["shininess"]; }
			set { this["shininess"] = value; }
		}

		public Uniform roughness
		{
			get { return this["roughness"]; }
			set { this["roughness"] = value; }
		}

		public Uniform metalness
		{
			get { return this["metalness"]; }
			set { this["metalness"] = value; }
		}

		public Uniform envMapIntensity
		{
			get { return this["envMapIntensity"]; }
			set { this["envMapIntensity"] = value; }
		}

		/// <summary>
		/// The sheen keys are spread out: sheenColor and sheenRoughness, their two map keys below,
		/// and the two MapTransform keys near the top. Position in the class has no effect on
		/// lookup.
		/// </summary>
		public Uniform sheenColor
		{
			get { return this["sheenColor"]; }
			set { this["sheenColor"] = value; }
		}

		public Uniform rotation
		{
			get { return this["rotation"]; }
			set { this["rotation"] = value; }
		}

		public Uniform sheenRoughness
		{
			get { return this["sheenRoughness"]; }
			set { this["sheenRoughness"] = value; }
		}

		public Uniform sheenColorMap
		{
			get { return this["sheenColorMap"]; }
			set { this["sheenColorMap"] = value; }
		}

		public Uniform sheenRoughnessMap
		{
			get { return this["sheenRoughnessMap"]; }
			set { this["sheenRoughnessMap"] = value; }
		}

		public Uniform clearcoat
		{
			get { return this["clearcoat"]; }
			set { this["clearcoat"] = value; }
		}

		public Uniform clearcoatRoughness
		{
			get { return this["clearcoatRoughness"]; }
			set { this["clearcoatRoughness"] = value; }
		}

		public Uniform clearcoatMap
		{
			get { return this["clearcoatMap"]; }
			set { this["clearcoatMap"] = value; }
		}

		public Uniform clearcoatRoughnessMap
		{
			get { return this["clearcoatRoughnessMap"]; }
			set { this["clearcoatRoughnessMap"] = value; }
		}

		public Uniform clearcoatNormalScale
		{
			get { return this["clearcoatNormalScale"]; }
			set { this["clearcoatNormalScale"] = value; }
		}

		public Uniform clearcoatNormalMap
		{
			get { return this["clearcoatNormalMap"]; }
			set { this["clearcoatNormalMap"] = value; }
		}

		public Uniform iridescence
		{
			get { return this["iridescence"]; }
			set { this["iridescence"] = value; }
		}

		/// <summary>
		/// iridescenceIOR and ior use different key strings and are kept as separate properties, so
		/// assigning one does not set the other.
		/// </summary>
		public Uniform iridescenceIOR
		{
			get { return this["iridescenceIOR"]; }
			set { this["iridescenceIOR"] = value; }
		}

		/// <summary>
		/// The minimum and maximum thickness entries are stored exactly as given. Nothing here
		/// checks that the minimum stays at or below the maximum.
		/// </summary>
		public Uniform iridescenceThicknessMinimum
		{
			get { return this["iridescenceThicknessMinimum"]; }
			set { this["iridescenceThicknessMinimum"] = value; }
		}

		public Uniform iridescenceThicknessMaximum
		{
			get { return this["iridescenceThicknessMaximum"]; }
			set { this["iridescenceThicknessMaximum"] = value; }
		}

		public Uniform iridescenceMap
		{
			get { return this["iridescenceMap"]; }
			set { this["iridescenceMap"] = value; }
		}

		public Uniform iridescenceThicknessMap
		{
			get { return this["iridescenceThicknessMap"]; }
			set { this["iridescenceThicknessMap"] = value; }
		}

		public Uniform transmission
		{
			get { return this["transmission"]; }
			set { this["transmission"] = value; }
		}

		/// <summary>
		/// transmissionSamplerMap and transmissionSamplerSize are held under two separate keys.
		/// This class does not keep them consistent with each other or with transmissionMap.
		/// </summary>
		public Uniform transmissionSamplerMap
		{
			get { return this["transmissionSamplerMap"]; }
			set { this["transmissionSamplerMap"] = value; }
		}

		public Uniform transmissionSamplerSize
		{
			get { return this["transmissionSamplerSize"]; }
			set { this["transmissionSamplerSize"] = value; }
		}

		public Uniform transmissionMap
		{
			get { return this["transmissionMap"]; }
			set { this["transmissionMap"] = value; }
		}

		public Uniform thickness
		{
			get { return this["thickness"]; }
			set { this["thickness"] = value; }
		}

		public Uniform thicknessMap
		{
			get { return this["thicknessMap"]; }
			set { this["thicknessMap"] = value; }
		}

		/// <summary>
		/// attenuationDistance and attenuationColor are independent entries with no validation of
		/// range or sign.
		/// </summary>
		public Uniform attenuationDistance
		{
			get { return this["attenuationDistance"]; }
			set { this["attenuationDistance"] = value; }
		}

		public Uniform attenuationColor
		{
			get { return this["attenuationColor"]; }
			set { this["attenuationColor"] = value; }
		}

		public Uniform specularIntensity
		{
			get { return this["specularIntensity"]; }
			set { this["specularIntensity"] = value; }
		}

		public Uniform specularColor
		{
			get { return this["specularColor"]; }
			set { this["specularColor"] = value; }
		}

		public Uniform specularIntensityMap
		{
			get { return this["specularIntensityMap"]; }
			set { this["specularIntensityMap"] = value; }
		}

		public Uniform specularColorMap
		{
			get { return this["specularColorMap"]; }
			set { this["specularColorMap"] = value; }
		}

		/// <summary>
		/// matcap, referencePosition, nearDistance and farDistance are plain keys like the rest.
		/// Nothing here checks that nearDistance is below farDistance.
		/// </summary>
		public Uniform matcap
		{
			get { return this["matcap"]; }
			set { this["matcap"] = value; }
		}

		public Uniform referencePosition
		{
			get { return this["referencePosition"]; }
			set { this["referencePosition"] = value; }
		}

		public Uniform nearDistance
		{
			get { return this["nearDistance"]; }
			set { this["nearDistance"] = value; }
		}

		public Uniform farDistance
		{
			get { return this["farDistance"]; }
			set { this["farDistance"] = value; }
		}

		/// <summary>
		/// The light keys from here through ltc_2 live in the same single store as the material
		/// keys above. One Uniforms instance can therefore carry both kinds side by side, and the
		/// indexer distinguishes them only by string.
		/// </summary>
		public Uniform ambientLightColor
		{
			get { return this["ambientLightColor"]; }
			set { this["ambientLightColor"] = value; }
		}

		public Uniform lightProbe
		{
			get { return this["lightProbe"]; }
			set { this["lightProbe"] = value; }
		}

		/// <summary>
		/// Each light family splits across several keys, such as directionalLights,
		/// directionalLightShadows, directionalShadowMap and directionalShadowMatrix. They are set
		/// one by one, and nothing here keeps their contents in step.
		/// </summary>
		public Uniform directionalLights
		{
			get { return this["directionalLights"]; }
			set { this["directionalLights"] = value; }
		}

		public Uniform directionalLightShadows
		{
			get { return this["directionalLightShadows"]; }
			set { this["directionalLightShadows"] = value; }
		}

		public Uniform directionalShadowMap
		{
			get { return this["directionalShadowMap"]; }
			set { this["directionalShadowMap"] = value; }
		}

		public Uniform directionalShadowMatrix
		{
			get { return this["directionalShadowMatrix"]; }
			set { this["directionalShadowMatrix"] = value; }
		}

		public Uniform spotLights
		{
			get { return this["spotLights"]; }
			set { this["spotLights"] = value; }
		}

		public Uniform spotLightShadows
		{
			get { return this["spotLightShadows"]; }
			set { this["spotLightShadows"] = value; }
		}

		public Uniform spotLightMap
		{
			get { return this["spotLightMap"]; }
			set { this["spotLightMap"] = value; }
		}

		public Uniform spotShadowMap
		{
			get { return this["spotShadowMap"]; }
			set { this["spotShadowMap"] = value; }
		}

		public Uniform spotLightMatrix
		{
			get { return this["spotLightMatrix"]; }
			set { this["spotLightMatrix"] = value; }
		}

		/// <summary>
		/// pointLights and its three related keys follow the same split as the directional and spot
		/// groups, each one a separate entry.
		/// </summary>
		public Uniform pointLights
		{
			get { return this["pointLights"]; }
			set { this["pointLights"] = value; }
		}

		public Uniform pointLightShadows
		{
			get { return this["pointLightShadows"]; }
			set { this["pointLightShadows"] = value; }
		}

		public Uniform pointShadowMap
		{
			get { return this["pointShadowMap"]; }
			set { this["pointShadowMap"] = value; }
		}

		public Uniform pointShadowMatrix
		{
			get { return this["pointShadowMatrix"]; }
			set { this["pointShadowMatrix"] = value; }
		}

		public Uniform hemisphereLights
		{
			get { return this["hemisphereLights"]; }
			set { this["hemisphereLights"] = value; }
		}

		public Uniform rectAreaLights
		{
			get { return this["rectAreaLights"]; }
			set { this["rectAreaLights"] = value; }
		}

		/// <summary>
		/// ltc_1 and ltc_2 are two distinct keys, each read and written by the literal that matches
		/// its property name.
		/// </summary>
		public Uniform ltc_1
		{
			get { return this["ltc_1"]; }
			set { this["ltc_1"] = value; }
		}

		public Uniform ltc_2
		{
			get { return this["ltc_2"]; }
			set { this["ltc_2"] = value; }
		}

		/// <summary>
		/// The fog keys are separate entries, and this class does not check that fogNear is below
		/// fogFar.
		/// </summary>
		public Uniform fogDensity
		{
			get { return this["fogDensity"]; }
			set { this["fogDensity"] = value; }
		}

		public Uniform fogNear
		{
			get { return this["fogNear"]; }
			set { this["fogNear"] = value; }
		}

		public Uniform fogFar
		{
			get { return this["fogFar"]; }
			set { this["fogFar"] = value; }
		}

		public Uniform fogColor
		{
			get { return this["fogColor"]; }
			set { this["fogColor"] = value; }
		}

		/// <summary>
		/// center is the last key declared on the base class. Any instance of either class exposes
		/// it.
		/// </summary>
		public Uniform center
		{
			get { return this["center"]; }
			set { this["center"] = value; }
		}
    }

    /// <summary>
    /// Inherits every property of Uniforms, so one instance answers all the base keys plus pattern
    /// and resolution from a single shared store. Being sealed, it cannot be derived from further.
    /// </summary>
    public sealed class UniformScrLineValues : Uniforms
	{
		/// <summary>
		/// pattern and resolution are declared only on this subclass. Code that holds the object
		/// typed as plain Uniforms can still reach these entries through the inherited indexer with
		/// the same strings, just not through named properties.
		/// </summary>
		public Uniform pattern
		{
			get { return this["pattern"]; }
			set { this["pattern"] = value; }
		}

		/// <summary>
		/// resolution is a separate key from size and transmissionSamplerSize, and setting it
		/// leaves both of those entries unchanged.
		/// </summary>
		public Uniform resolution
		{
			get { return this["resolution"]; }
			set { this["resolution"] = value; }
		}
	}
}
