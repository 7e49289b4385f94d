/*
 * Turns the market's category trend buttons and their "all" parent into filter actions over the
 * unchanged native product rows. Preparing binds the handler to the current market page and finds
 * the "all" anchor and the row shown when nothing matches; without both, no filtering happens.
 * Scope editing drops products of other categories and the filter controls, confirm toggles the
 * category and focuses the first result, and labels voice the anchor, each trend button and the
 * empty row. The chosen category is a static string, null meaning all, cleared whenever the page
 * changes.
 */
using System;
using System.Collections.Generic;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>Turns market categories into actions that filter the same native product controls.</summary>
internal static class MarketFilterHandler
{
    /// <summary>
    /// _empty is the native row shown when no product passes the filter.
    /// </summary>
    private static SerializableControl _page, _all, _empty;
    private static string _category;

    private static bool Same(SerializableControl a, SerializableControl b) =>
        a != null && b != null && GameAccess.PointerOf(a) == GameAccess.PointerOf(b);

    /// <summary>
    /// A page change resets the chosen category; the anchor must be navigable, on the page and
    /// under 7001, and the empty row navigable, or this returns false.
    /// </summary>
    private static bool Prepare(InputManager input)
    {
        if (!MarketNavigationHandler.TryGetPage(input, out SerializableControl page)) return false;
        if (!Same(page, _page))
        {
            Reset();
            _page = page;
        }
        SerializableControl all = input._controller.GetSprite(7800);
        if (all == null || !all || !input.IsValidNav(all)
            || !TitlePageNavigationHandler.BelongsTo(all, page) || all.ParentControl?.Index != 7001)
            return false;
        _all = all;
        SerializableControl empty = input._controller.GetSprite(7500);
        if (empty == null || !empty || !input.IsValidNav(empty)) return false;
        _empty = empty;
        return true;
    }

    internal static bool IsAnchor(SerializableControl control) => Same(control, _all);
    internal static bool IsEmptyAnchor(SerializableControl control) => Same(control, _empty);

    /// <summary>
    /// The empty row reads as empty only while no navigable product matches the chosen category.
    /// </summary>
    private static bool IsEmptyRow(SerializableControl control) => control != null && control
            && control._controller != null && Prepare(control._controller.GetInput()) && IsEmptyAnchor(control)
            && !HasProducts(control._controller.GetInput(), _category);

    internal static bool TryReadTrend(SerializableControl control, out string category,
        out string arrow)
    {
        category = arrow = string.Empty;
        // Trend buttons are buttons whose parent is 7800, on the market page and navigable, with
        // both name and arrow text non-empty.
        if (control == null || !control || control._controller == null
            || control.TryCast<ButtonControl>() == null || control.ParentControl?.Index != 7800)
            return false;
        InputManager input = control._controller.GetInput();
        if (!MarketNavigationHandler.TryGetPage(input, out SerializableControl page)
            || !input.IsValidNav(control)
            || !TitlePageNavigationHandler.BelongsTo(control, page))
            return false;
        SerializableControl content = control.GetDetachedByIndex(10001);
        TextSpriteControl nameText = content?.GetDetachedByIndex(10003)?.TryCast<TextSpriteControl>();
        TextSpriteControl arrowText = content?.GetDetachedByIndex(10004)?.TryCast<TextSpriteControl>();
        if (nameText == null || !nameText || arrowText == null || !arrowText)
            return false;
        category = TextSanitizer.Clean(nameText._text);
        arrow = TextSanitizer.Clean(arrowText._text);
        return category.Length > 0 && arrow.Length > 0;
    }

    internal static bool IsAction(SerializableControl control)
    {
        if (control == null || !control || control._controller == null
            || !Prepare(control._controller.GetInput())) return false;
        return IsAnchor(control) || TryReadTrend(control, out _, out _);
    }

    internal static bool TryGetLabel(SerializableControl control, out string label)
    {
        label = string.Empty;
        if (IsEmptyRow(control))
        {
            // The empty message differs between no filter and a chosen category.
            label = Loc.Get(_category == null ? "market_no_products"
                : "market_no_category_products");
            return true;
        }
        if (!IsAction(control)) return false;
        if (IsAnchor(control))
        {
            label = Loc.Get("market_filter_all");
            return true;
        }
        if (!TryReadTrend(control, out string category, out string arrow)) return false;
        label = Loc.Get("dialog_text", category + ProductRowFormatter.FormatTrend(arrow));
        // A chosen category with products reads as selected, a chosen one without products as
        // empty, and any other category plainly.
        label = _category == category && HasProducts(control._controller.GetInput(), category)
            ? Loc.Get("market_filter_selected", label)
            : _category == category ? Loc.Get("market_filter_empty", label) : label;
        return true;
    }

