/*
 * Decides whether a market row's click expression and its quoted retail price can be used for the
 * row being read. TryReadItemId accepts only an expression that matches the whole pattern and
 * whose row number equals the caller's row. MatchesQuote accepts a quote only when the cleaned
 * names agree and the price is a positive whole number.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace BunnyEShopAccess;

internal static class MarketRetailPricePolicy
{
    private static readonly Regex RowExpression = new(
        @"\AitemButtonClickExp\(([0-9]+),([0-9]+)\);tf\.select_market_type=[0-9]+\z",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Group 1 is the item id and group 2 is the row, so the row is checked before itemId is
    /// filled. For example, "itemButtonClickExp(42,3);tf.select_market_type=1" with rowIndex 3
    /// gives 42, and with rowIndex 4 it gives false.
    /// </summary>
    internal static bool TryReadItemId(string? expression, int rowIndex, out int itemId)
    {
        itemId = 0;
        if (expression == null) return false;
        var match = RowExpression.Match(expression);
        return match.Success &&
               int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var row) &&
               row == rowIndex &&
               int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out itemId);
    }

    /// <summary>
    /// An empty cleaned display name fails even if the native name is also empty. " 1,200 " parses
    /// to 1200 and passes, while "-5" parses but fails the positive check.
    /// </summary>
    internal static bool MatchesQuote(string? displayedName, string? nativeName, string? price)
    {
        string left = TextSanitizer.Clean(displayedName);
        return left.Length > 0 && left == TextSanitizer.Clean(nativeName) &&
               long.TryParse(price, NumberStyles.AllowLeadingSign | NumberStyles.AllowThousands | NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite,
                   CultureInfo.InvariantCulture, out var result) && result > 0;
    }
}
