/*
 * Wraps a solid converted from SketchUp and keeps the element's per-face and solid-level materials
 * in step with it. Assigning SUSolid goes through SetProps into SetProp, which stores the solid in
 * the base Solid3d, rebuilds the materials and resets the cache between the before and after
 * change notifications. UpdateSolid repeats the material sync after the base rebuild. Faces
 * without a source material get placeholder entries that carry a fixed name and uuid prefix. The
 * solid material is the first face material that is not a placeholder, falling back to the first
 * non-null material of the source solid. Copy, Clone and the dictionary round trip carry the
 * SUSolid along.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    /// <summary>
    /// SketchUp 转来的实体图元。
    /// </summary>
    public class LcSUSolid3d : LcSolid3d
    {
        /// <summary>
        /// IsPlaceholderMaterial needs both this exact name and a uuid starting with the prefix
        /// below. A material that only happens to share the name is therefore still treated as
        /// real.
        /// </summary>
        private const string PlaceholderMaterialName = "__SU_FACE_PLACEHOLDER__";
        private const string PlaceholderMaterialUuidPrefix = "__su_face_placeholder__";

        public const int PN_SUSolid = 10110;

        /// <summary>
        /// SketchUp 转来的实体。
        /// </summary>
        public SUSolid3d SUSolid
        {
            set { SetProps((PN_SUSolid, value)); }
            // There is no separate field: the value lives in the base Solid3d, so a Solid3d of any
            // other type reads back as null.
            get { return Solid3d as SUSolid3d; }
        }

        public LcSUSolid3d() : base()
        {
            Type = BuiltinElementType.SUSolid;
        }

        public override Solid3d UpdateSolid()
        {
            base.UpdateSolid();
            // Runs after the base rebuild so the materials match the source solid as it is now.
            SyncMaterialsFromSUSolid();
            return SUSolid;
        }

        private void SyncMaterialsFromSUSolid()
        {
            SUSolid3d suSolid = SUSolid;
            if (suSolid == null)
            {
                // Without a source solid, both the face materials and the solid material are
                // cleared.
                SetMaterialsDirect(null);
                SetSolidMaterialDirect(null);
                return;
            }

            LcList<MaterialInfo> faceMaterials = BuildFaceMaterials(suSolid);
            // An empty slot list is stored as null rather than as an empty list.
            SetMaterialsDirect(faceMaterials.Count > 0 ? faceMaterials : null);
            SUSolidMaterial sourceMaterial = suSolid.Materials?.FirstOrDefault(material => material != null);
            // Placeholders are skipped here. If every face is a placeholder, the first non-null
            // source material is converted instead, and if there is none the solid material
            // becomes null.
            SetSolidMaterialDirect(faceMaterials.FirstOrDefault(IsRealMaterial) ??
                (sourceMaterial == null ? null : ToMaterialInfo(sourceMaterial)));
        }

        private static LcList<MaterialInfo> BuildFaceMaterials(SUSolid3d suSolid)
        {
            LcList<MaterialInfo> materials = new LcList<MaterialInfo>();
            // Null slots become placeholders rather than being dropped, so entry i of the result
            // always corresponds to slot i.
            List<SUSolidMaterial> suMaterials = suSolid.BuildRenderableMaterialSlots();
            for (int faceIndex = 0; faceIndex < suMaterials.Count; faceIndex++)
            {
                materials.Add(ToMaterialInfo(suMaterials[faceIndex], faceIndex));
            }

            return materials;
        }

        private static MaterialInfo ToMaterialInfo(SUSolidMaterial suMaterial, int faceIndex = -1)
        {
            if (suMaterial == null)
            {
                // The placeholder uuid carries the face index; face 3, for example, gives the
                // prefix followed by "3".
                return CreatePlaceholderMaterial(faceIndex);
            }

            // Opacity counts only when UseOpacity is set. With UseOpacity and 0.4 the result has
            // Opcity 0.4 and Transparent true; otherwise Opcity is 1.0 and Transparent is false.
            double opacity = suMaterial.UseOpacity ? suMaterial.Opacity : 1.0;
            string texturePath = string.IsNullOrWhiteSpace(suMaterial.TexturePath) ? null : suMaterial.TexturePath;
            // A blank Id gets a fresh GUID, so such a material has a different uuid after every
            // sync. A null Color becomes the Color built here, and a non-null one is cloned rather
            // than shared.
            return new MaterialInfo
            {
                Uuid = string.IsNullOrWhiteSpace(suMaterial.Id) ? Guid.NewGuid().ToString() : suMaterial.Id,
                Name = suMaterial.Name,
                Color = suMaterial.Color?.Clone() ?? new Color(0xFFFFFF, -1, -1, 1),
                Opcity = opacity,
                Transparent = opacity < 1.0,
                RepeatTexture = texturePath,
                Map = CreateTextureInfo(texturePath, suMaterial.TextureSScale, suMaterial.TextureTScale)
            };
        }

        public static bool IsPlaceholderMaterial(MaterialInfo material)
        {
            return material != null &&
                string.Equals(material.Name, PlaceholderMaterialName, StringComparison.Ordinal) &&
                (material.Uuid?.StartsWith(PlaceholderMaterialUuidPrefix, StringComparison.Ordinal) ?? false);
        }

        public static bool IsRealMaterial(MaterialInfo material)
        {
            return material != null && !IsPlaceholderMaterial(material);
        }

        private static MaterialInfo CreatePlaceholderMaterial(int faceIndex)
        {
            return new MaterialInfo
            {
                Uuid = $"{PlaceholderMaterialUuidPrefix}{faceIndex}",
                Name = PlaceholderMaterialName,
                Color = null
            };
        }

        private static TextureInfo CreateTextureInfo(string texturePath, double textureSScale, double textureTScale)
        {
            // Blank paths give no texture, matching the null RepeatTexture set by ToMaterialInfo.
            if (string.IsNullOrWhiteSpace(texturePath))
            {
                return null;
            }

            return new TextureInfo
            {
                Map = texturePath,
                WrapS = WrapType.RepeatWrapping,
                WrapT = WrapType.RepeatWrapping,
                Repeat = (GetTextureRepeat(textureSScale), GetTextureRepeat(textureTScale))
            };
        }

        private static double GetTextureRepeat(double scale)
        {
            if (scale <= 0)
            {
                return 1.0;
            }

            // Repeat count is the reciprocal of the scale: scale 0.5 gives 2 repeats and scale 4
            // gives 0.25. A zero or negative scale falls back to 1, which also avoids dividing by
            // zero.
            return 1.0 / scale;
        }

        protected override bool SetProp(int propId, object propVal)
        {
            // Base property ids are handled first, and PN_SUSolid is checked only when the base
            // does not take the id.
            if (base.SetProp(propId, propVal) == false)
            {
                if (propId == PN_SUSolid)
                {
                    var propOld = SUSolid;
                    OnPropertyChangedBefore(nameof(SUSolid), propOld, propVal);
                    // A value that is not an SUSolid3d is stored as null.
                    Solid3d = propVal as SUSolid3d;
                    // Materials are synced before the cache reset and the after-notification, so
                    // listeners see materials that already match the new solid.
                    SyncMaterialsFromSUSolid();
                    ResetCache();
                    OnPropertyChangedAfter(nameof(SUSolid), propOld, propVal);
                }
                else
                {
                    return false;
                }
            }
            // Reached only when the base or the SUSolid case applied the value.
            return true;
        }

        protected override object GetProp(int propId)
        {
            var result = base.GetProp(propId);

            // Local ids are consulted only when the base returns null for the id.
            if (result == null)
            {
                switch (propId)
                {
                    case PN_SUSolid:
                        result = SUSolid;
                        break;
                }
            }

            return result;
        }

        public override void Copy(LcElement src)
        {
            base.Copy(src);
            var src_ = src as LcSUSolid3d;
            // Goes through the setter, so the copied solid also triggers a material resync on this
            // element.
            SUSolid = src_.SUSolid;
        }

        public override LcElement Clone()
        {
            var result = new LcSUSolid3d();
            result.Copy(this);
            return result;
        }

        public override Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = base.ToDictionary(dict);
            // A missing solid is written as a null entry rather than being left out.
            dict.Add(nameof(SUSolid), SUSolid == null ? null : JsonUtils.ToDictionary(SUSolid));
            return dict;
        }

        public override void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            base.FromDictionary(props);
            // A missing key, a null entry or a value that is not a dictionary leaves the current
            // SUSolid unchanged.
            if (props.ContainsKey(nameof(SUSolid)))
            {
                var prop = props[nameof(SUSolid)];
                if (prop != null)
                {
                    var value = prop.Value as Dictionary<string, PropertyObject>;
                    if (value != null)
                    {
                        // A new SUSolid3d is filled from the dictionary and assigned through the
                        // setter, so the materials are rebuilt as well.
                        SUSolid = JsonUtils.FromDictionary(new SUSolid3d(), value);
                    }
                }
            }
        }
    }
}
