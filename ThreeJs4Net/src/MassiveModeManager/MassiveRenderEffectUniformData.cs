/*
 * Keeps cloned copies of materials that draw objects either grayed out or highlighted, and feeds
 * the effect settings to the shaders as uniforms. GetOrCreate snapshots the source material into a
 * key. On a miss it disposes older clones of the same source and mode, then clones the source,
 * wraps its build hook and applies opacity, transparency and uniform data. The effect values live
 * in each clone's userData as one MassiveRenderEffectUniformData whose Uniform objects are handed
 * to the compiled program at build time. As a result, UpdateOptions can change values in place on
 * every cached clone, and Clear disposes all clones.
 */
using AlbeDor.MathLib;
using System;

namespace ThreeJs4Net.MassiveModeManager
{
    internal sealed class MassiveRenderEffectMaterialCache
    {
        private MassiveRenderEffectOptions options;
        /// <summary>
        /// Keyed by a snapshot of the source's look, so a changed source misses the cache instead
        /// of reusing an outdated clone.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<MassiveMaterialEffectKey, Material> materials =
            new System.Collections.Concurrent.ConcurrentDictionary<MassiveMaterialEffectKey, Material>();

        public MassiveRenderEffectMaterialCache(MassiveRenderEffectOptions options)
        {
            // A null argument falls back to default options, so ApplyEffect never reads through a
            // null options object.
            this.options = options ?? new MassiveRenderEffectOptions();
        }

        /// <summary>
        /// Example: a highlighted clone exists for source id 5 with red color; after the source
        /// turns green its key differs only in Color, so the red clone is disposed and a green one
        /// is built.
        /// </summary>
        public Material GetOrCreate(Material source, bool isHighlight)
        {
            MassiveMaterialEffectKey key = MassiveMaterialEffectKey.Create(source, isHighlight);
            if (!materials.ContainsKey(key))
            {
                RemoveStaleEntries(source.id, isHighlight, key);
            }

            // The factory runs only when the key is absent; the returned clone is owned by the
            // cache and disposed by Clear or a later stale sweep.
            return materials.GetOrAdd(key, _ => CreateEffectMaterial(source, isHighlight));
        }

        /// <summary>
        /// Passes false for forceMaterialUpdate, so a clone is only marked needsUpdate when its
        /// transparent or depthWrite flags had been changed since the effect was applied; opacity
        /// and uniform values are written in place.
        /// </summary>
        public void UpdateOptions(MassiveRenderEffectOptions options)
        {
            this.options = options ?? new MassiveRenderEffectOptions();

            foreach (var item in materials)
            {
                ApplyEffect(item.Value, item.Key.IsHighlight, false);
            }
        }

        /// <summary>
        /// Disposes before clearing, so no cached clone is left undisposed when the dictionary
        /// empties.
        /// </summary>
        public void Clear()
        {
            foreach (Material value in materials.Values)
            {
                value.dispose();
            }
            materials.Clear();
        }

        /// <summary>
        /// Works on a clone so the source material keeps its own opacity, transparency and depth
        /// settings.
        /// </summary>
        private Material CreateEffectMaterial(Material source, bool isHighlight)
        {
            Material clone = source.clone();
            AttachUniformBuildAction(clone);
            ApplyEffect(clone, isHighlight, true);
            return clone;
        }

        /// <summary>
        /// Chains any existing build hook first, then adds the effect uniforms when the renderer
        /// passes program parameters. The lambda captures the material, so each build reads
        /// whatever uniform data is in its userData at that time.
        /// </summary>
        private static void AttachUniformBuildAction(Material material)
        {
            Action<Object3D, object, object> sourceOnBuild = material.onBuildAction;
            material.onBuildAction = (obj, parameters, renderer) =>
            {
                sourceOnBuild?.Invoke(obj, parameters, renderer);
                if (parameters is WebGLPrograms.Parameters programParameters)
                {
                    MassiveRenderEffectUniformData.EnsureUniforms(material, programParameters.uniforms);
                }
            };
        }

        /// <summary>
        /// Drops every other entry with the same material id and mode. TryRemove succeeds for only
        /// one caller per entry, so each stale clone is disposed once even if two sweeps overlap.
        /// </summary>
        private void RemoveStaleEntries(int materialId, bool isHighlight, MassiveMaterialEffectKey currentKey)
        {
            foreach (var item in materials)
            {
                if (item.Key.MaterialId == materialId &&
                    item.Key.IsHighlight == isHighlight &&
                    item.Key != currentKey &&
                    materials.TryRemove(item.Key, out Material stale))
                {
                    stale.dispose();
                }
            }
        }

        /// <summary>
        /// needsUpdate is read before transparent and depthWrite are forced. Example: a clone
        /// already transparent with depthWrite false gives false, so UpdateOptions only changes
        /// opacity and uniform values without recompiling.
        /// </summary>
        private void ApplyEffect(Material material, bool isHighlight, bool forceMaterialUpdate)
        {
            material.opacity = isHighlight ? options.HighlightMaterialOpacity : options.GrayOpacity;
            bool needsUpdate = !material.transparent || material.depthWrite;
            material.transparent = true;
            material.depthWrite = false;
            MassiveRenderEffectUniformData.Set(material, options);

            if (forceMaterialUpdate || needsUpdate)
            {
                material.needsUpdate = true;
            }
        }

