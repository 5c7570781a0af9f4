/*
 * Merges the remaining visible polygons of each model element into as few outlines as possible,
 * per mesh and per plane. Union groups the polygons left by the cover step by element and unions
 * each group through EleMeshPolyGroup under ParallelInvoke. It then copies every mesh's result
 * list into both union dictionaries of the shared union context. Inside a group, polygons are
 * split by mesh, then by a shared coplane index or a matching local plane, and each plane group is
 * clipped into a union and cloned back into polygons on the projection plane.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;
using System;
using System.Collections.Generic;
using System.Linq;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public class ProjectioinSingleUnion : ProjectioinProcessor
    {
        public override void Process(ProjectionContext context)
        {
            // Union fills the union context first, so the SingleUnionEnd callbacks that follow
            // already see the merged polygons.
            Union(context);
            context.UnionContext.SingleUnionEnd.ForEach(action => { action(context.UnionContext); });
        }

        public void Union(ProjectionContext context)
        {
            // A lookup keyed by element keeps every polygon of one element together; each group
            // starts with only ElePolys set, and its MeshPolyGroup is built later by its own
            // Union.
            var eleGroups = context.CoverContext.UseRemainPolys
                .ToLookup(p => p.GetExtAlbElement())
                .Select(group => new EleMeshPolyGroup(group.Key, group.ToList()))
                .ToList();

            // Each group writes only its own MeshPolyGroup here; the shared dictionaries of the
            // union context are filled afterwards in the loop below.
            eleGroups.ParallelInvoke((index, elePolysGroup) =>
            {
                elePolysGroup.Union(context.PrjPlane, per => context.GetClipper(per));
            }, true);

            // Copying runs on the calling thread after ParallelInvoke returns. Dictionary.Add
            // throws if a mesh already has an entry, so each mesh may belong to only one element
            // and must not already be in the union context.
            for (var i = 0; i < eleGroups.Count; i++)
            {
                var eleGroup = eleGroups[i];
                foreach (var meshPolys in eleGroup.MeshPolyGroup)
                {
                    var mesh = meshPolys.Key;
                    var polys = meshPolys.Value;
                    polys.ForEach(p => p.UpdateBox2());
                    // Both dictionaries receive the same list instance, so a polygon changed
                    // through one is changed through the other.
                    context.UnionContext.OrignalEleUnionPolysDict.Add(mesh, polys);
                    context.UnionContext.UseEleUnionPolysDict.Add(mesh, polys);
                }
            }
        }

        public class EleMeshPolyGroup
        {
            public ModelNode Ele { get; set; }
            /// <summary>
            /// Null until Union runs; Union then fills it with one entry per non-null mesh.
            /// </summary>
            public Dictionary<Mesh, List<Polygon>> MeshPolyGroup { get; set; }
            public List<Polygon> ElePolys { get; set; }

            public EleMeshPolyGroup(ModelNode ele, List<Polygon> elePolys)
            {
                Ele = ele;
                ElePolys = elePolys;
            }

            /// <summary>
            /// Within one mesh, polygons that share a coplane index form one group. The rest are
            /// grouped by comparing their local plane with the planes seen so far, and the first
            /// match wins.
            /// </summary>
            public void Union(WorkPlane prjPlane, Func<int, ClipperWrapperBase> GetClipper)
            {
                var meshGroup = ElePolys.ToLookup(p => p.GetMesh()).ToList();
                // Polygons whose mesh is null are still processed below, but only non-null meshes
                // get an entry here and so a stored result.
                MeshPolyGroup = meshGroup.Where(x => x.Key != null).ToDictionary(group => group.Key, group => new List<Polygon>());
                for(var i = 0; i < meshGroup.Count; i++)
                {
                    List<Polygon> polys = meshGroup[i].ToList();
                    // The center of the bounding box of all points of this mesh's polygons is the
                    // reference point for each local plane.
                    var localCenter = new Box3().SetFromPoints(polys.SelectMany(p => p.Points).ToArray()).GetCenter();

                    List<Plane> panels = new List<Plane>();
                    Dictionary<int, List<Polygon>> coplanarPolyDir = new Dictionary<int, List<Polygon>>();

                    List<List<Polygon>> uCoplaneGrouop = new List<List<Polygon>>();
                    for (var j = 0; j < polys.Count; j++)
                    {
                        var poly = polys[j];
                        var coplaneIndex = poly.GetCoplaneIndex();
                        if (coplaneIndex != -1)
                        {
                            if (!coplanarPolyDir.ContainsKey(coplaneIndex))
                            {
                                coplanarPolyDir[coplaneIndex] = new List<Polygon>();
                            }
                            coplanarPolyDir[coplaneIndex].Add(poly);
                        }
                        else
                        {
                            var locate = poly.GetPolyLocalPlane(localCenter);
                            // panels and uCoplaneGrouop grow together, so an index found in panels
                            // is also the index of the matching polygon group; this holds until
                            // the coplane-index groups are appended below.
                            coplaneIndex = panels.FindIndex(pl => GeoUtil.IsCoplanar(locate, pl));
                            if (coplaneIndex == -1)
                            {
                                panels.Add(locate);
                                uCoplaneGrouop.Add(new List<Polygon>() { poly });
                            }
                            else
                            {
                                uCoplaneGrouop[coplaneIndex].Add(poly);
                            }
                        }
                    }
                    var outList = new List<Polygon>();

                    // Groups with an explicit coplane index go after the plane-matched ones; every
                    // group holds at least one polygon.
                    foreach (var typePolys in coplanarPolyDir)
                    {
                        uCoplaneGrouop.Add(typePolys.Value);
                    }

                    // One wrapper with scale 100000 serves every plane group of this mesh, and
                    // each group is passed in with Set before its union.
                    var ClipperWrapper = GetClipper(100000);
                    foreach (var polyList in uCoplaneGrouop)
                    {
                        var shapes = polyList.Select(p => p.shape).ToListEx();
                        ClipperWrapper.Set(shapes);
                        ClipperWrapper.Union();
                        //此处可能出现类似>>><<< 这样的联合结果，需要再联合一次
                        var shapesResultStep1 = ClipperWrapper.GetShapes();
                        // The second union, on a fresh wrapper with cleared subjects, runs only
                        // when the first pass yields more than one shape; a single shape is kept
                        // as it is.
                        if (shapesResultStep1.Count > 1)
                        {
                            var loop2ClipperWrapper = GetClipper(100000);
                            loop2ClipperWrapper.Subjects.Clear();
                            loop2ClipperWrapper.Set(shapesResultStep1);
                            loop2ClipperWrapper.Union();
                            shapesResultStep1 = loop2ClipperWrapper.GetShapes(0.5);
                        }

                        // The first source polygon is the template for cloning each result shape
                        // onto the projection plane; clones that come back null are dropped.
                        var polygons = polyList.FirstOrDefault();
                        var resultPolyList = shapesResultStep1.Select(sh => polygons.PolygonClone(sh.ToShapeObj(), prjPlane)).Where(rp => rp != null).ToList();
                        // For arc faces, each result gets the plane keys of every source polygon's
                        // top face, in source order with duplicates kept.
                        if (polygons.IsArcFace())
                        {
                            var planeKeys = new List<string>();
                            polyList.ForEach(cp => planeKeys.Add(_getPlaneKey(cp.GetTopFrom().Plane)));
                            resultPolyList.ForEach(pl => pl.SetFromPlaneKeys(planeKeys));
                        }
                        outList.AddRange(resultPolyList);
                    }

                    // Replaces the empty placeholder list with the merged polygons of this mesh.
                    if (meshGroup[i].Key != null && this.MeshPolyGroup.ContainsKey(meshGroup[i].Key))
                    {
                        MeshPolyGroup[meshGroup[i].Key] = outList;
                    }
                }
            }

            /// <summary>
            /// Each normal component is rounded to three decimals, then to two, and the constant to
            /// two, then to one. Example: X 0.70712 goes 707.12, 707, 0.707, 70.7, 71, 0.71.
            /// Constant 12.345 goes 1234.5, then 1234 under Math.Round's default half-to-even
            /// rounding, then 12.34, 123.4, 123, 12.3.
            /// </summary>
            public string _getPlaneKey(Plane plane1)
            {
                var normal1 = plane1.Normal;
                var pointScale1 = 1000;
                var normalScale = 100;
                var constantScale = 10;
                return "normal" + (Math.Round(Math.Round(normal1.X * pointScale1) / pointScale1 * normalScale) / normalScale).ToString() + "&" +
                    (Math.Round(Math.Round(normal1.Y * pointScale1) / pointScale1 * normalScale) / normalScale).ToString() + "&" +
                    (Math.Round(Math.Round(normal1.Z * pointScale1) / pointScale1 * normalScale) / normalScale).ToString() + "_" +
                    "constant" + (Math.Round(Math.Round(plane1.Constant * normalScale) / normalScale * constantScale) / constantScale).ToString();
            }
        }

    }
}
