/*
 * Builds an indexed tube mesh around a 3D curve. The constructor stores its arguments and asks the
 * path for per-segment Frenet frames. It then fills position, normal, uv and index lists, which
 * become the geometry's attributes. generateBufferData calls the static helpers in a fixed order:
 * one vertex ring per segment plus a closing ring, then UVs, then indices. The helpers share two
 * structs passed by ref: TubeInput holds the settings, and TubeBuffers holds the output lists, the
 * frames and scratch vectors. Vertex k sits on ring k / (radialSegments + 1) at column k %
 * (radialSegments + 1), and the UV and index passes rely on that layout.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>
    /// <see cref="https://threejs.org/docs/?q=Tubegeo#api/en/geometries/TubeGeometry"/>
    /// Creates a tube that extrudes along a <see cref="QuadraticBezierCurve3"/>
    /// </summary>
    public class TubeGeometry : BufferGeometry
    {
        /// <summary>
        /// The construction settings, with the default curve put in when path was null; Copy
        /// rebuilds this field by field.
        /// </summary>
        public Parameters parameters;
        /// <summary>
        /// tangents, normals and binormals hold the frame lists from computeFrenetFrames as plain
        /// objects, and only the constructor sets them.
        /// </summary>
        public object tangents;
        public object normals;
        public object binormals;
        /// <param name="path">A path that inherits from the <see cref="QuadraticBezierCurve3"/>.<br/>
        /// Default is a quadratic bezier curve.</param> 
        /// <param name="tubularSegments">The number of segments that make up the tube</param>
        /// <param name="radius">The radius of the tube.</param>
        /// <param name="radialSegments">The number of segments that make up the cross-section.</param>
        /// <param name="closed">Whether the tube is closed.</param>
        public TubeGeometry(QuadraticBezierCurve3 path = null, int tubularSegments = 64, double radius = 1, int radialSegments = 8, bool closed = false)
        {
            // Every field of input, and later of vars, must be assigned before the struct is read
            // or passed by ref (C# definite assignment). A field added to TubeInput or TubeBuffers
            // therefore needs an assignment here.
            TubeInput input;
            input.tubularSegments = tubularSegments;
            input.closed = closed;
            input.radialSegments = radialSegments;
            input.path = path;
            input.radius = radius;
            // A null path falls back to a quadratic curve through three fixed control points, so
            // parameters.path is not null after construction.
            if (input.path == null)
            {
                input.path = new QuadraticBezierCurve3(new Vector3(-1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0));
            }
            type = "TubeGeometry";
            parameters = new Parameters
            {
                path = input.path,
                tubularSegments = input.tubularSegments,
                radius = input.radius,
                radialSegments = input.radialSegments,
                closed = input.closed
            };

            // tangents, normals, binormals
            TubeBuffers vars;
            // generateSegment reads normals[num] and binormals[num] for num up to tubularSegments,
            // so an open tube needs at least tubularSegments + 1 frames.
            vars.frames = input.path.computeFrenetFrames(input.tubularSegments, input.closed);
            tangents = vars.frames.tangents;
            normals = vars.frames.normals;
            binormals = vars.frames.binormals;
            // helper variables
            vars.vertex = new Vector3();
            // These scratch vectors are reused for every vertex; Push copies their numbers out
            // before the next overwrite.
            vars.normal = new Vector3();
            vars.uv = new Vector2();
            vars.P = new Vector3();
            // buffer
            vars.vertices = new ListEx<double>();
            vars.normals = new ListEx<double>();
            vars.uvs = new ListEx<double>();
            vars.indices = new ListEx<int>();
            // create buffer data
            generateBufferData(ref input, ref vars);

            // build geometry
            setIndex(vars.indices.ToArray(), false);

            // Item sizes 3, 3 and 2 match the pushes in generateSegment and generateUVs. Each
            // attribute holds (tubularSegments + 1) * (radialSegments + 1) items, which is 65 * 9
            // = 585 for the defaults.
            setAttribute("position", new Float32BufferAttribute(vars.vertices.ToArray(), 3, false), false);
            setAttribute("normal", new Float32BufferAttribute(vars.normals.ToArray(), 3, false), false);
            setAttribute("uv", new Float32BufferAttribute(vars.uvs.ToArray(), 2, false), false);
        }

        /// <summary>
        /// 拷贝复制
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        public TubeGeometry Copy(TubeGeometry source)
        {
            // Copies base state, then builds a new Parameters whose path refers to the same curve
            // object as the source's. tangents, normals and binormals are not copied here, and the
            // method returns this.
            base.Copy(source);
            parameters = new Parameters
            {
                path = source.parameters.path,
                tubularSegments = source.parameters.tubularSegments,
                radius = source.parameters.radius,
                radialSegments = source.parameters.radialSegments,
                closed = source.parameters.closed
            };
            return this;
        }

        static void generateBufferData(ref TubeInput input, ref TubeBuffers buffers)
        {
            for (int i = 0; i < input.tubularSegments; i++)
            {
                generateSegment(i, ref input, ref buffers);
            }

            // For an open tube the closing ring is the curve end (t = 1); for a closed tube it
            // repeats ring 0. The vertex count is the same either way, and the seam gets its own
            // vertices with u = 1. Example: 4 segments, closed, gives rings 0, 1, 2, 3, 0.
            generateSegment(input.closed == false ? input.tubularSegments : 0, ref input, ref buffers);

            generateUVs(ref input, ref buffers);
            generateIndices(ref input, ref buffers);
        }

        /// <summary>
        /// Joins each pair of neighbouring rings into quads of two triangles, giving
        /// tubularSegments * radialSegments * 6 indices (3072 for 64 and 8).
        /// </summary>
        static void generateIndices(ref TubeInput input, ref TubeBuffers buffers)
        {
            // this function will construct the indices array for the index buffer data

            for (int i = 1; i <= input.tubularSegments; i++)
            {
                for (int j = 1; j <= input.radialSegments; j++)
                {
                    // Ring r, column c is vertex (radialSegments + 1) * r + c; a and d lie on ring
                    // i - 1, b and c on ring i. Example: radialSegments 8, i = 1, j = 1 gives a =
                    // 0, b = 9, c = 10, d = 1.
                    var vert_a = (input.radialSegments + 1) * (i - 1) + (j - 1);
                    var vert_b = (input.radialSegments + 1) * i + (j - 1);
                    var vert_c = (input.radialSegments + 1) * i + j;
                    var vert_d = (input.radialSegments + 1) * (i - 1) + j;

                    // faces
                    buffers.indices.Push(vert_a, vert_b, vert_d);
                    // With the a, b, d triangle this covers quad a-b-c-d; both triangles share
                    // edge b-d and keep the same winding.
                    buffers.indices.Push(vert_b, vert_c, vert_d);
                }
            }
        }

        /// <summary>
        /// Appends one ring of radialSegments + 1 normals and vertices around the point at t = num
        /// / tubularSegments. The reused P is passed as getPointAt's target, and the returned
        /// vector is kept.
        /// </summary>
        static void generateSegment(int num, ref TubeInput input, ref TubeBuffers buffers)
        {
            //  this function will construct the vertex, normal, and uv buffer data

            // generate normals and vertices for the current segment

            buffers.P = input.path.getPointAt(num / (double)input.tubularSegments, buffers.P);
            var N = buffers.frames.normals[num];
            var B = buffers.frames.binormals[num];

            // j runs up to radialSegments inclusive, so the last vertex repeats the first at angle
            // 2π; this gives the seam a vertex with v = 1.
            for (int j = 0; j <= input.radialSegments; j++)
            {
                var v = j / (double)input.radialSegments * System.Math.PI * 2;
                double sin = System.Math.Sin(v);
                // The direction is -cos(v) * N + sin(v) * B, so j = 0 points along -N. Example:
                // radialSegments 8, j = 2 gives v = π/2 and a normal of about B.
                double cos = -System.Math.Cos(v);

                // normal
                buffers.normal.X = (cos * N.X + sin * B.X);
                buffers.normal.Y = (cos * N.Y + sin * B.Y);
                buffers.normal.Z = (cos * N.Z + sin * B.Z);
                // Normalized so the vertex lies radius away from P along this direction.
                buffers.normal.Normalize();
                buffers.normals.Push(buffers.normal.X, buffers.normal.Y, buffers.normal.Z);

                // vertex
                buffers.vertex.X = buffers.P.X + input.radius * buffers.normal.X;
                buffers.vertex.Y = buffers.P.Y + input.radius * buffers.normal.Y;
                buffers.vertex.Z = buffers.P.Z + input.radius * buffers.normal.Z;
                buffers.vertices.Push(buffers.vertex.X, buffers.vertex.Y, buffers.vertex.Z);
            }
        }

        /// <summary>
        /// Pushes UVs in the same ring-then-column order as generateSegment, so uv k belongs to
        /// vertex k. Example: i = 32 of 64, j = 4 of 8 gives (0.5, 0.5).
        /// </summary>
        static void generateUVs(ref TubeInput input, ref TubeBuffers buffers)
        {
            for (int i = 0; i <= input.tubularSegments; i++)
            {
                for (int j = 0; j <= input.radialSegments; j++)
                {
                    buffers.uv.X = i / (double)input.tubularSegments;
                    buffers.uv.Y = j / (double)input.radialSegments;
                    buffers.uvs.Push(buffers.uv.X, buffers.uv.Y);
                }
            }
        }

        public class Parameters
        {
            public QuadraticBezierCurve3 path;
            public int tubularSegments;
            public int radialSegments;
            public double radius;
            public bool closed;
        }

        private struct TubeInput
        {
            public int tubularSegments;
            public bool closed;
            public int radialSegments;
            public QuadraticBezierCurve3 path;
            public double radius;
        }

        /// <summary>
        /// The lists are reference types, so pushes made inside the helpers reach the lists the
        /// constructor turns into attributes.
        /// </summary>
        private struct TubeBuffers
        {
            public ListEx<int> indices;
            public Vector3 P;
            public FrenetFrame frames;
            public Vector3 normal, vertex;
            public Vector2 uv;
            public ListEx<double> normals;
            public ListEx<double> vertices;
            public ListEx<double> uvs;
        }
    }
}