        /// <summary>
        /// Value equality across all fields decides cache hits; absent color, emissive or texture
        /// map ids count as 0, and opacities are compared exactly.
        /// </summary>
        private readonly record struct MassiveMaterialEffectKey(
            int MaterialId,
            int MaterialVersion,
            bool IsHighlight,
            double Opacity,
            bool Transparent,
            int Side,
            int DepthFunc,
            bool DepthTest,
            bool DepthWrite,
            int Color,
            int Emissive,
            double EmissiveIntensity,
            int MapId,
            int AlphaMapId,
            int AoMapId,
            int EnvMapId,
            int LightMapId,
            int SpecularMapId)
        {
            public static MassiveMaterialEffectKey Create(Material material, bool isHighlight) => new MassiveMaterialEffectKey(
                material.id,
                material.version,
                isHighlight,
                material.opacity,
                material.transparent,
                material.side,
                material.depthFunc,
                material.depthTest,
                material.depthWrite,
                material.color?.GetHex() ?? 0,
                material.emissive?.GetHex() ?? 0,
                material.emissiveIntensity,
                material.map?.id ?? 0,
                material.alphaMap?.id ?? 0,
                material.aoMap?.id ?? 0,
                material.envMap?.id ?? 0,
                material.lightMap?.id ?? 0,
                material.specularMap?.id ?? 0);
        }
    }

    /// <summary>
    /// Each numeric setter clamps to 0..1, so GrayOpacity = 1.4 stores 1 and -0.2 stores 0;
    /// GrayColor is not checked and may be set to null.
    /// </summary>
    public sealed class MassiveRenderEffectOptions
    {
        public Color GrayColor { get; set; } = new Color(0.8, 0.8, 0.8);

        private double grayOpacity = 0.3;
        public double GrayOpacity
        {
            get => grayOpacity;
            set => grayOpacity = Clamp01(value);
        }

        private double grayColorMix = 1;
        public double GrayColorMix
        {
            get => grayColorMix;
            set => grayColorMix = Clamp01(value);
        }

        private double highlightOpacity = 0.5;
        public double HighlightOpacity
        {
            get => highlightOpacity;
            set => highlightOpacity = Clamp01(value);
        }

        private double highlightColorMix = 0.8;
        public double HighlightColorMix
        {
            get => highlightColorMix;
            set => highlightColorMix = Clamp01(value);
        }

        private double highlightMaterialOpacity = 0.7;
        public double HighlightMaterialOpacity
        {
            get => highlightMaterialOpacity;
            set => highlightMaterialOpacity = Clamp01(value);
        }

        /// <summary>
        /// A null GrayColor is replaced by the default gray (0.8, 0.8, 0.8) instead of being copied
        /// as null.
        /// </summary>
        public MassiveRenderEffectOptions Clone() => new MassiveRenderEffectOptions()
        {
            GrayColor = GrayColor?.Clone() ?? new Color(0.8, 0.8, 0.8),
            GrayOpacity = GrayOpacity,
            GrayColorMix = GrayColorMix,
            HighlightOpacity = HighlightOpacity,
            HighlightColorMix = HighlightColorMix,
            HighlightMaterialOpacity = HighlightMaterialOpacity
        };

        /// <summary>
        /// A null source leaves every value unchanged.
        /// </summary>
        internal void CopyFrom(MassiveRenderEffectOptions source)
        {
            if (source == null)
            {
                return;
            }

            GrayColor = source.GrayColor?.Clone() ?? new Color(0.8, 0.8, 0.8);
            GrayOpacity = source.GrayOpacity;
            GrayColorMix = source.GrayColorMix;
            HighlightOpacity = source.HighlightOpacity;
            HighlightColorMix = source.HighlightColorMix;
            HighlightMaterialOpacity = source.HighlightMaterialOpacity;
        }

        private static double Clamp01(double value) => Math.Max(0, Math.Min(1, value));
    }

    /// <summary>
    /// Per-material holder of effect values stored in userData, plus lazily made Uniform objects
    /// that stay the same instances for the material's lifetime.
    /// </summary>
    public sealed class MassiveRenderEffectUniformData
    {
        private const string UserDataKey = "__massiveRenderEffectUniformData";
        /// <summary>
        /// Built from null options, so it holds the default values; returned by lookups when a
        /// material carries no data.
        /// </summary>
        private static readonly MassiveRenderEffectUniformData Default = Create(null);

        public MassiveRenderEffectUniformData()
        {
        }

        /// <summary>
        /// Null until EnsureUniforms runs; afterwards the same instances are reused, so programs
        /// that received them see later values.
        /// </summary>
        private Uniform grayColorUniform;
        private Uniform grayOpacityUniform;
        private Uniform grayColorMixUniform;
        private Uniform highlightOpacityUniform;
        private Uniform highlightColorMixUniform;

