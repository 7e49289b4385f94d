/*
 * Presents the native market chart page as two levels: a list of category buttons, and a details
 * mode in which the chart body reads the chart title and then each visible data point. A per-frame
 * update follows the page, finds the chart prefab and, when a focused category is not yet on the
 * chart, clicks it natively and waits until the chart titles that category. Key handlers move
 * focus between categories, the body's title, its points and the back button, and the label
 * builder speaks whichever of these is focused. All state is static and is cleared whenever the
 * page changes or disappears.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Il2Cpp;
using Il2CppChartUtil;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>
/// Exposes each native market-chart category as an action and each visible data point as a value.
/// </summary>
internal static partial class MarketChartNavigationHandler
{
    /// <summary>
    /// The page being followed; a page with a different native pointer resets all state.
    /// </summary>
    private static SerializableControl _page;
    /// <summary>
    /// The body prefab and its chart view are found together and kept until the body is no longer
    /// shown or the view is destroyed.
    /// </summary>
    private static PrefabControl _body;
    private static MarketChartPrefab _view;
    /// <summary>
    /// _category is the last focused category, _appliedCategory the one the chart is known to show,
    /// and _pendingCategory one whose click was sent but not yet seen on the chart.
    /// </summary>
    private static ButtonControl _category, _appliedCategory, _pendingCategory;
    /// <summary>
    /// The body at the time of the click, so a prefab rebuilt by the click can be told from the old
    /// one.
    /// </summary>
    private static PrefabControl _beforeChange;
    /// <summary>
    /// -1 means the chart title; 0 and up index the list from Points, not the raw chart data.
    /// </summary>
    private static int _point = -1;
    private static bool _details;

    /// <summary>
    /// Grows on every reset, every details opening, every point change and every applied category,
    /// and never decreases.
    /// </summary>
    internal static long FocusRevision { get; private set; }

    internal static void Reset()
    {
        _page = null;
        _body = null;
        _view = null;
        _category = null;
        _appliedCategory = null;
        _pendingCategory = null;
        _beforeChange = null;
        _details = false;
        _point = -1;
        FocusRevision++;
    }

    /// <summary>
    /// Full opacity is required, so controls that are still fading in or out do not count as shown.
    /// </summary>
    private static bool Shown(SerializableControl row)
        => row != null && row && row.Visible && row.Alpha >= 1f
            && row.gameObject.activeInHierarchy;

    internal static bool IsCategory(SerializableControl row)
    {
        // A category is a button in indices 7301 to 7316 under parent 7102, with a content sprite
        // using that file name and an OnClick script array of exactly seven entries starting with
        // "*choose" and holding "callback" third.
        if (row?.TryCast<ButtonControl>() is not { } button || !button
            || button.Index is < 7301 or > 7316
            || button.ParentControl?.Index != 7102
            || button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file
                != "dlc_market_chat_typebtn_a"
            || button.OnClick?.TryCast<ScriptArray>() is not { } callback
            || callback.Count != 7 || callback[0]?.AsString() != "*choose")
            return false;
        return callback[2]?.AsString() == "callback";
    }

    private static string CategoryName(SerializableControl row) =>
        TextSanitizer.Clean(row.GetDetachedByIndex(10001)?.GetDetachedByIndex(10004)?.TryCast<TextSpriteControl>()?._text);

    /// <summary>
    /// The fixed index range is scanned upward, so rows are in index order and rows[0] is the
    /// lowest shown category.
    /// </summary>
    private static List<ButtonControl> Categories(InputManager input)
    {
        var rows = new List<ButtonControl>();
        for (int i = 7301; i <= 7316; i++)
            if (input._controller.GetSprite(i)?.TryCast<ButtonControl>() is { } row
                && Shown(row) && IsCategory(row) && input.IsValidNav(row))
                rows.Add(row);
        return rows;
    }

    private static ChartData Data => _view != null && _view && _view.gameObject.activeInHierarchy
        ? _view.GetComponentInChildren<ChartData>() : null;

    /// <summary>
    /// Returns indices into data.categories of the shown points, and an empty list unless there is
    /// exactly one shown series with one value per category. Example: five categories with the
    /// third point hidden give [0, 1, 3, 4].
    /// </summary>
    private static List<int> Points()
    {
        var points = new List<int>();
        ChartData data = Data;
        if (data?.series == null || data.categories == null || data.series.Count != 1
            || !data.series[0].show || data.series[0].data == null
            || data.series[0].data.Count != data.categories.Count)
            return points;
        for (int i = 0; i < data.categories.Count; i++)
            if (data.series[0].data[i].show)
                points.Add(i);
        return points;
    }

    /// <summary>
    /// The title must start with the category name followed by a space, so a category named "Fish"
    /// matches the title "Fish prices" but not "Fishing prices".
    /// </summary>
    private static bool Ready => _category != null && _category && _body != null && _body && _view != null
        && _view && Points().Count > 0 && TextSanitizer.Clean(_view._title?.Text)
            .StartsWith(CategoryName(_category) + " ", StringComparison.Ordinal);

    /// <summary>
    /// Replaces the native scope: only the body in details mode, otherwise the category buttons,
    /// and the back button 7009 is always added last.
    /// </summary>
    internal static void SelectScope(InputManager input, List<SerializableControl> rows)
    {
        if (!TryGetPage(input, out _)) return;
        rows.Clear();
        if (_details && Shown(_body) && input.IsValidNav(_body))
            rows.Add(_body);
        else
            foreach (var row in Categories(input))
                rows.Add(row);
        rows.Add(input._controller.GetSprite(7009));
    }

    internal static void HandleHorizontal(InputManager input)
    {
        if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() || !TryGetPage(input, out _)) return;
        // Right opens details only from a category; Left returns from details to the category last
        // focused.
        if (Input.GetKeyDown(KeyCode.RightArrow) && !_details && IsCategory(input._focus))
            OpenDetails(input);
        else if (Input.GetKeyDown(KeyCode.LeftArrow) && _details && _category != null && _category)
        {
            _details = false;
            Select(input, _category);
        }
    }

    private static void OpenDetails(InputManager input)
    {
        // Opening is refused until the chart shows the focused category and no click is pending,
        // so points of the previous category are never read under the new name.
        if (!Ready || _pendingCategory != null || IsPending(input, input._focus)) return;
        _details = true;
        _point = -1;
        FocusRevision++;
        Select(input, _body);
    }

    /// <summary>
    /// Positions run from -1 (the title) through count - 1 (the last point) to count (the back
    /// button); focus off the body is treated as the back button. Example: three points, focus on
    /// back (3), offset -1 gives 2, the last point; at an edge the clamp leaves the target
    /// unchanged and the key is still consumed.
    /// </summary>
    internal static bool Move(InputManager input, int offset)
    {
        if (!_details || !TryGetPage(input, out _) || !Ready) return false;
        int count = Points().Count;
        int current = IsBody(input._focus) ? _point : count;
        int target = Math.Clamp(current + offset, -1, count);
        if (target == current) return true;
        SelectPoint(input, target, count);
        return true;
    }

    /// <summary>
    /// Home goes to the title (-1) and End to the back button (count); nothing moves if focus is
    /// already there.
    /// </summary>
    internal static bool Boundary(InputManager input, bool home)
    {
        if (!_details || !TryGetPage(input, out _) || !Ready) return false;
        int count = Points().Count, target = home ? -1 : count;
        if ((IsBody(input._focus) ? _point : count) != target) SelectPoint(input, target, count);
        return true;
    }

    private static void SelectPoint(InputManager input, int point, int count)
    {
        // Reaching count selects the back button; any other target re-enters the body with a new
        // revision so the body is read again.
        if (point == count) Select(input, input._controller.GetSprite(7009));
        else
        {
            _point = point;
            FocusRevision++;
            Select(input, _body);
        }
    }

    private static void Select(InputManager input, SerializableControl row)
    {
        bool entered = input.EnterNav(row);
        DebugLogger.Log(LogCategory.Handler, "MarketChart",
            $"details={_details};point={_point};target={row.Index};entered={entered}");
        if (!entered) Fail();
    }

    /// <summary>
    /// Up to two decimals in invariant culture: 12.5 gives "12.5", 3.0 gives "3", 1.234 gives
    /// "1.23".
    /// </summary>
    private static string Number(float value) =>
        value.ToString("0.##", CultureInfo.InvariantCulture);

    internal static bool TryGetLabel(SerializableControl row, out string label)
    {
        label = string.Empty;
        if (!row || row._controller == null || !TryGetPage(row._controller.GetInput(), out _)) return false;
        if (row.Index == 7009)
            label = Loc.Get("event_back");
        else if (IsCategory(row))
        {
            var points = Points();
            // A ready category reads its name with the value of its last visible point; otherwise
            // only its name.
            label = Ready && points.Count > 0 ? Loc.Get("market_chart_category",
                CategoryName(row), Number(Data.series[0].data[points[^1]].value))
                : Loc.Get("dialog_text", CategoryName(row));
        }
        else if (IsBody(row) && _details)
        {
            var points = Points();
            // A point index past the current list, after the points changed, reads the failure
            // message instead of indexing out of range; returning true still makes it spoken.
            if (!Ready || _point >= points.Count)
            {
                label = Loc.Get("market_chart_failed");
                return true;
            }
            label = _point < 0 ? Loc.Get("dialog_text", TextSanitizer.Clean(_view._title.Text))
                : Loc.Get("market_chart_point", Data.categories[points[_point]],
                    Number(Data.series[0].data[points[_point]].value));
        }
        return label.Length > 0;
    }

    internal static bool HandleConfirm(InputManager input)
    {
        // A cancel pressed in the same frame wins over confirm; confirm on the body is consumed
        // without action, confirm on a category opens details, anything else is left to native
        // code.
        if (!TryGetPage(input, out _) || input.CancelKeyPressed() || !input.ConfirmKeyPressed()) return false;
        if (IsBody(input._focus))
        {
            ReadOnlyConfirmationHandler.Consume(input, "MarketChart");
            return true;
        }
        if (!IsCategory(input._focus)) return false;
        OpenDetails(input);
        return true;
    }

    internal static void Destroying(SerializableControl row)
    {
        if (!IsBody(row)) return;
        InputManager input = row._controller?.GetInput();
        // When the focused body is destroyed, native navigation is cancelled so focus does not
        // stay on a removed control.
        if (input != null && IsBody(input._focus)) input.CancelNav();
    }

    private static bool Same(SerializableControl left, SerializableControl right)
        => left != null && right != null && GameAccess.PointerOf(left) == GameAccess.PointerOf(right);

    /// <summary>
    /// The chart page is the shown page 7000 whose navigable back button 7009 and at least one
    /// navigable category button belong to it.
    /// </summary>
    internal static bool TryGetPage(InputManager input, out SerializableControl page)
    {
        page = null;
        if (input?._controller == null) return false;
        var candidate = input._controller.GetSprite(7000);
        var back = input._controller.GetSprite(7009);
        if (!Shown(candidate) || back == null || !input.IsValidNav(back)
            || !TitlePageNavigationHandler.BelongsTo(back, candidate)
            || !Categories(input).Exists(row => TitlePageNavigationHandler.BelongsTo(row, candidate)))
            return false;
        page = candidate;
        return true;
    }

    internal static bool IsBody(SerializableControl row) => Same(row, _body);

    /// <summary>
    /// A focused category waits until the native chart has been switched to it, so the index of
    /// the previous category is never read under its name.
    /// </summary>
    internal static bool IsPending(InputManager input, SerializableControl focus) =>
        IsCategory(focus) && TryGetPage(input, out _)
            && (_pendingCategory != null || !Same(focus, _appliedCategory));

    /// <summary>
    /// The chart titles this category and has points to read.
    /// </summary>
    private static bool Shows(ButtonControl category) => _view != null && _view && Points().Count > 0
        && TextSanitizer.Clean(_view._title?.Text).StartsWith(CategoryName(category) + " ", StringComparison.Ordinal);

    /// <summary>
    /// The body is the shown prefab on the page that holds the native MarketChartPrefab. It is
    /// searched again only once the current one is gone.
    /// </summary>
    private static void FindBody(InputManager input, SerializableControl page)
    {
        if (Shown(_body) && _view != null && _view) return;
        _body = null;
        _view = null;
        // The first matching prefab in the navigation list wins.
        foreach (var control in input._navs)
            if (control?.TryCast<PrefabControl>() is { } prefab && Shown(prefab)
                && TitlePageNavigationHandler.BelongsTo(prefab, page)
                && prefab.GetComponentInChildren<MarketChartPrefab>() is { } view && view)
            {
                _body = prefab;
                _view = view;
                return;
            }
    }

    /// <summary>
    /// Follows the page, its chart and the focused category. The native chart shows the category
    /// last clicked, so a focused category it does not show yet is clicked; the change counts as
    /// applied once the chart titles that category from a rebuilt prefab, or once the click has run.
    /// </summary>
    internal static void Update(InputManager input)
    {
        if (!TryGetPage(input, out var page))
        {
            // Leaving the page clears state once; later frames without a page do nothing.
            if (_page != null) Reset();
            return;
        }
        // A new page pointer starts from a full reset.
        bool entered = !Same(page, _page);
        if (entered)
        {
            Reset();
            _page = page;
        }
        FindBody(input, page);
        if (_pendingCategory != null)
        {
            // The old prefab still counts until the click has run, in case it is redrawn in place.
            // Once it has run, a chart that still does not show the category ends the wait, and the
            // category reads its name only.
            if (!input._controller._executor.IsStable()
                && (!Shows(_pendingCategory) || Same(_body, _beforeChange))) return;
            // The pending click counts as applied, and the revision lets the body be read again.
            _appliedCategory = _pendingCategory;
            _pendingCategory = null;
            _beforeChange = null;
            FocusRevision++;
        }
        // Focus starts on the first category when the page opens elsewhere.
        if (entered && !IsCategory(input._focus))
        {
            var rows = Categories(input);
            // Selecting the first category here feeds the checks below on this same frame.
            if (rows.Count > 0) Select(input, rows[0]);
        }
        if (!IsCategory(input._focus)) return;
        var category = input._focus.TryCast<ButtonControl>();
        _category = category;
        // Nothing to do while the chart already shows the focused category.
        if (Same(category, _appliedCategory)) return;
        // A chart that already titles the category, such as on page open, needs no click.
        if (Shows(category))
        {
            _appliedCategory = category;
            return;
        }
        // If the click cannot be sent now, nothing changes and the next frame tries again.
        if (!input._controller.IsEventSendable(category.OnClick)) return;
        _beforeChange = _body;
        bool sent = input._controller.SendEvent(category.OnClick, new ScriptDictionary());
        DebugLogger.Log(LogCategory.Handler, "MarketChart", $"category={category.Index};sent={sent}");
        // The click is then awaited by the pending branch on later frames.
        if (sent) _pendingCategory = category;
        else
        {
            // The category then reads its name only, instead of waiting for a chart that never
            // comes.
            _appliedCategory = category;
            Fail();
        }
    }

    /// <summary>
    /// Failures are both logged and spoken, interrupting current speech.
    /// </summary>
    private static void Fail()
    {
        DebugLogger.Warning("The native market chart could not provide accessible navigation.");
        ScreenReader.Say(Loc.Get("market_chart_failed"), interrupt: true);
    }
}
