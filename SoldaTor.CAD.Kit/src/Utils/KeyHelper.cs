/*
 * Turns a WPF Key into short display text: main-row digits lose their letter prefix, numpad digits
 * get a Num prefix, selected punctuation keys map to fixed characters, and every other key uses
 * its enum name.
 */
using System.Windows.Input;

namespace SoldaTor.CAD.Kit.Utils
{
	public static class KeyHelper
	{
		public static string GetKeyDisplayName(Key key)
		{
			// 直接使用 switch 语句
			switch (key)
			{
				// 主键盘上的数字键
				case Key.D0: return "0";
				case Key.D1: return "1";
				case Key.D2: return "2";
				case Key.D3: return "3";
				case Key.D4: return "4";
				case Key.D5: return "5";
				case Key.D6: return "6";
				case Key.D7: return "7";
				case Key.D8: return "8";
				case Key.D9: return "9";

				// 小键盘上的数字键
				case Key.NumPad0: return "Num0";
				// The Num prefix keeps numpad digits apart from main-row digits, which return the
				// bare digit.
				case Key.NumPad1: return "Num1";
				case Key.NumPad2: return "Num2";
				case Key.NumPad3: return "Num3";
				case Key.NumPad4: return "Num4";
				case Key.NumPad5: return "Num5";
				case Key.NumPad6: return "Num6";
				case Key.NumPad7: return "Num7";
				case Key.NumPad8: return "Num8";
				case Key.NumPad9: return "Num9";

				// 特殊符号键
				case Key.OemMinus: return "-";
				case Key.OemPlus: return "="; // 注意：有些键盘上的等号/加号键是这个

				// These characters are fixed text and do not follow the active keyboard layout.
				case Key.Oem4: return "["; // 通常是左方括号 '['
				case Key.Oem6: return "]"; // 通常是右方括号 ']'
				case Key.Oem1: return ";"; // 通常是分号 ';'
				case Key.Oem7: return "'"; // 通常是单引号 '
				case Key.OemComma: return ",";
				case Key.OemPeriod: return ".";
				case Key.Oem2: return "/"; // 通常是斜杠 '/'
				case Key.Oem102: return "\\"; // 通常是反斜杠 '\'
				case Key.Oem3: return "`"; // 通常是反单引号 '`'

				// 对于其他所有键，返回它们的默认名称
				default: return key.ToString();
			}
		}
	}
}
