using System;
using Autodesk.AutoCAD.Colors;

namespace SoldaTor.CAD.Kit.Utils
{
	/// <summary>
	/// 颜色扩展方法
	/// </summary>
	public static class ColorUtils
	{
		/// <summary>
		/// 将Media.Color 转为 int
		/// </summary>
		/// <param name="mediaColor"></param>
		/// <returns></returns>
		public static int AsIntColor(this System.Windows.Media.Color mediaColor)
		{
			// Packs as 0xRRGGBB and drops alpha; for example R=255, G=128, B=0 gives 16744448.
			return (mediaColor.R * 65536) + (mediaColor.G * 256) + mediaColor.B;
		}

		/// <summary>
		/// 将CAD颜色值（int）转换为 Media.Color
		/// </summary>
		/// <param name="rgbValue">CAD颜色值（int（true color））</param>
		/// <returns></returns>
		public static System.Windows.Media.Color FromRgbInt(int rgbValue)
		{
			// Reverses AsIntColor: 16744448 >> 16 is 255, then (>> 8) & 0xFF is 128 and the low
			// byte is 0; any bits above 24 are ignored.
			byte r = (byte)((rgbValue >> 16) & 0xFF);
			byte g = (byte)((rgbValue >> 8) & 0xFF);
			byte b = (byte)(rgbValue & 0xFF);
			return System.Windows.Media.Color.FromRgb(r, g, b);
		}

		/// <summary>
		/// 将CAD颜色索引转换为 Media.Color
		/// </summary>
		/// <param name="colorIndex">颜色索引（AutoCAD color index）</param>
		/// <returns></returns>
		public static System.Windows.Media.Color FromColorIndex(int colorIndex)
		{
			// Clamps to 0..255 so the short cast below cannot overflow; -5 becomes 0 and 300
			// becomes 255.
			colorIndex = Math.Max(0, Math.Min(255, colorIndex));
			Autodesk.AutoCAD.Colors.Color color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, (short)colorIndex);
			return System.Windows.Media.Color.FromArgb(color.ColorValue.A, color.ColorValue.R, color.ColorValue.G, color.ColorValue.B);
		}
	}
}
