/*
 * Loads glTF 2.0 assets into a form the rest of the library can use. load picks a base path for
 * resources, fetches the URL as raw bytes through FileLoader and passes them to parse. parse
 * checks for the binary container header, deserializes the JSON into the schema, rejects assets
 * below version 2 and hands everything to a GLTFParser set up with the current codec decoders and
 * extensions. The LoadingManager gets itemStart when loading begins and itemEnd after the caller's
 * onLoad or on the error path.
 */
using System;
using System.IO;
using AlbeDor.MathLib;
using GltfSchema = ThreeJs4Net.GltfSchema;
using Path = System.IO.Path;


namespace ThreeJs4Net
{
	/// <summary>
	///  GLTFLoader inherits by Loader
	///- implement load(URL, onLoad, onProcess, onError) to load glTF asset.
	///     onLoad(gltftype) : raised when gltf is loaded.
	///- implement parse(data, path, onload, onerror) to parse glTF asset.
	/// </summary>
	public class GLTFLoader : Loader<object>
	{
		/// <summary>
		/// Holds the KTX2, meshopt and Draco decoders; null until a setter runs, and read with
		/// null-conditionals so any of them may be absent.
		/// </summary>
		IGltfCodecProvider codecProvider;

		public GLTFLoader(LoadingManager manager = null) : base(manager)
		{
		}

		public GLTFLoader SetCodecProvider(IGltfCodecProvider codecProvider)
		{
			this.codecProvider = codecProvider;
			return this;
		}

		public GLTFLoader setKTX2Loader(IGltfKtx2Decoder ktx2Loader)
		{
			// Builds a new provider that keeps the other two decoders from the current one (null
			// if there is none), so the setters can be chained in any order.
			codecProvider = new GLTFCodecProvider(ktx2Loader, codecProvider?.MeshoptDecoder, codecProvider?.DracoDecoder);
			return this;
		}

		public GLTFLoader setMeshoptDecoder(IGltfMeshoptDecoder meshoptDecoder)
		{
			// Same rebuild as setKTX2Loader, replacing only the meshopt decoder.
			codecProvider = new GLTFCodecProvider(codecProvider?.Ktx2Decoder, meshoptDecoder, codecProvider?.DracoDecoder);
			return this;
		}

		public GLTFLoader setDracoDecoder(IGltfDracoDecoder dracoDecoder)
		{
			// Same rebuild, replacing only the Draco decoder.
			codecProvider = new GLTFCodecProvider(codecProvider?.Ktx2Decoder, codecProvider?.MeshoptDecoder, dracoDecoder);
			return this;
		}

        public override object load(string url, Action<object> onLoad, onProcessDelegate onProgress = null, onErrorDelegate onError = null)
        {
            string resourcePath;

            // Base path for resources the asset refers to: an explicit resourcePath comes first,
            // then the loader's path, and otherwise the base taken from the URL itself.
            if (this.resourcePath != "")
            {
                resourcePath = this.resourcePath;
            }
            else if (this.path != "")
            {
                resourcePath = this.path;
            }
            else
            {
                resourcePath = LoaderUtils.extractUrlBase(url);
            }

            // Tells the LoadingManager to track an extra item, which resolves after
            // the model is fully loaded. This means the count of items loaded will
            // be incorrect, but ensures manager.onLoad() does not fire early.
            this.manager.itemStart(url);

            // Reports through the caller's onError or the console, then marks the item as errored
            // and ended so the manager's counts settle on failure too.
            onErrorDelegate _onError = (ErrorEvent e) =>
            {
                if (onError != null)
                    onError(e);
                else
                    console.error(e);

                this.manager.itemError(url);
                this.manager.itemEnd(url);
            };

            GltfToThree gltfData = null;

            FileLoader loader = new FileLoader(this.manager);
            loader.setPath(this.path);
            // Raw bytes are requested so parse can check the binary header before decoding
            // anything as text.
            loader.setResponseType("arraybuffer");
            loader.setRequestHeader(this.requestHeader);
            loader.setWithCredentials(this.withCredentials);

            loader.load(url, (object data) =>
            {
                try
                {
                    // Exceptions thrown by parse take the same error path as a failed fetch;
                    // itemEnd on success runs only after the caller's onLoad returns.
                    gltfData = this.parse(data, resourcePath, (object gltf) =>
                    {
                        onLoad(gltf);
                        this.manager.itemEnd(url);

                    }, _onError);
                }
                catch (Exception e)
                {
                    _onError(new ErrorEvent() { exception = e });
                }

            }, onProgress, _onError);

            return gltfData;
        }

        public GltfToThree parse(object data, string path, Action<object> onLoad, onErrorDelegate onError)
        {
            GltfSchema.Gltf gltfSchema = null;
            JsObj<object> extensions = new JsObj<object>();
            JsObj<object> pluginCallbacks = new JsObj<object>();

            if (data is string)
            {
            }
            else if (data is byte[])
            {
                // The first four bytes are compared as text with the GLB magic. A match means a
                // binary container whose JSON content GLTFBinaryExtension extracts; otherwise the
                // whole buffer is decoded as JSON text.
                byte[] magic = new byte[4];
                Array.Copy((Array)(data as byte[]), 0, magic, 0, 4);
                if (LoaderUtils.decodeText(magic) == GLTF.BINARY_EXTENSION_HEADER_MAGIC)
                {
                    GLTFBinaryExtension glbExtension = null;

                    try
                    {
                        glbExtension = new GLTFBinaryExtension(data as byte[]);
                        // Stored under KHR_BINARY_GLTF so the parser can reach the binary
                        // container through the extensions map.
                        extensions[GLTF_EXTENSIONS.KHR_BINARY_GLTF] = glbExtension;
                    }
                    catch (Exception e)
                    {
                        if (onError != null)
                            onError(new ErrorEvent() { exception = e });

                        // A malformed container is reported, and parse returns null without
                        // building a parser.
                        return null;
                    }
                    gltfSchema = GltfJson.Deserialize(glbExtension.content);
                }
                else
                {
                    gltfSchema = GltfJson.Deserialize(LoaderUtils.decodeText(data as byte[]));
                }				
            }


            // Only the first character of the version string is checked: "2.0" passes and "1.0"
            // fails. A missing asset block is rejected the same way.
            if (gltfSchema.asset == null || gltfSchema.asset.version[0] < '2')
            {
                if (onError != null)
                    onError(new ErrorEvent() { exception = new Exception("GLTFLoader: Unsupported asset. glTF versions >=2.0 are supported.") });

                return null;
            }

            GLTFParser parser = new GLTFParser(gltfSchema, new GLTFParserOption()
            {
                path = path ?? resourcePath ?? "",
                crossOrigin = this.crossOrigin,
                requestHeader = this.requestHeader,
                manager = this.manager,
                ktx2Loader = codecProvider?.Ktx2Decoder,
                meshoptDecoder = codecProvider?.MeshoptDecoder,
                dracoDecoder = codecProvider?.DracoDecoder,
                extensions = extensions
            });

            // Gives the parser's own file loader the same request headers as this loader.
            parser.fileLoader.setRequestHeader(this.requestHeader);

            parser.parse(onLoad, onError);

            // The parser's gtt object is returned, while results also reach the caller through
            // onLoad.
            return parser.gtt;
        }
    }
}
