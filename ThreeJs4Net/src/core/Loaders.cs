using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    /// <summary>Error passed to a loader's onError.</summary>
    public class ErrorEvent
    {
        public Exception exception;
        public string message;

        public override string ToString() => exception?.Message ?? message ?? "";
    }

    public delegate void onErrorDelegate(ErrorEvent e);

    public delegate void onProcessDelegate(object e);

    /// <summary>three.js LoadingManager: counts the items started and ended.</summary>
    public class LoadingManager
    {
        public int itemsLoaded;
        public int itemsTotal;
        public Action<string, int, int> onStart;
        public Action onLoad;
        public Action<string, int, int> onProgress;
        public Action<string> onError;

        public LoadingManager(Action onLoad = null, Action<string, int, int> onProgress = null, Action<string> onError = null)
        {
            this.onLoad = onLoad;
            this.onProgress = onProgress;
            this.onError = onError;
        }

        public void itemStart(string url)
        {
            itemsTotal++;
            onStart?.Invoke(url, itemsLoaded, itemsTotal);
        }

        public void itemEnd(string url)
        {
            itemsLoaded++;
            onProgress?.Invoke(url, itemsLoaded, itemsTotal);
            if (itemsLoaded == itemsTotal) onLoad?.Invoke();
        }

        public void itemError(string url) => onError?.Invoke(url);

        public string resolveURL(string url) => url;
    }

    /// <summary>three.js Loader: path, resource path and manager shared by the loaders.</summary>
    public abstract class Loader<T>
    {
        public LoadingManager manager;
        public string crossOrigin = "anonymous";
        public bool withCredentials;
        public string path = "";
        public string resourcePath = "";
        public JsObj<object> requestHeader = new JsObj<object>();

        protected Loader(LoadingManager manager = null)
        {
            this.manager = manager ?? new LoadingManager();
        }

        public virtual T load(string url, Action<T> onLoad, onProcessDelegate onProgress = null, onErrorDelegate onError = null)
        {
            throw new NotSupportedException(GetType().Name + " does not load by url");
        }

        public Loader<T> setPath(string path)
        {
            this.path = path ?? "";
            return this;
        }

        public Loader<T> setResourcePath(string resourcePath)
        {
            this.resourcePath = resourcePath ?? "";
            return this;
        }

        /// <summary>The file named by url, under path; backslashes written in path or url are taken as separators.</summary>
        protected string ResolvePath(string url)
        {
            string file = url.Replace('\\', System.IO.Path.DirectorySeparatorChar);
            if (System.IO.Path.IsPathRooted(file) || string.IsNullOrEmpty(path)) return file;
            return System.IO.Path.Combine(path.Replace('\\', System.IO.Path.DirectorySeparatorChar), file);
        }
    }

    /// <summary>Decoded pixels handed from parse to the texture.</summary>
    public class TextureData
    {
        public int width;
        public int height;
        public Array data;
        public string header;
        public double gamma;
        public double exposure;
        public int? type;
        public int? format;
    }

    /// <summary>three.js DataTextureLoader: reads the file, parse decodes it, the texture takes the pixels.</summary>
    public abstract class DataTextureLoader : Loader<DataTexture>
    {
        protected DataTextureLoader(LoadingManager manager = null) : base(manager)
        {
        }

        public abstract object parse(object bufferData);

        public virtual DataTexture load<TLoader>(string url, Action<DataTexture, object> onLoad, onProcessDelegate onProgress = null, onErrorDelegate onError = null)
        {
            var texture = new DataTexture();
            manager.itemStart(url);
            try
            {
                var bytes = System.IO.File.ReadAllBytes(ResolvePath(url));
                if (parse(bytes) is TextureData texData)
                {
                    texture.image = new Image { width = texData.width, height = texData.height, data = texData.data, complete = true };
                    if (texData.type.HasValue) texture.type = texData.type.Value;
                    if (texData.format.HasValue) texture.format = texData.format.Value;
                    texture.needsUpdate = true;
                    onLoad?.Invoke(texture, texData);
                }
            }
            catch (Exception e)
            {
                if (onError != null) onError(new ErrorEvent { exception = e });
                else console.error(e);
                manager.itemError(url);
            }
            manager.itemEnd(url);
            return texture;
        }
    }

    /// <summary>three.js TextureLoader: an image file as a texture.</summary>
    public class TextureLoader : Loader<Texture>
    {
        public TextureLoader(LoadingManager manager = null) : base(manager)
        {
        }

        public override Texture load(string url, Action<Texture> onLoad = null, onProcessDelegate onProgress = null, onErrorDelegate onError = null)
        {
            var texture = new Texture();
            manager.itemStart(url);
            try
            {
                using (var bitmap = new System.Drawing.Bitmap(ResolvePath(url)))
                    texture.image = new Image().loadBitMap(bitmap);
                texture.needsUpdate = true;
                onLoad?.Invoke(texture);
            }
            catch (Exception e)
            {
                if (onError != null) onError(new ErrorEvent { exception = e });
                else console.error(e);
                manager.itemError(url);
            }
            manager.itemEnd(url);
            return texture;
        }
    }

    /// <summary>A uniform of a program's uniform list.</summary>
    public interface IUniform
    {
        string id { get; }
        void setValue(object value, WebGLTextures textures);
    }

    /// <summary>three.js UniformsGroup: uniforms uploaded together as one uniform buffer.</summary>
    public class UniformsGroup : EventDispatcher
    {
        private static int _id;

        public int id = Interlocked.Increment(ref _id);
        public string name = "";
        public int usage = 35044; // StaticDrawUsage
        public ListEx<Uniform> uniforms = new ListEx<Uniform>();

        public int? __bindingPointIndex;
        public int __size;
        public JsObj<int, object> __cache;

        public UniformsGroup add(Uniform uniform)
        {
            uniforms.Add(uniform);
            return this;
        }

        public void dispose()
        {
            dispatchEvent(new EventArgs { type = "dispose", target = this });
        }
    }

    /// <summary>Something that frees what it holds.</summary>
    public interface IDispose
    {
        void dispose();
    }

    /// <summary>Shadow settings of a light.</summary>
    public class LightShadow
    {
        public Camera camera;
        public double bias;
        public double normalBias;
        public double radius = 1;
        public Vector2 mapSize = new Vector2(512, 512);

        public LightShadow(Camera camera)
        {
            this.camera = camera;
        }
    }
}
