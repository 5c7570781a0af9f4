/*
 * Caches textures in three concurrent dictionaries: quick textures keyed by path, textures built
 * from a TextureInfo keyed by its Key, and HDR data textures keyed by url. Each texture is created
 * only the first time its key is requested, and later calls return the cached object. The texture
 * and RGBE loaders share one LoadingManager, and the RGBE loader's path and data type are set just
 * before each HDR load. HDR pixel rows are flipped in place in the load callback.
 */
using AlbeDor.MathLib;
using System.Collections.Concurrent;
using ThreeJs4Net;

namespace AlbeDor.Runtime;

public static class TextureManager
{
    static ConcurrentDictionary<string, Texture> _qickTextures = new ConcurrentDictionary<string, Texture>();
    static ConcurrentDictionary<string, Texture> _textures = new ConcurrentDictionary<string, Texture>();
    static ConcurrentDictionary<string, DataTexture> _hdrTextures = new ConcurrentDictionary<string, DataTexture>();

    static LoadingManager loadManager = new LoadingManager();
    static TextureLoader textureLoader = new TextureLoader(loadManager);
    static RGBELoader rGBELoader = new RGBELoader(loadManager);

    /// <summary>
    /// 快速渲染纹理
    /// </summary>
    /// <param name="path"></param>
    /// <returns></returns>
    public static Texture GetTextureQuick(string path)
    {
        WrapType wrapS = WrapType.RepeatWrapping;
        WrapType wrapT = WrapType.RepeatWrapping;
        // Every quick texture uses repeat wrapping with a repeat of 0.0005 on both axes.
        double repeatS = 0.0005;
        double repeatT = 0.0005;

        return _qickTextures.GetOrAdd(path, p =>
        {
            var texture = textureLoader.load(p);
            texture.wrapS = (int)wrapS;
            texture.wrapT = (int)wrapT;
            texture.repeat = new Vector2(repeatS, repeatT);

            return texture;
        });
    }

    public static Texture GetTexture(TextureInfo textureInfo)
    {
        // The cache is keyed by Key, not Map, so two TextureInfo values with the same Key share
        // the texture built from whichever arrived first.
        return _textures.GetOrAdd(textureInfo.Key, t =>
        {
            var texture = new Texture();
            var image = RenderImageManager.GetImage(textureInfo.Map);
            texture.image = image;
            texture.format = 1037;
            texture.wrapS = (int)textureInfo.WrapS;
            texture.wrapT = (int)textureInfo.WrapT;
            texture.repeat.Set(textureInfo.Repeat.Item1, textureInfo.Repeat.Item2);
            texture.center.Copy(textureInfo.Center);
            texture.offset.Set(textureInfo.Offset.Item1, textureInfo.Offset.Item2);
            texture.rotation = textureInfo.Rotation;
            texture.needsUpdate = true;

            return texture;
        });
    }

    public static DataTexture LoadHdr(string url)
    {
        return _hdrTextures.GetOrAdd(url, a =>
        {
            // A url without a colon is treated as relative and resolved under the Resources
            // folder; the loader path is shared state, so it is cleared for other urls.
            if (!a.Contains(":"))
            {
                rGBELoader.setPath(".\\Resources\\");
            }
            else
            {
                rGBELoader.setPath("");
            }

            //硬编码需要传递枚举，否则反序列化会反射为uint导致枚举无法加载
            rGBELoader.setDataType((int)TextureDataType.FloatType);

            // The callback flips the rows of float and ushort data in place, four values per
            // pixel; data of any other type is left as loaded.
            var texture = rGBELoader.load<RGBELoader>(a, (hdr, obj) =>
            {
                hdr.encoding = 3000;

                var image = hdr.image as Image;
                int width = image.width;
                int height = image.height;

                // data 是 byte[] or float[] or ushort[]
                if (image.data is float[] floatArray)
                {
                    HDRFlipper.FlipHDRDataVerticallyInPlace(floatArray, width, height, 4);
                }
                else if (image.data is ushort[] ushortArray)
                {
                    HDRFlipper.FlipHDRDataVerticallyInPlace(ushortArray, width, height, 4);
                }
            });

            return texture;
        });
    }
}
