/*
 * Renders text into PNG images saved under a View folder, wraps each image in a Sprite whose
 * material ignores depth, and maps each Sprite.uuid back to its ExtSprite in a static registry.
 * Constructors register themselves. Scene code looks wrappers up with GetExtSprite, calls Click to
 * raise ClickEvent, and unregisters them through removeSprite or clearAllSprites.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using AlbeDor.MathLib;
using Color = AlbeDor.MathLib.Color;

namespace ThreeJs4Net
{
    public class ExtSprite
    {
        /// <summary>
        /// Dictionary.Add throws if the same uuid is registered twice.
        /// </summary>
        private static Dictionary<string, ExtSprite> sprites = new Dictionary<string, ExtSprite>();
        public static bool isRefresh = false;
        public Sprite Sprite;
        public int Width;
        public int Height;
        public Vector3 position;
        public ClientEventHandle ClickEvent;
        public ExtSprite(string fontStr, Color color = null)
        {
            string urlRoot = AppDomain.CurrentDomain.BaseDirectory + "View\\";

            // Measures on a throwaway bitmap to size the real canvas; the fractional size is
            // truncated to whole pixels.
            Graphics g = Graphics.FromImage(new Bitmap(10, 1));
            Font font = new Font("宋体", 25);
            PointF startPoint = new PointF(0, 0);
            SizeF size = g.MeasureString(fontStr, font);
            g.Dispose();
            Width = (int)size.Width;
            Height = (int)size.Height;
            // A new bitmap starts transparent, so only the white text shows in the saved PNG.
            Bitmap image = new Bitmap((int)size.Width, (int)size.Height);//创建画布

            Graphics g2 = Graphics.FromImage(image);//创建画板，在画布上画东西

            g2.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            g2.DrawString(fontStr, font, Brushes.White, startPoint);

            g2.Dispose();

            font.Dispose();

            if (!Directory.Exists(urlRoot))
            {
                Directory.CreateDirectory(urlRoot);
            }
            // A fresh GUID per image keeps earlier files from being overwritten.
            string imgurl = urlRoot + Guid.NewGuid().ToString() + ".png";
            image.Save(imgurl, ImageFormat.Png);

            this.Sprite = createImageSprite(imgurl, color);
            sprites.Add(this.Sprite.uuid, this);
        }
        /// <summary>
        /// Draws each string as one line on a copy of bg.png and takes the backdrop's size as its
        /// own.
        /// </summary>
        public ExtSprite(List<string> strs, Color color = null)
        {
            string urlRoot = AppDomain.CurrentDomain.BaseDirectory + "View\\";

            // Falls back to a Resources folder two levels above the assembly's folder.
            string bgPath = AppDomain.CurrentDomain.BaseDirectory + "Resources";
            if (!Directory.Exists(bgPath))
            {
                bgPath = new DirectoryInfo(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)).Parent.Parent.FullName + "\\Resources";
            }
            bgPath += "\\bg.png";
            // Returning here leaves Sprite null, Width and Height at 0, and the object
            // unregistered.
            if(!File.Exists(bgPath))
            {
                return;
            }
            var sprite1Bitmap = new Bitmap(bgPath);
            Graphics g = Graphics.FromImage(sprite1Bitmap);
            Font font = new Font("雅黑", 18, FontStyle.Bold);
            System.Drawing.Point point = new System.Drawing.Point(18, 0);
            // The first line sits at Y = 20 and each later one 35 lower, so three lines land at
            // 20, 55 and 90.
            for (int i = 0; i < strs.Count; i++)
            {
                if (i == 0)
                {
                    point.Y += 20;
                }
                else
                {
                    point.Y += 35;
                }
                string nstr = "";
                string str = strs[i];
                // Length is counted in Encoding.Default bytes, so multi-byte characters use up
                // more of the 28-byte limit.
                int Length = System.Text.Encoding.Default.GetBytes(str.ToCharArray()).Length;
                if (Length > 35 - 7)
                {
                    int len = Length - (35 - 7);
                    int n = 0;
                    // Removes trailing characters until more bytes than the excess are gone. A
                    // 30-byte ASCII line has an excess of 2, loses three characters, and becomes
                    // 27 bytes plus "...".
                    while (n <= len)
                    {
                        int cl = System.Text.Encoding.Default.GetBytes(str.Substring(str.Length - 1, 1).ToCharArray()).Length;
                        n += cl;
                        str = str.Substring(0, str.Length - 1);
                    }
                    str += "...";
                }
                nstr = str;
                g.DrawString(nstr, font, new SolidBrush(System.Drawing.Color.White), point.X, point.Y, StringFormat.GenericDefault);
            }

            g.Dispose();

            font.Dispose();

            Width = sprite1Bitmap.Width;
            Height = sprite1Bitmap.Height;

            if (!Directory.Exists(urlRoot))
            {
                Directory.CreateDirectory(urlRoot);
            }
            string imgurl = urlRoot + Guid.NewGuid().ToString() + ".png";
            // Rotate180FlipX amounts to a vertical flip, applied before saving.
            sprite1Bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            sprite1Bitmap.Save(imgurl, ImageFormat.Png);

            color = null;
            this.Sprite = createImageSprite(imgurl, color);
            sprites.Add(this.Sprite.uuid, this);
        }

        public ExtSprite(string imgurl)
        {
            this.Sprite = createImageSprite(imgurl);
            sprites.Add(this.Sprite.uuid, this);
        }
        public ExtSprite(string imgurl, Color color, bool small)
        {
            this.Sprite = createImageSprite(imgurl, color);
            sprites.Add(this.Sprite.uuid, this);
        }

        /// <summary>
        /// Both branches set the texture and AlwaysDepth, so the sprite passes the depth test
        /// whatever lies in front; a tint is set only for a non-null color.
        /// </summary>
        private Sprite createImageSprite(string imgurl, Color color = null)
        {
            TextureLoader textureLoader = new TextureLoader(null);
            Texture texture1 = textureLoader.load(imgurl, null, null, null);
            SpriteMaterial material = null;
            if (color == null)
            {
                material = new SpriteMaterial();
                material.map = texture1;
                material.depthFunc = DepthModes.AlwaysDepth;
            }
            else
            {
                material = new SpriteMaterial();
                material.map = texture1;
                material.color = color;
                material.depthFunc = DepthModes.AlwaysDepth;
            }
            return new Sprite(material);
        }
        /// <summary>
        /// Returns null for sprites that were never registered or have been removed.
        /// </summary>
        public static ExtSprite GetExtSprite(Sprite sprite)
        {
            if (!sprites.ContainsKey(sprite.uuid))
            {
                return null;
            }
            return sprites[sprite.uuid];
        }
        /// <summary>
        /// Scales projected X and Y by half of size, so a projected X of 0.5 with a width of 800
        /// gives 200; Z is always 0.
        /// </summary>
        public static Vector3 getSpritePos(Vector3 pos, Camera camera, Vector2 size)
        {
            Vector3 p = Vector3Ext.Project(pos.Clone(), camera);
            double x = p.X * size.X / 2;
            double y = p.Y * size.Y / 2;
            int z = 0;
            return new Vector3(x, y, z);
        }
        /// <summary>
        /// Disposes nothing, and unknown sprites are ignored.
        /// </summary>
        public static void removeSprite(Sprite sp)
        {
            if (sprites.ContainsKey(sp.uuid))
            {
                sprites.Remove(sp.uuid);
            }
        }
        /// <summary>
        /// Writes a new PNG in View and returns its path, leaving the source image unchanged.
        /// </summary>
        public static string createTextImage(string imgUrl, string txt)
        {
            var sprite1Bitmap = new Bitmap(imgUrl);
            Graphics g = Graphics.FromImage(sprite1Bitmap);
            float fontSize = 10;
            float left = 4;
            float top = 4;
            // Three characters use size 8 at (6, 4), two use 11 at (4, 0) and one uses 12 at (15,
            // 0); any other length keeps 10 at (4, 4).
            if (txt.Length == 3)
            {
                fontSize = 8;
                left = 6;
                top = 4;
            }
            else if (txt.Length == 2)
            {
                fontSize = 11;
                left = 4;
                top = 0;
            }
            else if (txt.Length == 1)
            {
                fontSize = 12;
                left = 15;
                top = 0;
            }
            Font font = new Font("雅黑", fontSize, FontStyle.Regular);
            g.DrawString(txt, font, new SolidBrush(System.Drawing.Color.White), left, top, StringFormat.GenericTypographic);
            g.Dispose();

            font.Dispose();

            string urlRoot = AppDomain.CurrentDomain.BaseDirectory + "View\\";
            if (!Directory.Exists(urlRoot))
            {
                Directory.CreateDirectory(urlRoot);
            }
            string imgurl = urlRoot + Guid.NewGuid().ToString() + ".png";
            sprite1Bitmap.RotateFlip(RotateFlipType.Rotate180FlipX);
            sprite1Bitmap.Save(imgurl, ImageFormat.Png);
            return imgurl;
        }

        /// <summary>
        /// The dictionary is replaced, not emptied inside the foreach, because removing entries
        /// while enumerating would throw.
        /// </summary>
        public static void clearAllSprites()
        {
            foreach (var a in sprites)
            {
                Sprite ot = a.Value.Sprite;
                ot.geometry.dispose();
                ot.material.dispose();
                ot.material = null;
            }
            sprites = new Dictionary<string, ExtSprite>();
        }

        /// <summary>
        /// Empty in the base class, for subclasses to override.
        /// </summary>
        public virtual void Refresh()
        { }
        public virtual void Clear()
        { }
        /// <summary>
        /// The sender is this wrapper and the event data is null; nothing happens when no handler
        /// is attached.
        /// </summary>
        public virtual void Click()
        {
            if (ClickEvent != null)
            {
                ClickEvent(this, null);
            }
        }
    }
}
