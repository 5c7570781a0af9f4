/*
 * Loads fonts from disk into static dictionaries keyed by font name, which the getters then read.
 * SHX files come from the application's Font/Shx folder, and TrueType files and collections come
 * from Font/TTF and the system fonts folder. Initialize must run before any lookup, because every
 * dictionary starts empty. SHX files of shape type go to ShxShapeManager and never reach these
 * tables. _fonts holds SHX and TTF fonts in one shared key space, and the getters return the live
 * dictionaries themselves.
 */
using AlbeDor.SHX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;


namespace ThreeJs4Net
{
    public static class FontManager
    {
        /// <summary>
        /// Combined table of SHX and TTF fonts: an SHX font is stored with the indexer, so it
        /// replaces any entry of the same name, while a TTF font is added only when its name is
        /// still free.
        /// </summary>
        static Dictionary<string, LcFont> _fonts = new Dictionary<string, LcFont>();
        static Dictionary<string, ShxFont> _shxFonts = new Dictionary<string, ShxFont>();
        static Dictionary<string, TtfFont> _ttfFonts = new Dictionary<string, TtfFont>();
        public static void Initialize()
        {
            // Makes the legacy code-page encodings available through Encoding, and is registered
            // before the first SHX file is loaded.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // Both font folders are resolved against the application base directory, not the
            // current working directory.
            string appDir = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            // A missing Font/Shx or Font/TTF folder makes GetFiles throw, and this is outside any
            // try.
            string[] files = Directory.GetFiles(Path.Combine(appDir, "Font", "Shx"), "*.shx");
            foreach (string item in files)
            {
                string shapeName = Path.GetFileName(item);

                ShxFile file = ShxFile.Load(item);
                // Shape-type files are handed to ShxShapeManager, and every other SHX type is
                // loaded as an ShxFont.
                if (file.Type == ShxType.Shape)
                {
                    ShxShape shape = new ShxShape(file, item);
                    ShxShapeManager.AddShxShape(shape);
                }
                else
                {
                    ShxFont shxFont = new ShxFont(item);
                    // Dictionary.Add throws on a duplicate Name, and nothing in this loop catches
                    // it, so two SHX fonts with the same Name end Initialize with that exception.
                    _shxFonts.Add(shxFont.Name, shxFont);
                    _fonts[shxFont.Name] = shxFont;
                }
            }

            string sysFontDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            // The extension test is case-sensitive and accepts only the four spellings listed, so
            // a file named "Arial.Ttf" is skipped.
            IEnumerable<string> appTTFFonts = Directory.GetFiles(Path.Combine(appDir, "Font", "TTF")).Where(f => f.EndsWith(".ttf") || f.EndsWith(".TTF") || f.EndsWith(".TTC") || f.EndsWith(".ttc"));
            // GetFolderPath gives "" for a fonts folder that does not exist, as off Windows.
            IEnumerable<string> sysTTFFonts = (Directory.Exists(sysFontDir) ? Directory.GetFiles(sysFontDir) : new string[0]).Where(f => f.EndsWith(".ttf") || f.EndsWith(".TTF") || f.EndsWith(".TTC") || f.EndsWith(".ttc"));
            // Application fonts come before system fonts, so when two files report the same Name,
            // the Font/TTF one is kept in both tables, and an SHX font of that name keeps its
            // _fonts entry.
            foreach (string item in appTTFFonts.Concat(sysTTFFonts))
            {
                try
                {
                    TtfFont font = new TtfFont(item);
                    if (!_ttfFonts.ContainsKey(font.Name))
                    {
                        _ttfFonts.Add(font.Name, font);
                    }
                    if (!_fonts.ContainsKey(font.Name))
                    {
                        _fonts.Add(font.Name, font);
                    }
                }
                catch (Exception)
                {
                    // 无法读取字体文件
                }
            }
        }

        /// <summary>
        /// Returns null both for a null name and for an unknown one, instead of throwing.
        /// </summary>
        public static LcFont GetFont(string name)
        {
            LcFont font;
            // The null check comes first because TryGetValue throws ArgumentNullException on a
            // null key.
            if (name != null && _fonts.TryGetValue(name, out font))
            {
                return font;
            }
            return null;
        }
        public static ShxFont GetShxFont(string name)
        {
            ShxFont font;
            if (name != null && _shxFonts.TryGetValue(name, out font))
            {
                return font;
            }
            return null;
        }

        /// <summary>
        /// Returns the internal dictionary itself, so any change a caller makes alters
        /// FontManager's state.
        /// </summary>
        public static Dictionary<string, TtfFont> GetAllTtfFont()
        {
            return _ttfFonts;
        }
        public static Dictionary<string, ShxFont> GetAllShxFont()
        {
            return _shxFonts;
        }


        /// <summary>
        /// Sorts the SHX fonts by IsBigFont into two new dictionaries, normal first and big second,
        /// while the ShxFont objects are shared with _shxFonts.
        /// </summary>
        public static (Dictionary<string, ShxFont>, Dictionary<string, ShxFont>) GetShxFonts()
        {
            Dictionary<string, ShxFont> normal = new Dictionary<string, ShxFont>();
            Dictionary<string, ShxFont> big = new Dictionary<string, ShxFont>();

            foreach (var item in _shxFonts)
            {
                if (item.Value.IsBigFont())
                {
                    big.Add(item.Key, item.Value);
                }
                else
                {
                    normal.Add(item.Key, item.Value);
                }
            }

            return (normal, big);
        }

        public static Dictionary<string, LcFont> GetAllFont()
        {
            return _fonts;
        }
    }
}
