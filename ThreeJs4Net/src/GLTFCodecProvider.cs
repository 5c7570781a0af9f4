/*
 * Holds the KTX2, meshopt and Draco decoders passed to its constructor and exposes them read-only
 * through IGltfCodecProvider; none can be replaced after construction.
 */
namespace ThreeJs4Net
{
    internal sealed class GLTFCodecProvider : IGltfCodecProvider
    {
        public IGltfKtx2Decoder Ktx2Decoder { get; }
        public IGltfMeshoptDecoder MeshoptDecoder { get; }
        public IGltfDracoDecoder DracoDecoder { get; }

        public GLTFCodecProvider(
            IGltfKtx2Decoder ktx2Decoder,
            IGltfMeshoptDecoder meshoptDecoder,
            IGltfDracoDecoder dracoDecoder)
        {
            Ktx2Decoder = ktx2Decoder;
            MeshoptDecoder = meshoptDecoder;
            DracoDecoder = dracoDecoder;
        }
    }
}
