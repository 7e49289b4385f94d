/*
 * Detects the game's own Escape-driven hiding of the subtitle window and its later restore, and
 * announces each. A hide is recognized from a stable executor with a top "rclick" context, one
 * modal whose click event jumps to "*return" in "rclick", and no active wait. The top and
 * next-lower contexts are then recorded. The hide lasts while that top context remains. Once it is
 * gone, restore is announced only if the resume context survives, no modal is open and a subtitle
 * shows text.
 */
using Il2CppSystem.Collections.Generic;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>Identifies native Escape's temporary subtitle hide/restore context pair.</summary>
internal static class SubtitleVisibilityHandler
{
    private static Context? _hiddenContext;
    private static Context? _resumeContext;

    internal static void Reset()
    {
        _hiddenContext = null;
        _resumeContext = null;
    }

    internal static void Update(InputManager input)
    {
        Controller controller = input._controller;
        Il2CppSystem.Collections.Generic.List<Context>? contexts = controller?._executor?._contexts?.contexts;
        // Missing contexts or modal list means no pair can be tracked, so any recorded pair is
        // dropped.
        if (contexts == null || contexts.Count == 0 || input._modals == null)
        {
            Reset();
            return;
        }
        // Returns without resetting, so a recorded pair survives frames where an exit popup blocks
        // or the executor is busy.
        if (NativeExitPopupHandler.BlocksGameplay(input) || !controller._executor.IsStable()) return;

        if (_hiddenContext != null)
        {
            if (Contains(contexts, _hiddenContext)) return;
            bool restored = Contains(contexts, _resumeContext!) &&
                input._modals.Count == 0 && HasCurrentSubtitle(controller);
            // State is cleared whether or not the restore qualified, so each hide yields at most
            // one restore announcement.
            Reset();
            if (restored) Announce(false);
            return;
        }

        // Escape's temporary context has this exact parsed call and the original context below.
        if (contexts.Count < 2 || contexts[^1].GetFile() != "rclick" || input._modals.Count != 1 ||
            controller._waiter?._waiting != null) return;
        // The single modal must map to a live, visible, active control whose OnClick is the
        // "click" event.
        if (controller._uids == null ||
            !controller._uids.TryGetValue(input._modals[0], out SerializableControl? native) ||
            native == null || !native || !native.Visible || !native.gameObject.activeInHierarchy ||
            native.TryCast<ClickableControl>()?.OnClick?.AsString() != "click") return;
        ScriptDictionary? arguments = controller.GetEvent("click")?.TryCast<ScriptDictionary>();
        if (!IsValue(arguments, "file", "rclick") ||
            !IsValue(arguments, "label", "*return") || !IsValue(arguments, "type", "jump")) return;
        _hiddenContext = contexts[^1];
        _resumeContext = contexts[^2];
        Announce(true);
    }

    /// <summary>
    /// Matches by native pointer rather than by managed wrapper, since separate wrappers can refer
    /// to the same context; a null target never matches.
    /// </summary>
    private static bool Contains(Il2CppSystem.Collections.Generic.List<Context> contexts, Context target)
    {
        if (target == null) return false;
        var enumerator = contexts.GetEnumerator();
        while (enumerator.MoveNext())
            if (GameAccess.PointerOf(enumerator.Current) == GameAccess.PointerOf(target)) return true;
        return false;
    }

    /// <summary>
    /// A missing key or a null value counts as no match.
    /// </summary>
    private static bool IsValue(ScriptDictionary? arguments, string key, string value)
        => arguments is not null && arguments.ContainsKey(key) && arguments[key]?.AsString() == value;

    /// <summary>
    /// True when any window listed by the current text wait is alive, visible, active and has
    /// non-whitespace raw text.
    /// </summary>
    private static bool HasCurrentSubtitle(Controller controller)
    {
        var textWait = controller._waiter?._waiting?.TryCast<WaitTextTimeRequest>();
        if (textWait?.indices == null) return false;
        foreach (int index in textWait.indices)
        {
            var window = controller.GetSprite(index)?.TryCast<TextWindowExControl>();
            if (window != null && window && window.Visible && window.gameObject.activeInHierarchy &&
                !string.IsNullOrWhiteSpace(window._innertxt?._text ?? window._text))
                return true;
        }
        return false;
    }

    private static void Announce(bool hidden)
    {
        DebugLogger.Log(LogCategory.Handler, "SubtitleVisibility", hidden ? "Native hide completed." : "Native restore completed.");
        ScreenReader.Say(Loc.Get(hidden ? "subtitle_window_hidden" : "subtitle_window_shown"), true);
    }
}
