/*
 * Holds the timed wait of research messages shown as a system tip, and releases it on confirm. A
 * Harmony postfix on WaitManager.RunCmd passes each new wait to ObserveWait, which clears the
 * request's click flag and remembers the message body, script context and request. Confirm, or
 * Update for a wait of a message already confirmed, releases the wait through Release. Release
 * restores the click flag and calls the waiter's OnClick. Reset restores the saved flag of a wait
 * still held and clears the rest of the state.
 */
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static class ResearchNoticeWaitHandler
    {
        private static TextSpriteControl _body;
        private static Context _messageContext;
        private static WaitRequest _waiting;
        /// <summary>
        /// Click flag of the held request before it was cleared; Reset puts it back.
        /// </summary>
        private static bool _originalClick;
        /// <summary>
        /// Set after a successful Confirm; it carries over to a new wait only in the same top
        /// script context.
        /// </summary>
        private static bool _confirmed;
        /// <summary>
        /// Marks a wait of an already confirmed message, to be released at the next Update.
        /// </summary>
        private static bool _finishPendingClick;

        internal static void Reset()
        {
            if (_waiting != null)
                _waiting.onclick = _originalClick;
            _body = null;
            _messageContext = null;
            _waiting = null;
            _confirmed = false;
            _finishPendingClick = false;
        }

        private static bool IsResearch(Controller controller)
        {
            var contexts = controller._executor?._contexts?.contexts;
            if (contexts == null)
                return false;
            var stack = contexts.GetEnumerator();
            while (stack.MoveNext())
            {
                var context = stack.Current;
                // Counts as research if any context on the stack runs "macro_simulation" with one
                // of three accepted type values.
                if (context.GetFile() != "macro_simulation" || context.variables == null)
                    continue;
                var type = context.variables.GetString("type", string.Empty);
                if (type == "产量提升" || type == "口味改良" || type == "新产品开发")
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Holds a new timed wait of a research message shown as a system tip by clearing its click
        /// flag. A further wait of a message already confirmed is released at the next Update.
        /// </summary>
        internal static void ObserveWait(WaitManager waiter, Controller controller, string cmd)
        {
            var request = waiter._waiting?.TryCast<WaitTimeRequest>();
            // A request that is already held is skipped, so its saved click flag is not
            // overwritten by the cleared one.
            if (request == null || GameAccess.PointerOf(request) == GameAccess.PointerOf(_waiting) ||
                !IsResearch(controller))
                return;
            var input = controller.GetInput();
            if (input == null || !SystemTipSubtitleHandler.TryGetDisplayedBody(input, out var body))
                return;
            var context = controller._executor._contexts.Top();
            // Example: after a Confirm, a further wait whose top context equals the saved one is
            // marked confirmed and released at the next Update. A wait in another context starts
            // unconfirmed and waits for Confirm.
            bool confirmed = _confirmed &&
                GameAccess.PointerOf(context) == GameAccess.PointerOf(_messageContext);
            _body = body;
            _messageContext = context;
            _waiting = request;
            _originalClick = request.onclick;
            request.onclick = false;
            _confirmed = confirmed;
            _finishPendingClick = confirmed;
            DebugLogger.Log(LogCategory.Handler, "ResearchNotice",
                $"Holding native message wait; cmd={cmd}; confirmed={confirmed}.");
        }

        internal static bool IsHeld(WaitTimeRequest request)
        {
            return _body is not null && _body &&
                _waiting != null && GameAccess.PointerOf(request) == GameAccess.PointerOf(_waiting);
        }

        internal static bool IsCurrent(InputManager input)
        {
            if (_waiting == null || NativeExitPopupHandler.BlocksGameplay(input) ||
                GameAccess.PointerOf(input._controller._waiter?._waiting) !=
                GameAccess.PointerOf(_waiting))
            {
                return false;
            }
            return SystemTipSubtitleHandler.TryGetDisplayedBody(input, out var body) &&
                GameAccess.PointerOf(body) == GameAccess.PointerOf(_body);
        }

        internal static void Update(InputManager input)
        {
            // A destroyed body ends the hold, and Reset gives the request its flag back.
            if (_body is not null && !_body)
            {
                Reset();
                return;
            }
            // The pending release waits until the held request is the waiter's current wait and
            // its body is the tip on display.
            if (!_finishPendingClick || !IsCurrent(input))
                return;
            _finishPendingClick = false;
            Release(input);
        }

        internal static void Confirm(InputManager input)
        {
            if (!IsCurrent(input) || !Release(input))
                return;
            _confirmed = true;
        }

        private static bool Release(InputManager input)
        {
            var waiting = _waiting;
            var waiter = input._controller._waiter;
            waiting.onclick = true;
            waiter.OnClick();
            // If the waiter still holds the same request, the click did not end it. The flag is
            // cleared again so the wait stays held, failure is spoken, and false keeps _confirmed
            // unchanged.
            if (GameAccess.PointerOf(waiter._waiting) == GameAccess.PointerOf(waiting))
            {
                waiting.onclick = false;
                DebugLogger.Warning("Native research-message click did not release the current wait.");
                ScreenReader.Say(Loc.Get("research_notice_continue_failed"), true);
                return false;
            }
            _waiting = null;
            DebugLogger.Log(LogCategory.Handler, "ResearchNotice", "Confirmed native message wait.");
            return true;
        }
    }

    [HarmonyPatch(typeof(WaitManager), nameof(WaitManager.RunCmd))]
    internal static class ResearchNoticeWaitCreatedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(WaitManager __instance, Controller controller, string cmd)
        {
            ResearchNoticeWaitHandler.ObserveWait(__instance, controller, cmd);
        }
    }
}
