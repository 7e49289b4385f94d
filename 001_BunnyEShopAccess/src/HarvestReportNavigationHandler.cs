/*
 * Makes the harvest report page readable without changing its native state. Update polls every 100
 * ms and finds the page, which must be the topmost modal 7000 with background "harvest_frame", a
 * registered "harvest_return" button 7009 and list 7102. It rebuilds Rows from the shown,
 * navigable buttons under the list, sorted by index, and enters the heading once per page pointer.
 * SelectScope, IsInformation and TryGetLabel read the same static Rows, _page and _heading.
 * Harmony prefixes keep the heading out of native Focus and hand a confirm on the heading or a row
 * to ReadOnlyConfirmationHandler; Destroying and Reset drop references as controls or the whole
 * session go away.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess
{
    /// <summary>The native script writes the data sprites and owns return navigation; no state or input action is replaced.</summary>
    internal static partial class HarvestReportNavigationHandler
    {
        /// <summary>
        /// Rebuilt on every successful poll and read by SelectScope, IsInformation and TryGetLabel
        /// between polls.
        /// </summary>
        private static readonly List<ButtonControl> Rows = new();
        /// <summary>
        /// Pointers of rows already logged as unreadable, so each failing row is warned about once
        /// until it reads again.
        /// </summary>
        private static readonly HashSet<IntPtr> UnreadableRows = new();
        private static SerializableControl _page;
        private static SpriteControl _heading;
        /// <summary>
        /// Pointer of the page whose heading was last entered; unlike _page it survives the page
        /// being hidden, and only Reset clears it.
        /// </summary>
        private static IntPtr _activePage;
        private static DateTime _nextRefresh;
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// The implicit bool test rejects destroyed Unity objects, and Alpha &gt; 0 rejects fully
        /// transparent ones.
        /// </summary>
        private static bool Shown(SerializableControl control) => control is not null && control && control.Visible &&
            control.Alpha > 0 && control.gameObject.activeInHierarchy;

        /// <summary>
        /// All outputs stay null unless every check passes; navigation must be enabled and at least
        /// one modal open.
        /// </summary>
        private static bool TryGetPage(InputManager input, out SerializableControl page, out ButtonControl back,
            out SerializableControl list, out SpriteControl heading)
        {
            page = null; back = null; list = null; heading = null;
            if (!input.EnableNavigation || input._controller is null || input._navs is null || input._modals is null ||
                input._modals.Count == 0) return false;

            Controller controller = input._controller;
            SerializableControl candidate = controller.GetSprite(7000), list7102 = controller.GetSprite(7102);
            SpriteControl background = controller.GetSprite(7001)?.TryCast<SpriteControl>();
            ButtonControl action = controller.GetSprite(7009)?.TryCast<ButtonControl>();
            // Comparing with the last modal's UID requires the page to be topmost, so a dialog
            // over it makes the page not found.
            if (!Shown(candidate) || input._modals[^1] != candidate.UID || background?._file != "harvest_frame" ||
                !Shown(background) || !TitlePageNavigationHandler.BelongsTo(background, candidate) ||
                !input.IsValidNav(background) || action?.OnClick?.AsString() != "harvest_return" || !Shown(action) ||
                !input.IsValidNav(action) || !input.IsRegistered(action) ||
                !TitlePageNavigationHandler.BelongsTo(action, candidate) || !Shown(list7102) ||
                !TitlePageNavigationHandler.BelongsTo(list7102, candidate)) return false;
            page = candidate; back = action; list = list7102; heading = background;
            return true;
        }

        /// <summary>
        /// True only when the live page is the same object Update last recorded in _page.
        /// </summary>
        private static bool IsCurrent(InputManager input) =>
            TryGetPage(input, out SerializableControl page, out _, out _, out _) && GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);

        /// <summary>
        /// Polls the page at most every 100 ms, collects the item buttons under list 7102 in index
        /// order and enters the heading once per page.
        /// </summary>
        internal static void Update(GameAccess access, InputManager input)
        {
            if (DateTime.UtcNow < _nextRefresh) return;
            _nextRefresh = DateTime.UtcNow.Add(RefreshInterval);
            if (!TryGetPage(input, out SerializableControl page, out _, out SerializableControl list, out SpriteControl heading))
            {
                // _activePage is kept, so a page that was only covered is not entered again.
                Rows.Clear(); _page = null; _heading = null;
                return;
            }
            _page = page; _heading = heading;
            Rows.Clear();
            foreach (SerializableControl control in input._navs)
            {
                ButtonControl row = control?.TryCast<ButtonControl>();
                // The list itself is excluded by pointer, so only controls below it become rows.
                if (Shown(row) && input.IsValidNav(row) && GameAccess.PointerOf(row) != GameAccess.PointerOf(list) &&
                    TitlePageNavigationHandler.BelongsTo(row, list)) Rows.Add(row);
            }
            // Rows follow native index order whatever the order of _navs, e.g. 7105 before 7110.
            Rows.Sort((left, right) => left.Index.CompareTo(right.Index));
            // Only the first poll of a page enters the heading; later polls just refresh Rows.
            if (GameAccess.PointerOf(page) == _activePage) return;
            _activePage = GameAccess.PointerOf(page);
            // _activePage is already set, so a failed entry is logged and announced once rather
            // than retried every poll.
            bool entered = input.EnterNav(_heading);
            DebugLogger.Log(LogCategory.Handler, "HarvestReport", $"Initial heading;root={page.UID};rows={Rows.Count};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The native harvest heading could not receive focus.");
                ScreenReader.Say(Loc.Get("harvest_focus_failed"), true);
            }
        }

        /// <summary>
        /// The heading first, then the item rows in index order, and the return button last.
        /// </summary>
        internal static void SelectScope(InputManager input, List<SerializableControl> controls)
        {
            // Leaves the native scope untouched unless the current page is the one Update
            // recorded.
            if (!TryGetPage(input, out SerializableControl page, out ButtonControl back, out _, out _) ||
                GameAccess.PointerOf(page) != GameAccess.PointerOf(_page)) return;
            controls.Clear();
            controls.Add(_heading);
            // Rows destroyed or no longer navigable since the last poll are skipped; the heading
            // and back button are always added.
            foreach (ButtonControl row in Rows) if (row && input.IsValidNav(row)) controls.Add(row);
            controls.Add(back);
        }

        internal static bool IsHeading(SerializableControl control) =>
            control is not null && _heading is not null && GameAccess.PointerOf(control) == GameAccess.PointerOf(_heading);

        /// <summary>
        /// A null control gives IntPtr.Zero and is rejected before the list is scanned.
        /// </summary>
        internal static bool IsInformation(SerializableControl control)
        {
            IntPtr pointer = GameAccess.PointerOf(control);
            if (pointer == IntPtr.Zero) return false;
            if (IsHeading(control)) return true;
            // The trailing bool test rejects a row that was destroyed after the poll.
            foreach (ButtonControl row in Rows) if (GameAccess.PointerOf(row) == pointer && row) return true;
            return false;
        }

        internal static bool CanConfirm(InputManager input) => IsCurrent(input) && IsInformation(input._focus);

        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            // The page is checked through the control's own controller, so a stale row from a
            // closed page gets no label.
            if (!IsInformation(control) || control._controller is not { } controller || !IsCurrent(controller.GetInput())) return false;
            if (IsHeading(control)) { label = Loc.Get("harvest_heading"); return true; }

            // The item's name and quantity are detached sprites 10002 and 10003 inside group
            // 10001.
            SerializableControl itemGroup = control.GetDetachedByIndex(10001);
            TextSpriteControl name = itemGroup?.GetDetachedByIndex(10002)?.TryCast<TextSpriteControl>();
            TextSpriteControl quantity = itemGroup?.GetDetachedByIndex(10003)?.TryCast<TextSpriteControl>();
            string itemName = Shown(name) ? TextSanitizer.Clean(name._text) : string.Empty;
            string itemQuantity = Shown(quantity) ? TextSanitizer.Clean(quantity._text) : string.Empty;
            IntPtr pointer = GameAccess.PointerOf(control);
            // A row missing either part still returns true with a failure label, so it is never
            // read as a bare button; HashSet.Add is false for a pointer already present, so the
            // warning is logged once.
            if (itemName.Length == 0 || itemQuantity.Length == 0)
            {
                if (UnreadableRows.Add(pointer))
                    DebugLogger.Warning($"Unreadable native harvest item: index={control.Index}.");
                label = Loc.Get("harvest_read_failed");
                return true;
            }

            // Removed once readable again, so a later failure on the same row is warned about
            // anew.
            UnreadableRows.Remove(pointer);
            label = Loc.Get("harvest_row", itemName, itemQuantity);
            return true;
        }

        /// <summary>
        /// Focus leaves a destroyed heading or row, which is then forgotten.
        /// </summary>
        internal static void Destroying(SerializableControl control)
        {
            if (!IsInformation(control)) return;
            InputManager input = control._controller?.GetInput();
            // Focus is cancelled first, so the input manager is not left focused on a destroyed
            // control.
            if (input is not null && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(control)) input.CancelNav();
            if (IsHeading(control)) _heading = null;
            Rows.RemoveAll(row => GameAccess.PointerOf(row) == GameAccess.PointerOf(control));
        }

        /// <summary>
        /// _nextRefresh goes back to MinValue, so the next Update polls at once.
        /// </summary>
        internal static void Reset()
        {
            Rows.Clear(); UnreadableRows.Clear(); _page = null; _heading = null; _activePage = IntPtr.Zero;
            _nextRefresh = DateTime.MinValue;
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class HarvestReportHeadingFocusPatch
    {
        /// <summary>
        /// Returning false skips native Focus for the heading only; every other control runs the
        /// original method.
        /// </summary>
        [HarmonyPrefix] static bool Prefix(SerializableControl sc) => !HarvestReportNavigationHandler.IsHeading(sc);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class HarvestReportConfirmPatch
    {
        [HarmonyPrefix]
        static bool Prefix(InputManager __instance)
        {
            // Native UpdateNavigation runs unless the current page has a heading or row focused
            // and confirm, not cancel, is pressed; in that case Consume's result decides.
            if (!HarvestReportNavigationHandler.CanConfirm(__instance) || __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
                return true;
            return ReadOnlyConfirmationHandler.Consume(__instance, "HarvestReport");
        }
    }
}
