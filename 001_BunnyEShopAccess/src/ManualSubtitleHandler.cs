/*
 * On a fresh, unmodified Up or Down key press while the game window is focused, re-reads native
 * text through the screen reader. A shown system tip takes precedence and is read on its own.
 * Otherwise the handler reads the text windows that the native text-time wait is holding, but only
 * when no modal is open and every top navigation control is a gameplay-notice body. Each read goes
 * to the matching callback before it is spoken. Any exception is logged and announced as
 * unavailable.
 */
using System;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>
/// Provides deliberate review for the native subtitle that auto-advance did not move past.
/// </summary>
internal static class ManualSubtitleHandler
{
    internal static void Update(InputManager input, Action<TextWindowExControl, string> observeRead, Action<TextSpriteControl, string> observeTipRead)
    {
        // Only the key-down frame counts, so a held arrow does not repeat the review, and modified
        // arrows are left to other shortcuts.
        if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()
            || (!Input.GetKeyDown(KeyCode.UpArrow) && !Input.GetKeyDown(KeyCode.DownArrow)))
            return;
        try
        {
            // Missing navigation or modal lists mean the input manager is not ready, and a showing
            // popup owns the keys, so review is skipped silently.
            if (input._navs == null || input._modals == null || input._controller._popupMgr?.IsShowing() == true)
                return;
            if (SystemTipSubtitleHandler.TryGetBody(input, out TextSpriteControl systemTip))
            {
                string systemMessage = SystemTipSubtitleHandler.Read(systemTip);
                observeTipRead(systemTip, systemMessage);
                DebugLogger.Log(LogCategory.Handler, nameof(ManualSubtitleHandler), $"systemTip={systemTip.Index}");
                ScreenReader.Say(Loc.Get("dialog_text", systemMessage), interrupt: true);
                return;
            }
            // The modal check comes after the system tip, so a tip is still read while modals are
            // open, but subtitles are not.
            if (input._modals.Count > 0)
                return;
            // The executor's current wait must be a text-time wait; its indices name the sprites
            // whose text is being held.
            WaitTextTimeRequest wait = input._controller._waiter?._waiting?.TryCast<WaitTextTimeRequest>();
            if (wait?.indices == null || wait.indices.Length <= 0)
                return;
            var controls = input.GetTopControls();
            if (controls == null)
            {
                DebugLogger.Warning("Native navigation scope unavailable during manual subtitle review.");
                ScreenReader.Say(Loc.Get("subtitle_review_unavailable"), interrupt: true);
                return;
            }
            try
            {
                // A single top control that is not a notice body means another scope is active, so
                // nothing is spoken; the finally block returns the pooled list on that early
                // return too.
                foreach (var control in controls)
                    if (!GameplayNoticeNavigationHandler.IsBody(control)) return;
            }
            finally { ListPool<SerializableControl>.Release(controls); }
            // The first spoken window interrupts current speech and later ones queue after it, so
            // several windows are read in index order.
            bool interrupt = true;
            foreach (int index in wait.indices)
            {
                if (input._controller.GetSprite(index)?.TryCast<TextWindowExControl>() is not { } window
                    || !window || !window.Visible || !window.gameObject.activeInHierarchy)
                    continue;
                string message = TextSanitizer.Clean(window._innertxt?._text ?? window._text);
                if (message.Length == 0) continue;
                observeRead(window, message);
                DebugLogger.Log(LogCategory.Handler, nameof(ManualSubtitleHandler), $"window={window.Index}");
                bool hasVoice = DialogueVoiceHandler.HasVoice(window, message, message);
                SubtitleAdvanceHandler.Say(window, message, DialogueSpeakerHandler.Format(window, message, hasVoice), interrupt);
                interrupt = false;
            }
        }
        catch (Exception error)
        {
            DebugLogger.Error("Native manual subtitle review failed", error);
            ScreenReader.Say(Loc.Get("subtitle_review_unavailable"), interrupt: true);
        }
    }
}
