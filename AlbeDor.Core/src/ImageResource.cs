/*
 * Holds an image as a Src string, either base64 data or a file path, and decodes it into an Image
 * lazily on first access. The decoded Image is cached until Src is replaced through Set.
 * Set(Image) stores the picture as base64 BMP data. ToDictionary and FromDictionary save and
 * restore only Src.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace AlbeDor.Core
{
    public class ImageResource : IConvertDictionary
    {
        /// <summary>
        /// Assigning Src directly does not clear the cached Image; use Set to change the source.
        /// </summary>
        public string Src { get; set; }

        private Image _img;
        public Image Image {
            get 
            {
                // The image is decoded once and then reused. A Src that is not base64 is passed to
                // Bitmap as a file path.
                if(_img == null)
                {
                    if (IsBase64(Src)) _img = DecodeBase64ToBitMap(Src);
                    else _img = new Bitmap(Src);
                }    
                return _img;
            }
        }

        public ImageResource() { }
        public ImageResource(string src)
        {
            Set(src);
        }
        public ImageResource(Image bmp)
        {
            Set(bmp);
        }
        public ImageResource Set(Image bmp)
        {
            using (var stream = new MemoryStream())
            {
                // The picture is always re-encoded as BMP, whatever its source format, before
                // being stored as base64 text.
                bmp.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                byte[] data = new byte[stream.Length];
                stream.Position = 0;
                stream.Read(data, 0, data.Length);
                // Set is used because setting Src directly would leave any cached Image stale.
                Set(Convert.ToBase64String(data));
            }
            return this;
        }
        public ImageResource Set(string src)
        {
            // An unchanged string keeps the cached Image; a new one drops it so the next read
            // decodes again.
            if(src != Src)
            {
                Src = src;
                _img = null;
            }
            return this;
        }

        public void FromDictionary(Dictionary<string, PropertyObject> props)
        {
            // This bypasses Set, so an Image already cached on this instance stays even if Src
            // changes.
            Src = props.GetString("Src");
            
        }

        public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null)
        {
            dict = dict??new Dictionary<string, PropertyObject>();
            // Add throws if the supplied dict already holds a "Src" key.
            dict.Add("Src", Src);

            return dict;
        }

        public static bool IsBase64(string src)
        {
            return AlbeDor.Compatibility.FrameworkCompatibility.IsBase64(src);
        }

        public static Bitmap DecodeBase64ToBitMap(string base64Str)
        {
            return new Bitmap(new MemoryStream(Convert.FromBase64String(base64Str)));
        }


    }
}
