/*
 * Texture sized for framebuffer use: CreateImage builds an image with only a width and a height,
 * marked complete, and the constructor applies the given format, nearest filtering, no mipmaps and
 * an update flag.
 */
namespace ThreeJs4Net
{
    public class FramebufferTexture : Texture
    {
        public FramebufferTexture(int width, int height, int format) : base(CreateImage(width, height), 300, 1001, 1001, 1006, 1008, 1023, 1009, 1, 3000)
        {
            this.format = format;
            magFilter = Const.NearestFilter;
            minFilter = Const.NearestFilter;

            generateMipmaps = false;
            needsUpdate = true;
        }

        public static Image CreateImage(int width, int height)
        {
            return new Image() { width = width, height = height, complete = true };
        }
    }
}