    /// <summary>
    /// The first trend button whose name equals the product's category supplies its arrow; none
    /// found reads as no trend.
    /// </summary>
    internal static string ReadProductTrend(SerializableControl row)
    {
        if (!MarketNavigationHandler.TryReadCategory(row, out string category))
            return Loc.Get("market_read_failed");
        var input = row._controller.GetInput();
        if (input._navs != null)
            foreach (var control in input._navs)
                if (TryReadTrend(control, out string name, out string arrow) && name == category)
                    return ProductRowFormatter.FormatTrend(arrow);
        return Loc.Get("market_trend_none");
    }

    internal static string DescribeCategory(InputManager input, string category)
    {
        foreach (var control in input._navs)
            if (TryReadTrend(control, out string name, out string arrow) && name == category)
                return Loc.Get("dialog_text", category + ProductRowFormatter.FormatTrend(arrow));
        // Without a matching trend button, only the category name is read.
        return Loc.Get("dialog_text", category);
    }

    internal static void SetCategory(string category)
    {
        _category = category;
        DebugLogger.Log(LogCategory.Handler, "MarketFilter",
            "category=" + (category ?? "all"));
    }

    /// <summary>
    /// Products of other categories go first, then the anchor, empty row and trend buttons, and the
    /// empty row comes back only if no product remains. Example: category "A" with rows [all, A
    /// trend, product A, product B] leaves [product A].
    /// </summary>
    internal static void Apply(InputManager input, List<SerializableControl> controls)
    {
        if (!Prepare(input)) return;
        if (_category != null)
            controls.RemoveAll(row => MarketNavigationHandler.IsProduct(row)
                && MarketNavigationHandler.TryReadCategory(row, out string category)
                && category != _category);
        controls.RemoveAll(control => IsAnchor(control) || IsEmptyAnchor(control)
            || TryReadTrend(control, out _, out _));
        if (!controls.Exists(MarketNavigationHandler.IsProduct)) controls.Add(_empty);
    }

    /// <summary>
    /// A null category matches any product, and a product whose category cannot be read counts as a
    /// match.
    /// </summary>
    private static bool HasProducts(InputManager input, string category)
    {
        if (input._navs == null) return false;
        foreach (var row in input._navs)
            if (MarketNavigationHandler.IsProduct(row) && input.IsValidNav(row)
                && (category == null || !MarketNavigationHandler.TryReadCategory(row, out string name)
                || name == category))
                return true;
        return false;
    }

    internal static bool HandleConfirm(InputManager input)
    {
        if (!input.EnableNavigation || !input.ConfirmKeyPressed() || input.CancelKeyPressed())
            return false;
        // Confirm on the empty row is consumed without action.
        if (IsEmptyRow(input._focus)) return true;
        if (!IsAction(input._focus)) return false;
        // A confirm that is not a Return or keypad Enter key-down on a focused window is consumed
        // without changing the filter.
        if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()
            || (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter)))
            return true;
        if (IsAnchor(input._focus)) _category = null;
        else if (TryReadTrend(input._focus, out string category, out _))
            _category = _category == category ? null : category;
        DebugLogger.Log(LogCategory.Handler, "MarketFilter",
            $"category={_category ?? "all"};focus={input.GetNav()}");
        FocusFirstResult(input);
        return true;
    }

    private static void FocusFirstResult(InputManager input)
    {
        var rows = input.GetTopControls();
        try
        {
            // Only a product or the empty row in first place is focused; the pooled list is
            // released on every path.
            if (rows != null && rows.Count > 0 && (MarketNavigationHandler.IsProduct(rows[0])
                || IsEmptyAnchor(rows[0])) && input.EnterNav(rows[0]))
            {
                DebugLogger.Log(LogCategory.Handler, "MarketFilter",
                    $"result={rows[0].Index}");
                return;
            }
        }
        finally
        {
            if (rows != null) ListPool<SerializableControl>.Release(rows);
        }
        DebugLogger.Warning("The first accessible market filter result could not be focused.");
        ScreenReader.Say(Loc.Get("market_read_failed"), interrupt: true);
    }

    /// <summary>
    /// Clears the page binding and the filter, so the next Prepare starts with all categories.
    /// </summary>
    internal static void Reset()
    {
        _page = null;
        _all = null;
        _empty = null;
        _category = null;
    }
}
