using System;
using System.Globalization;

namespace BunnyEShopAccess
{
    // Formats the native weekly income value as a whole amount. A value that
    // does not parse, or parses to a non-finite number, yields an empty string.
    internal static class ShopWeeklyIncomeFormatter
    {
        internal static string Format(string nativeValue)
        {
            // Parsed with the current culture, printed invariant and truncated toward zero. In
            // en-US, "1234.9" becomes "1234" and "-3.7" becomes "-3".
            if (!double.TryParse(nativeValue, NumberStyles.Float, CultureInfo.CurrentCulture, out var numericValue)
                || !double.IsFinite(numericValue))
                return string.Empty;
            return Loc.Get("shop_income_amount",
                Math.Truncate(numericValue).ToString("0", CultureInfo.InvariantCulture));
        }
    }
}
