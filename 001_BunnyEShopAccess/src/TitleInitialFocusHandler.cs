/*
 * Each update checks that logo sprite 1000 holds Start (1011) and Load (1012) buttons with their
 * expected actions and artwork. Once the title script is on top and nothing is waiting, it enters
 * native focus on Start. _enteredStart stops it from forcing focus again while the same Start
 * button lives.
 */
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>
/// Gives the native title Start button initial focus once the title screen has settled.
/// </summary>
internal static class TitleInitialFocusHandler
{
    // The Start button that last received initial focus.
    private static ButtonControl? _enteredStart;

    internal static void Update(InputManager input)
    {
        var controller = input._controller;
        if (controller == null || input._navs == null || input._modals == null) return;

        var logo = controller.GetSprite(1000);
        var start = controller.GetSprite(1011)?.TryCast<ButtonControl>();
        var load = controller.GetSprite(1012)?.TryCast<ButtonControl>();

        if (logo is null || !logo ||
            !Matches(start, logo, "t_start", "titlebtn_a_5") ||
            !Matches(load, logo, "t_load", "titlebtn_a_4"))
        {
            // Clearing the field here gives the title initial focus again the next time it is
            // shown.
            _enteredStart = null;
            return;
        }
        // The Unity bool check makes a destroyed Start button count as not entered, so a rebuilt
        // title is focused again.
        if (_enteredStart is not null && _enteredStart &&
            GameAccess.PointerOf(_enteredStart) == GameAccess.PointerOf(start))
        {
            return;
        }

        var contexts = controller._executor?._contexts;
        if (!input.EnableNavigation || !logo.Visible ||
            !logo.gameObject.activeInHierarchy || controller._waiter?._waiting != null ||
            contexts?.contexts is not { Count: > 0 } || contexts.Top()?.GetFile() != "title") return;
        var top = input.GetTopControls();
        try
        {
            if (top is null || !top.Contains(start!) || !top.Contains(load!)) return;
            // The button is recorded before EnterNav, so a failed entry is announced once rather
            // than retried on every update.
            _enteredStart = start;
            var entered = input.EnterNav(start!);
            DebugLogger.Log(LogCategory.Handler, "TitleInitialFocus",
                $"initial start;uid={start!.UID};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The native title Start button could not receive initial focus.");
                ScreenReader.Say(Loc.Get("title_initial_focus_failed"));
            }
        }
        finally
        {
            // The pooled top-controls list is released on every exit path, including the early
            // return inside the try.
            if (top is not null) ListPool<SerializableControl>.Release(top);
        }
    }

    /// <summary>
    /// A button matches only when its parent has Index 1001, it sits under the logo, its OnClick
    /// string equals action and its detached child 10001 shows image.
    /// </summary>
    private static bool Matches(ButtonControl? button, SerializableControl root,
        string action, string image) =>
        button is not null && button &&
        button.ParentControl?.Index == 1001 &&
        TitlePageNavigationHandler.BelongsTo(button, root) &&
        button.OnClick?.AsString() == action &&
        button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file == image;

    internal static void Reset() => _enteredStart = null;
}
