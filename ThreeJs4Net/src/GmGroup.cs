/*
 * Groups meshes and connectors so that one transform call moves them all together. Each
 * applyMatrix, rotate or scale call is passed on to every mesh's solid and every connector, then
 * returns the group for chaining. mergeMesh builds a new group from a list of meshes.
 */
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GmGroup
    {
        public List<GmMesh> meshes;
        public List<GmConnector> connectors;
        public GmGroup()
        {
            meshes = new List<GmMesh>();
            connectors= new List<GmConnector>();
        }
        /// <summary>
        /// Meshes are transformed before connectors, and both lists are walked in insertion order.
        /// </summary>
        public GmGroup applyMatrix(Matrix4 matrix)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                meshes[i].solid.applyMatrix(matrix);
            }
            for (int i = 0; i < connectors.Count; ++i)
            {
                connectors[i].applyMatrix(matrix);
            }
            return this;
        }
        public GmGroup rotateX(double angle)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                meshes[i].solid.rotateX(angle);
            }
            for (int i = 0; i < connectors.Count; ++i)
            {
                connectors[i].rotateX(angle);
            }
            return this;
        }
        public GmGroup rotateY(double angle)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                meshes[i].solid.rotateY(angle);
            }
            for (int i = 0; i < connectors.Count; ++i)
            {
                connectors[i].rotateY(angle);
            }
            return this;
        }
        public GmGroup rotateZ(double angle)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                meshes[i].solid.rotateZ(angle);
            }
            for (int i = 0; i < connectors.Count; ++i)
            {
                connectors[i].rotateZ(angle);
            }
            return this;
        }
        /// <summary>
        /// x, y and z are passed unchanged to every mesh solid and every connector.
        /// </summary>
        public GmGroup scale(double x,double y, double z)
        {
            for (int i = 0; i < meshes.Count; ++i)
            {
                meshes[i].solid.scale(x, y, z);
            }
            for (int i = 0; i < connectors.Count; ++i)
            {
                connectors[i].scale(x, y, z);
            }
            return this;
        }
        public GmGroup addMesh(GmMesh mesh)
        {
            meshes.Add(mesh);
            return this;
        }
        /// <summary>
        /// Called with no arguments, addConnectors adds nothing; a connector passed again is added
        /// again.
        /// </summary>
        public GmGroup addConnectors(params GmConnector[] cons)
        {
            foreach (GmConnector con in cons)
            {
                connectors.Add(con);
            }
            return this;
        }
        /// <summary>
        /// The new group's connectors stay empty, and the meshes are added in argument order.
        /// </summary>
        public static GmGroup mergeMesh(params GmMesh[] _meshes)
        {
            GmGroup group = new GmGroup();
            foreach(GmMesh mesh in _meshes)
            {
                group.addMesh(mesh);
            }
            return group;
        }
    }
}
