/*
 * Allocates three float vertex attributes that share a single vertex count, all created with the
 * array buffer target. Positions and normals use three components per vertex and UVs use two.
 */
using OpenTK.Graphics.ES30;

namespace ThreeJs4Net.ModelManager
{
    public class VertexBufferManager
    {
        public int VertexCount { get; private set; }

        public GLBufferAttribute Postion{ get; private set; }
        public GLBufferAttribute Normal{ get; private set; }
        public GLBufferAttribute UV{ get; private set; }

        public VertexBufferManager(int vertexCount)
        {
            VertexCount = vertexCount;
            // The item size is the third argument. It is 3 here and for normals, and 2 for UVs, so
            // each vertex gets an xyz position, an xyz normal and a uv pair.
            Postion = new GLBufferAttribute((int)BufferTarget.ArrayBuffer, (int)VertexAttribPointerType.Float, 3, 4, vertexCount);
            Normal = new GLBufferAttribute((int)BufferTarget.ArrayBuffer, (int)VertexAttribPointerType.Float, 3, 4, vertexCount);
            UV = new GLBufferAttribute((int)BufferTarget.ArrayBuffer, (int)VertexAttribPointerType.Float, 2, 4, vertexCount);
        }
    }
}
