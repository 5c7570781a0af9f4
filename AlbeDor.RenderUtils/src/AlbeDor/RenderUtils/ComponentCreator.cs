/*
 * Turns model elements into ThreeJs4Net render objects, which are meshes plus black edge line
 * segments. CreateElementRenderInfo picks a builder by element type and recurses into groups,
 * pushing each group on a shared stack while its children are built. A component instance whose
 * provider is an embedded document has its parameters applied, and then that document's model
 * space is walked under the instance transform. Results are cached per nested definition, so later
 * instances of the same definition reuse the geometry with a corrected matrix. Other instances
 * build meshes from the solids they supply. Solid meshes get one material slot per geometry group,
 * using face materials where present and otherwise falling back to the solid's material or shared
 * static defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;
using AlbeDor.Core.Component;
using AlbeDor.Core.Elements;
using AlbeDor.MathLib;
using ThreeJs4Net;

namespace AlbeDor.RenderUtils
{
    /// <summary>
    /// Only the static members do work; an instance holds no state.
    /// </summary>
    public class ComponentCreator
    {
        /// <summary>
        /// The first matching type test wins, and an unmatched element type or a null element gives
        /// an empty list rather than null.
        /// </summary>
        public static List<Object3D> CreateElementRenderInfo(LcElement ele,Stack<LcObject> stack, ModelOptions option)
        {
            var resObjs = new List<Object3D>();
            if (ele == null)
                return resObjs;

            if (ele is DirectComponent dirCom)
            {
                List<Object3D> rdirCom = CreateDirectComponentRenderInfo(dirCom,stack, option);
                if (rdirCom != null)
                    resObjs.AddRange(rdirCom);
            }
            else if (ele is LcComponentInstance comIns)
            { 
                List<Object3D> rcomIns = CreateComponentInstanceRenderInfo(comIns,stack, option);
                if (rcomIns != null)
                    resObjs.AddRange(rcomIns);
            }
            else if (ele is LcSolid3d ss)
            {
                List<Object3D> rss = CreateSolidRenderInfo(ss, option);
                if (rss != null)
                    resObjs.AddRange(rss);
            }
            else if (ele is LcGroup group)
            {
                // The group is pushed before its children are built, so nested builders such as
                // DirectComponent.CreateRenderInfo receive it as context; popping afterwards keeps
                // the stack correct for the group's siblings.
                stack.Push(ele);
                foreach (var e in group.Elements)
                {
                    List<Object3D> rine = CreateElementRenderInfo(e, stack,option);
                    // The recursive call never returns null, so no null check is needed here.
                    resObjs.AddRange(rine);
                }
                stack.Pop();
            }
            return resObjs;
        }

        /// <summary>
        /// Each render info's shape is used as a BufferGeometry, and the resulting mesh is named
        /// after the info's solid UUID so it can be matched back to its source.
        /// </summary>
        public static List<Object3D> CreateDirectComponentRenderInfo(DirectComponent dirCom, Stack<LcObject> stack, ModelOptions option)
        {
            List<Object3D> resObjs = new List<Object3D>();
            var infos = dirCom.CreateRenderInfo(stack, option);
            if (infos != null)
            {
                foreach(var info in infos)
                {
                    BufferGeometry bgeo = info.shape as BufferGeometry;
                    MaterialInfo mat = info.matInfo;
                    // computeBoundingBox stores the box on the geometry itself, where later
                    // consumers of the mesh can read it.
                    bgeo.computeBoundingBox();
                    var b = bgeo.boundingBox;
                    var material = RenderMaterialManager.GetRenderMaterial(mat);
                    var mesh = new Mesh(bgeo, material);
                    mesh.name = info.solidUuid;
                    resObjs.Add(mesh);
                }
            }
            return resObjs;
        }

        public static List<Object3D> CreateComponentInstanceRenderInfo(LcComponentInstance comIns, Stack<LcObject> stack, ModelOptions option)
        {
            Solid3dProviderSource solidProvider = null;
            if (comIns != null)
            {
                var providerProp = comIns.GetCurSolidProvider();
                solidProvider = providerProp;
            }

            // EmbedDoc sources are rebuilt from the embedded document for this instance. Any other
            // source uses the solids the instance already supplies.
            if (solidProvider != null && solidProvider.SourceType == GeometrySouceType.EmbedDoc)
            {
                var resObjs = new List<Object3D>();
                // Parameters are pushed into the embedded document before traversal, so the
                // geometry reflects this instance's property values.
                ParamExecutor.ApplyComponentInstanceParameters(solidProvider.EmbedDoc, comIns.Definition, comIns.Properties, comIns.Document);

                var cins = comIns;
                // The transform is cloned so that composing the base point below does not alter
                // the instance's own transform.
                Transform3d ct = comIns.Transform3d.Clone();

                // When the embedded document has a base point, the inverse of its transform is
                // composed into ct, so geometry is placed relative to that base point instead of
                // the document origin.
                var bp = solidProvider.EmbedDoc.ModelSpace.Elements.FirstOrDefault(e => e is LcBasePoint3d) as LcBasePoint3d;
                if (bp != null)
                    ct.Multiply(new Transform3d() { Matrix = bp.Transform3d.Matrix.Clone().Invert() });

                // The cache is keyed by definition and holds the first instance seen, the objects
                // built for it and the accumulated transform used at that time.
                var comCaches = new Dictionary<LcComponentDefinition, (LcComponentInstance, List<Object3D>, Transform3d)>();
                foreach (var element in solidProvider.EmbedDoc.ModelSpace.Elements)
                {
                    // Base elements such as the base point are skipped, so they are never drawn.
                    if (element.IsBaseElement)
                        continue;
                    // Traverse walks each element with an accumulated transform; the first
                    // callback receives solids and the second receives nested component instances.
                    cins.Traverse(element, ct,
                        (s, t) =>
                        {
                            // For solids, the accumulated matrix is baked straight into the vertex
                            // buffers.
                            var objs = CreateSolidRenderInfo(s, option, t.Matrix);
                            resObjs.AddRange(objs);
                        },
                        (c, t) =>
                        {
                            // On a cache hit, the cached objects are re-placed with a matrix
                            // instead of being rebuilt.
                            if (comCaches.ContainsKey(c.Definition))
                            {
                                var definition = comCaches[c.Definition];
                                var cins2 = definition.Item1;
                                var t2 = definition.Item3;
                                var objs = definition.Item2;
                                
                                // m1 is the cached world placement, t2 applied after the cached
                                // instance's own matrix. Its inverse takes the cached objects back
                                // out of that placement, and m3 and then t place them for the
                                // current instance, so m_com = t × m3 × m1⁻¹.
                                var m1 = cins2.Transform3d.Matrix.Clone().Premultiply(t2.Matrix);
                                var m2 = m1.Invert();
                                var m3 = (c as LcComponentInstance).Transform3d.Matrix;
                                
                                var m_com = m2.Premultiply(m3).Premultiply(t.Matrix);
                                
                                foreach (var obj in objs)
                                {
                                    Object3D obj3d = null;
                                    if(obj is Mesh m)
                                    {
                                        // The copy shares geometry and materials with the cached
                                        // mesh, and applyMatrix moves only the object transform,
                                        // so the shared vertex buffers stay untouched.
                                        var m2Mesh = new Mesh(m.geometry, m.materials.ToArray());
                                        m2Mesh.position.Copy(m.position);
                                        m2Mesh.rotation.Copy(m.rotation);
                                        m2Mesh.scale.Copy(m.scale);
                                        m2Mesh.applyMatrix(m_com);
                                        obj3d = m2Mesh;
                                    }
                                    else if (obj is LineSegments l)
                                    {
                                        var ls2 = new LineSegments(l.geometry, l.materials.ToArray());
                                        ls2.position.Copy(l.position);
                                        ls2.rotation.Copy(l.rotation);
                                        ls2.scale.Copy(l.scale);
                                        ls2.applyMatrix(m_com);
                                        obj3d = ls2;
                                    }
                                    else
                                    {
                                        // Object types other than meshes and line segments are
                                        // cloned wholesale before the matrix is applied.
                                        obj3d = obj.Clone();
                                        obj3d.applyMatrix(m_com);
                                    }

                                    resObjs.Add(obj3d);
                                }
                                // Returning here skips the full build below.
                                return;
                            }

                            // On a cache miss, the instance is built recursively, and then t is
                            // applied to those same objects. The cached objects therefore already
                            // carry t, which is why m1 includes t2.
                            List<Object3D> objs2 = CreateElementRenderInfo(c as LcElement, stack, option);
                            for(int i=0; i<objs2.Count; i++)
                            {
                                var obj = objs2[i];
                                obj.applyMatrix(t.Matrix);
                                resObjs.Add(obj);
                            }
                            comCaches[c.Definition] = (c as LcComponentInstance, objs2, t);
                        });
                }
                return resObjs;
            }
            else
            {
                // Non-embedded sources use the solids the instance provides, and a null result
                // gives an empty list.
                var solids = comIns.GetSolids(option);
                if (solids == null)
                    return new List<Object3D>();
                List<Object3D> resObjs = new List<Object3D>();
                var cins = comIns;
                var t3 = comIns?.Transform3d;
                foreach (var solid in solids)
                {
                    var geoData = solid.Geometry;

                    BufferGeometry scene = new BufferGeometry();
                    // Positions are read as 3-component vertices and indices as single values;
                    // normals are computed and UVs are set afterwards by GeoModelUtil.
                    scene.setAttribute("position", new BufferAttribute(geoData.Verteics, 3, false));
                    scene.setIndex(new BufferAttribute(geoData.Indics, 1, false));
                    scene.groups.AddRange(geoData.Groups);
                    scene.computeVertexNormals();
                    GeoModelUtil.SetUV(scene);
                    var solidMat = comIns.GetSolidMaterials(solid);
                    // With no solid materials, the mesh is built with a null material array.
                    var mat = solidMat != null ? solidMat.Select(m => { return RenderMaterialManager.GetRenderMaterial(m); }).ToArray() : null;
                    var mesh = new Mesh(scene, mat);
                    resObjs.Add(mesh);
                    mesh.name = solid.Name;


                    // Edges are drawn only when the solid's Edge is GeometryData, as black line
                    // segments.
                    if (solid.Edge is GeometryData data)
                    {
                        var lScene = new BufferGeometry();
                        lScene.setAttribute("position", new BufferAttribute(data.Verteics, 3, false));
                        lScene.setIndex(new BufferAttribute(data.Indics, 1, false));

                        var lMesh = new LineSegments(lScene, new LineBasicMaterial { color = new Color(0x000000) });
                        resObjs.Add(lMesh);
                    }
                }
                return resObjs;
            }
        }


        /// <summary>
        /// Regenerates the solid at the requested LOD and bakes its own transform, and then the
        /// optional traversal matrix, into the vertices. Any exception yields an empty list, so a
        /// failing solid simply disappears from the result.
        /// </summary>
        public static List<Object3D> CreateSolidRenderInfo(LcSolid3d solid, ModelOptions options, Matrix4 matrix = null)
        {
            try
            {
                solid.UpdateSolid();
                solid.Solid3d.CreateMesh(options.LOD);
                GeometryData geoData = solid.Solid3d.Geometry;
                BufferGeometry scene = new BufferGeometry();
                scene.setAttribute("position", new BufferAttribute(geoData.Verteics.ToArray(), 3, false));
                scene.setIndex(new BufferAttribute(geoData.Indics.ToArray(), 1, false));
                // UVs are kept only if there is one UV pair per vertex; for example, 24 position
                // floats (8 vertices) need exactly 16 UV floats.
                if (geoData.Uvs != null && geoData.Uvs.Length / 2 == geoData.Verteics.Length / 3)
                {
                    scene.setAttribute("uv", new BufferAttribute(geoData.Uvs, 2, false));
                }
                if (geoData.Normals != null && geoData.Normals.Length == geoData.Verteics.Length)
                {
                    scene.setAttribute("normal", new BufferAttribute(geoData.Normals.ToArray(), 3, false));
                }
                scene.groups.AddRange(geoData.Groups);

                if (solid.Transform3d != null)
                {
                    GeoModelUtil.ApplyMeshTransform(scene, solid.Transform3d);
                }

                if (matrix != null)
                {
                    GeoModelUtil.ApplyMeshMatrix(scene, matrix);
                }


                // Missing normals are computed only after the transforms, so they match the final
                // vertex positions.
                if (scene.attributes.normal == null)
                    scene.computeVertexNormals();

                var mats = solid.Materials;
                var s3dMat = solid.SolidMaterial ?? _baseSolidMat;
                MaterialInfo[] mat = null;
                // Non-solid geometry gets one translucent default material instead of per-group
                // slots.
                if (solid.IsSolid)
                {
                    mat = BuildRenderMaterialSlots(solid, geoData, mats, s3dMat);
                }
                else
                {
                    mat = new MaterialInfo[1] { _baseNotSolidMat };
                }
                var mesh = new Mesh(scene, mat.Select(m => {
                    // A material without a color briefly borrows the solid material's color to get
                    // its render material, then is reset to null. These MaterialInfo objects can
                    // be shared, such as face materials or the static defaults, so leaving the
                    // color set would leak into later calls.
                    if (m.Color == null)
                    {
                        m.Color = s3dMat.Color;
                        var rmat = RenderMaterialManager.GetRenderMaterial(m);
                        m.Color = null;
                        return rmat;
                    }
                    return RenderMaterialManager.GetRenderMaterial(m);
                }).ToArray());

                // Edge lines receive the same transform and matrix as the mesh, so they stay
                // aligned with its faces.
                var lData = solid.Solid3d.Edge;
                BufferGeometry lScene = new BufferGeometry();
                lScene.setAttribute("position", new BufferAttribute(lData.Verteics.ToArray(), 3, false));
                lScene.setIndex(new BufferAttribute(lData.Indics, 1, false));
                if (solid.Transform3d != null)
                {
                    GeoModelUtil.ApplyTransform(lScene, solid.Transform3d);
                }
                if (matrix != null)
                {
                    lScene.applyMatrix4(matrix);
                }

                var lMesh = new LineSegments(lScene, new LineBasicMaterial { color = new Color(0x000000) });

                // The mesh comes first and the edge lines second.
                return new List<Object3D> { mesh, lMesh };
            }
            catch (Exception ex)
            {
                return new List<Object3D>();
            }
        }

        /// <summary>
        /// The slot array has length max MaterialIndex + 1 and starts filled with the solid
        /// material. For example, groups with indices {0,2} and two face materials give three
        /// slots: slot 1 keeps the solid material, slot 0 uses face material 0, and slot 2 falls
        /// back because index 2 is not below the count of 2.
        /// </summary>
        private static MaterialInfo[] BuildRenderMaterialSlots(
            LcSolid3d solid,
            GeometryData geoData,
            LcList<MaterialInfo> faceMats,
            MaterialInfo solidMaterial)
        {
            var groups = geoData.Groups;
            if (groups == null || groups.Length == 0)
            {
                return new[] { solidMaterial ?? _baseSolidMat };
            }

            var maxSlotIndex = groups.Max(group => group.MaterialIndex);
            var resolvedSolidMaterial = solidMaterial ?? _baseSolidMat;
            var slots = Enumerable.Repeat(resolvedSolidMaterial, maxSlotIndex + 1).ToArray();

            for (int i = 0; i < groups.Length; i++)
            {
                var geometryGroup = groups[i];
                var slotIndex = geometryGroup.MaterialIndex;
                var faceMaterial = slotIndex < (faceMats?.Count ?? 0) ? faceMats[slotIndex] : null;
                slots[slotIndex] = NormalizeRenderMaterial(faceMaterial, resolvedSolidMaterial);
            }

            return slots;
        }

        /// <summary>
        /// Whenever IsRealMaterial rejects the face material, the fallback is returned; the
        /// null-coalescing only matters if IsRealMaterial accepts null.
        /// </summary>
        private static MaterialInfo NormalizeRenderMaterial(MaterialInfo faceMaterial, MaterialInfo fallbackMaterial)
        {
            if (!LcSUSolid3d.IsRealMaterial(faceMaterial))
                return fallbackMaterial;
            return faceMaterial ?? fallbackMaterial;
        }
    
        public ComponentCreator() { }
        /// <summary>
        /// Shared default for solids that have no material of their own.
        /// </summary>
        private static MaterialInfo _baseSolidMat = new MaterialInfo();
        /// <summary>
        /// Shared default for non-solid geometry: 0.2 opacity with a fixed tan color.
        /// </summary>
        private static MaterialInfo _baseNotSolidMat = new MaterialInfo { Opcity= 0.2, Color = new Color(0xDCC0A1)};

    }
}
