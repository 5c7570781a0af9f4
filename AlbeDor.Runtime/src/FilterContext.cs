/*
 * Bundles the inputs, intermediate meshes and triangles, and results of one filtering pass,
 * together with callback lists for the clip, GPU filter and filter end points; it only holds state
 * and runs nothing itself.
 */
using AlbeDor.MathLib;
using System;
using System.Collections.Generic;
using ThreeJs4Net;

namespace AlbeDor.Runtime
{
    public sealed class FilterContext
    {
        public GpuNeedRemain GpuNeedRemain;
        public ProjectionContext PrjCtx { get; set; }
        public List<Mesh> GpuVisibleMeshes { get; set; }
        public List<Mesh> GpuSkipMeshes { get; set; }
        //原始Mesh--用于实体投影/入盒包围盒变换,如果由Gpu进行实体投影/入盒包围盒变换,此值为null 可选 
        public ListEx<EleMeshFilter> EleMeshFilters = new ListEx<EleMeshFilter>();
        //剖切面Mesh--用于实体投影可能进行的剖切 可选
        public ListEx<Mesh> SecMeshes { get; set; } = new ListEx<Mesh>();
        /// <summary>
        /// Meshes taken as in-box input, kept apart from the in-box bounding constraint meshes in
        /// InboxVisibleMeshes.
        /// </summary>
        public ListEx<Mesh> InboxMeshes { get; set; } = new ListEx<Mesh>();
        //入盒包围盒约束--可选
        public ListEx<Mesh> InboxVisibleMeshes { get; set; } = new ListEx<Mesh>();
        //剖切面Tri--用于CPU剖切 可选
        public ListEx<Polygon> SectionTris { get; set; } = new ListEx<Polygon>();
        public ListEx<Polygon> InBoxTris { get; set; } = new ListEx<Polygon>();
        //剖切面Mesh对应的剖切面Tri--用于GPU剖切 可选
        public Dictionary<Mesh, List<Polygon>> SectionMeshTris { get; set; } = new Dictionary<Mesh, List<Polygon>>();
        /// <summary>
        /// Triangles that the filter produces; like the other ListEx members here, it starts empty
        /// rather than null.
        /// </summary>
        public ListEx<Polygon> FilterResultTris { get; set; } = new ListEx<Polygon>();

        /// <summary>
        /// Callback lists start empty, so callers can add handlers without first creating the list.
        /// </summary>
        public List<ClipMeshBeginDelegate> ClipMeshBegins = new List<ClipMeshBeginDelegate>();
        public List<ClipMeshEndDelegate> ClipMeshEnds = new List<ClipMeshEndDelegate>();

        public List<GpuFilterEndDelegate> GpuFilterEnds = new List<GpuFilterEndDelegate>();

        public List<FilterEndDelegate> FilterEndHandlers = new List<FilterEndDelegate>();

        /// <summary>
        /// Handlers receive the whole context as their single argument.
        /// </summary>
        public event Action<FilterContext> FilterInboxMeshAfter;


    }
}
