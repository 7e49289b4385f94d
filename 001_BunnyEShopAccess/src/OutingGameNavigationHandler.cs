/*
 * Gives keyboard navigation and spoken labels to the free_ui_gacha and free_ui_fudai pages.
 * Surface needs a matching context somewhere on the executor stack, owner 2000 as the topmost
 * modal, and backdrop 2001 with image "empty" as its child. Page adds readiness checks and needs
 * cards 2011–2013 present, with 2011 a back card. Native focus stays on the backdrop as one
 * anchor, while _row walks a virtual list from Rows via Move and Boundary. TryGetLabel speaks the
 * current row, HandleConfirm clicks its card, and Destroying resets the shared static state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static class OutingGameNavigationHandler
    {
        /// <summary>
        /// The frame for which focus was last entered; Update restarts at row 0 only when a
        /// different frame appears.
        /// </summary>
        private static SerializableControl _page;
        /// <summary>
        /// Index into the list built by Rows, where 0 is the frame itself; it is not re-clamped
        /// when that list shrinks, so readers check bounds.
        /// </summary>
        private static int _row;
        internal static long FocusRevision { get; private set; }

        internal static void Reset()
        {
            _page = null;
            _row = 0;
            FocusRevision = 0;
        }

        private static bool Same(SerializableControl a, SerializableControl b) =>
            a is not null && b is not null && GameAccess.PointerOf(a) == GameAccess.PointerOf(b);

        /// <summary>
        /// Any Alpha above zero passes here; Page separately requires the frame itself to be fully
        /// opaque.
        /// </summary>
        private static bool Shown(SerializableControl row) => row is not null && row && row.Visible
            && row.Alpha > 0f && row.gameObject.activeInHierarchy;

        /// <summary>
        /// Scans the whole context stack, so Surface can see the page while a nested context runs;
        /// Page then requires that file to be on top.
        /// </summary>
        private static string Context(InputManager input)
        {
            var contexts = input._controller?._executor?._contexts?.contexts;
            if (contexts is null) return null;
            foreach (var context in contexts)
            {
                var file = context.GetFile();
                if (file == "free_ui_gacha" || file == "free_ui_fudai") return file;
            }
            return null;
        }

        private static bool Surface(InputManager input, out SpriteControl frame, out string file)
        {
            frame = null;
            file = Context(input) ?? string.Empty;
            if (file.Length == 0 || input._modals is null || input._modals.Count == 0
                || NativeExitPopupHandler.BlocksGameplay(input)) return false;
            var owner = input._controller.GetSprite(2000);
            var backdrop = input._controller.GetSprite(2001)?.TryCast<SpriteControl>();
            if (!Shown(owner) || owner.UID != input._modals[input._modals.Count - 1] || !Shown(backdrop)
                || backdrop._file != "empty" || !Same(backdrop.ParentControl, owner)) return false;
            frame = backdrop;
            return true;
        }

        /// <summary>
        /// The key comes from the card's image 10001. A disabled card with no OnClick keeps its key
        /// as is. Otherwise OnClick must be a six-element array [target, "", "jump", "", "", "1"],
        /// with target from Target(key); for example outing_draw99 needs "*draw99". Any other shape
        /// gives null.
        /// </summary>
        private static string CardKey(SerializableControl row, string file)
        {
            if (row?.TryCast<ButtonControl>() is not ButtonControl button || !button) return null;
            var key = OutingGameLabelPolicy.Key(
                (button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>())?._file, file);
            if (key is null) return null;
            if (button.Disabled && button.OnClick is null) return key;
            if (button.OnClick?.TryCast<ScriptArray>() is not ScriptArray action || action.Count != 6
                || action[0]?.AsString() != OutingGameLabelPolicy.Target(key) || action[1]?.AsString() != ""
                || action[2]?.AsString() != "jump" || action[3]?.AsString() != ""
                || action[4]?.AsString() != "" || action[5]?.AsString() != "1") return null;
            return key;
        }

        private static bool Page(InputManager input, out SpriteControl frame, out string file)
        {
            if (!Surface(input, out frame, out file) || !input.EnableNavigation || input._navs is null
                || input._controller._executor._contexts.Top()?.GetFile() != file
                || !input._controller._executor.IsStable() || input._controller._waiter?._waiting is not null
                || input._controller._popupMgr?.IsShowing() == true || frame.Alpha < 1f
                || !input.IsValidNav(frame)) return false;
            // Rows 2011–2013 must be shown direct children of the frame, and 2011 must be the back
            // card.
            foreach (var index in new[] { 2011, 2012, 2013 })
            {
                var row = input._controller.GetSprite(index);
                if (!Shown(row) || !Same(row.ParentControl, frame)) return false;
            }
            return CardKey(input._controller.GetSprite(2011), file) == "event_back";
        }

        internal static bool IsPending(InputManager input) =>
            Surface(input, out var frame, out var file) && !Page(input, out _, out _);

        /// <summary>
        /// Order: the frame, then text rows 2012, 2013 and 2304 that belong to the frame and have
        /// inner text, then valid cards 2002, 2003, 2004 and 2011. Missing entries shift later
        /// indices: without 2304 the list is frame, 2012, 2013, 2002, 2003, 2004, 2011, so End
        /// selects 6.
        /// </summary>
        private static List<SerializableControl> Rows(InputManager input, SpriteControl frame, string file)
        {
            var rows = new List<SerializableControl> { frame };
            foreach (var index in new[] { 2012, 2013, 2304 })
                if (input._controller.GetSprite(index)?.TryCast<TextSpriteExControl>() is TextSpriteExControl text
                    && Shown(text) && TitlePageNavigationHandler.BelongsTo(text, frame)
                    && text._innertxt is not null && text._innertxt && text._innertxt.Count > 0)
                    rows.Add(text);
            foreach (var index in new[] { 2002, 2003, 2004, 2011 })
            { var row = input._controller.GetSprite(index); if (Shown(row) && Same(row.ParentControl, frame)
                && CardKey(row, file) is not null) rows.Add(row); }
            return rows;
        }

        internal static bool IsAnchor(SerializableControl row) => _page is not null && _page
            && Same(row, _page);

        internal static void Update(InputManager input)
        {
            // Runs its reset only once per frame instance.
            if (!Page(input, out var frame, out var file) || Same(frame, _page)) return;
            _page = frame;
            _row = 0;
            Select(input, 0);
        }

        /// <summary>
        /// Leaves the frame as the only native nav row; moving between rows is done by Move and
        /// Boundary.
        /// </summary>
        internal static void SelectScope(InputManager input, List<SerializableControl> rows)
        {
            if (!Page(input, out var frame, out _)) return;
            rows.Clear();
            rows.Add(frame);
        }

        /// <summary>
        /// Clamps into the list, so offset -1 from row 0 stays at 0. An unchanged row with the
        /// anchor already focused returns early, with no revision bump and no re-entry.
        /// </summary>
        private static void Select(InputManager input, int row)
        {
            if (!Page(input, out var frame, out var file)) return;
            var rows = Rows(input, frame, file);
            var next = Math.Clamp(row, 0, rows.Count - 1);
            if (next == _row && IsAnchor(input._focus)) return;
            _row = next;
            FocusRevision++;
            var entered = input.EnterNav(frame);
            DebugLogger.Log(LogCategory.Handler, "OutingGame", $"row={_row};source={rows[_row].Index};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The native outing page could not receive accessible focus.");
                ScreenReader.Say(Loc.Get("outing_game_failed"), true);
            }
        }

        /// <summary>
        /// Returns false, changing nothing, unless the page is ready and the anchor holds focus.
        /// </summary>
        internal static bool Move(InputManager input, int offset)
        {
            if (!Page(input, out var frame, out var file) || !IsAnchor(input._focus)) return false;
            Select(input, _row + offset);
            return true;
        }

        internal static bool Boundary(InputManager input, bool home)
        {
            if (!Page(input, out var frame, out var file)) return false;
            Select(input, home ? 0 : Rows(input, frame, file).Count - 1);
            return true;
        }

        /// <summary>
        /// The frame row gives the page name for the file. Text rows use SystemTipSubtitleHandler
        /// text: 2012 as cash, 2013 as capacity, any other as dialogue. Cards give their key's
        /// label, wrapped as unavailable when disabled, and an out-of-range _row gives the failure
        /// message.
        /// </summary>
        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            if (!IsAnchor(control) || control._controller is null
                || !Page(control._controller.GetInput(), out var frame, out var file)) return false;
            var rows = Rows(control._controller.GetInput(), frame, file);
            if (_row >= rows.Count) { label = Loc.Get("outing_game_failed"); return true; }
            var row = rows[_row];
            if (Same(row, frame))
                label = Loc.Get(file == "free_ui_gacha" ? "outing_gameshop" : "outing_hotel");
            else if (row.TryCast<TextSpriteControl>() is TextSpriteControl text)
                label = Loc.Get(row.Index switch { 2012 => "talent_cash", 2013 => "outing_capacity",
                    _ => "talent_dialogue" }, SystemTipSubtitleHandler.Read(text));
            else if (CardKey(row, file) is string key)
            {
                label = Loc.Get(key);
                if (row.Disabled) label = Loc.Get("outing_action_unavailable", label);
            }
            return label.Length > 0;
        }

        /// <summary>
        /// Acts only for a confirm press without cancel, on the anchor of a ready page. The frame,
        /// text rows and disabled, frozen or invalid cards are consumed as read-only; otherwise the
        /// card gets a native click. Returns true whenever it took the key.
        /// </summary>
        internal static bool HandleConfirm(InputManager input)
        {
            if (!IsAnchor(input._focus) || !Page(input, out var frame, out var file)
                || input.CancelKeyPressed() || !input.ConfirmKeyPressed()) return false;
            var rows = Rows(input, frame, file);
            var row = _row < rows.Count ? rows[_row].TryCast<ButtonControl>() : null;
            if (row is null || row.Disabled || row.IsFreezed || !input.IsValidNav(row))
            { ReadOnlyConfirmationHandler.Consume(input, "OutingGame"); return true; }
            row.SendClick();
            DebugLogger.Log(LogCategory.Handler, "OutingGame", $"Submitted native card;index={row.Index}");
            return true;
        }

        /// <summary>
        /// Only the anchor matters: focus is cancelled if it sits there, then Reset clears page,
        /// row and revision.
        /// </summary>
        internal static void Destroying(SerializableControl row)
        {
            if (!IsAnchor(row)) return;
            var input = row._controller?.GetInput();
            if (input is not null && IsAnchor(input._focus)) input.CancelNav();
            Reset();
        }
    }

    /// <summary>
    /// Returning false skips the native Focus call whenever its target is the anchor.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class OutingGameFocusPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc) => !OutingGameNavigationHandler.IsAnchor(sc);
    }
}
