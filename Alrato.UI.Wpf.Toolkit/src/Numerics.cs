/*
 * Four numeric up-down controls specialize CommonNumericUpDown for Int16, UInt32, UInt64 and
 * UInt16. Each static constructor passes UpdateMetadata its own type, a value of 1 and the full
 * MinValue..MaxValue range of its numeric type. Each instance constructor gives the base that
 * type's TryParse, a conversion from decimal, and less-than and greater-than comparers. Stepping
 * is overridden with checked arithmetic, so leaving the type's range throws OverflowException
 * instead of wrapping around.
 */
namespace Alrato.UI.Wpf.Toolkit
{
    public class ShortUpDown : CommonNumericUpDown<System.Int16>
    {
        // 注册依赖属性
        static ShortUpDown()
        {
            UpdateMetadata(typeof(ShortUpDown), 1, System.Int16.MinValue, System.Int16.MaxValue);
        }

        /// <summary>
        /// Decimal.ToInt16 keeps only the integral part and throws OverflowException outside
        /// -32768..32767, so an out-of-range decimal fails rather than being clamped.
        /// </summary>
        public ShortUpDown()
            : base(System.Int16.TryParse,
                   d => System.Decimal.ToInt16(d),
                   (v1, v2) => v1 < v2,
                   (v1, v2) => v1 > v2)
        {
        }

        /// <summary>
        /// The Int16 operands are widened to int, so the sum itself cannot overflow and the checked
        /// cast is what fails: 32767 + 1 gives 32768, which the cast rejects.
        /// </summary>
        protected override System.Int16 IncrementValue(System.Int16 value, System.Int16 increment)
        {
            // 有符号数在达到上限后抛 OverflowException ，避免静默回绕
            return checked((System.Int16)(value + increment));
        }

        protected override System.Int16 DecrementValue(System.Int16 value, System.Int16 increment)
        {
            // Likewise -32768 - 1 gives -32769 as an int, which the checked cast rejects.
            return checked((System.Int16)(value - increment));
        }
    }

    /// <summary>
    /// Lets the user enter a <see cref="System.UInt32"/>
    /// by scrolling through a sequential list.
    /// </summary>
    [System.CLSCompliant(false)]
    public class UIntegerUpDown : CommonNumericUpDown<System.UInt32>
    {
        // 注册依赖属性
        static UIntegerUpDown()
        {
            UpdateMetadata(typeof(UIntegerUpDown), 1, System.UInt32.MinValue, System.UInt32.MaxValue);
        }

        public UIntegerUpDown()
            : base(System.UInt32.TryParse,
                   d => System.Decimal.ToUInt32(d),
                   (v1, v2) => v1 < v2,
                   (v1, v2) => v1 > v2)
        {
        }

        protected override System.UInt32 IncrementValue(System.UInt32 value, System.UInt32 increment)
        {
            // UInt32 addition is checked directly with no widening, so 4294967295 + 1 throws.
            return checked(value + increment);
        }

        protected override System.UInt32 DecrementValue(System.UInt32 value, System.UInt32 increment)
        {
            // For unsigned values, going below zero is the failure case: 0 - 1 throws instead of
            // wrapping to 4294967295.
            return checked(value - increment);
        }
    }

    /// <summary>
    /// Lets the user enter a <see cref="System.UInt64"/> by scrolling through
    /// a sequential list.
    /// </summary>
    [System.CLSCompliant(false)]
    public class ULongUpDown : CommonNumericUpDown<System.UInt64>
    {
        // 注册依赖属性
        static ULongUpDown()
        {
            UpdateMetadata(typeof(ULongUpDown), 1, System.UInt64.MinValue, System.UInt64.MaxValue);
        }

        public ULongUpDown()
            : base(System.UInt64.TryParse,
                   d => System.Decimal.ToUInt64(d),
                   (v1, v2) => v1 < v2,
                   (v1, v2) => v1 > v2)
        {
        }

        protected override System.UInt64 IncrementValue(System.UInt64 value, System.UInt64 increment)
        {
            // UInt64 has no wider type, so the checked addition itself throws at
            // 18446744073709551615 + 1.
            return checked(value + increment);
        }

        protected override System.UInt64 DecrementValue(System.UInt64 value, System.UInt64 increment)
        {
            // 0 - 1 throws here as well, instead of wrapping to UInt64.MaxValue.
            return checked(value - increment);
        }
    }

    [System.CLSCompliant(false)]
    public class UShortUpDown : CommonNumericUpDown<System.UInt16>
    {
        // 注册依赖属性
        static UShortUpDown()
        {
            UpdateMetadata(typeof(UShortUpDown), 1, System.UInt16.MinValue, System.UInt16.MaxValue);
        }

        public UShortUpDown()
            : base(System.UInt16.TryParse, 
                   d => System.Decimal.ToUInt16(d), 
                   (v1, v2) => v1 < v2, 
                   (v1, v2) => v1 > v2)
        {
        }

        protected override System.UInt16 IncrementValue(System.UInt16 value, System.UInt16 increment)
        {
            // The UInt16 operands widen to int, so only the checked cast catches overflow: 65535 +
            // 1 gives 65536, and the cast throws.
            return checked((System.UInt16)(value + increment));
        }

        protected override System.UInt16 DecrementValue(System.UInt16 value, System.UInt16 increment)
        {
            // 0 - 1 yields the int -1, which the checked cast to UInt16 rejects.
            return checked((System.UInt16)(value - increment));
        }
    }
}
