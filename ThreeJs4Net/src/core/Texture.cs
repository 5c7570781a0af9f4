using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>three.js texture constants used by number.</summary>
    public static class Const
    {
        public const int UVMapping = 300;
        public const int RepeatWrapping = 1000;
        public const int ClampToEdgeWrapping = 1001;
        public const int NearestFilter = 1003;
        public const int LinearFilter = 1006;
        public const int LinearMipmapLinearFilter = 1008;
        public const int UnsignedByteType = 1009;
        public const int RGBAFormat = 1023;
        public const int LinearEncoding = 3000;
    }

    public enum TextureDataType
    {
        UnsignedByteType = 1009,
        ByteType = 1010,
        ShortType = 1011,
        UnsignedShortType = 1012,
        IntType = 1013,
        UnsignedIntType = 1014,
        FloatType = 1015,
        HalfFloatType = 1016,
        UnsignedShort4444Type = 1017,
        UnsignedShort5551Type = 1018,
    }

    public enum TextureFormat
    {
        AlphaFormat = 1021,
        RGBFormat = 1022,
        RGBAFormat = 1023,
        LuminanceFormat = 1024,
        LuminanceAlphaFormat = 1025,
        DepthFormat = 1026,
        DepthStencilFormat = 1027,
        RedFormat = 1028,
        RedIntegerFormat = 1029,
        RGFormat = 1030,
        RGIntegerFormat = 1031,
        RGBAIntegerFormat = 1033,
        BGRAFormat = 1037,
        RGBA_ASTC_4x4_Format = 37808,
        RGBA_ASTC_5x4_Format = 37809,
        RGBA_ASTC_5x5_Format = 37810,
        RGBA_ASTC_6x5_Format = 37811,
        RGBA_ASTC_6x6_Format = 37812,
        RGBA_ASTC_8x5_Format = 37813,
        RGBA_ASTC_8x6_Format = 37814,
        RGBA_ASTC_8x8_Format = 37815,
        RGBA_ASTC_10x5_Format = 37816,
        RGBA_ASTC_10x6_Format = 37817,
        RGBA_ASTC_10x8_Format = 37818,
        RGBA_ASTC_10x10_Format = 37819,
        RGBA_ASTC_12x10_Format = 37820,
        RGBA_ASTC_12x12_Format = 37821,
    }

    /// <summary>
    /// Pixels of a texture: width, height and the data (byte[] RGBA, float[] or ushort[] for HDR).
    /// </summary>
    public class Image
    {
        public int width;
        public int height;
        public bool complete;
        public Array data;

        /// <summary>Takes the bitmap's pixels as 32-bit BGRA rows, top row first.</summary>
        public Image loadBitMap(System.Drawing.Bitmap bitmap, object options = null)
        {
            if (bitmap == null) return this;
            width = bitmap.Width;
            height = bitmap.Height;
            var rect = new System.Drawing.Rectangle(0, 0, width, height);
            var bits = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            try
            {
                var bytes = new byte[width * height * 4];
                for (int y = 0; y < height; y++)
                    System.Runtime.InteropServices.Marshal.Copy(bits.Scan0 + y * bits.Stride, bytes, y * width * 4, width * 4);
                data = bytes;
            }
            finally
            {
                bitmap.UnlockBits(bits);
            }
            complete = true;
            return this;
        }

        /// <summary>Turns the rows upside down in place.</summary>
        public Image flipY()
        {
            if (data == null || height <= 1) return this;
            int rowLength = data.Length / height;
            var row = Array.CreateInstance(data.GetType().GetElementType(), rowLength);
            for (int top = 0, bottom = height - 1; top < bottom; top++, bottom--)
            {
                Array.Copy(data, top * rowLength, row, 0, rowLength);
                Array.Copy(data, bottom * rowLength, data, top * rowLength, rowLength);
                Array.Copy(row, 0, data, bottom * rowLength, rowLength);
            }
            return this;
        }
    }

    /// <summary>three.js Texture: an image and how it is sampled.</summary>
    public class Texture : EventDispatcher
    {
        private static int _textureId;

        public int id = Interlocked.Increment(ref _textureId);
        public string uuid = Guid.NewGuid().ToString();
        public string name = "";
        public object image;
        public int mapping = Const.UVMapping;
        public int wrapS = Const.ClampToEdgeWrapping;
        public int wrapT = Const.ClampToEdgeWrapping;
        public int magFilter = Const.LinearFilter;
        public int minFilter = Const.LinearMipmapLinearFilter;
        public int format = Const.RGBAFormat;
        public int type = Const.UnsignedByteType;
        public int anisotropy = 1;
        public int encoding = Const.LinearEncoding;
        public int width;
        public int height;
        public Vector2 offset = new Vector2(0, 0);
        public Vector2 repeat = new Vector2(1, 1);
        public Vector2 center = new Vector2(0, 0);
        public double rotation;
        public bool generateMipmaps = true;
        public bool flipY = true;
        public int version;

        public bool needsUpdate
        {
            get => false;
            set { if (value) version++; }
        }

        public Texture() { }

        public Texture(Image image, int mapping, int wrapS, int wrapT, int magFilter, int minFilter, int format, int type, int anisotropy, int encoding)
        {
            this.image = image;
            this.mapping = mapping;
            this.wrapS = wrapS;
            this.wrapT = wrapT;
            this.magFilter = magFilter;
            this.minFilter = minFilter;
            this.format = format;
            this.type = type;
            this.anisotropy = anisotropy;
            this.encoding = encoding;
        }

        public virtual void dispose()
        {
            dispatchEvent(new EventArgs { type = "dispose", target = this });
        }
    }

    /// <summary>three.js DataTexture: a texture whose pixels are given as an array.</summary>
    public class DataTexture : Texture
    {
        public DataTexture(Array data = null, int width = 1, int height = 1, int format = Const.RGBAFormat, int type = Const.UnsignedByteType)
        {
            image = new Image { data = data, width = width, height = height, complete = true };
            this.format = format;
            this.type = type;
            magFilter = Const.NearestFilter;
            minFilter = Const.NearestFilter;
            generateMipmaps = false;
            flipY = false;
        }
    }

    /// <summary>three.js DepthTexture: receives the depth of a render target.</summary>
    public class DepthTexture : Texture
    {
        public DepthTexture(int width, int height, int type = (int)TextureDataType.UnsignedIntType)
        {
            image = new Image { width = width, height = height };
            this.type = type;
            format = (int)TextureFormat.DepthFormat;
            magFilter = Const.NearestFilter;
            minFilter = Const.NearestFilter;
            generateMipmaps = false;
            flipY = false;
        }
    }
}
