/*
 * Gives keyboard focus to the text of a gameplay notice on the operating page, identified by the
 * research button at 2207, while no modal or popup is open, and gives focus back afterwards.
 * FindBody prefers the visible subtitle body, else the single text window that a click-driven text
 * wait is waiting on. Update runs from the UpdateNavigation prefix before the other prefixes. It
 * enters each new body once and schedules main focus to be restored when the notice ends. While
 * the body holds focus, Cancel and Confirm go to the native right-click and click handlers, or
 * Confirm goes to ResearchNoticeWaitHandler when its wait is current.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BunnyEShopAccess;

internal static partial class GameplayNoticeNavigationHandler
{
    /// <summary>
    /// Body that focus was entered on, compared by native pointer.
    /// </summary>
    private static SerializableControl? _body;
    /// <summary>
    /// Set when a recorded body disappears; stays set until RestoreMainFocus can run or a new body
    /// appears.
    /// </summary>
    private static bool _restoreMainFocus;

    internal static void Reset()
    {
        _body = null;
        _restoreMainFocus = false;
    }

    internal static bool IsBody(SerializableControl? control) =>
        control is not null && _body is not null &&
        GameAccess.PointerOf(control) == GameAccess.PointerOf(_body);

    private static SerializableControl? FindBody(InputManager input)
    {
        // Only with navigation on, no modal open, no sprite 2000, and the popup manager not
        // showing.
        if (!input.EnableNavigation || input._navs == null ||
            input._modals == null || input._modals.Count != 0 ||
            input._controller.GetSprite(2000) is not null ||
            (input._controller._popupMgr?.IsShowing() ?? false))
            return null;
        // The operating page is recognized by a navigation entry at index 2207 whose enter action
        // is "edubtn_research".
        bool researchButtonFound = false;
        foreach (SerializableControl item in input._navs)
        {
            if (item.Index != 2207) continue;
            if (item.TryCast<ClickableControl>()?.OnEnter?.AsString() ==
                "edubtn_research") { researchButtonFound = true; break; }
        }
        if (!researchButtonFound) return null;

        if (SystemTipSubtitleHandler.TryGetVisibleBody(input, out TextSpriteControl? subtitleBody))
            return subtitleBody;
        WaitTextTimeRequest? wait = input._controller._waiter?._waiting
            ?.TryCast<WaitTextTimeRequest>();
        // The wait must be click-driven and target exactly one sprite index.
        if (wait == null || !wait.onclick || wait.indices == null ||
            wait.indices.Length != 1) return null;
        TextWindowExControl? text = input._controller
            .GetSprite(wait.indices[0])?.TryCast<TextWindowExControl>();
        // The window must be live, visible, active, navigable and hold non-empty text.
        if (text is null || !text || !text.Visible ||
            !text.gameObject.activeInHierarchy || !input.IsValidNav(text) ||
            Read(text).Length <= 0) return null;
        return text;
    }

    /// <summary>
    /// Enters focus once on each new notice body. When the notice ends, main focus is restored once
    /// the script is stable. Up and Down review the body through ManualSubtitleHandler, so
    /// reviewKeys adds nothing here.
    /// </summary>
    internal static void Update(InputManager input, bool reviewKeys)
    {
        SerializableControl? body = FindBody(input);
        if (body is null)
        {
            // A body that vanished schedules the restore; RestoreMainFocus is then retried on each
            // call until its conditions hold.
            if (_body is not null)
            {
                _body = null;
                _restoreMainFocus = true;
            }
            RestoreMainFocus(input);
            return;
        }
        // The same body was already entered.
        if (IsBody(body)) return;
        _restoreMainFocus = false;
        // The body is recorded after entering, because the focus patch refuses a recorded body.
        bool entered = input.EnterNav(body);
        _body = body;
        DebugLogger.Log(LogCategory.Handler, "GameplayNotice", $"enter={entered};body={body.Index}");
        if (!entered)
        {
            DebugLogger.Warning("Native gameplay notice could not receive focus.");
            ScreenReader.Say(Loc.Get("modal_focus_failed"), interrupt: true);
        }
    }

    /// <summary>
    /// Text windows read their inner text when present, else their own text; any other body is the
    /// subtitle sprite that FindBody returns.
    /// </summary>
    internal static string Read(SerializableControl body)
    {
        TextWindowExControl? text = body.TryCast<TextWindowExControl>();
        if (text is not null)
            return TextSanitizer.Clean(text._innertxt?._text ?? text._text);
        return SystemTipSubtitleHandler.Read(body.Cast<TextSpriteControl>());
    }

    private static void RestoreMainFocus(InputManager input)
    {
        // Keeps the flag until the executor is stable and the main page is recognized; after that
        // the flag clears even if focus is already fine.
        if (!_restoreMainFocus ||
            !input._controller._executor.IsStable() ||
            !ShopInformationHandler.TryGetMainPage(input, out _))
            return;
        _restoreMainFocus = false;
        // A focus that is still valid is kept rather than moved.
        if (input._focus is not null && input.IsValidNav(input._focus)) return;

        var top = input.GetTopControls();
        try
        {
            if (top == null || top.Count == 0) return;
            // The first top control is taken, and the pooled list is released in the finally
            // block.
            bool entered = input.EnterNav(top[0]);
            DebugLogger.Log(LogCategory.Handler, "GameplayNotice",
                $"restore={entered};navigation={top[0].Index}");
            if (!entered)
            {
                DebugLogger.Warning("Native operating-page focus could not be restored after the text wait.");
                ScreenReader.Say(Loc.Get("modal_focus_failed"), interrupt: true);
            }
        }
        finally { if (top != null) ListPool<SerializableControl>.Release(top); }
    }

    /// <summary>
    /// While a notice is present, navigation is narrowed to the body alone; otherwise the list is
    /// left untouched.
    /// </summary>
    internal static void SelectScope(InputManager input,
        List<SerializableControl> controls)
    {
        SerializableControl? body = FindBody(input);
        if (body is null) return;
        controls.Clear();
        controls.Add(body);
    }
}

[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class GameplayNoticeFocusPatch
{
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) =>
        !GameplayNoticeNavigationHandler.IsBody(sc);
}

[HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class GameplayNoticeConfirmPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InputManager __instance)
    {
        // An exit popup cancels native navigation entirely, before any notice handling.
        if (NativeExitPopupHandler.BlocksGameplay(__instance)) return false;
        GameplayNoticeNavigationHandler.Update(__instance, false);
        // With the body focused, native navigation is always skipped; keys are mapped here
        // instead, and Cancel wins when both are pressed.
        if (!GameplayNoticeNavigationHandler.IsBody(__instance._focus))
            return true;
        if (__instance.CancelKeyPressed())
            __instance._controller.OnRightClick();
        else if (__instance.ConfirmKeyPressed())
        {
            // A current research wait takes Confirm instead of the native dialogue click.
            if (ResearchNoticeWaitHandler.IsCurrent(__instance))
            {
                ResearchNoticeWaitHandler.Confirm(__instance);
                return false;
            }
            DebugLogger.Log(LogCategory.Handler, "GameplayNotice",
                "Confirm invokes native dialogue click.");
            __instance._controller.OnClick();
        }
        return false;
    }
}
