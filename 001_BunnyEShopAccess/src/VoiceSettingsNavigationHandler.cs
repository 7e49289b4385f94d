/*
 * Builds a grid from the voice-settings page: one row per chara card, holding its usable detached
 * controls 10002 and 10005. Native focus is then moved over this grid. Move handles up and down,
 * HandleHorizontal reads the left and right arrow keys, and Boundary jumps to the first or last
 * row. _page and _column are shared. The column survives vertical moves and resets on a new page
 * root or on Reset. Each entry point except RemoveDuplicateReturn first checks IsCurrent.
 */
using Il2CppNVLMaker;
using UnityEngine;
using static Il2CppNVLMaker.InputManager;

namespace BunnyEShopAccess;

/// <summary>Grid navigation over the voice-settings chara rows and their columns.</summary>
internal static partial class VoiceSettingsNavigationHandler
{
    /// <summary>
    /// Native pointer of the settings root whose column is remembered; a different root restarts at
    /// column 0.
    /// </summary>
    private static nint _page;
    /// <summary>
    /// Column kept across vertical moves; Select clamps it to a shorter row's last column.
    /// </summary>
    private static int _column;

    internal static bool IsSettingsPage(InputManager input, out SerializableControl? root)
    {
        root = TitlePageNavigationHandler.GetPageRoot(input);
        // The settings page is told apart from the other title sub-pages by sprite 7021 acting as
        // btn_setting and sprite 7009 as btn_return.
        return root is not null && input._controller.GetSprite(7021)?.TryCast<ButtonControl>()?.OnClick?.AsString() == "btn_setting" &&
            input._controller.GetSprite(7009)?.TryCast<ButtonControl>()?.OnClick?.AsString() == "btn_return";
    }

    internal static bool IsCurrent(InputManager input)
    {
        if (!IsSettingsPage(input, out var root) ||
            input._modals is null || input._modals.Count == 0 || input._modals[input._modals.Count - 1] != root!.UID)
            return false;
        // Card 7301 serves as a probe: the grid counts as current only when that card is a chara
        // row under the root and is navigable.
        var sample = input._controller.GetSprite(7301);
        return sample is not null && VoiceSettingsHandler.TryGetRow(sample, out _, out _) &&
            TitlePageNavigationHandler.BelongsTo(sample, root) && input.IsValidNav(sample);
    }

    /// <summary>Hide the second settings Return button when the page's own Return is present.</summary>
    internal static void RemoveDuplicateReturn(InputManager input, List<SerializableControl> controls)
    {
        if (!IsSettingsPage(input, out var root)) return;
        // Button 7024 is removed only when the page's own 7009 Return is already in the list, so
        // the page keeps one Return.
        if (controls.Exists(control => control.Index == 7009 &&
            (control.TryCast<ButtonControl>())?.OnClick?.AsString() == "btn_return" &&
            TitlePageNavigationHandler.BelongsTo(control, root)))
            controls.RemoveAll(control => control.Index == 7024 &&
                (control.TryCast<ButtonControl>())?.OnClick?.AsString() == "btn_return" &&
                TitlePageNavigationHandler.BelongsTo(control, root));
    }

    internal static bool Move(InputManager input, int offset)
    {
        if (!IsCurrent(input)) return false;
        // With a modifier held, the move is reported as taken without moving.
        if (MenuBoundaryNavigationHandler.HasModifier()) return true;
        var rows = ReadRows(input, out var row);
        // Example with 4 rows: from outside the grid (row -1), Down targets row 0 and Up targets
        // row 3. From row 3, Down clamps to 3, and nothing is entered.
        var target = VoiceSettingsGridPolicy.Vertical(row, offset, rows.Count);
        if (target >= 0 && target != row) Select(input, rows[target], _column);
        return true;
    }

