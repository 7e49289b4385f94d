/*
 * Parses ending values: award counts written as "x " followed by digits, and rank assets with one
 * of a fixed set of grades.
 */
using System;

namespace BunnyEShopAccess;

internal static class EndingSummaryFormatter
{
    internal static bool TryReadAwardCount(string value, out string count)
    {
        count = string.Empty;
        // "x 12" yields 12; "x ", "x 1a" or text without the prefix returns false.
        if (!value.StartsWith("x ", StringComparison.Ordinal) || value.Length <= 2) return false;
        foreach (var character in value.AsSpan(2)) if (character is < '0' or > '9') return false;
        count = value.Substring(2);
        return true;
    }

    internal static bool TryReadRank(string asset, out string grade)
    {
        grade = string.Empty;
        if (!asset.StartsWith("endshoprank_", StringComparison.Ordinal)) return false;
        var value = asset.Substring("endshoprank_".Length);
        if (value is not ("ss" or "s+" or "a+" or "b+" or "c+" or "d+" or "s-" or "a-" or "b-" or "c-" or "d-" or "a" or "b" or "c" or "d" or "e" or "s"))
            return false;
        // For example, endshoprank_s+ becomes S+.
        grade = value.ToUpperInvariant();
        return true;
    }
}
