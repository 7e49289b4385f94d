/*
 * Turns a market row's tab-marked native text into one localized spoken label, and can also read
 * its first column as the category. TryFormat and TryReadCategory both split the text with
 * ProductRowFormatter.ReadColumns and use the same five-column rule in TryFormatColumns.
 */
using System;
using System.Collections.Generic;

namespace BunnyEShopAccess;

internal static class MarketRowFormatter
{
    internal static bool TryFormat(string raw, out string label)
    {
        label = string.Empty;
        return raw != null && raw.Contains("<tab=") &&
               TryFormatColumns(ProductRowFormatter.ReadColumns(raw), out label);
    }

    /// <summary>
    /// A row is valid only with exactly five columns that are all non-empty after cleaning. The
    /// template takes column 1 first, then column 0, then columns 2 to 4. The optional retail price
    /// is looked up by cleaned column 1, and it is empty when there is no callback or it returns
    /// null.
    /// </summary>
    internal static bool TryFormatColumns(IReadOnlyList<string> fields, out string label,
        Func<string, string?>? retailPrice = null)
    {
        label = string.Empty;
        if (fields.Count != 5) return false;
        string[] values = new string[5];
        for (int i = 0; i < values.Length; i++)
        {
            values[i] = TextSanitizer.Clean(fields[i]);
            if (values[i].Length == 0) return false;
        }
        label = Loc.Get("market_product_row", values[1], values[0], values[2],
            values[3], values[4], retailPrice?.Invoke(values[1]) ?? string.Empty);
        return true;
    }

    /// <summary>
    /// The category is returned only when the whole row also formats, so a row with a category but
    /// a bad column count gives false.
    /// </summary>
    internal static bool TryReadCategory(string raw, out string category)
    {
        category = string.Empty;
        return TryFormat(raw, out _) &&
               (category = TextSanitizer.Clean(ProductRowFormatter.ReadColumns(raw)[0])).Length > 0;
    }
}
