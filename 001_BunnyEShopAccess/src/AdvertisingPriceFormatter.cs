using System.Text.RegularExpressions;

namespace BunnyEShopAccess {
    /// <summary>
    /// Formats native advertising and paid-public-relations cost notices.
    /// </summary>
    internal static class AdvertisingPriceFormatter {
        /// <summary>
        /// The \z anchor accepts only a fee that ends the notice, with an optional trailing full
        /// stop. For example, "推送费用为12.5元。" yields amount "12.5".
        /// </summary>
        private static readonly Regex PaidFee = new Regex(
            @"推送费用为(?<amount>[0-9]+(?:\.[0-9]+)?)元[。]?\z"
        );

        private static readonly Regex AdvertFee = new Regex(
            @"(?:购买广告位|进行付费公关).*，费用为(?<amount>[0-9]+(?:\.[0-9]+)?)元[。]?\z"
        );

        /// <summary>
        /// Returns whether an event is one of the native price hints.
        /// </summary>
        /// <param name="enter">Native hover event key.</param>
        internal static bool IsPriceHint(string enter) {
            return enter == "edusub0_hint2" || enter == "edusub0_hint3";
        }

        /// <summary>
        /// Extracts the final cost from a native advertising notice.
        /// </summary>
        internal static bool TryRead(string enter, string raw, out string price) {
            price = string.Empty;
            // hint2 uses the paid-push pattern and hint3 the advert pattern; any other key returns
            // false with an empty price.
            Regex pattern = enter == "edusub0_hint2"
                ? PaidFee
                : enter == "edusub0_hint3" ? AdvertFee : null;
            if (pattern == null) {
                return false;
            }

            // Matching runs on the cleaned text, not the raw text, because the end anchor must
            // land on the final character.
            Match match = pattern.Match(TextSanitizer.Clean(raw));
            if (!match.Success) {
                return false;
            }

            price = Loc.Get("advertising_price", match.Groups["amount"].Value);
            return true;
        }
    }
}