        public Color GrayColor { get; private set; } = new Color(0.8, 0.8, 0.8);
        public double GrayOpacity { get; private set; } = 0.3;
        public double GrayColorMix { get; private set; } = 1;
        public double HighlightOpacity { get; private set; } = 0.5;
        public double HighlightColorMix { get; private set; } = 0.8;

        /// <summary>
        /// Null options give 0.8 gray, 0.3, 1, 0.5 and 0.8, the same defaults as
        /// MassiveRenderEffectOptions; values then go into any uniforms already created.
        /// </summary>
        public void Apply(MassiveRenderEffectOptions options)
        {
            Color sourceColor = options?.GrayColor ?? new Color(0.8, 0.8, 0.8);
            GrayColor = sourceColor.Clone();
            GrayOpacity = options?.GrayOpacity ?? 0.3;
            GrayColorMix = options?.GrayColorMix ?? 1;
            HighlightOpacity = options?.HighlightOpacity ?? 0.5;
            HighlightColorMix = options?.HighlightColorMix ?? 0.8;
            UpdateUniformValues();
        }

        /// <summary>
        /// Creates each uniform only once, refreshes their values, then registers them under the
        /// massive-prefixed names the shader looks up. A null uniforms map does nothing and creates
        /// no uniforms.
        /// </summary>
        public void EnsureUniforms(Uniforms uniforms)
        {
            if (uniforms == null)
            {
                return;
            }

            Uniform grayColor = grayColorUniform ?? (grayColorUniform = new Uniform(GrayColor.Clone()));
            Uniform grayOpacity = grayOpacityUniform ?? (grayOpacityUniform = new Uniform(GrayOpacity));
            Uniform grayColorMix = grayColorMixUniform ?? (grayColorMixUniform = new Uniform(GrayColorMix));
            Uniform highlightOpacity = highlightOpacityUniform ?? (highlightOpacityUniform = new Uniform(HighlightOpacity));
            Uniform highlightColorMix = highlightColorMixUniform ?? (highlightColorMixUniform = new Uniform(HighlightColorMix));
            UpdateUniformValues();

            uniforms["massiveGrayColor"] = grayColor;
            uniforms["massiveGrayOpacity"] = grayOpacity;
            uniforms["massiveGrayColorMix"] = grayColorMix;
            uniforms["massiveHighlightOpacity"] = highlightOpacity;
            uniforms["massiveHighlightColorMix"] = highlightColorMix;
        }

        /// <summary>
        /// Writes the color into the uniform's existing Color through Copy rather than assigning a
        /// new object; uniforms not yet created are skipped.
        /// </summary>
        private void UpdateUniformValues()
        {
            if (grayColorUniform?.value is Color color)
            {
                color.Copy(GrayColor);
            }
            if (grayOpacityUniform != null)
            {
                grayOpacityUniform.value = GrayOpacity;
            }
            if (grayColorMixUniform != null)
            {
                grayColorMixUniform.value = GrayColorMix;
            }
            if (highlightOpacityUniform != null)
            {
                highlightOpacityUniform.value = HighlightOpacity;
            }
            if (highlightColorMixUniform != null)
            {
                highlightColorMixUniform.value = HighlightColorMix;
            }
        }

        public static MassiveRenderEffectUniformData Create(MassiveRenderEffectOptions options)
        {
            MassiveRenderEffectUniformData data = new MassiveRenderEffectUniformData();
            data.Apply(options);
            return data;
        }

        public static MassiveRenderEffectUniformData GetOrDefault(Material material)
        {
            // Never returns null: a material without data yields the shared default instance.
            return TryGet(material, out MassiveRenderEffectUniformData data) ? data : Default;
        }

        /// <summary>
        /// Fails for a null material, missing userData, a missing key or a value of another type;
        /// effectData is then Default rather than null.
        /// </summary>
        public static bool TryGet(Material material, out MassiveRenderEffectUniformData effectData)
        {
            if (material?.userData != null &&
                material.userData.tryGet(UserDataKey, out object value) &&
                value is MassiveRenderEffectUniformData data)
            {
                effectData = data;
                return true;
            }

            effectData = Default;
            return false;
        }

        /// <summary>
        /// Reuses an existing data object so uniforms already given to programs keep updating; if
        /// the key holds some other type, it is replaced by new data.
        /// </summary>
        public static void Set(Material material, MassiveRenderEffectOptions options)
        {
            if (material == null)
            {
                return;
            }

            if (material.userData == null)
            {
                material.userData = new JsObj<object>();
            }

            if (material.userData.tryGet(UserDataKey, out object existing) &&
                existing is MassiveRenderEffectUniformData data)
            {
                data.Apply(options);
            }
            else
            {
                material.userData[UserDataKey] = Create(options);
            }
        }

        /// <summary>
        /// A material seen by the renderer without effect data first gets default-option data; the
        /// second TryGet then finds it, so data is never the shared Default here.
        /// </summary>
        public static void EnsureUniforms(Material material, Uniforms uniforms)
        {
            if (material == null)
            {
                return;
            }

            if (!TryGet(material, out MassiveRenderEffectUniformData data))
            {
                Set(material, null);
                TryGet(material, out data);
            }

            data.EnsureUniforms(uniforms);
        }
    }
}
