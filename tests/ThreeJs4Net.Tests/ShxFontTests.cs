using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlbeDor.MathLib;
using ThreeJs4Net;
using Xunit;

namespace ThreeJs4Net.Tests
{
    public class ShxFontTests
    {
        /// <summary>
        /// A compiled "shapes 1.0" text font with shape 0 (name, above 10, below 2, horizontal) and
        /// 'A': pen down up-right 10, down-right 10; pen up back to (5,5); pen down right 10; pen up to (25,0).
        /// </summary>
        private static string WriteTinyFont()
        {
            var header = new List<byte>(Encoding.ASCII.GetBytes("TINY")) { 0, 10, 2, 0 };
            var glyph = new List<byte> { 0, 0x01, 0xA2, 0xAE, 0x02, 0x08, unchecked((byte)-15), 5, 0x01, 0xA0, 0x02, 0x08, 10, unchecked((byte)-5), 0x00 };
            var bytes = new List<byte>(Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n")) { 0x1A };
            void U16(int v) { bytes.Add((byte)(v & 0xFF)); bytes.Add((byte)(v >> 8)); }
            U16(0); U16('A'); U16(2);
            U16(0); U16(header.Count);
            U16('A'); U16(glyph.Count);
            bytes.AddRange(header);
            bytes.AddRange(glyph);
            var path = Path.Combine(Path.GetTempPath(), "tiny_" + System.Guid.NewGuid().ToString("N") + ".shx");
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        [Fact]
        public void TextLaidOutWithShxFontGivesGlyphStrokes()
        {
            var path = WriteTinyFont();
            var font = new ShxFont(path);
            FontManager.GetAllShxFont()[font.Name] = font;
            FontManager.GetAllFont()[font.Name] = font;

            var key = new LcTextParams { TextStyleName = font.Name, Size = 20, WidthFactor = 1, Code = 'A' };
            var glyph = TextManager.GetShapeNoClone(ref key);

            // Size 20 over the font's above-height 10 doubles the font units.
            Assert.Equal(2, glyph.GeometryInfo.Count);
            var stroke = glyph.GeometryInfo[0].shape;
            Assert.Equal(new[] { (0.0, 0.0), (20.0, 20.0), (40.0, 0.0) }, stroke.Select(p => (p.X, p.Y)).ToArray());
            var bar = glyph.GeometryInfo[1].shape;
            Assert.Equal(new[] { (10.0, 10.0), (30.0, 10.0) }, bar.Select(p => (p.X, p.Y)).ToArray());
            Assert.Equal(50, glyph.NormalBox.Width, 9);

            var textBox = TextManager.GetNormalBox(new LcTextParams { TextStyleName = font.Name, Size = 20, WidthFactor = 1 }, "AA");
            Assert.Equal(100, textBox.Width, 9);
        }

        [Fact]
        public void TextBoxPolygonStartsAtThePositionAndTurnsAboutIt()
        {
            var font = new ShxFont(WriteTinyFont());
            FontManager.GetAllShxFont()[font.Name] = font;
            FontManager.GetAllFont()[font.Name] = font;
            var key = new LcTextParams { TextStyleName = font.Name, Size = 20, WidthFactor = 1, Oblique = System.Math.PI / 4 };

            var polygon = TextManager.GetObliqueBoxPolygon(key, "AA", new Vector2(5, 5), System.Math.PI / 2);

            // Two advances of 50, 20 high, turned a quarter about (5, 5): left-bottom, right-bottom, right-top, left-top.
            var expected = new[] { (5.0, 5.0), (5.0, 105.0), (-15.0, 105.0), (-15.0, 5.0) };
            Assert.Equal(expected.Length, polygon.Points.Length);
            for (int i = 0; i < expected.Length; i++)
            {
                Assert.Equal(expected[i].Item1, polygon.Points[i].X, 9);
                Assert.Equal(expected[i].Item2, polygon.Points[i].Y, 9);
            }
        }

        [Fact]
        public void CharacterMissingFromFontGivesNoGlyph()
        {
            var font = new ShxFont(WriteTinyFont());
            Assert.Null(font.GetTextShape('B', 10));
            Assert.False(font.IsBigFont());
        }
    }
}
