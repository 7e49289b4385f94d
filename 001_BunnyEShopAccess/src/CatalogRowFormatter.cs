/*
 * Turns a tab-marked catalog row into a localized sentence of its first three columns and a
 * formatted price, with an arrival note added when a fifth non-empty column exists.
 */
using System.Collections.Generic;

namespace BunnyEShopAccess {
    /// <summary>Formats native product-catalog rows as semantic table data.</summary>
    internal static class CatalogRowFormatter {
        internal static bool TryFormat(string raw, out string label) {
            label = string.Empty;
            if (raw == null || !raw.Contains("<tab=")) {
                return false;
            }

            List<string> values = ProductRowFormatter.ReadColumns(raw);
            // Rows need four or five columns and a non-empty first column; e.g. a six-column row
            // is rejected and the label stays empty.
            if (values.Count < 4 || values.Count > 5 || values[0].Length == 0) {
                return false;
            }

            label = Loc.Get(
                "catalog_row",
                values[0],
                values[1],
                values[2],
                PurchasePriceFormatter.Format(values[3])
            );
            if (values.Count == 5 && values[4].Length > 0) {
                label += Loc.Get("product_arrival", values[4]);
            }
            return true;
        }
    }
}