    internal static void HandleHorizontal(InputManager input)
    {
        if (!input.EnableNavigation || !Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() ||
            !IsCurrent(input)) return;
        var left = Input.GetKeyDown(KeyCode.LeftArrow);
        var right = Input.GetKeyDown(KeyCode.RightArrow);
        // Pressing both arrows or neither, or holding Up or Down, does nothing on this frame.
        if (left == right || Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow)) return;
        var rows = ReadRows(input, out var row);
        if (row < 0) return;
        // The move is bounded by the focused row's own column count. At an edge the same column
        // comes back, and the early return skips Select.
        var column = VoiceSettingsGridPolicy.Horizontal(_column, left ? -1 : 1, rows[row].Count);
        if (column == _column) return;
        _column = column;
        Select(input, rows[row], _column);
    }

    internal static bool Boundary(InputManager input, bool home)
    {
        if (!IsCurrent(input)) return false;
        var rows = ReadRows(input, out _);
        if (rows.Count == 0) return true;
        // Home resets to the first column, while End keeps the current one, which Select clamps to
        // the last row's width.
        if (home) _column = 0;
        Select(input, rows[home ? 0 : rows.Count - 1], _column);
        return true;
    }

    /// <summary>
    /// One row per navigable chara card under the settings root, in card Index order, each with
    /// its preview button and then its voice switch. row is the row holding the focus (the card or
    /// one of its columns), or -1. A new settings page starts again at the first column.
    /// </summary>
    private static List<List<SerializableControl>> ReadRows(InputManager input, out int row)
    {
        row = -1;
        var rows = new List<List<SerializableControl>>();
        if (!IsSettingsPage(input, out var root)) return rows;
        if (GameAccess.PointerOf(root) != _page)
        {
            _page = GameAccess.PointerOf(root);
            _column = 0;
        }
        var cards = new List<ButtonControl>();
        // Cards come from the current navigation list and are sorted by Index, so row order
        // follows card Index rather than list order.
        foreach (var control in input._navs)
            if (VoiceSettingsHandler.TryGetRow(control, out var card, out _) && card &&
                TitlePageNavigationHandler.BelongsTo(card, root) && input.IsValidNav(card))
                cards.Add(card);
        cards.Sort((left, right) => left.Index.CompareTo(right.Index));
        var focus = GameAccess.PointerOf(input._focus);
        foreach (var card in cards)
        {
            var columns = new List<SerializableControl>();
            foreach (var detachedIndex in new[] { 10002, 10005 })
            {
                var action = card.GetDetachedByIndex(detachedIndex);
                if (action is not null && VoiceSettingsHandler.TryGetAction(action, out var owner, out _, out _) &&
                    GameAccess.PointerOf(owner) == GameAccess.PointerOf(card) && input.IsValidNav(action))
                    columns.Add(action);
            }
            // A card without a usable column offers nothing to select.
            if (columns.Count == 0) continue;
            // row records the row whose card or any of its columns holds focus; with no focus, row
            // stays -1.
            if (focus != IntPtr.Zero && (focus == GameAccess.PointerOf(card) ||
                columns.Exists(column => GameAccess.PointerOf(column) == focus)))
                row = rows.Count;
            rows.Add(columns);
        }
        return rows;
    }

    private static void Select(InputManager input, List<SerializableControl> row, int column)
    {
        // For example, column 1 on a row with a single column selects that row's only control.
        var target = row[Math.Min(column, row.Count - 1)];
        // If the target already has focus, nothing is entered or logged.
        if (GameAccess.PointerOf(target) == GameAccess.PointerOf(input._focus)) return;
        var entered = input.EnterNav(target);
        DebugLogger.Log(LogCategory.Handler, "VoiceGrid",
            $"card={target.ParentControl?.ParentControl?.Index};column={column};uid={target.UID};entered={entered}");
        // A failed entry is logged and also spoken, so the player learns that focus did not move.
        if (!entered)
        {
            DebugLogger.Warning("Native voice settings focus could not be entered.");
            ScreenReader.Say(Loc.Get("voice_navigation_failed"));
        }
    }

    internal static void Reset()
    {
        _page = IntPtr.Zero;
        _column = 0;
    }
}
