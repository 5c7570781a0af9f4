/*
 * Plain record of one index-copy step: the source geometry, its index range, the target offset and
 * the vertex range.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net.MassiveModeManager
{
    public struct IndexReorganizeOperation
    {
        public required IGeometry SourceObject { get; set; }
        /// <summary>
        /// Reads matrixWorld on every access, so SourceObject must also be an Object3D.
        /// </summary>
        public Matrix4 WorldMatrix { get => (SourceObject as Object3D).matrixWorld; }
        public int VertexOffset { get; set; }
        public int VertexCount { get; set; }
        public int TargetIndexOffset { get; set; }
        public int SourceIndexStart { get; set; }
        public int IndexCount { get; set; }
    }
}
