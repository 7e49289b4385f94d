/*
 * Parses outing place captions and builds collection labels. TryGetName takes the bracketed 【name】
 * followed by exactly five star characters, with the stars optional in unstarred mode.
 * TryGetPlaceId reads the number from placeButtonClickExp(n), and TryFormat checks the counts
 * before building the localized label.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace BunnyEShopAccess
{
    internal static class OutingCollectionFormatter
    {
        internal static bool TryGetName(string text, out string name, bool allowUnstarred = false)
        {
            // Example: "【Name】 ★★☆☆☆" gives "【Name】" with the brackets kept; extra text before or
            // after fails the match.
            var match = Regex.Match(
                TextSanitizer.Clean(text),
                allowUnstarred ? @"^(【[^】]+】)(?:\s*[★☆]{5})?$" : @"^(【[^】]+】)\s*[★☆]{5}$");
            name = match.Success ? match.Groups[1].Value : string.Empty;
            return match.Success;
        }

        internal static bool TryGetPlaceId(string expression, out int placeId)
        {
            placeId = -1;
            var match = Regex.Match(
                expression ?? string.Empty, @"^placeButtonClickExp\(([0-9]+)\)$");
            // NumberStyles.None accepts plain digits only, so placeButtonClickExp(12) gives 12; a
            // value too large for int makes TryParse fail.
            return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out placeId);
        }

        internal static bool TryFormat(string text, int current, int total, out string label,
            bool allowUnstarred = false)
        {
            label = string.Empty;
            // Rejects a negative current, a total of zero or less, and a current above the total.
            if (current < 0 || total <= 0 || current > total
                || !TryGetName(text, out var name, allowUnstarred)) return false;
            label = Loc.Get("outing_collection", name, current, total);
            return true;
        }
    }
}
