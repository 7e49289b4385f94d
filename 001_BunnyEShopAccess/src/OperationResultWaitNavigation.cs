/*
 * Holds the game's timed wait on an operation result page until the player confirms. When RunCmd
 * creates a WaitTimeRequest while the page is up, ObserveWait stores it and clears its click flag.
 * IsCurrent then gates the UpdateNavigation prefix, which swallows navigation and calls Confirm
 * when the confirm key is pressed. Update queues a continue hint once, or speaks the result text
 * on review keys, and logs when a popup covers the page. Confirm and Reset set the click flag back
 * when the handler lets go of the wait.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using System;
using UnityEngine;

namespace BunnyEShopAccess
{
    internal static partial class OperationResultWaitHandler
    {
        /// <summary>
        /// Sprite 2300 of the page the wait was held for. If it is destroyed, Update calls Reset.
        /// </summary>
        private static SerializableControl _root;
        private static WaitTimeRequest _waiting;
        /// <summary>
        /// Set after a successful Confirm, so IsHeld and IsCurrent stop reporting the old wait.
        /// </summary>
        private static bool _confirmed;
        /// <summary>
        /// Makes sure the continue hint is queued only once for each held wait.
        /// </summary>
        private static bool _hintSpoken;
        /// <summary>
        /// The popup state last logged, so that only changes are logged.
        /// </summary>
        private static bool _popupSuspended;

        internal static void Reset()
        {
            // Restores the click flag first, so that a held wait can finish once it is no longer
            // tracked.
            if (_waiting != null) _waiting.onclick = true;
            _root = null; _waiting = null; _confirmed = false;
            _hintSpoken = false; _popupSuspended = false;
        }

        /// <summary>
        /// Passing requireForeground as false lets ObserveWait and the popup tracking see the page
        /// while a native popup covers it.
        /// </summary>
        private static bool TryGetPage(InputManager input, out SerializableControl root, bool requireForeground = true)
        {
            root = input._controller.GetSprite(2300);
            SpriteControl frame = input._controller.GetSprite(2301)?.TryCast<SpriteControl>();
            // The page counts only when root 2300 and frame 2301 are live, the root's parent at
            // Index 2000 is the topmost modal, and texts 2200 and 2201 are non-empty.
            if (root != null && root && root.Visible && root.gameObject.activeInHierarchy
                && frame != null && frame && frame._file == "edu_animate_frame"
                && TitlePageNavigationHandler.BelongsTo(frame, root)
                && input._modals != null && input._modals.Count > 0
                && root.ParentControl?.Index == 2000
                && input._modals[input._modals.Count - 1] == root.ParentControl.UID
                && (!requireForeground || input._controller._popupMgr?.IsShowing() != true)
                && GameplayResultHandler.ReadText(input._controller, 2200, root).Length > 0
                && GameplayResultHandler.ReadText(input._controller, 2201, root).Length > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// A timed wait created while the result page is up is held by clearing its click flag,
        /// until Confirm releases it.
        /// </summary>
        internal static void ObserveWait(WaitManager waiter, Controller controller, string cmd)
        {
            WaitTimeRequest request = waiter._waiting?.TryCast<WaitTimeRequest>();
            InputManager input = controller.GetInput();
            // A wait that is already held is skipped, so a repeated sighting does not reset the
            // hint or the confirmation.
            if (request == null || GameAccess.PointerOf(request) == GameAccess.PointerOf(_waiting)
                || input == null || !TryGetPage(input, out SerializableControl root, requireForeground: false))
                return;
            // Clearing onclick is what holds the wait; the confirmed and hint flags start fresh
            // for each newly held wait.
            _root = root; _waiting = request; request.onclick = false;
            _confirmed = false; _hintSpoken = false;
            DebugLogger.Log(LogCategory.Handler, "OperationResult", $"Holding native wait; cmd={cmd}.");
        }

        internal static bool IsHeld(WaitTimeRequest request)
        {
            // Also false once the root has been destroyed, through Unity's null check.
            return !_confirmed && _waiting != null && _root != null && _root
                && GameAccess.PointerOf(request) == GameAccess.PointerOf(_waiting);
        }

        internal static bool IsCurrent(InputManager input)
        {
            // Needs the waiter to still be on the held request and the same root to be in front. A
            // popup on top makes this false.
            return !_confirmed && _waiting != null
                && GameAccess.PointerOf(input._controller._waiter?._waiting) == GameAccess.PointerOf(_waiting)
                && TryGetPage(input, out SerializableControl page) && GameAccess.PointerOf(page) == GameAccess.PointerOf(_root);
        }

        internal static void Update(InputManager input, bool handleReviewKeys = false)
        {
            // A destroyed root releases the wait through Reset.
            if (_root != null && !_root)
            {
                Reset();
                return;
            }
            // This is only logged when it changes. The actual suspension comes from IsCurrent
            // failing while the popup shows.
            bool popupActive = !_confirmed && _waiting != null && TryGetPage(input, out _, requireForeground: false)
                && input._controller._popupMgr?.IsShowing() == true;
            if (popupActive != _popupSuspended)
            {
                _popupSuspended = popupActive;
                DebugLogger.Log(LogCategory.Handler, "OperationResult", popupActive
                    ? "Result input suspended by native popup."
                    : "Result input resumed after native popup.");
            }
            if (!IsCurrent(input)) return;
            // In review mode, Up, Down, Home or End rereads texts 2200 and 2201, plus 2202 when
            // present, and no hint is queued.
            if (handleReviewKeys)
            {
                if (Application.isFocused && !MenuBoundaryNavigationHandler.HasModifier()
                    && (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.DownArrow)
                        || Input.GetKeyDown(KeyCode.Home) || Input.GetKeyDown(KeyCode.End)))
                {
                    string extra = GameplayResultHandler.ReadText(input._controller, 2202, _root);
                    ScreenReader.Say(Loc.Get(extra.Length == 0 ? "operation_result_review" : "operation_result_review_extra",
                        GameplayResultHandler.ReadText(input._controller, 2200, _root),
                        GameplayResultHandler.ReadText(input._controller, 2201, _root), extra), true);
                }
                return;
            }
            // Queued rather than interrupting, and spoken once for each held wait.
            if (!_hintSpoken)
            {
                _hintSpoken = true;
                ScreenReader.SayQueued(Loc.Get("operation_result_continue"));
            }
        }

        internal static void Confirm(InputManager input)
        {
            if (!IsCurrent(input)) return;
            WaitManager waiter = input._controller._waiter;
            WaitTimeRequest previous = _waiting;
            // The click flag is set before OnClick so that the waiter accepts the click.
            previous.onclick = true;
            waiter.OnClick();
            // An unchanged current wait means the click was refused. The flag is cleared again so
            // the wait stays held.
            if (GameAccess.PointerOf(waiter._waiting) == GameAccess.PointerOf(previous))
            {
                previous.onclick = false;
                DebugLogger.Warning("Native result click did not release the current wait.");
                ScreenReader.Say(Loc.Get("operation_result_continue_failed"), true);
                return;
            }
            // Dropping _waiting stops Reset from changing a request that has already finished.
            _confirmed = true; _waiting = null;
            DebugLogger.Log(LogCategory.Handler, "OperationResult", "Confirmed; native script resumed.");
        }
    }

    [HarmonyPatch(typeof(WaitManager), nameof(WaitManager.RunCmd))]
    internal static class OperationResultWaitCreatedPatch
    {
        /// <summary>
        /// Runs after every RunCmd, once any new wait exists.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(WaitManager __instance, Controller controller, string cmd)
            => OperationResultWaitHandler.ObserveWait(__instance, controller, cmd);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class OperationResultConfirmPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InputManager __instance)
        {
            // While the held wait is current, every UpdateNavigation call is skipped. Confirm only
            // counts when the window is focused and no modifier is held.
            if (!OperationResultWaitHandler.IsCurrent(__instance)) return true;
            if (Application.isFocused && !MenuBoundaryNavigationHandler.HasModifier() && __instance.ConfirmKeyPressed())
                OperationResultWaitHandler.Confirm(__instance);
            return false;
        }
    }
}
