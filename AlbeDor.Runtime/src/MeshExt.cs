/*
 * Helpers for Mesh objects. They read the ModelNode stored under the "Node" key of a mesh's ext
 * dictionary, and the component definition of that node's document object. They also split a mesh
 * into per-face Polygons after applying the mesh matrix to its geometry. The one-argument
 * TriangulateMesh calls the two-argument form with a callback that gives each polygon its face
 * index and source mesh.
 */
using System;
using System.Collections.Generic;
using ThreeJs4Net;
using AlbeDor.MathLib;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public static class MeshExt
    {
        /// <param name="mesh">带有matrix矩阵的WorldMesh,geometry会被修改</param>
        public static List<Polygon> TriangulateMesh(Mesh mesh)
        {         
            return TriangulateMesh(mesh, (index,polygon) =>{
                polygon.SetFaceIndex(index);
                polygon.SetMesh(mesh);
            });
        }

        public static ModelNode GetExtAlbElement(this Mesh mesh) 
        {
            // Returns null when the stored value is not a ModelNode.
            return mesh.ext["Node"] as ModelNode;
        }

        public static LcComponentDefinition GetComDef(this Mesh mesh) 
        { 
            // Requires the node's DocObj to be an IComponentInstance; otherwise the as-cast gives
            // null and reading Definition throws.
            return (mesh.GetExtAlbElement().DocObj as IComponentInstance).Definition;
        }

        /// <param name="mesh">带有matrix矩阵的WorldMesh,geometry会被修改</param>
        public static List<Polygon> TriangulateMesh(Mesh mesh, Action<int, Polygon> triProcess) 
        {
            int faceCount = RasterFuncs.getFaceCount(mesh);
            BufferGeometry geo = mesh.geometry;
            Matrix4 meshMat = mesh.matrix;
            //geometry底层数据并没有应用matrix，需要修改底层数据才可以
            geo = geo.clone().applyMatrix(meshMat);


            List<Polygon> trisCache = new List<Polygon>();
            for (int i = 0; i < faceCount; i++)
            {           
                // Polygons are read from the matrix-applied geometry, so their coordinates include
                // the mesh transform.
                Polygon tri = RasterFuncs.getPolygon(geo,i);               
                triProcess(i, tri);                             
                trisCache.Add(tri);
            }

            return trisCache;
        }

        public static string GetUseType(this Mesh mesh) 
        {
            var node = mesh.GetExtAlbElement();
            return "";
        }
    }
}
