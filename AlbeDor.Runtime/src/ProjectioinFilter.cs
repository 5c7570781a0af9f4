/*
 * Narrows a view's model meshes down to the projected triangles the view will draw, keeping every
 * intermediate list on the shared FilterContext. Process fixes the order of the steps. Node
 * filters and box tests split meshes into in-range and plane-crossing lists, and a GPU pass picks
 * the visible in-range meshes. Plane-crossing meshes are triangulated and clipped plane by plane,
 * with their cut lines closed into section caps, and then the in-range meshes are triangulated.
 * Each step reads lists that an earlier step filled, so reordering them leaves later steps reading
 * empty lists.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.RenderUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    /// <summary>
    /// 视图投影过滤
    /// </summary>
    public class ProjectioinFilter : ProjectioinProcessor
    {
        /// <summary>
        /// The steps run strictly in sequence. FilterBackTris must come after the section and
        /// in-box steps, because it reads InBoxTris and SectionTris and both of those steps append
        /// to them.
        /// </summary>
        public override void Process(ProjectionContext context)
        {
            FilterByRulers(context.FilterContext);//用照相机视口外模型面投影过滤
            FilterInBoxMeshes(context.FilterContext);//把视口内可见的筛选出来
            // ProcessSectionMeshes also appends to InBoxTris (the clipped pieces that are not
            // section polygons). Those pieces therefore come before the in-box mesh triangles that
            // ProcessInBoxMeshes adds next.
            ProcessSectionMeshes(context.FilterContext);
            ProcessInBoxMeshes(context.FilterContext);
            FilterBackTris(context.FilterContext);//过滤背面细节瑕疵的三角形
            Box2 range2 = new Box2();
            // Range2 spans the projected points of every triangle that survived FilterBackTris,
            // flattened into one array.
            var vs = context.FilterContext.FilterResultTris.SelectMany(p => p.PrjPoints).ToArray();
            range2.SetFromPoints(vs);
            context.Range2 = range2;

            // End handlers run only after Range2 is set, in list order, and each receives the same
            // FilterContext.
            for (int i = 0; i < context.FilterContext.FilterEndHandlers.Count; i++)
            {
                context.FilterContext.FilterEndHandlers[i].Invoke(context.FilterContext);
            }
        }
        /// <summary>
        /// Runs the node-level mesh filters and then BoxFilter for each prepared node in parallel.
        /// The per-node results are then merged into InboxMeshes and SecMeshes.
        /// </summary>
        private void FilterByRulers(FilterContext context)
        {
            var prjCtx = context.PrjCtx;
            var meshesNodesCollection = context.PrjCtx.PrepareMeshes;
            (List<Mesh> inboxMeshes, List<Mesh> secMeshes)[] boxFilterResults = new (List<Mesh> inboxMeshes, List<Mesh> secMeshes)[meshesNodesCollection.Count];
            meshesNodesCollection.ParallelInvoke((i, meshNode) =>
            {
                var node = meshNode.node;
                ListEx<Mesh> meshes = meshNode.meshs.ToListEx();
                for (int j = 0; j < context.EleMeshFilters.Count; j++)
                {
                    // Filters receive this list and may shrink it. The loop stops once it is empty
                    // or a filter returns Abort; Abort only stops the remaining filters, and
                    // meshes still in the list go on to BoxFilter.
                    var rtn = context.EleMeshFilters[j].Invoke(node, meshes);
                    if (meshes.Count == 0 || rtn == MeshFilterRtn.Abort)
                        break;
                }
                if (meshes.Count != 0)
                {
                    // An empty skip list is passed, so here every mesh goes through the range and
                    // plane tests.
                    var boxResult = BoxFilter(node, meshes, prjCtx.ClipPlanes, new List<EleSkipBoxFilterDelegate>(), prjCtx.Range3);
                    boxFilterResults[i] = boxResult;
                }
            });
            // Merging happens after all parallel work finishes, in node order. The null checks
            // skip nodes whose meshes were all filtered out.
            foreach (var (inboxMeshes, secMeshes) in boxFilterResults)
            {
                if (inboxMeshes != null)
                    context.InboxMeshes.AddRange(inboxMeshes);
                if (secMeshes != null)
                    context.SecMeshes.AddRange(secMeshes);
            }
        }
        /// <summary>
        /// Sorts meshes by their geometry bounding box. Boxes outside rangeBox3 are dropped. Boxes
        /// touching any clip plane go to secMeshes. Boxes wholly on one side of every plane go to
        /// inboxMeshes only if their centre is in front of all planes. If any skip delegate returns
        /// true for the node, all meshes go to inboxMeshes untested.
        /// </summary>
        public (List<Mesh> inboxMeshes, List<Mesh> secMeshes) BoxFilter(ModelNode node, List<Mesh> validMesh, List<Plane> clipPlanes, List<EleSkipBoxFilterDelegate> eleSkipBoxFilter, Box3 rangeBox3)
        {
            var clipPlancArray = clipPlanes;
            var inboxMeshes = new List<Mesh>();
            var secMeshes = new List<Mesh>();
            bool skipBoxFilter = false; 
            for (int i = 0; i < eleSkipBoxFilter.Count; i++)
            {
                skipBoxFilter = eleSkipBoxFilter[i].Invoke(node);
                if (skipBoxFilter)
                    break;
            }
            if (skipBoxFilter)
            {
                inboxMeshes.AddRange(validMesh);
            }
            else
            { 
                // This box comes from the current thread context and is overwritten by Copy for
                // each mesh, so nothing here keeps it beyond one iteration.
                var box3 = ThreadContext.GetCurrThreadContext().Box3Ctx._box;
                for (int i = 0; i < validMesh.Count; i++)
                {
                    var mesh = validMesh[i];
                    // The bounding box is computed on first use and then reused from the geometry.
                    if (mesh.geometry.boundingBox == null)
                        mesh.geometry.computeBoundingBox();
                    mesh.updateMatrix();
                    box3.Copy(mesh.geometry.boundingBox);
                    // A mesh whose box neither lies inside nor intersects rangeBox3 falls through
                    // both branches and is dropped.
                    if (rangeBox3.ContainsBox(box3) || rangeBox3.IntersectsBox(box3))
                    {
                        //相交有节点的，要进一步分析
                        bool isIntersectsPlane = false;
                        for (int j = 0; j < clipPlancArray.Count; j++)
                        {
                            var plane = clipPlancArray[j];
                            if (box3.IntersectsPlane(plane))
                            {
                                isIntersectsPlane = true;
                                break; 
                            }
                        }
                        // A box crossing any clip plane is sent on for triangle-level clipping
                        // instead of a whole-mesh decision.
                        if (isIntersectsPlane) 
                        {
                            secMeshes.Add(mesh);
                            continue;
                        }
                        // The centre must have a distance strictly greater than zero (by FloatGT)
                        // to every plane. Example: with two planes giving distances 5 and -3 the
                        // second test fails, so the mesh is dropped. With no clip planes the loop
                        // never runs and every in-range mesh is kept.
                        var mathCenter = box3.GetCenter();
                        var allExpland = true;
                        for (int j = 0; j < clipPlancArray.Count; j++)
                        {
                            if (!clipPlancArray[j].DistanceToPoint(mathCenter).FloatGT(0))
                            {
                                allExpland = false;
                                break;
                            }
                        }
                        if (allExpland)
                        {
                            inboxMeshes.Add(mesh);
                            continue;
                        }
                    } 
                }
            }
            return (inboxMeshes, secMeshes);
        }

        /// <summary>
        /// Same classification as BoxFilter, but for nodes whose component category name equals the
        /// literal below. Meshes of such nodes whose top lies at the range's bottom are accepted
        /// first, the box is read from the geometry without computing it, and the skip delegates
        /// are not consulted.
        /// </summary>
        public (List<Mesh> inboxMeshes, List<Mesh> secMeshes) PlaneBoxFilter(ModelNode node, List<Mesh> validMesh, List<Plane> clipPlanes, List<EleSkipBoxFilterDelegate> eleSkipBoxFilter, Box3 rangeBox3)
        {
            if (node.Component?.Definition?.CategoryName == "楼梯")
            {
                var inboxMeshes = new List<Mesh>();
                var secMeshes = new List<Mesh>();
                foreach (var mesh in validMesh)
                {
                    var meshBox = mesh.geometry.boundingBox;
                    // Example: range Min.Y 3000 and mesh Max.Y 3000.05 are equal within the 0.1
                    // passed to FloatEQ, so the mesh is kept without the range or plane tests.
                    if (rangeBox3.Min.Y.FloatEQ(meshBox.Max.Y,0.1))
                    {
                        inboxMeshes.Add(mesh);
                        continue;
                    }
                    if (rangeBox3.ContainsBox(meshBox) || rangeBox3.IntersectsBox(meshBox))
                    {
                        bool isIntersectsPlane = false;
                        for (int j = 0; j < clipPlanes.Count; j++)
                        {
                            var plane = clipPlanes[j];
                            if (meshBox.IntersectsPlane(plane))
                            {
                                isIntersectsPlane = true;
                                break;
                            }
                        }
                        if (isIntersectsPlane)
                        {
                            secMeshes.Add(mesh);
                            continue;
                        }
                        var mathCenter = meshBox.GetCenter();
                        var allExpland = true;
                        for (int j = 0; j < clipPlanes.Count; j++)
                        {
                            //通过所有平面，可见
                            if (!clipPlanes[j].DistanceToPoint(mathCenter).FloatGT(0))
                            {
                                allExpland = false;
                                break;
                            }
                        }
                        if (allExpland)
                        {
                            inboxMeshes.Add(mesh);
                            continue;
                        }
                    }
                }
                return (inboxMeshes, secMeshes);
            }
            // Any other node gets exactly the BoxFilter result.
            return BoxFilter(node, validMesh, clipPlanes, eleSkipBoxFilter, rangeBox3);
        }
        /// <summary>
        /// Triangulates and projects the plane-crossing meshes, keeps their unclipped triangles in
        /// SectionMeshTris, and then clips them against the clip planes.
        /// </summary>
        private void ProcessSectionMeshes(FilterContext context)
        {
            var meshes = context.SecMeshes;
            var meshTrisDict = TriangulateMeshesForDict(context, meshes);
            foreach (var kv in meshTrisDict)
            {
                // These are the triangles before any clipping, stored per mesh.
                context.SectionMeshTris.Add(kv.Key, kv.Value);
            }
            ClipSectionMeshs(context, meshTrisDict);
        }
        /// <summary>
        /// Clips each mesh's triangles against every clip plane in turn, in parallel per mesh. The
        /// surviving triangles are then split into section polygons (SectionTris) and the rest
        /// (InBoxTris).
        /// </summary>
        private void ClipSectionMeshs(FilterContext context, Dictionary<Mesh, List<Polygon>> meshTrisDict)
        {
            var prjCtx = context.PrjCtx;
            var meshTriPairs = meshTrisDict.ToList();
            // One output list per dictionary entry. meshTriPairs enumerates the same dictionary,
            // so index i in the parallel loop refers to the same mesh in both.
            var resultTris = meshTrisDict.Select(kv => new List<Polygon>()).ToList();
            var clipPlancArray = prjCtx.ClipPlanes;
            meshTriPairs.ParallelInvoke((i, kv) =>
            {
                var mesh = kv.Key;
                var marr = kv.Value;
                var meshBox = mesh.geometry.boundingBox;
                var remainTris = marr.ToListEx();
                var skipClipTris = new List<Polygon>();
                for (int j = 0; j < clipPlancArray.Count; j++)
                {
                    var clipPlane = clipPlancArray[j];
                    // Begin hooks receive both the working list and the skip list before each
                    // plane is applied, so they can change what gets clipped. Triangles they place
                    // in skipClipTris bypass later planes.
                    context.ClipMeshBegins.ForEach(f => f(context, mesh, clipPlane, remainTris, skipClipTris));
                    if (remainTris.Count == 0)
                        break;
                    // Each plane's output is the next plane's input, so a triangle left at the end
                    // was kept by every plane in turn. The indices of split pieces are passed to
                    // the end hooks.
                    remainTris = ClipMesh(context, clipPlane, mesh, meshBox, remainTris, out var clipedTris);
                    context.ClipMeshEnds.ForEach(f => f(context, mesh, clipPlane, remainTris, clipedTris));
                    if (remainTris.Count == 0)
                        break;
                }
                resultTris[i].AddRange(remainTris);
                // Skipped triangles are appended unclipped after the clipped ones.
                resultTris[i].AddRange(skipClipTris);
                remainTris = null;
                skipClipTris = null;
            }, true);

            // Sorting runs on one thread after the parallel loop, so the shared context lists are
            // only appended from here.
            for (int i = 0; i < resultTris.Count; i++)
            {
                var tris = resultTris[i];
                for (int j = 0; j < tris.Count; j++)
                {
                    var t = tris[j];
                    if (t.IsSectionPoly())
                        context.SectionTris.Add(t);
                    else
                        context.InBoxTris.Add(t);
                }
            }
        }
        /// <summary>
        /// Runs the GPU visibility pass on InboxMeshes. The combined visible list goes to
        /// InboxVisibleMeshes, and the split lists are kept for ProcessInBoxMeshes.
        /// </summary>
        public void FilterInBoxMeshes(FilterContext context)
        {
            var meshes = FilterByGpuRender(context,out var gpuSkipMeshes, out var gpuVisibleMeshes);
            context.InboxVisibleMeshes.AddRange(meshes);
            context.GpuVisibleMeshes = gpuVisibleMeshes;
            context.GpuSkipMeshes = gpuSkipMeshes;
        }
        /// <summary>
        /// Triangulates the in-box meshes. When GPU split lists exist, the GPU-visible meshes may
        /// get a second, triangle-level GPU pass, while bypassed meshes are triangulated without
        /// visibility filtering.
        /// </summary>
        public void ProcessInBoxMeshes(FilterContext context)
        {
            var meshes = context.InboxVisibleMeshes;
            if (context.GpuSkipMeshes != null)
            {
                var vTris = TriangulateMeshesForTotalList(context, context.GpuVisibleMeshes);
                // Example: 5000 triangles with 2500 of area 10000 or more, so the large ones are
                // GPU-filtered and the small ones kept. With only 1500 large ones, nothing is
                // filtered and vTris stays as triangulated.
                if (vTris.Count > 4000)
                {
                    List<Polygon> smalArea = new List<Polygon>();
                    List<Polygon> bigArea = new List<Polygon>();
                    for (int i = 0; i < vTris.Count; i++)
                    {
                        var t = vTris[i];
                        if (t.GetArea(true) < 10000) 
                        {
                            smalArea.Add(t);
                            continue;
                        }
                        bigArea.Add(t);
                    }
                    if (bigArea.Count > 2000)
                    {
                        var doc = context.PrjCtx.ViewCtx.ViewDef.Document;
                        using (var gpuFilter = new GpuVisibleFilter(DocumentManager.ActiveDocEditor))
                        {
                            var wpPlane = context.PrjCtx.PrjPlane;
                            var totalBox2 = new Box2();
                            // The GPU pass on triangles works within the 2D box spanned by the
                            // large triangles' projected points.
                            bigArea.ForEach(t => t.PrjPoints.ForEach(p => totalBox2.ExpandByPoint(p)));
                            bigArea = gpuFilter.GpuFilter(bigArea, wpPlane, totalBox2);
                        }

                        vTris = smalArea.ToList();
                        vTris.AddRange(bigArea);
                    }
                }
               
               
                // Bypassed meshes add their triangles without a visibility test, placed before the
                // visible ones in InBoxTris.
                var skipTris = TriangulateMeshesForTotalList(context, context.GpuSkipMeshes);
                context.InBoxTris.AddRange(skipTris);
                context.InBoxTris.AddRange(vTris); 
            }
            else 
            {
                // Without split lists, all InboxVisibleMeshes are triangulated directly.
                var vTris = TriangulateMeshesForTotalList(context, meshes);
                context.InBoxTris.AddRange(vTris);
            }
        }

        /// <summary>
        /// Splits InboxMeshes into meshes that GpuNeedRemain marks to bypass the GPU and meshes
        /// sent to GpuFilter. Returns the visible ones followed by the bypassed ones.
        /// </summary>
        private List<Mesh> FilterByGpuRender(FilterContext context,out List<Mesh> gpuSkipMeshes, out List<Mesh> gpuVisibleMeshes)
        {
            var inBoxMeshes = context.InboxMeshes.ToList();
            gpuSkipMeshes = null;
            gpuVisibleMeshes = null;
            var totalBox = new Box3();
            {
                List<Mesh> gpuSkipMeshesTmp = null; 
                List<Mesh> list = new List<Mesh>();
                List<Mesh> _visibleMeshes = new List<Mesh>();
                for (int i = 0; i < inBoxMeshes.Count; i++)
                {
                    var mesh = inBoxMeshes[i];
                    var eleProxyInfo = mesh.GetExtAlbElement();
                    var box3 = mesh.geometry.boundingBox;
                    if (box3 == null)
                    {
                        mesh.geometry.computeBoundingBox();
                        box3 = mesh.geometry.boundingBox;
                    }
                    // The union is taken before the bypass test, so totalBox also covers bypassed
                    // meshes.
                    totalBox.Union(box3);
                    if (context.GpuNeedRemain != null && context.GpuNeedRemain.Invoke(mesh))
                    {
                        list.Add(mesh);
                        // Stepping i back after RemoveAt keeps the next mesh, now shifted into
                        // slot i, from being skipped.
                        inBoxMeshes.RemoveAt(i); i--; continue;
                    }
                }
                gpuSkipMeshesTmp = list;
                var wpPlane = context.PrjCtx.PrjPlane;
                var cameraDir = context.PrjCtx.CameraDir;
                var doc = context.PrjCtx.ViewCtx.ViewDef.Document;
                using (var gpuFilter = new GpuVisibleFilter(DocumentManager.ActiveDocEditor))
                {
                    gpuVisibleMeshes = gpuFilter.GpuFilter(inBoxMeshes, wpPlane, totalBox);
                }
                // The handlers get the same list object that is returned through the out parameter
                // and appended to the result, so any change they make shows up in both.
                context.GpuFilterEnds.ForEach(f => f(gpuSkipMeshesTmp));
                gpuSkipMeshes = gpuSkipMeshesTmp;

                _visibleMeshes.AddRange(gpuVisibleMeshes);
                _visibleMeshes.AddRange(list);
                return _visibleMeshes;
            }
        }

        public List<Polygon> TriangulateMeshesForTotalList(FilterContext context, List<Mesh> visibleMeshes)
        {
            return TriangulateMeshesToList(context, visibleMeshes).SelectMany(pl => pl.ToArray()).ToList();
        }

        /// <summary>
        /// Pairs each mesh with its triangle list by index. A mesh listed twice makes
        /// Dictionary.Add throw.
        /// </summary>
        public Dictionary<Mesh, List<Polygon>> TriangulateMeshesForDict(FilterContext context, List<Mesh> visibleMeshes)
        {
            Dictionary<Mesh, List<Polygon>> mp2trisDict = new Dictionary<Mesh, List<Polygon>>();
            var polyResult = TriangulateMeshesToList(context, visibleMeshes);
            for (int i = 0; i < visibleMeshes.Count; i++)
            {
                mp2trisDict.Add(visibleMeshes[i], polyResult[i]);
            }
            return mp2trisDict;
        }
        /// <summary>
        /// Triangulates every mesh in parallel and projects its triangles, returning one list per
        /// mesh in input order.
        /// </summary>
        public List<List<Polygon>> TriangulateMeshesToList(FilterContext context, List<Mesh> visibleMeshes)
        {
            var prjCtx = context.PrjCtx;
            var resultPolys = new List<List<Polygon>>();
            for (int i = 0; i < visibleMeshes.Count; i++)
            {
                // Slots are pre-filled so each parallel task writes its own index instead of
                // appending.
                resultPolys.Add(null);
            }
            var cameraDir = prjCtx.CameraDir;
            visibleMeshes.ParallelInvoke((i, mesh) =>
            {
                var polys = TriangulateMesh(mesh);
                polys.ForEach(tri =>
                {
                    tri.ProjectToPlane(prjCtx.PrjPlane);
                });
                resultPolys[i] = polys;
            }, true);
            return resultPolys; 
        }
        /// <summary>
        /// Builds triangles from the mesh's index buffer, one call of FillPolys per face range, or
        /// one over the whole buffer when there are no ranges. Triangles of a range that is not
        /// flat are marked as arc faces.
        /// </summary>
        public List<Polygon> TriangulateMesh(Mesh eleMesh)
        {
            var resultPolys = new List<Polygon>();
            var alElement = eleMesh.GetExtAlbElement();
            var geo = eleMesh.geometry;
            var groups = eleMesh.geometry.groups;
            var position = geo.attributes.position;
            void FillPolys(List<Polygon> result, int start, int count, int? coplaneIndex)
            {
                // The slice is taken from geo.index, so the geometry must be indexed. Start and
                // Count are positions in the index array, three per triangle.
                var span = geo.index.intArray.AsSpan().Slice(start, count);
                var hasArc = false;
                Plane meshPlane = null;
                var newPolys = new ListEx<Polygon>();
                for (int i = 0; i < span.Length; i += 3)
                {
                    var p0 = Vector3Ext.FromBufferAttribute(new Vector3(), position, span[i]);
                    var p1 = Vector3Ext.FromBufferAttribute(new Vector3(), position, span[i + 1]);
                    var p2 = Vector3Ext.FromBufferAttribute(new Vector3(), position, span[i + 2]);
                    Polygon tri = null;
                    tri = new Polygon(p0, p1, p2);
                    // Degenerate triangles (no area) are dropped and do not take part in the arc
                    // test.
                    if (tri.HaveArea)
                    {
                        tri.geo = geo;

                        // i is the offset inside the current range, not in the whole index buffer.
                        // A range starting at index 30 gives its first triangle face index 0.
                        tri.SetFaceIndex(i);
                        tri.SetMesh(eleMesh);
                        if (coplaneIndex.HasValue)
                            tri.SetCoplaneIndex(coplaneIndex.Value);
                        newPolys.Add(tri);
                        resultPolys.Add(tri);

                        // Arc test per face range. The first triangle with a normal sets the
                        // reference plane, and each later one is compared with it. Once hasArc is
                        // set, the comparisons stop.
                        if (!hasArc && coplaneIndex.HasValue)
                        {
                            if (span.Length > 3 && tri?.Plane?.Normal != null)
                            {
                                if (meshPlane == null)
                                {
                                    meshPlane = tri.Plane;
                                    continue;
                                }
                                var angle = meshPlane.Normal.AngleTo(tri.Plane.Normal);
                                var distance = Math.Abs(meshPlane.Constant - tri.Plane.Constant);
                                // Example: reference normal (0,0,1) with constant 0, and a later
                                // triangle with the same normal and constant 12. The difference 12
                                // is at least 10, so the range is marked arc.
                                if (angle >= 0.001 || distance >= 10)
                                {
                                    hasArc = true;
                                    continue;
                                }
                            }
                            else
                            {
                                // A range of a single triangle, or a triangle without a plane
                                // normal, also marks the range as arc.
                                hasArc = true;
                            }
                        }
                    }
                }
                if (hasArc)
                {
                    // Marking happens after the loop, so every kept triangle of the range,
                    // including the reference one, gets the flag.
                    newPolys.ForEach(t =>
                    {
                        t.SetIsArcFace();
                    });
                }
            }

            var eleId = alElement.DocObj.Id;
            FaceRange[] faceRanges = GeoModelUtil.GetFaceRanges(eleMesh.geometry);
            // Each face range gets a coplane index 0, 1, 2… in the order GetFaceRanges returns
            // them.
            if (faceRanges != null && faceRanges.Length > 0)
            {
                var coplaneIndex = 0;
                foreach (var fg in faceRanges)
                {
                    FillPolys(resultPolys, fg.Start, fg.Count, coplaneIndex);
                    coplaneIndex++;
                }
            }
            else
            {
                // Without ranges, triangles get no coplane index and the arc test is skipped
                // entirely.
                FillPolys(resultPolys, 0, geo.index.count, null);
            }
            return resultPolys;
        }

        /// <summary>
        /// Clips one mesh's triangles against one plane. When the mesh box crosses the plane, each
        /// triangle is split and the cut segments are closed into cap triangles. Otherwise each
        /// triangle is only classified, and the front or coincident ones are kept as they are.
        /// </summary>
        private ListEx<Polygon> ClipMesh(FilterContext context, Plane plane, Mesh mesh, Box3 meshBox, ListEx<Polygon> marr, out List<int> clipedTriIndexs)
        {
            var resultTris = new ListEx<Polygon>();
            clipedTriIndexs = new List<int>();
            var alemEle = mesh.GetExtAlbElement();
            if (meshBox.IntersectsPlane(plane))
            {
                //相交的，需要进一步分析
                var splitLines = new ListEx<ListEx<Vector3>>();//截断的折线
                for (int j = 0; j < marr.Length; j++)
                {
                    var tri = marr[j];

                    //三角面切割
                    var triProp = new JsObj<object>(); //分割过程当中的状态输出
                    var p0 = tri.Points[0];
                    var p1 = tri.Points[1];
                    var p2 = tri.Points[2];
                    triProp["eps"] = 0.01;
                    // PlaneSplitTriangle writes its result type and cut segment into triProp and
                    // returns the kept pieces.
                    var plys = GeoUtil.PlaneSplitTriangle(plane, p0, p1, p2, triProp, 0.001);
                    var stype = triProp["type"].ToString();
                    var splineLine = triProp["line"] as ListEx<Vector3>;
                    // Front and coincident triangles are rebuilt from the first returned piece
                    // with a copy of the source Ext. Any type other than front, coin or split adds
                    // nothing.
                    if (stype == "front" || stype == "coin")
                    {
                        var ps = plys[0];
                        var p = new Polygon(ps[0], ps[1], ps[2]);
                        p.Ext = tri.Ext.clone();
                        if (stype == "coin")
                        {
                            resultTris.Add(p);
                        }
                        else
                        {
                            resultTris.Add(p);
                        }
                    }
                    else if (stype == "split")
                    {
                        // For split triangles the kept piece may be a quad. It is fanned into
                        // triangles (0,1,2) and (0,2,3), both carrying the mesh geometry.
                        var ps = plys[0];
                        var p = new Polygon(ps[0], ps[1], ps[2]);
                        p.geo = mesh.geometry;
                        p.Ext = tri.Ext.clone();
                        // The index is recorded before Add, so it equals the new triangle's
                        // position in resultTris.
                        clipedTriIndexs.Add(resultTris.Count);
                        resultTris.Add(p);
                        if (ps.Length == 4)
                        {
                            var p1_ = new Polygon(ps[0], ps[2], ps[3]);
                            p1_.Ext["mesh"] = tri.Ext["mesh"];
                            p1_.Ext = tri.Ext.clone();
                            p1_.geo = mesh.geometry;
                            clipedTriIndexs.Add(resultTris.Count);
                            resultTris.Add(p1_);
                        }
                    }
                    // Cut segments of coincident triangles are not collected, so faces lying in
                    // the plane do not add cap outlines.
                    if (stype != "coin" && splineLine != null && splineLine.Length > 0)
                    {
                        splitLines.Push(new ListEx<Vector3>[] { splineLine });
                    }

                }
                if (splitLines.Length > 0)
                {
                    // Cap triangles are tagged with the mesh and the clip plane and appended after
                    // the clipped pieces.
                    var ts = FindLoops(splitLines, plane, context.PrjCtx.PrjPlane);
                    ts.ForEach(tri =>
                    {
                        //这样后面会明确知道，这个三角形是被裁剪的，不能使用切割复制，得用显示模型切割了
                        tri.geo = mesh.geometry;
                        tri.Ext["mesh"] = mesh;
                        tri.SetClipPlane(plane);//切割平面
                        resultTris.Push(tri);
                    });
                }
            }
            else
            {
                // The box does not cross the plane, but each triangle is still classified. Kept
                // triangles are the original objects, and coincident ones are marked as section
                // polygons.
                string type = "";
                ListEx<Vector3> splitLine;
                ListEx<Polygon> allowTris = new ListEx<Polygon>();
                for (int i = 0; i < marr.Length; i++)
                {
                    var tri = marr[i];
                    var p0 = tri.Points[0];
                    var p1 = tri.Points[1];
                    var p2 = tri.Points[2];
                    GeoUtil.PlaneSplitTriangle(plane, p0, p1, p2, out type, out splitLine, true, 0.001);
                    if (type == "front" || type == "coin")
                    {
                        allowTris.Add(marr[i]);
                        if (type == "coin") 
                        { 
                            marr[i].SetSectionPoly();
                        }
                    }
                }
                if (allowTris.Length > 0)
                {
                    resultTris.AddRange(allowTris);
                }
            }
            // Triangles without a plane or projected points (new pieces and caps) are projected
            // here, so every result has PrjPoints.
            resultTris.ForEach(tri =>
            {
                if (tri.Plane == null || tri.PrjPoints == null || tri.PrjPoints.Length == 0)
                    tri.ProjectToPlane(context.PrjCtx.PrjPlane);
            });
            return resultTris;
        }
        //闭合三角形环 
        private List<Polygon> FindLoops(ListEx<ListEx<Vector3>> splitLines, Plane clipPlane, WorkPlane prjPlane)
        {
            // Segments whose endpoints coincide within 0.0001 are dropped. With fewer than three
            // left, no closed loop is possible.
            splitLines.RemoveAll(sp => GeoUtil.Vec3EQ(sp[0], sp[1], 0.0001));
            if (splitLines.Count < 3)
            {
                return new List<Polygon>();
            }
            var minLen = 0.001;
            // The cap plane is the clip plane negated, so cap triangles face opposite the clip
            // plane normal.
            var plane = clipPlane.Clone().Negate();

            WorkPlane coordPlane;
            // Frame choice. A normal perpendicular to world Y uses Y as the up axis. A normal
            // parallel to Y uses world X as the x axis. Otherwise the x axis follows the first
            // segment. The origin is the first segment's end in all three cases.
            var downDot = clipPlane.Normal.Dot(new Vector3(0, 1, 0));
            if (MathEx.FloatEQ(downDot, 0, 1e-8))
            {
                //垂直
                var yAxis = new Vector3(0, 1, 0);
                coordPlane = new WorkPlane(splitLines[0][1].Clone(), yAxis.Clone().Cross(plane.Normal).Normalize(), yAxis, plane.Normal);
            }
            else if (MathEx.FloatEQ(1, Math.Abs(downDot), 1e-8))
            {
                //平行
                var xAxis = new Vector3(1, 0, 0);
                coordPlane = new WorkPlane(splitLines[0][1].Clone(), xAxis, plane.Normal.Clone().Cross(xAxis), plane.Normal);
            }
            else
            {
                var xAxis = splitLines[0][1].Clone().Sub(splitLines[0][0]).Normalize();
                coordPlane = new WorkPlane(splitLines[0][1].Clone(), xAxis, plane.Normal.Clone().Cross(xAxis), plane.Normal);
            }
            var localLines = splitLines.Select(l => new Line2d(new Vector23D(coordPlane.PointFromWorld(l[0])), new Vector23D(coordPlane.PointFromWorld(l[1])))).ToListEx();
            //首先进一步检查识别切割中的所有切割点，识别出满足进一步条件的切割点线段
            var minMinLen = double.MaxValue;
            // Segments shorter than 0.001 in 2D are removed. The shortest remaining length sets
            // the matching tolerance.
            for (int i = 0; i < localLines.Count; i++)
            {
                var ll = localLines[i].Length;
                if (ll < minLen)
                {
                    localLines.RemoveAt(i);
                    i--;
                    continue;
                }
                if (minMinLen > ll)
                    minMinLen = ll;
            }
            if (localLines.Count < 3)
                return new List<Polygon>();
            // Example: shortest 0.005 gives 0.0049995; shortest 0.5 is capped at 0.008. The
            // tolerance stays below the shortest segment, so one segment's two ends are never
            // matched to each other.
            var errVal = minMinLen * 0.9999;
            errVal = Math.Min(errVal, 0.008);
            var loop = new List<Line2d>();
            loop.Add(localLines[0]);
            localLines.RemoveAt(0);
            var loops2d = new List<List<Line2d>>();

            //前后追加匹配，匹配到闭合线段，进入下一段线段的识别
            Line2d line = loop[0];
            var currEnd = line.End;
            var currStart = line.Start;
            var isFrontOk = false;
            var isBackOk = false;
            // The current loop grows forward (a segment starting at currEnd) and backward (a
            // segment ending at currStart) until its ends meet or neither side finds a match.
            while (localLines.Count > 0)
            {
                var foundIndex = -1;
                int backIndex = -1;
                if (!isFrontOk)
                {
                    foundIndex = localLines.FindIndex(e =>
                    {
                        if (GeoUtil.Vec23DEQ(e.Start, currEnd, errVal))
                        {
                            return true;
                        }
                        return false;
                    });
                }
                var findAndCloseLoop = false;
                if (foundIndex > -1)
                {
                    line = localLines[foundIndex];
                    currEnd = line.End;
                    localLines.RemoveAt(foundIndex);
                    // A forward segment parallel to the last one is merged rather than added. In
                    // the same direction, the last segment is stretched to the new end. In the
                    // opposite direction, what happens depends on which segment is longer.
                    if (GeoUtil.IsParallel(line.Dir, loop.Last().Dir, 0.0001))
                    {
                        var l = loop.Last();
                        if (GeoUtil.IsSameDirection(line.Dir, l.Dir, 0.0001))
                        {
                            l.End.Copy(currEnd);
                        }
                        else
                        {
                            if (l.Length < line.Length)
                            {
                                if (loop.Count == 1)
                                {
                                    l.Start.Copy(line.Start);
                                    l.End.Copy(currEnd);
                                    currStart = l.Start;
                                    currEnd = line.End;
                                }
                            }
                            else
                            {
                                currEnd = l.End;
                            }
                        }
                    }
                    else
                    {
                        loop.Add(line);
                    }
                    if (GeoUtil.Vec23DEQ(currEnd, currStart, errVal))
                    {
                        findAndCloseLoop = true;
                    }
                }
                else
                {
                    isFrontOk = true;
                }
                // Backward growth is skipped once the loop has closed this round. It mirrors the
                // forward case, using loop[0] and currStart.
                if (!isBackOk && !findAndCloseLoop)
                {
                    backIndex = localLines.FindIndex(e =>
                    {
                        if (GeoUtil.Vec23DEQ(e.End, currStart, errVal))
                        {
                            return true;
                        }
                        return false;
                    });
                }
                if (backIndex > -1)
                {
                    line = localLines[backIndex];
                    currStart = line.Start;
                    localLines.RemoveAt(backIndex);
                    if (GeoUtil.IsParallel(line.Dir, loop[0].Dir, 0.0001))
                    {
                        if (GeoUtil.IsSameDirection(line.Dir, loop[0].Dir, 0.0001))
                        {
                            loop[0].Start.Copy(currStart);
                        }
                        else
                        {
                            if (loop[0].Length < line.Length)
                            {
                                if (loop.Count == 1)
                                {
                                    currStart = line.Start; currEnd = line.End;
                                    loop[0].Start.Copy(line.Start);
                                    loop[0].End.Copy(line.End);
                                }
                            }
                            else
                            {
                                currStart = loop[0].Start;
                            }
                        }
                    }
                    else
                    {
                        loop.Insert(0, line);
                    }
                    if (GeoUtil.Vec23DEQ(currStart, currEnd, errVal))
                    {
                        findAndCloseLoop = true;
                    }
                }
                else
                {
                    isBackOk = true;
                }
                // A loop is stored when it closes, when it can grow at neither end, or when no
                // segments remain. The next loop then starts from the first remaining segment.
                if (findAndCloseLoop || ((isBackOk && isFrontOk)) || localLines.Count == 0)
                {
                    loops2d.Add(loop);
                    if (localLines.Count > 0)
                    {
                        isBackOk = false;
                        isFrontOk = false;
                        loop = new List<Line2d>();
                        line = localLines[0];
                        loop.Add(line);
                        localLines.RemoveAt(0);
                        currEnd = line.End;
                        currStart = line.Start;
                    }
                }
            }
             
            var shapeArr = loops2d.Select(l =>
            {
                // Each loop becomes a counter-clockwise shape in the local frame.
                var shapePoints = LoopToShape(l, true);
                shapePoints.SetCoordPlane(coordPlane);
                return shapePoints;
            }).ToListEx();
            //初始化所有孔洞对应的实体
            Dictionary<ShapeObject, List<ShapeObject>> shapeHoles = new Dictionary<ShapeObject, List<ShapeObject>>();
            //一个线环内包含其他线环，就认为是孔洞
            for (int si = 0; si < shapeArr.Length; si++)
            { 
                // A shape inside another shape not yet marked as a hole becomes that shape's hole.
                // The flags are set in array order, so the result depends on that order.
                var shape = shapeArr[si];
                var container = shapeArr.Find(s=>s != shape && !s.ExtProps.ContainsKey("IsHole") && s.ContainShape( shape ));
                if (container != null)
                {
                    if (!shapeHoles.ContainsKey(container))
                        shapeHoles[container] = new List<ShapeObject>();
                    shapeHoles[container].Add(shape);
                    shape.ExtProps["IsHole"] = true;
                }
                else
                {
                    if(!shapeHoles.ContainsKey(shape))
                        shapeHoles[shape] = new List<ShapeObject>();
                }
            }
            // Cap triangles are moved back to world space, projected, and given the negated clip
            // plane.
            var tris2d = TriLoops(shapeHoles);
            for (int i = 0; i < tris2d.Count; i++)
            {
                var t = tris2d[i];
                t.Points = t.GetWorldPoints(coordPlane, false);
                t.ProjectToPlane(prjPlane);
                t.Plane = plane;
            }
            return tris2d;
        }
        /// <summary>
        /// Triangulates each outer shape together with its holes. The triangles are built from 2D
        /// points and tagged as section polygons of that shape.
        /// </summary>
        public List<Polygon> TriLoops(Dictionary<ShapeObject, List<ShapeObject>> shapeHoles)
        {
            var polys = new List<Polygon>();
            foreach (var kv in shapeHoles)
            {
                var shape = kv.Key;
                var holes = kv.Value;
               
                var victor2ds = shape.Points;
                var holePoints = holes.Select(s=>s.Points).ToListEx();
                var earcutDatas = new ListEx<Vector23D>();
                // Outer points come first, then each hole's points in order. The triangle indices
                // are read against this concatenation. Example: 4 outer points and a 3-point hole
                // give indices 0–3 and 4–6.
                earcutDatas.Push(victor2ds.ToArray());
                holePoints.ForEach(hl =>
                {
                    earcutDatas.Push(hl.ToArray());
                });

                TriangulateOutput output = new TriangulateOutput();
                ListEx<ListEx<int>> triangles = ShapeUtils.triangulateShape(victor2ds.Cast<Vector2>().ToListEx(), holePoints.Select( h=> h.Cast<Vector2>().ToListEx() ).ToListEx(),
                    output);
                if (triangles != null)
                {
                    for (int i = 0; i < triangles.Length; i++)
                    {
                        var index = triangles[i];
                        var a = index[0];
                        var b = index[1];
                        var c = index[2];

                        var points = new ListEx<Vector23D>();
                        points.Add(earcutDatas[index[0]]);
                        points.Add(earcutDatas[b]);
                        points.Add(earcutDatas[c]);
                        // Built from 2D points only; FindLoops later sets the world points.
                        var tri = new Polygon(null, points);
                        tri.RecordSectionFace(shape);
                       
                        // The face index is the triangle's position within its own shape's
                        // triangulation, so it restarts at 0 for each shape.
                        tri.SetFaceIndex(i);
                        tri.SetIsSectionPoly(true);
                        polys.Add(tri);
                    }

                }
            }
            return polys;
        }
        /**
        * @description 将线环转为实体
        * @param {line[]} loop 
        * @return {shape}
        */
        private ShapeObject LoopToShape(List<Line2d> loop, bool mustCCW = false)
        {
            try
            {
                var points = loop.Select(l => l.Start as Vector23D).ToListEx();
                if (!GeoUtil.Vec2EQ(loop[0].Start, loop.Last().End, 1e-8))
                    points.Add(loop.Last().End as Vector23D);
                if (mustCCW && ShapeUtils.isClockWise(points.Cast<Vector2>().ToListEx()))
                {
                    points.Reverse();
                }
                return new ShapeObject(points);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Keeps in-box and section triangles that do not face away from CameraDir (with a 0.1
        /// degree tolerance in radians) and have an area of at least 1e-07. They are appended to
        /// FilterResultTris, in-box ones first.
        /// </summary>
        public void FilterBackTris(FilterContext context)
        {
            var backCleanResult = new List<Polygon>();
            var cpos = context.PrjCtx.CameraDir;
           
            
            var findInboxTris = context.InBoxTris.FindAll(tri => !tri.IsBack(cpos, 0.1 * Math.PI / 180) && tri.GetArea(true) >= 1e-07);
            var fineSectTris = context.SectionTris.FindAll(tri => !tri.IsBack(cpos, 0.1 * Math.PI / 180) && tri.GetArea(true) >= 1e-07);
            var ns = context.InBoxTris.Select(c=>c.Plane.Normal).ToArray();
          
            backCleanResult.AddRange(findInboxTris);
            backCleanResult.AddRange(fineSectTris);

            var finnalResult = context.FilterResultTris;
            backCleanResult.ForEach( tri => {
                // Triangles without a shape get one built from their projected points before being
                // added.
                if (tri.shape == null)
                    tri.shape = new ShapeObject(tri.PrjPoints);
                finnalResult.Add(tri);
            });
        }
    }
}
