/*
 * One observable mapping entry whose setters raise change notifications through SetProperty. Two
 * items are equal when their color names match ignoring case and their indexes are equal, and the
 * hash code is built to agree with that rule.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace Alrato.Core.FsConfigs
{
    /// <summary>
    /// CAD颜色映射项 - ColorName与CadColorIndex的具体映射关系
    /// </summary>
    public sealed class CadColorMappingItem : ObservableObject, IEquatable<CadColorMappingItem>
    {
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        private string _colorName = string.Empty;
        private int _cadColorIndex;

        /// <summary>
        /// 颜色名称（对应Element.GetParameter("ColorName")或CadElement.ColorName）
        /// </summary>
        public string ColorName
        {
            get => _colorName;
            set => SetProperty(ref _colorName, value);
        }

        /// <summary>
        /// CAD色号（0~256）
        /// </summary>
        public int CadColorIndex
        {
            get => _cadColorIndex;
            set => SetProperty(ref _cadColorIndex, value);
        }

        public bool Equals(CadColorMappingItem other)
        {
            if (other is null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Names that differ only in case, e.g. "Red" and "red", count as equal when the
            // indexes match.
            return string.Equals(ColorName, other.ColorName, StringComparison.OrdinalIgnoreCase) &&
                   CadColorIndex == other.CadColorIndex;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as CadColorMappingItem);
        }

        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals so equal items hash alike;
            // multiplication binds tighter than XOR, so this is (nameHash * 397) ^ CadColorIndex.
            return System.StringComparer.OrdinalIgnoreCase.GetHashCode(ColorName) * 397 ^ CadColorIndex;
        }
    }
}
