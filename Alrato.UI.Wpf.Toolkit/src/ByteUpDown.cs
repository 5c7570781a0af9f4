/*
 * Adapts the shared numeric up-down base to byte values. It supplies byte parsing, decimal
 * conversion and comparison delegates, limits typed input to three characters, which is enough for
 * 255, and steps values with overflow checking.
 */
using System.Linq.Expressions;
using System.Windows;

namespace Alrato.UI.Wpf.Toolkit;
/// <summary>
/// Defines the <seealso cref="NumericUpDown{T}"/> control for the <seealso cref="byte"/> value type.
/// </summary>
/// <seealso cref="NumericUpDown{T}"/>
public class ByteUpDown : CommonNumericUpDown<byte>
		{
		static ByteUpDown() {
		UpdateMetadata(typeof(ByteUpDown), 1, byte.MinValue, byte.MaxValue);
		MaxLengthProperty.OverrideMetadata(typeof(ByteUpDown), new FrameworkPropertyMetadata(3));
	}
		public ByteUpDown() : base(byte.TryParse, decimal.ToByte, (v1, v2) => v1 < v2, (v1, v2) => v1 > v2)
            {
			}
		protected override byte IncrementValue(byte value, byte increment) {
			// checked makes a step past 255 throw OverflowException instead of wrapping, so 250 +
			// 10 fails rather than giving 4; the same holds for going below 0 in DecrementValue.
			return checked((byte) (value + increment));
		}
		protected override byte DecrementValue(byte value, byte increment) {
			return checked((byte) (value - increment));
		}
	}
