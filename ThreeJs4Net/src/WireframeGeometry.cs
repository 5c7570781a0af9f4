/*
 * Turns a triangle geometry into a line-segment geometry that holds each distinct triangle edge
 * once. The constructor walks the triangles, either indexed and per group or non-indexed in vertex
 * order, and reads both end positions of each edge. An edge is kept only when isUniqueEdge has not
 * seen it in either direction, and the kept pairs become a position attribute with two vertices
 * per edge. Copy shares the source's input geometry reference.
 */
using AlbeDor.MathLib;
using System;
using System.Linq;

namespace ThreeJs4Net
{
    public class WireframeGeometry : BufferGeometry
    {
        public WireframeGeometry.Parameters parameters;

        private static bool isUniqueEdge(Vector3 start, Vector3 end, ListEx<string> edges)
        {
            // Keys are built from positions, not vertex indexes, so two edges with the same end
            // coordinates count as one even when their vertices differ. Both directions are
            // stored, so A-B and B-A match.
            string hash1 = $"{start.X},{start.Y},{start.Z}-{end.X},{end.Y},{end.Z}";
            string hash2 = $"{end.X},{end.Y},{end.Z}-{start.X},{start.Y},{start.Z}";


            // IndexOf scans the whole list, so each check takes time proportional to the number of
            // edges recorded so far.
            if (edges.IndexOf(hash1) > -1 || edges.IndexOf(hash2) > -1)
            {
                // the edge match a duplicated one in the list, so there's no need to add it again
                return false;
            }

            // didn't find the edge on the list or the list is empty
            edges.Push(hash1);
            edges.Push(hash2);
            return true;
        }

        public WireframeGeometry(BufferGeometry geometry = null)
        {
            this.type = "WireframeGeometry";

            this.parameters = new WireframeGeometry.Parameters { geometry = geometry };

            // With no input geometry, the result has no position attribute.
            if (geometry == null) return;

            var vertices = new ListEx<double>();
            var edges = new ListEx<string>();

            var start = new Vector3();
            var end = new Vector3();

            if (geometry.index != null)
            {
                // indexed BufferGeometry
                var positionAttribute = geometry.attributes.position;
                var indexAttribute = geometry.index;
                var groups = geometry.groups;

                // Without groups, a single group covering the whole index is assumed.
                if (groups.Length == 0)
                {
                    groups = new ListEx<GeometryGroup>
                    {
                        new GeometryGroup{ Start = 0, Count = indexAttribute.count, MaterialIndex = 0 }
                    };
                }

                // create a data structure that contains all eges without duplicates
                for (int o = 0, ol = groups.Length; o < ol; ++o)
                {
                    var group = groups[o];
                    var groupStart = group.Start;
                    var groupCount = group.Count;
                    // Each step of 3 is one triangle; j pairs corners 0-1, 1-2 and 2-0, the last
                    // through (j + 1) % 3.
                    for (int i = groupStart, l = (groupStart + groupCount); i < l; i += 3)
                    {
                        for (int j = 0; j < 3; j++)
                        {
                            var index1 = indexAttribute.getIntX(i + j);
                            var index2 = indexAttribute.getIntX(i + (j + 1) % 3);
                            Vector3Ext.FromBufferAttribute(start, positionAttribute, index1);
                            Vector3Ext.FromBufferAttribute(end, positionAttribute, index2);
                            if (isUniqueEdge(start, end, edges) == true)
                            {
                                vertices.Push(start.X, start.Y, start.Z);
                                vertices.Push(end.X, end.Y, end.Z);
                            }
                        }
                    }
                }
            }
            else
            {
                // non-indexed BufferGeometry
                var positionAttribute = geometry.attributes.position;
                // Integer division drops up to two trailing vertices that do not form a full
                // triangle.
                for (int i = 0, l = (positionAttribute.count / 3); i < l; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        // three edges per triangle, an edge is represented as (index1, index2)
                        // e.g. the first triangle has the following edges: (0,1),(1,2),(2,0)
                        var index1 = 3 * i + j;
                        var index2 = 3 * i + ((j + 1) % 3);
                        Vector3Ext.FromBufferAttribute(start, positionAttribute, index1);
                        Vector3Ext.FromBufferAttribute(end, positionAttribute, index2);
                        if (isUniqueEdge(start, end, edges) == true)
                        {
                            vertices.Push(start.X, start.Y, start.Z);
                            vertices.Push(end.X, end.Y, end.Z);
                        }
                    }
                }
            }

            // build final list of vertices

            this.setAttribute("position", new Float32BufferAttribute(vertices.ToArray(), 3, false));
        }

        public new WireframeGeometry Copy(WireframeGeometry source)
        {
            base.Copy(source);

            // A new Parameters object is created, but it refers to the same input geometry as the
            // source.
            this.parameters = new WireframeGeometry.Parameters { geometry = source.parameters.geometry };

            return this;
        }

        public class Parameters
        {
            public BufferGeometry geometry;
        }
    }
}
