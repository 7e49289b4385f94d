/*
 * Finds a visible system-message body among the game's sprites and reports its cleaned text, both
 * for one-time reading when a tip appears and for on-demand review. With no modal open, frames
 * 1000 and then 4000 are tried, and the first valid navigation target wins. With one modal, the
 * top context must be "macro_self", a listed file must be somewhere in the context stack, and the
 * modal must be sprite 2000; only frame 4000 is then checked. TryGetVisibleBody also requires a
 * click wait or a research notice, and TryGetBody requires the navigation scope to hold nothing
 * but that body.
 */
using Il2CppSystem.Collections.Generic;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>Reviews the backend-owned native system-message body on demand.</summary>
internal sealed class SystemTipSubtitleHandler
{
    /// <summary>
    /// Last body and text that were observed or read manually; Observe returns a tip only when the
    /// body differs or its text changed.
    /// </summary>
    private TextSpriteControl? _observedBody;
    private string _lastText = string.Empty;

    internal void Reset()
    {
        _observedBody = null;
        _lastText = string.Empty;
    }

    /// <summary>
    /// Recording a manual read makes the next Observe of the same body and text return nothing, so
    /// the tip is not repeated.
    /// </summary>
    internal void ObserveManualRead(TextSpriteControl body, string text)
    {
        _observedBody = body;
        _lastText = text;
    }

    /// <summary>
    /// Returns the text of a newly shown system tip, or "" when no tip is shown or it was already
    /// observed or read manually. Without includeExisting the tip is only recorded.
    /// </summary>
    internal string Observe(InputManager input, bool includeExisting)
    {
        if (!TryGetDisplayedBody(input, out TextSpriteControl? body))
        {
            // A tip that is gone counts as new when it shows again.
            _observedBody = null;
            _lastText = string.Empty;
            return string.Empty;
        }
        string text = Read(body!);
        // && binds before ||, so this returns empty for blank text or for the same body with the
        // same text; the same body with new text counts as a new tip.
        if (text.Length == 0 || GameAccess.PointerOf(body) == GameAccess.PointerOf(_observedBody) && text == _lastText)
            return string.Empty;
        _observedBody = body;
        _lastText = text;
        // Without includeExisting the tip is still recorded, so a later call does not return it
        // either.
        return includeExisting ? text : string.Empty;
    }

    internal static bool TryGetBody(InputManager input, out TextSpriteControl? body)
    {
        if (!TryGetVisibleBody(input, out body)) return false;
        // The pooled list is released in finally on both outcomes; the null branch returns before
        // try, so there is nothing to release.
        Il2CppSystem.Collections.Generic.List<SerializableControl> controls = input.GetTopControls();
        if (controls == null)
        {
            DebugLogger.Warning("Native navigation scope unavailable during system tip review.");
            ScreenReader.Say(Loc.Get("subtitle_review_unavailable"), true);
            body = null;
            return false;
        }
        try
        {
            // An empty scope, or one holding only this body, counts as reviewable; anything else
            // in scope rejects it.
            if (controls.Count == 0 ||
                controls.Count == 1 && GameAccess.PointerOf(controls[0]) == GameAccess.PointerOf(body))
                return true;
            body = null;
            return false;
        }
        finally { ListPool<SerializableControl>.Release(controls); }
    }

    internal static bool TryGetVisibleBody(InputManager input, out TextSpriteControl? body)
    {
        body = null;
        var wait = input._controller._waiter?._waiting?.TryCast<WaitClickRequest>();
        // When there is no click wait or onclick is false, only a current research notice wait
        // allows the body.
        if (wait is null || !wait.onclick)
            if (!ResearchNoticeWaitHandler.IsCurrent(input)) return false;
        return TryGetDisplayedBody(input, out body);
    }

    internal static bool TryGetDisplayedBody(InputManager input, out TextSpriteControl? body)
    {
        body = null;
        if (input._navs == null || input._modals == null || (input._controller._popupMgr?.IsShowing() ?? false))
            return false;

        if (input._modals.Count == 0)
        {
            foreach (int index in new[] { 1000, 4000 })
            {
                if (!TryGetFrameBody(input, index, out TextSpriteControl? candidate) ||
                    !input.IsValidNav(candidate!)) continue;
                body = candidate;
                return true;
            }
            return false;
        }

        Controller controller = input._controller;
        Contexts? contexts = controller._executor?._contexts;
        if (contexts?.Top()?.GetFile() != "macro_self" || contexts.contexts == null) return false;
        bool eligible = false;
        foreach (Context context in contexts.contexts)
        {
            string file = context.GetFile();
            if (file is "event_rest" or "macro_free_restnchat" or
                "macro_free_weeklystar" or "free_ui_waibao")
            {
                eligible = true;
                break;
            }
        }
        if (!eligible) return false;
        SerializableControl? chrome = controller.GetSprite(2000);
        // Exactly one modal must be open, and it must be sprite 2000's own UID.
        if (input._modals.Count != 1 || chrome is null || !chrome || input._modals[0] != chrome.UID)
            return false;
        return TryGetFrameBody(input, 4000, out body);
    }

    /// <summary>
    /// Treats index as the box, index+1 as a frame using "tips_frame" or "msg_frame", and index+12
    /// as the text; for 4000 that is 4001 and 4012. Each must be alive, visible, active and
    /// non-transparent, linked by BelongsTo, and hold non-empty text.
    /// </summary>
    private static bool TryGetFrameBody(
        InputManager input, int index, out TextSpriteControl? body)
    {
        body = null;
        Controller controller = input._controller;
        SerializableControl? box = controller.GetSprite(index);
        var frame = controller.GetSprite(index + 1)?.TryCast<SpriteControl>();
        var text = controller.GetSprite(index + 12)?.TryCast<TextSpriteExControl>();
        if (box is null || !box || !box.Visible || box.Alpha <= 0f ||
            !box.gameObject.activeInHierarchy ||
            frame is null || !frame || (frame._file != "tips_frame" && frame._file != "msg_frame") ||
            !frame.Visible || frame.Alpha <= 0f || !frame.gameObject.activeInHierarchy ||
            !TitlePageNavigationHandler.BelongsTo(frame, box) ||
            text is null || !text || !text.Visible || !text.gameObject.activeInHierarchy ||
            text.Alpha <= 0f || !TitlePageNavigationHandler.BelongsTo(text, frame) ||
            text._innertxt is null || !text._innertxt || Read(text).Length == 0) return false;
        body = text;
        return true;
    }

    /// <summary>
    /// Reads the whole inner layout from 0 to Count and cleans it. A missing layout logs, speaks a
    /// review notice and returns "".
    /// </summary>
    internal static string Read(TextSpriteControl body)
    {
        var text = body.TryCast<TextSpriteExControl>()?._innertxt;
        if (text is null || !text)
        {
            DebugLogger.Warning("Native system-message text layout is unavailable.");
            ScreenReader.Say(Loc.Get("subtitle_review_unavailable"), true);
            return string.Empty;
        }
        return TextSanitizer.Clean(text.GetSubText(0, text.Count));
    }
}
