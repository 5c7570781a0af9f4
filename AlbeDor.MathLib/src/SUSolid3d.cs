/*
 * Holds a nested scene of faces, component instances and groups, along with shared lists of
 * materials, component definitions and tags, and flattens it into one triangle mesh. TraverseFaces
 * walks the tree depth-first. It composes each instance's or group's transform onto its parent's
 * and passes down the nearest enclosing material. Both BuildRenderableMaterialSlots and CreateMesh
 * are driven by that walk, so material slots and mesh groups follow the same face order. Id
 * lookups are exact and ordinal, and the Resolve calls made during the walk cache the found
 * objects on faces, instances and groups. DeepClone copies the whole tree through static helpers,
 * so the copy shares no entity lists with the source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace AlbeDor.MathLib
{
    public sealed class SUSolid3d : Solid3d
    {
        /// <summary>
        /// Definitions that component instances refer to by Id; GetComponentDefinition scans it in
        /// order, so when Ids repeat the first entry wins.
        /// </summary>
        public List<SUSolidComponentDef> ComponentDefinitions { get; set; } = new List<SUSolidComponentDef>();

        /// <summary>
        /// Declared materials become the first material slots, in list order, ahead of any material
        /// found only on faces.
        /// </summary>
        public List<SUSolidMaterial> Materials { get; set; } = new List<SUSolidMaterial>();

        /// <summary>
        /// Searched by GetTag; DeepClone rebuilds each tag from its Id and Name.
        /// </summary>
        public List<SUSolidTag> Tags { get; set; } = new List<SUSolidTag>();

        /// <summary>
        /// Never returns null: a null backing field is replaced by an empty SUSolidEntities on
        /// first read, and assigning null stores a fresh empty one instead.
        /// </summary>
        public SUSolidEntities RootEntities
        {
            get => _rootEntities ?? (_rootEntities = new SUSolidEntities());
            set => _rootEntities = value ?? new SUSolidEntities();
        }

        /// <summary>
        /// Alias of RootEntities; reads and writes go through the same null-replacing accessors.
        /// </summary>
        public SUSolidEntities Entities
        {
            get => RootEntities;
            set => RootEntities = value;
        }

        public string SuVersion = "2022.0.0";
        /// <summary>
        /// Slot key given to a null material, so faces with no front, back or inherited material
        /// all share one slot.
        /// </summary>
        public const string PlaceholderMaterialSlotKey = "__su_face_placeholder__";

        private SUSolidEntities _rootEntities = new SUSolidEntities();

        /// <summary>
        /// Returns null for a blank Id or a null list; otherwise returns the first definition whose
        /// Id matches exactly and case-sensitively.
        /// </summary>
        public SUSolidComponentDef GetComponentDefinition(string componentDefId)
        {
            if (string.IsNullOrWhiteSpace(componentDefId) || ComponentDefinitions == null)
            {
                return null;
            }

            return ComponentDefinitions.FirstOrDefault(def => string.Equals(def.Id, componentDefId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Same rules as GetComponentDefinition: a blank Id or null list gives null, otherwise the
        /// first exact ordinal Id match.
        /// </summary>
        public SUSolidMaterial GetMaterial(string materialId)
        {
            if (string.IsNullOrWhiteSpace(materialId) || Materials == null)
            {
                return null;
            }

            return Materials.FirstOrDefault(material => string.Equals(material.Id, materialId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Same lookup rules as GetMaterial, applied to Tags.
        /// </summary>
        public SUSolidTag GetTag(string tagId)
        {
            if (string.IsNullOrWhiteSpace(tagId) || Tags == null)
            {
                return null;
            }

            return Tags.FirstOrDefault(tag => string.Equals(tag.Id, tagId, StringComparison.Ordinal));
        }

        /// <summary>
        /// Builds the ordered, duplicate-free list of materials a mesh can reference: declared
        /// materials first, then each face's resolved render material in traversal order.
        /// Duplicates are found by GetRenderableMaterialSlotKey, not by reference. A face with no
        /// material adds a null entry under the placeholder key. For example, Materials [M1] with
        /// faces using M1, M2 and nothing gives [M1, M2, null].
        /// </summary>
        public List<SUSolidMaterial> BuildRenderableMaterialSlots()
        {
            var slots = new List<SUSolidMaterial>();
            var slotLookup = new HashSet<string>(StringComparer.Ordinal);

            // A material is added only the first time its key is seen, so it keeps the position of
            // its first occurrence.
            void EnsureSlot(SUSolidMaterial material)
            {
                string slotKey = GetRenderableMaterialSlotKey(material);
                if (slotLookup.Add(slotKey))
                {
                    slots.Add(material);
                }
            }

            if (Materials != null)
            {
                foreach (var material in Materials)
                {
                    if (material != null)
                    {
                        EnsureSlot(material);
                    }
                }
            }

            // Runs after the declared materials, so those keep slot indices 0 to n-1 whether or
            // not any face uses them.
            TraverseFaces((face, _, inheritedMaterial) =>
            {
                EnsureSlot(ResolveRenderableMaterial(face, this, inheritedMaterial));
            });

            return slots;
        }

        /// <summary>
        /// Slot key: the placeholder for null, the Id when it is not blank, otherwise a pipe-joined
        /// fingerprint of name, texture path, texture scales, opacity, opacity flag and color.
        /// Doubles are written in round-trip format with the invariant culture, so equal values
        /// give the same text in any locale. Two Id-less materials with equal properties therefore
        /// share one slot.
        /// </summary>
        public static string GetRenderableMaterialSlotKey(SUSolidMaterial material)
        {
            if (material == null)
            {
                return PlaceholderMaterialSlotKey;
            }

            if (!string.IsNullOrWhiteSpace(material.Id))
            {
                return material.Id;
            }

            return string.Join("|",
                material.Name ?? string.Empty,
                material.TexturePath ?? string.Empty,
                material.TextureSScale.ToString("R", CultureInfo.InvariantCulture),
                material.TextureTScale.ToString("R", CultureInfo.InvariantCulture),
                material.Opacity.ToString("R", CultureInfo.InvariantCulture),
                material.UseOpacity,
                material.Color?.ToString() ?? string.Empty);
        }

        /// <summary>
        /// Builds an independent copy with fresh material, tag and definition lists and a
        /// recursively copied entity tree. Null entries in the lists are dropped rather than
        /// copied. Origin is copied into the clone's existing Origin object instead of being
        /// reassigned.
        /// </summary>
        public SUSolid3d DeepClone()
        {
            var clone = new SUSolid3d
            {
                Type = Type,
                Name = Name,
                SuVersion = SuVersion,
                Geometry = Geometry?.Clone(),
                Edge = Edge?.Clone(),
                Curve = Curve?.Clone(),
                RootEntities = new SUSolidEntities(),
                ComponentDefinitions = new List<SUSolidComponentDef>(),
                Materials = new List<SUSolidMaterial>(),
                Tags = new List<SUSolidTag>()
            };
            clone.Origin.Copy(Origin);

            if (Materials != null)
            {
                clone.Materials = Materials
                    .Where(material => material != null)
                    .Select(material => material.Clone())
                    .ToList();
            }

            if (Tags != null)
            {
                clone.Tags = Tags
                    .Where(tag => tag != null)
                    .Select(tag => new SUSolidTag
                    {
                        Id = tag.Id,
                        Name = tag.Name
                    })
                    .ToList();
            }

            if (ComponentDefinitions != null)
            {
                clone.ComponentDefinitions = ComponentDefinitions
                    .Where(componentDefinition => componentDefinition != null)
                    .Select(CloneComponentDefinition)
                    .ToList();
            }

            // Entities are copied last. A component instance that already holds a definition gets
            // its own copy of it, a separate object from the entries in
            // clone.ComponentDefinitions.
            clone.RootEntities = CloneEntities(RootEntities);
            return clone;
        }

        /// <summary>
        /// Routes to DeepClone, so callers using the base type also get the entity tree copied.
        /// </summary>
        public override Solid3d Clone()
        {
            return DeepClone();
        }

        /// <summary>
        /// Flattens every visited face into one GeometryData, stores it in Geometry and returns
        /// this same object rather than a new solid. Each face is triangulated at the given level
        /// of detail and transformed by its accumulated matrix. Its data is appended to shared
        /// vertex, normal, UV and index lists and recorded as one GeometryGroup holding its index
        /// range and material slot.
        /// </summary>
        public override Solid3d CreateMesh(ModelLOD lod = ModelLOD.Middle)
        {
            var geoemtry = new GeometryData();
            var verts = new List<double>();
            var indics = new List<int>();
            var normals = new List<double>();
            var uvs = new List<double>();
            var groups = new List<GeometryGroup>();
            var materialSlots = BuildRenderableMaterialSlots();
            // Maps slot key to slot index, so each face's material is found without scanning the
            // list.
            var materialSlotLookup = new Dictionary<string, int>(StringComparer.Ordinal);

            for (int i = 0; i < materialSlots.Count; i++)
            {
                materialSlotLookup[GetRenderableMaterialSlotKey(materialSlots[i])] = i;
            }

            TraverseFaces((face, transform, inheritedMaterial) =>
            {
                var surface = face?.Face;
                if (surface == null)
                {
                    return;
                }

                var t = surface.Trianglate(lod);
                // Index of this face's first vertex in the combined buffer; the face's own indices
                // are offset by it. If earlier faces added 4 vertices (12 doubles), this face's
                // index 0 becomes 4.
                int startVertexIndex = verts.Count / 3;
                int startIndex = indics.Count;
                Matrix4 effectiveTransform = null;
                Matrix3 normalMatrix = null;
                // A null or identity transform leaves positions and normals as they are and skips
                // the per-vertex matrix work.
                if (transform != null && !transform.IsIdentity())
                {
                    effectiveTransform = transform;
                    // Normals use the normal matrix of the transform rather than the transform
                    // itself, so they stay perpendicular to surfaces under non-uniform scaling.
                    normalMatrix = new Matrix3().GetNormalMatrix(transform);
                }

                // A negative determinant means the transform mirrors geometry, which reverses
                // triangle orientation; the index loop below swaps two corners per triangle to
                // undo that.
                bool mirrorsWinding = effectiveTransform != null && effectiveTransform.Determinant() < 0;

                if (effectiveTransform != null)
                {
                    var point = new Vector3();
                    // One Vector3 is reused for every vertex; each position triple is transformed
                    // and its three components appended in order.
                    for (int i = 0; i < t.Position.Length; i += 3)
                    {
                        point.Set(t.Position[i], t.Position[i + 1], t.Position[i + 2]);
                        point.ApplyMatrix4(effectiveTransform);
                        verts.Add(point.X);
                        verts.Add(point.Y);
                        verts.Add(point.Z);
                    }
                }
                else
                {
                    verts.AddRange(t.Position);
                }

                if (t.Normals != null)
                {
                    // Pads with zero normals for vertices of earlier faces that had none, so this
                    // face's normals line up with its first vertex.
                    while (normals.Count < startVertexIndex * 3)
                    {
                        normals.Add(0d);
                    }
                    if (normalMatrix != null)
                    {
                        var normal = new Vector3();
                        for (int i = 0; i < t.Normals.Length; i += 3)
                        {
                            normal.Set(t.Normals[i], t.Normals[i + 1], t.Normals[i + 2]);
                            normal.ApplyMatrix3(normalMatrix);
                            normals.Add(normal.X);
                            normals.Add(normal.Y);
                            normals.Add(normal.Z);
                        }
                    }
                    else
                    {
                        normals.AddRange(t.Normals);
                    }
                }

                // UV sources are tried in order: the triangulation's own UVs, then UVs derived
                // from the face's texture mapping, then GetUvs when normals exist.
                double[] uv = t.Uvs;
                if (uv == null || uv.Length == 0)
                {
                    uv = BuildTextureMappedUvs(face, inheritedMaterial, t, effectiveTransform);
                }

                if (uv == null || uv.Length == 0)
                {
                    if (t.Normals != null)
                    {
                        // groups.Count equals this face's group index, because its group is only
                        // added at the end of this callback.
                        uv = GetUvs(groups.Count, surface, t.Position, t.Normals);
                    }
                }

                // UVs are added only when there is exactly one pair per vertex. Vertices of faces
                // without them get zero UVs, so later faces' UVs still line up with their vertices.
                if (uv != null && uv.Length / 2 == t.Position.Length / 3)
                {
                    while (uvs.Count < startVertexIndex * 2)
                    {
                        uvs.Add(0d);
                    }
                    uvs.AddRange(uv);
                }

                if (mirrorsWinding)
                {
                    // Writes each triangle as (i0, i2, i1), reversing the winding for mirrored
                    // transforms.
                    for (int i = 0; i < t.Indices.Length; i += 3)
                    {
                        indics.Add(t.Indices[i] + startVertexIndex);
                        indics.Add(t.Indices[i + 2] + startVertexIndex);
                        indics.Add(t.Indices[i + 1] + startVertexIndex);
                    }
                }
                else
                {
                    foreach (var index in t.Indices)
                    {
                        indics.Add(index + startVertexIndex);
                    }
                }

                // Resolved the same way as in BuildRenderableMaterialSlots. If the key is not in
                // the lookup, the material is appended as a new slot, so every group still gets an
                // index.
                var renderMaterial = ResolveRenderableMaterial(face, this, inheritedMaterial);
                var materialSlotKey = GetRenderableMaterialSlotKey(renderMaterial);
                if (!materialSlotLookup.TryGetValue(materialSlotKey, out int materialIndex))
                {
                    materialIndex = materialSlots.Count;
                    materialSlots.Add(renderMaterial);
                    materialSlotLookup[materialSlotKey] = materialIndex;
                }

                // Each face becomes one group whose Start and Count span its indices in the
                // combined index array. Its name is its position plus an underscore, such as "0_".
                groups.Add(new GeometryGroup
                {
                    Name = groups.Count.ToString() + "_",
                    Start = startIndex,
                    Count = t.Indices.Length,
                    MaterialIndex = materialIndex
                });
            });

            geoemtry.Verteics = verts.ToArray();
            geoemtry.Indics = indics.ToArray();
            geoemtry.Groups = groups.ToArray();
            // Normals are emitted only if some face supplied them. Trailing vertices from faces
            // without normals get zeros, so the array holds three doubles per vertex.
            if (normals.Count > 0)
            {
                while (normals.Count < verts.Count)
                {
                    normals.Add(0d);
                }
                geoemtry.Normals = normals.ToArray();
            }
            // Pads UVs to two per vertex: 10 vertices (30 doubles) need 20 UV values.
            if (uvs.Count > 0)
            {
                while (uvs.Count < verts.Count / 3 * 2)
                {
                    uvs.Add(0d);
                }
                geoemtry.Uvs = uvs.ToArray();
            }

            Geometry = geoemtry;
            return this;
        }

        /// <summary>
        /// Two-argument form for visitors that don't need the inherited material; a null visitor
        /// does nothing.
        /// </summary>
        public void TraverseFaces(Action<SUSolidFace, Matrix4> visitor)
        {
            if (visitor == null)
            {
                return;
            }

            TraverseFaces((face, transform, _) => visitor(face, transform));
        }

        /// <summary>
        /// Starts the walk at RootEntities with a default Matrix4 and no inherited material; a null
        /// visitor does nothing.
        /// </summary>
        public void TraverseFaces(Action<SUSolidFace, Matrix4, SUSolidMaterial> visitor)
        {
            if (visitor == null)
            {
                return;
            }

            TraverseFaces(RootEntities, new Matrix4(), null, visitor);
        }

        /// <summary>
        /// Visits this level's faces first, then recurses into component instances, then into
        /// groups, giving a depth-first order. Faces whose Face surface is null are skipped, so
        /// visitors never receive them.
        /// </summary>
        private void TraverseFaces(
            SUSolidEntities entities,
            Matrix4 parentTransform,
            SUSolidMaterial inheritedMaterial,
            Action<SUSolidFace, Matrix4, SUSolidMaterial> visitor)
        {
            if (entities == null)
            {
                return;
            }

            foreach (var face in entities.Faces)
            {
                if (face?.Face != null)
                {
                    visitor(face, parentTransform, inheritedMaterial);
                }
            }

            foreach (var componentInstance in entities.CompontInstances)
            {
                TraverseComponentInstanceFaces(componentInstance, parentTransform, inheritedMaterial, visitor);
            }

            foreach (var group in entities.Groups)
            {
                TraverseGroupFaces(group, parentTransform, inheritedMaterial, visitor);
            }
        }

        /// <summary>
        /// Skips an instance whose definition cannot be resolved or has no entities. The child
        /// transform is the parent multiplied by the instance's own matrix, with the parent on the
        /// left. The instance's material, when it resolves, replaces the inherited one for
        /// everything below it.
        /// </summary>
        private void TraverseComponentInstanceFaces(
            SUSolidCompontInstance componentInstance,
            Matrix4 parentTransform,
            SUSolidMaterial inheritedMaterial,
            Action<SUSolidFace, Matrix4, SUSolidMaterial> visitor)
        {
            // ResolveComponentDef caches the found definition on the instance, so walking the tree
            // also updates it.
            var componentDefinition = componentInstance?.ResolveComponentDef(this);
            if (componentDefinition?.Entities == null)
            {
                return;
            }

            var effectiveTransform = new Matrix4().MultiplyMatrices(parentTransform, componentInstance.Transform ?? new Matrix4());
            var effectiveMaterial = componentInstance.ResolveMaterial(this) ?? inheritedMaterial;
            TraverseFaces(componentDefinition.Entities, effectiveTransform, effectiveMaterial, visitor);
        }

        /// <summary>
        /// Uses the same transform composition and material override as component instances, but
        /// recurses into the group's own entities rather than a shared definition.
        /// </summary>
        private void TraverseGroupFaces(
            SUSolidGrop group,
            Matrix4 parentTransform,
            SUSolidMaterial inheritedMaterial,
            Action<SUSolidFace, Matrix4, SUSolidMaterial> visitor)
        {
            if (group?.Entities == null)
            {
                return;
            }

            var effectiveTransform = new Matrix4().MultiplyMatrices(parentTransform, group.Transform ?? new Matrix4());
            var effectiveMaterial = group.ResolveMaterial(this) ?? inheritedMaterial;
            TraverseFaces(group.Entities, effectiveTransform, effectiveMaterial, visitor);
        }

        /// <summary>
        /// Picks the material a face is drawn with: the front material, else the back material,
        /// else the material inherited from the nearest enclosing instance or group. A null face
        /// yields the inherited material. Resolving caches the lookups on the face.
        /// </summary>
        public static SUSolidMaterial ResolveRenderableMaterial(SUSolidFace face, SUSolid3d solid, SUSolidMaterial inheritedMaterial = null)
        {
            var material = face?.ResolveFrontMaterial(solid);
            if (material == null)
            {
                material = face?.ResolveBackMaterial(solid) ?? inheritedMaterial;
            }

            return material;
        }

        /// <summary>
        /// Computes per-vertex UVs from the face's texture mapping. It finds an affine map from 2D
        /// plane coordinates to UVs, then projects each triangulated position onto the same plane
        /// and applies the map. Returns null when there is no mapping, fewer than three point/UV
        /// pairs, or no usable triple.
        /// </summary>
        private double[] BuildTextureMappedUvs(
            SUSolidFace face,
            SUSolidMaterial inheritedMaterial,
            TrianglateResult triangulation,
            Matrix4 effectiveTransform)
        {
            if (face == null || triangulation?.Position == null)
            {
                return null;
            }

            var renderMaterial = ResolveRenderableMaterial(face, this, inheritedMaterial);
            var mapping = ResolveRenderableTextureMapping(face, renderMaterial);
            if (mapping?.Points == null || mapping.UvCoords == null)
            {
                return null;
            }

            // Points and UvCoords are paired by index, so only the shorter length can be used.
            int displayPointCount = Math.Min(mapping.Points.Length, mapping.UvCoords.Length);
            if (displayPointCount < 3)
            {
                return null;
            }

            if (!TryBuildTextureMappingBasis(
                    mapping,
                    displayPointCount,
                    out var origin,
                    out var xAxis,
                    out var yAxis,
                    out double a,
                    out double b,
                    out double c,
                    out double d,
                    out double e,
                    out double f))
            {
                return null;
            }

            var uvs = new double[triangulation.Position.Length / 3 * 2];
            var worldPoint = new Vector3();
            var basePoint = new Vector3();
            for (int i = 0; i < triangulation.Position.Length; i += 3)
            {
                worldPoint.Set(
                    triangulation.Position[i],
                    triangulation.Position[i + 1],
                    triangulation.Position[i + 2]);
                // Position relative to the basis origin, measured along the two in-plane axes
                // below.
                basePoint.SubVectors(worldPoint, origin);

                double localX = basePoint.Dot(xAxis);
                double localY = basePoint.Dot(yAxis);
                int vertexIndex = i / 3 * 2;
                // u = a·x + b·y + c and v = d·x + e·y + f, stored as two values per vertex.
                uvs[vertexIndex] = a * localX + b * localY + c;
                uvs[vertexIndex + 1] = d * localX + e * localY + f;
            }

            return uvs;
        }

        /// <summary>
        /// Chooses the mapping that matches the render material. The front mapping wins if the
        /// render material is the front material object or has the front mapping's MaterialId. The
        /// back mapping is then tested the same way. Otherwise whichever mapping exists is used,
        /// front first.
        /// </summary>
        private SUSolidTextureMapping ResolveRenderableTextureMapping(
            SUSolidFace face,
            SUSolidMaterial renderMaterial)
        {
            if (face == null)
            {
                return null;
            }

            var frontMaterial = face.ResolveFrontMaterial(this);
            var backMaterial = face.ResolveBackMaterial(this);
            var frontMapping = face.FrontTextureMapping;
            var backMapping = face.BackTextureMapping;

            if (ReferenceEquals(renderMaterial, frontMaterial)
                || string.Equals(frontMapping?.MaterialId, renderMaterial?.Id, StringComparison.Ordinal))
            {
                return frontMapping;
            }

            if (ReferenceEquals(renderMaterial, backMaterial)
                || string.Equals(backMapping?.MaterialId, renderMaterial?.Id, StringComparison.Ordinal))
            {
                return backMapping;
            }

            return frontMapping ?? backMapping;
        }

        /// <summary>
        /// Finds the first triple of mapping points, in i&lt;j&lt;k order, that spans a plane and
        /// whose UVs allow an affine fit. Triples with a null point, coincident or collinear
        /// points, or a singular fit are skipped. Up to n(n−1)(n−2)/6 triples are tried; for n = 4
        /// that is 4.
        /// </summary>
        private static bool TryBuildTextureMappingBasis(
            SUSolidTextureMapping mapping,
            int pointCount,
            out Vector3 origin,
            out Vector3 xAxis,
            out Vector3 yAxis,
            out double a,
            out double b,
            out double c,
            out double d,
            out double e,
            out double f)
        {
            origin = null;
            xAxis = null;
            yAxis = null;
            a = b = c = d = e = f = 0d;

            for (int i = 0; i < pointCount - 2; i++)
            {
                for (int j = i + 1; j < pointCount - 1; j++)
                {
                    for (int k = j + 1; k < pointCount; k++)
                    {
                        var p0 = mapping.Points[i];
                        var p1 = mapping.Points[j];
                        var p2 = mapping.Points[k];
                        if (p0 == null || p1 == null || p2 == null)
                        {
                            continue;
                        }

                        var axisX = p1.Clone().Sub(p0);
                        var edge2 = p2.Clone().Sub(p0);
                        var plane = axisX.Clone().Cross(edge2);
                        // The 1e-12 squared-length threshold rejects a coincident p0 and p1, and
                        // collinear triples, whose cross product is near zero.
                        if (axisX.LengthSq() <= 1e-12 || plane.LengthSq() <= 1e-12)
                        {
                            continue;
                        }

                        var candidateXAxis = axisX.Clone().Normalize();
                        // The x axis runs along p0→p1. The unit normal crossed with it gives a y
                        // axis that lies in the plane and is perpendicular to x.
                        var candidateYAxis = plane.Normalize().Cross(candidateXAxis).Normalize();

                        // p0 is the origin, so its plane coordinates are (0,0); p1 lies on the x
                        // axis, so its y coordinate is about zero.
                        var uv0 = new Vector2(0, 0);
                        var uv1 = new Vector2(axisX.Dot(candidateXAxis), axisX.Dot(candidateYAxis));
                        var delta2 = p2.Clone().Sub(p0);
                        var uv2 = new Vector2(delta2.Dot(candidateXAxis), delta2.Dot(candidateYAxis));

                        if (!TrySolveAffine(uv0, mapping.UvCoords[i], uv1, mapping.UvCoords[j], uv2, mapping.UvCoords[k],
                                out a, out b, out c, out d, out e, out f))
                        {
                            continue;
                        }

                        origin = p0.Clone();
                        xAxis = candidateXAxis;
                        yAxis = candidateYAxis;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Solves, by Cramer's rule, the affine map that takes three 2D points to three UVs. det is
        /// twice the signed triangle area, and a value within 1e-12 of zero means the points are
        /// collinear. Example: points (0,0), (1,0), (0,1) with UVs (0,0), (2,0), (0,3) give det 1,
        /// a = 2, e = 3 and b, c, d, f = 0, so u = 2x and v = 3y.
        /// </summary>
        private static bool TrySolveAffine(
            Vector2 p0,
            Vector2 uv0,
            Vector2 p1,
            Vector2 uv1,
            Vector2 p2,
            Vector2 uv2,
            out double a,
            out double b,
            out double c,
            out double d,
            out double e,
            out double f)
        {
            a = b = c = d = e = f = 0d;
            if (p0 == null || p1 == null || p2 == null || uv0 == null || uv1 == null || uv2 == null)
            {
                return false;
            }

            double det = p0.X * (p1.Y - p2.Y) + p1.X * (p2.Y - p0.Y) + p2.X * (p0.Y - p1.Y);
            if (Math.Abs(det) <= 1e-12)
            {
                return false;
            }

            a = (uv0.X * (p1.Y - p2.Y) + uv1.X * (p2.Y - p0.Y) + uv2.X * (p0.Y - p1.Y)) / det;
            b = (uv0.X * (p2.X - p1.X) + uv1.X * (p0.X - p2.X) + uv2.X * (p1.X - p0.X)) / det;
            c = (uv0.X * (p1.X * p2.Y - p2.X * p1.Y)
                 + uv1.X * (p2.X * p0.Y - p0.X * p2.Y)
                 + uv2.X * (p0.X * p1.Y - p1.X * p0.Y)) / det;

            d = (uv0.Y * (p1.Y - p2.Y) + uv1.Y * (p2.Y - p0.Y) + uv2.Y * (p0.Y - p1.Y)) / det;
            e = (uv0.Y * (p2.X - p1.X) + uv1.Y * (p0.X - p2.X) + uv2.Y * (p1.X - p0.X)) / det;
            f = (uv0.Y * (p1.X * p2.Y - p2.X * p1.Y)
                 + uv1.Y * (p2.X * p0.Y - p0.X * p2.Y)
                 + uv2.Y * (p0.X * p1.Y - p1.X * p0.Y)) / det;
            return true;
        }

        /// <summary>
        /// Copies an entity tree recursively. A null source or null list yields empty lists, and
        /// null entries are dropped.
        /// </summary>
        private static SUSolidEntities CloneEntities(SUSolidEntities entities)
        {
            var clone = new SUSolidEntities();
            if (entities == null)
            {
                return clone;
            }

            clone.Faces = entities.Faces?.Where(face => face != null).Select(CloneFace).ToList() ?? new List<SUSolidFace>();
            clone.CompontInstances = entities.CompontInstances?
                .Where(instance => instance != null)
                .Select(CloneComponentInstance)
                .ToList() ?? new List<SUSolidCompontInstance>();
            clone.Groups = entities.Groups?
                .Where(group => group != null)
                .Select(CloneGroup)
                .ToList() ?? new List<SUSolidGrop>();
            return clone;
        }

        /// <summary>
        /// Copies both material Ids, any material objects already resolved, the surface and both
        /// texture mappings.
        /// </summary>
        private static SUSolidFace CloneFace(SUSolidFace face)
        {
            return new SUSolidFace
            {
                Face = face.Face?.Clone(),
                FrontMaterialId = face.FrontMaterialId,
                BackMaterialId = face.BackMaterialId,
                TagId = face.TagId,
                FrontMaterial = face.FrontMaterial?.Clone(),
                BackMaterial = face.BackMaterial?.Clone(),
                FrontTextureMapping = face.FrontTextureMapping?.Clone(),
                BackTextureMapping = face.BackTextureMapping?.Clone()
            };
        }

        private static SUSolidComponentDef CloneComponentDefinition(SUSolidComponentDef componentDefinition)
        {
            return new SUSolidComponentDef
            {
                Id = componentDefinition.Id,
                Name = componentDefinition.Name,
                Description = componentDefinition.Description,
                Entities = CloneEntities(componentDefinition.Entities)
            };
        }

        /// <summary>
        /// Copies the instance along with a copy of any definition already attached; a null
        /// transform becomes a default Matrix4.
        /// </summary>
        private static SUSolidCompontInstance CloneComponentInstance(SUSolidCompontInstance instance)
        {
            return new SUSolidCompontInstance
            {
                ComponentDefId = instance.ComponentDefId,
                ComponentDef = instance.ComponentDef == null
                    ? null
                    : CloneComponentDefinition(instance.ComponentDef),
                TagId = instance.TagId,
                Transform = instance.Transform?.Clone() ?? new Matrix4(),
                MaterialId = instance.MaterialId,
                Material = instance.Material?.Clone()
            };
        }

        /// <summary>
        /// Copies the group's entity tree recursively; a null transform becomes a default Matrix4.
        /// </summary>
        private static SUSolidGrop CloneGroup(SUSolidGrop group)
        {
            return new SUSolidGrop
            {
                Entities = CloneEntities(group.Entities),
                TagId = group.TagId,
                Transform = group.Transform?.Clone() ?? new Matrix4(),
                MaterialId = group.MaterialId,
                Material = group.Material?.Clone()
            };
        }
    }
}
