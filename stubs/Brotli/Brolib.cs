// Stand-in for Brotli.NET's Brolib (native library facade); not the real package. The work is
// done by BrotliSharpLib, a managed port of Google's brotli.
namespace Brotli
{
    public static class Brolib
    {
        /// <summary>
        /// Version of the brotli decoder in use, encoded as (major &lt;&lt; 24) | (minor &lt;&lt; 12) | patch.
        /// BrotliSharpLib 0.3.3 ports the brotli 1.0 series.
        /// </summary>
        public static uint BrotliDecoderVersion()
        {
            return (1u << 24) | (0u << 12) | 0u;
        }
    }
}
