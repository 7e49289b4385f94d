using System;
using System.Collections.Generic;
namespace BunnyEShopAccess;
// Displays the state the player explicitly selected instead of ignoring every filter when focus returns.
internal static class ProductFilterPolicy {
    /// <summary>
    /// All mode keeps every row, even one with an unrecognised state. Otherwise only the two known
    /// shelf states pass. retainFocus keeps either state, and Listed or Unlisted keeps only its
    /// own.
    /// </summary>
    internal static bool Include(string state, bool retainFocus, ProductFilterMode mode = ProductFilterMode.Listed)
        => mode == ProductFilterMode.All || (IsKnown(state) && (retainFocus || state == (mode == ProductFilterMode.Listed ? "上架" : "下架")));

    /// <summary>
    /// Choosing the mode that is already active clears it back to All, so each checkbox toggles.
    /// </summary>
    internal static ProductFilterMode Toggle(ProductFilterMode current, ProductFilterMode target)
        => current == target ? ProductFilterMode.All : target;

    /// <summary>
    /// The native in-stock flag wins when both flags are set.
    /// </summary>
    internal static ProductStockFilterMode StockMode(bool nativeStock, bool outOfStock)
        => nativeStock ? ProductStockFilterMode.InStock : outOfStock ? ProductStockFilterMode.OutOfStock : ProductStockFilterMode.All;

    internal static ProductStockFilterMode ToggleStock(ProductStockFilterMode current, ProductStockFilterMode target)
        => current == target ? ProductStockFilterMode.All : target;

    /// <summary>
    /// Only InStock has its own native event; OutOfStock and All both send the show-all event.
    /// </summary>
    internal static string StockEvent(ProductStockFilterMode mode) => mode == ProductStockFilterMode.InStock ? "btn_fliter_only" : "btn_fliter_all";

    // Keep Esc's true-catalogue reset first so it cannot overwrite a live type selection. The generic reload
    // fixes an observed native case where the body already reports the selected-type page while its message
    // label remains blank, without relying on a broken native key comparison.
    internal static string RefreshExpression(string key) {
        if (key == "all")
            return "ItemGoPage(0);tf.updated_itemtype=-1;";
        if (key is "listed" or "unlisted")
            return "tf.updated_itemtype=-1;";
        // key[5..] skips the "type:" prefix. For example, "type:3" gives
        // "ItemGoPage(3);tf.updated_itemtype=-1;". "type:0", "type:19", non-numeric text or any
        // other key gives null.
        return key.StartsWith("type:", StringComparison.Ordinal) && int.TryParse(key[5..], out var index) && index is >= 1 and <= 18 ?
            $"ItemGoPage({index});tf.updated_itemtype=-1;" : null;
    }

    internal static string CheckboxLabel(string key, ProductFilterMode mode, ProductStockFilterMode stock) {
        // Only the four keys in CheckboxKeys are accepted; any other key throws.
        var label = key switch { "listed" => "product_show_listed", "unlisted" => "product_show_unlisted", "stock" => "product_in_stock", "empty" => "product_out_of_stock", _ => throw new ArgumentException("Unknown product checkbox key.", nameof(key)) };
        // && binds tighter than ||, so each key is paired only with its own mode test.
        var checkedState = key == "listed" && mode == ProductFilterMode.Listed || key == "unlisted" && mode == ProductFilterMode.Unlisted ||
            key == "stock" && stock == ProductStockFilterMode.InStock || key == "empty" && stock == ProductStockFilterMode.OutOfStock;
        return Loc.Get(label) + (checkedState ? Loc.Get("product_filter_checked") : string.Empty);
    }

    internal static IReadOnlyList<string> CheckboxKeys { get; } = Array.AsReadOnly(["listed", "unlisted", "stock", "empty"]);

    internal static bool IsKnown(string state) => state is "上架" or "下架";

    /// <summary>
    /// Only these two exact index and event pairs count as batch actions.
    /// </summary>
    internal static bool IsBatchAction(int index, string action)
        => index == 7701 && action == "item_btn3" || index == 7702 && action == "item_btn4";
}
