/*
 * Hands out block names made of a source name, a marker and a three-digit ordinal, kept within 255
 * characters and unique against a case-insensitive set that grows with each allocation.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Alrato.CAD.Kit.Blocks.Common;

/// <summary>为源符号变换命名分配标记并保持 AutoCAD 名称长度限制。</summary>
internal sealed class BlockNameReservation
{
    internal const int MaximumLength = 255;
    private readonly HashSet<string> _occupied;
    private readonly string _marker;

    internal BlockNameReservation(IEnumerable<string> occupied, string marker)
    {
        _occupied = new HashSet<string>(occupied ?? throw new System.ArgumentNullException(nameof(occupied)), System.StringComparer.OrdinalIgnoreCase);
        _marker = marker;
    }

    internal string Allocate(string originalName)
    {
        if (string.IsNullOrWhiteSpace(originalName) || originalName.Length > MaximumLength)
            throw new System.ArgumentException("源符号名称长度无效。", nameof(originalName));
        for (var ordinal = 1; ordinal < int.MaxValue; ordinal++)
        {
            var suffix = _marker + ordinal.ToString("D3", CultureInfo.InvariantCulture);
            // Example: a 255-character name with a four-character suffix keeps 251 characters;
            // ordinals above 999 widen the suffix and shorten the kept part.
            var keep = System.Math.Min(originalName.Length, MaximumLength - suffix.Length);
            // Backing off one character avoids cutting a surrogate pair in half.
            if (keep > 0 && char.IsHighSurrogate(originalName[keep - 1])) keep--;
            var candidate = originalName.Substring(0, keep) + suffix;
            // Add both tests and reserves the name, so later calls never return it again.
            if (_occupied.Add(candidate)) return candidate;
        }
        throw new System.InvalidOperationException("没有可用的符号名称。");
    }
}
