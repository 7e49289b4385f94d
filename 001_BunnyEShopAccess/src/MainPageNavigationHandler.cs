/*
 * Each frame on the main page, checks two buttons by index and OnEnter event name, and clears
 * IsNavDisabled on any that is active, belongs to the main page root and passes IsValidNav. A
 * button that is already navigable is left alone, so a log line is written only when a change is
 * made.
 */
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>Re-enables navigation on the main page's item and menu buttons when the game has disabled it.</summary>
internal static class MainPageNavigationHandler
{
    internal static void Update(InputManager input)
    {
        if (!ShopInformationHandler.TryGetMainPage(input, out SerializableControl? root))
            return;
        Restore(input, root, 2003, "edubtn_item");
        Restore(input, root, 2004, "edubtn_menu");
    }

    private static void Restore(InputManager input, SerializableControl root, int index,
        string enterEvent)
    {
        ButtonControl? control = input._controller.GetSprite(index)?.TryCast<ButtonControl>();
        if (control == null || !control || control.OnEnter?.AsString() != enterEvent ||
            !control.gameObject.activeInHierarchy ||
            !TitlePageNavigationHandler.BelongsTo(control, root) ||
            !input.IsValidNav(control) || !control.IsNavDisabled)
            return;
        control.IsNavDisabled = false;
        DebugLogger.Log(LogCategory.Handler, "MainPageNavigation",
            $"index={index};uid={control.UID};navigationDisabled={control.IsNavDisabled};" +
            $"registered={input.IsRegistered(control)}");
    }
}
