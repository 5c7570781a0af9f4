/*
 * Accumulates mesh data in flat lists: triangle positions as x,y,z triples with indices that count
 * vertices, plus separate line positions and indices. Index helpers offset their values by the
 * current vertex count, so indices are added just before the points they refer to. The scope
 * methods cut the triangle data into tagged ranges, each running from the previous cut. merge
 * appends another attribute, shifting its indices and ranges. computeSmoothVertexNormals uses the
 * "smooths" ranges to give coincident vertices one shared normal.
 */
using AlbeDor.MathLib;
using ThreeJs4Net;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ThreeJs4Net
{
    public class GmAttribute
    {
        /// <summary>
        /// Flat x,y,z values; vertex n starts at offset 3n.
        /// </summary>
        public ListEx<double> position;
        /// <summary>
        /// Every three entries form one triangle, and each entry is a vertex number, not an offset
        /// into position.
        /// </summary>
        public ListEx<int> index;
        /// <summary>
        /// Same layout as position. computeSmoothVertexNormals allocates it; computeVertexNormals
        /// expects it to be already allocated with that length.
        /// </summary>
        public double[] normals;
        public ListEx<double> linePoistions;
        public ListEx<int> lineIndices;
        /// <summary>
        /// Ranges under the keys "smooths" and "planes"; positions are measured in doubles and
        /// indices in index entries.
        /// </summary>
        public Dictionary<string, List<SmoothScope>> vertexScopes;
        /// <summary>
        /// End markers of the last recorded scope. Everything added after them goes into the next
        /// scope.
        /// </summary>
        public int posStart;
        public int indexStart;

        public GmAttribute()
        {
            this.position = new ListEx<double>();
            this.index = new ListEx<int>();
            this.linePoistions = new ListEx<double>();
            this.lineIndices = new ListEx<int>();
            this.vertexScopes = new Dictionary<string, List<SmoothScope>>();
            posStart = 0;
            indexStart = 0;
        }
        /// <summary>
        /// Scope ranges and indices are shifted by this attribute's sizes before anything is
        /// appended, so the counts used are the sizes before the merge. For example, with 4
        /// vertices already present, an incoming index 0 becomes 4. The incoming attribute's scope
        /// objects are modified as they are added. Line data is merged only when either side has
        /// lines.
        /// </summary>
        public GmAttribute merge(GmAttribute attr)
        {
            foreach (var keyPair in attr.vertexScopes)
            {
                string key = keyPair.Key;
                List<SmoothScope> smooths = keyPair.Value;
                if (!vertexScopes.ContainsKey(key))
                {
                    vertexScopes.Add(key, new List<SmoothScope>());
                }
                for (int j = 0; j < smooths.Count; j++)
                {
                    SmoothScope scope = smooths[j];
                    scope.posStart = this.position.Count + scope.posStart;
                    scope.idxStart = this.index.Count + scope.idxStart;
                    vertexScopes[key].Add(scope);
                }
            }
            var start = this.position.Length / 3;
            this.position.AddRange(attr.position);
            foreach(var t in attr.index)
            {
                this.index.Push(t + start);
            }            
            if (this.linePoistions.Count > 0 || attr.linePoistions.Count > 0)
            {
                var start1 = this.linePoistions.Length / 3;
                this.linePoistions.AddRange(attr.linePoistions);
                foreach (var t in attr.lineIndices)
                {
                    this.lineIndices.Push(t + start1);
                }
            }
            return this;
        }
        public GmAttribute addPoints(params Vector3[] parr)
        {
            foreach (var p in parr)
            {
                this.position.Push(p.X, p.Y, p.Z);
            }
            return this;
        }
        /// <summary>
        /// Offsets by the vertex count before the matching points are pushed. For example, with 4
        /// vertices present, addIndics(0,1,2) stores 4,5,6, which the next three addPoints vertices
        /// fill.
        /// </summary>
        public GmAttribute addIndics(params int[] indics)
        {
            var start = this.position.Length / 3;
            foreach (var t in indics)
            {
                this.index.Push(t + start);
            }
            return this;
        }
        /// <summary>
        /// Each coordinate has 0.01 added and is then truncated toward zero, so 2.995 becomes 3 and
        /// -0.5 becomes 0. Each vector adds "x_y_z_" to the key.
        /// </summary>
        public string getVecKey(params Vector3[] vecs)
        {
            string str = "";
            double epsilon = 0.01;
            foreach (var vec in vecs)
            {
                int x = (int)(vec.X + epsilon); int y = (int)(vec.Y + epsilon); int z = (int)(vec.Z + epsilon);

                str += x.ToString() + "_" + y.ToString() + "_" + z.ToString() + "_";
            }
            return str;
        }
        /// <summary>
        /// Each point is joined to the next, and the last point is joined back to the first,
        /// closing the loop. addLineIndics runs before the push so that its indices, start and
        /// start+1, name the two points pushed right after it.
        /// </summary>
        public GmAttribute addLinePoints(params Vector3[] parr)
        {
            for (int i = 0; i < parr.Length; i++)
            {
                var p1 = parr[i];
            var p2=        parr[(i + 1) % parr.Length];
                addLineIndics(0,1);
                this.linePoistions.Push(p1.X, p1.Y, p1.Z,p2.X,p2.Y,p2.Z);
            }
            return this;
        }
        public GmAttribute addLineIndics(params int[] indics)
        {
            var start = this.linePoistions.Length / 3;
            foreach (var t in indics)
            {
                this.lineIndices.Push(t + start);
            }
            return this;
        }
        /// <summary>
        /// Transforms triangle and line positions in place; indices are unchanged.
        /// </summary>
        internal void applyMatrix(Matrix4 matrix)
        {
            Vector3 v1 = new Vector3();
            for (int i = 0; i < position.Length; i += 3)
            {
                v1.Set(position[i], position[i + 1], position[i + 2]);
                v1.ApplyMatrix4(matrix);
                position[i] = v1.X;
                position[i + 1] = v1.Y;
                position[i + 2] = v1.Z;
            }
            Vector3 v2 = new Vector3();
            for (int i = 0; i < linePoistions.Count; i += 3)
            {
                v2.Set(linePoistions[i], linePoistions[i + 1], linePoistions[i + 2]);
                v2.ApplyMatrix4(matrix);
                linePoistions[i] = v2.X;
                linePoistions[i + 1] = v2.Y;
                linePoistions[i + 2] = v2.Z;
            }
        }
        /// <summary>
        /// Records everything added since the last marker as one "smooths" range, then moves the
        /// markers to the end. For example, with markers at 0 and position and index counts of 12
        /// and 6, it records (0,12,0,6) and moves the markers to 12 and 6.
        /// </summary>
        public GmAttribute addSmoothScope()
        {
            SmoothScope scope = new SmoothScope();
            scope.posStart = this.posStart;
            scope.posCount = this.position.Count - posStart;
            scope.idxStart = this.indexStart;
            scope.idxCount = this.index.Count - indexStart;
            this.posStart = scope.posStart + scope.posCount;
            this.indexStart = scope.idxStart + scope.idxCount;
            var key = "smooths";
            if (!vertexScopes.ContainsKey(key))
            {
                vertexScopes.Add(key, new List<SmoothScope>());
            }
            vertexScopes[key].Add(scope);
            return this;
        }
        /// <summary>
        /// Same as addSmoothScope, but files the range under "planes".
        /// </summary>
        public GmAttribute addPlaneScope()
        {
            SmoothScope scope = new SmoothScope();
            scope.posStart = this.posStart;
            scope.posCount = this.position.Count - posStart;
            scope.idxStart = this.indexStart;
            scope.idxCount = this.index.Count - indexStart;
            this.posStart = scope.posStart + scope.posCount;
            this.indexStart = scope.idxStart + scope.idxCount;
            var key = "planes";
            if (!vertexScopes.ContainsKey(key))
            {
                vertexScopes.Add(key, new List<SmoothScope>());
            }
            vertexScopes[key].Add(scope);
            return this;
        }
        /// <summary>
        /// number is an offset into the index list; the match is a half-open test against
        /// [idxStart, idxStart+idxCount).
        /// </summary>
        public bool isBelong( int number , List<SmoothScope> smooths)
        {
            for (int i = 0; i < smooths.Count; i++)
            {
                var scope = smooths[i];
                var endIdx = scope.idxStart + scope.idxCount;
                if (number >= scope.idxStart && number < endIdx)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Uses the exact formatted coordinates, so only vertices with identical values share a
        /// key.
        /// </summary>
        public string getKey(Vector3 vec)
        {
            return ""+vec.X+"_"+vec.Y+"_"+vec.Z;
        }
        /// <summary>
        /// Returns without touching normals when no smooth ranges exist. Otherwise it replaces
        /// normals with a fresh zeroed array the size of position.
        /// </summary>
        public void computeSmoothVertexNormals()
        {
            if (!vertexScopes.ContainsKey("smooths"))
            {
                return;
            }
            List<SmoothScope> smooths = vertexScopes["smooths"];

            ListEx<int> index = this.index;
            double[] pos = this.position.ToArray();
            double[] normal = new double[pos.Length];
            normals = normal;
            Vector3 pA = new Vector3(), pB = new Vector3(), pC = new Vector3();
            Vector3 cb = new Vector3(), ab = new Vector3(), planeNormal = new Vector3();
            Dictionary<string, ListEx<ListEx<object>>> infos =
                new Dictionary<string, ListEx<ListEx<object>>>();
            var count = index.Count;
            for (int i = 0; i <count; i += 3)
            {
                int vA = index[i + 0] * 3;
                int vB = index[i + 1] * 3;
                int vC = index[i + 2] * 3;

                pA.FromArray(pos, vA);
                pB.FromArray(pos,vB);
                pC.FromArray(pos,vC);
                // The cross product is left unnormalized; its length is twice the triangle's area,
                // so larger faces weigh more in the per-vertex sums.
                Vector3 ab1 = new Vector3(pB.X - pA.X, pB.Y - pA.Y, pB.Z - pA.Z);
                Vector3 cb1 = new Vector3(pC.X - pB.X, pC.Y - pB.Y, pC.Z - pB.Z);

                planeNormal = ab1.Cross( cb1);

                

                normal[vA] += planeNormal.X;
                normal[vA + 1] += planeNormal.Y;
                normal[vA + 2] += planeNormal.Z;

                normal[vB] += planeNormal.X;
                normal[vB + 1] += planeNormal.Y;
                normal[vB + 2] += planeNormal.Z;

                normal[vC] += planeNormal.X;
                normal[vC + 1] += planeNormal.Y;
                normal[vC + 2] += planeNormal.Z;

                // i is the index-list offset of the triangle's first entry, which is the unit that
                // scope ranges measure.
                bool isSmooth = isBelong(i, smooths);
                if (isSmooth)
                {
                    // Groups vertex offsets by location, so vertices that are split at a seam but
                    // share a position can be given one normal; each entry pairs the face normal
                    // with the offset.
                    var keya = getKey(pA);
                    var keyb = getKey(pB);
                    var keyc = getKey(pC);
                    if (!infos.ContainsKey(keya))
                    {
                        infos.Add(keya, new ListEx<ListEx<object>>());
                    }
                    ListEx<object> infoA = new ListEx<object>();
                    infoA.Add(planeNormal);
                    infoA.Add(vA);
                    infos[keya].Add(infoA);

                    if (!infos.ContainsKey(keyb))
                    {
                        infos.Add(keyb, new ListEx<ListEx<object>>());
                    }
                    ListEx<object> infoB = new ListEx<object>();
                    infoB.Add(planeNormal);
                    infoB.Add(vB);
                    infos[keyb].Add(infoB);

                    if (!infos.ContainsKey(keyc))
                    {
                        infos.Add(keyc, new ListEx<ListEx<object>>());
                    }
                    ListEx<object> infoC = new ListEx<object>();
                    infoC.Add(planeNormal);
                    infoC.Add(vC);
                    infos[keyc].Add(infoC);
                }
                 
            }
            // For each location, each distinct face normal is summed once. For example, normals
            // (0,0,2), (0,0,2) and (2,0,0) sum to (2,0,2).
            foreach (var keyPais in infos)
            {
                var key = keyPais.Key;
                ListEx<ListEx<object>> finfos = keyPais.Value;
                Vector3 fnors = new Vector3(0, 0, 0);
                Dictionary<string,Vector3> sinors = new Dictionary<string,Vector3>();
                for(int i = 0; i < finfos.Count; i++)
                {
                    Vector3 nor = finfos[i][0] as Vector3;
                    string sKey = this.getKey(nor);
                    if (!sinors.ContainsKey(sKey))
                    {
                        fnors.Add(nor);
                        sinors.Add(sKey, nor);
                    }                     
                }
                var v = fnors;
                // Overwrites the normal of every vertex recorded at this location, replacing its
                // sum from the first pass.
                for (int i = 0; i < finfos.Count; i++)
                {
                    int t = int.Parse(finfos[i][1].ToString());
                    normal[t] = v.X;
                    normal[t + 1] = v.Y;
                    normal[t + 2] = v.Z;
                }
            }
            // Normalizes every vertex. Vertices outside smooth ranges keep the area-weighted
            // direction accumulated in the first pass.
            Vector3 temp = new Vector3();
            for ( int i = 0; i < normals.Length; i+=3)
            {
                temp.X = normals[i];temp.Y= normals[i+1];temp.Z= normals[i+2];
                var vec = temp.Clone().Normalize();
                normals[i] = vec.X;
                normals[i + 1] = vec.Y;
                normals[i + 2] = vec.Z;
            }
        }    
        /// <summary>
        /// Requires normals to exist with at least the length of position. In the indexed branch
        /// each vertex gains the unit normal of every triangle that uses it, added to the values
        /// already in normals; in the non-indexed branch the values are overwritten. The sums are
        /// not normalized afterward.
        /// </summary>
        public void computeVertexNormals()
        {
            ListEx<int> index = this.index;
            double[] position = this.position.ToArray();
            Vector3 pA = new Vector3(), pB = new Vector3(),
                    pC = new Vector3(), cb = new Vector3(), ab = new Vector3();
            if (index.Count > 0)
            {
                for (int i = 0; i < index.Count; i += 3)
                {
                    int vA = index[i] * 3;
                    int vB = index[i + 1] * 3;
                    int vC = index[i + 2] * 3;

                    pA.FromArray(position, vA);
                    pB.FromArray(position, vB);
                    pC.FromArray(position, vC);

                    cb.SubVectors(pC, pB);
                    ab.SubVectors(pA, pB);
                    // (C−B)×(A−B) points toward the side from which A,B,C run counterclockwise;
                    // for example, A=(0,0), B=(1,0), C=(0,1) gives (0,0,1).
                    cb.Cross(ab);
                    cb.Normalize();

                    normals[vA] += cb.X;
                    normals[vA + 1] += cb.Y;
                    normals[vA + 2] += cb.Z;

                    normals[vB] += cb.X;
                    normals[vB + 1] += cb.Y;
                    normals[vB + 2] += cb.Z;

                    normals[vC] += cb.X;
                    normals[vC + 1] += cb.Y;
                    normals[vC + 2] += cb.Z;
                }
            }
            else
            {
                //非索引几何体
                for (int i = 0; i < position.Length; i += 9)
                {
                    pA.FromArray(position, i);
                    pB.FromArray(position, i + 3);
                    pC.FromArray(position, i + 6);

                    cb.SubVectors(pC, pB);
                    ab.SubVectors(pA, pB);
                    cb.Cross(ab);
                    cb.Normalize();

                    normals[i] = cb.X;
                    normals[i + 1] = cb.Y;
                    normals[i + 2] = cb.Z;

                    normals[i + 3] = cb.X;
                    normals[i + 4] = cb.Y;
                    normals[i + 5] = cb.Z;

                    normals[i + 6] = cb.X;
                    normals[i + 7] = cb.Y;
                    normals[i + 8] = cb.Z;
                }
            }
        }

        
    }
}
