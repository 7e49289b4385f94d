/*
 * Gives the native city-selection page keyboard navigation and spoken labels. Surface finds the
 * page as the topmost modal, with its city frame and its return button. Page adds the readiness
 * checks: select_place running and stable, no waiter or popup, the expected children, and the
 * expected button bindings. Update watches the list sprite 7002, and for each new list instance it
 * rebuilds the scope, enters focus on the city heading and bumps FocusRevision. While the surface
 * exists but Page fails, the Harmony prefixes below hold back native navigation. Once the page is
 * ready, the heading acts as read-only information. The static fields are shared by all these
 * methods, and Reset clears them.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static partial class OutingCityNavigationHandler
    {
        /// <summary>
        /// The heading sprite 7006 captured by SelectScope; IsInformation matches rows against it,
        /// and Destroying clears it when that sprite is destroyed.
        /// </summary>
        private static SpriteControl _heading;
        /// <summary>
        /// The list sprite 7002 for which focus was last entered; Update compares pointers so focus
        /// is entered once per list instance, not on every call.
        /// </summary>
        private static SerializableControl _enteredList;
        /// <summary>
        /// Incremented each time Update enters focus on the heading; Reset sets it back to zero.
        /// </summary>
        internal static long FocusRevision { get; private set; }


        internal static void Reset()
        {
            _heading = null;
            _enteredList = null;
            FocusRevision = 0;
        }

        /// <summary>
        /// Requires full opacity (Alpha &gt;= 1), so a row that is still fading in does not count;
        /// the implicit bool test on the object is separate from the C# null test.
        /// </summary>
        private static bool Shown(SerializableControl row) =>
            row is not null && row && row.Visible && row.Alpha >= 1f && row.gameObject.activeInHierarchy;

        /// <summary>
        /// Parent identity is compared through GameAccess.PointerOf on both sides, the same
        /// comparison this handler uses everywhere.
        /// </summary>
        private static bool Child(SerializableControl row, SerializableControl parent) =>
            Shown(row) && GameAccess.PointerOf(row.ParentControl) == GameAccess.PointerOf(parent);

        /// <summary>
        /// Maps the caption's image name to a city localization key; any other image gives null,
        /// and TryGetLabel passes that null straight to Loc.Get.
        /// </summary>
        private static string CityKey(SpriteControl caption) => caption._file switch
        {
            "dlc_现在地名_深渊市" => "outing_city_abyss",
            "dlc_现在地名_阴间贸易港" => "outing_city_port",
            _ => null
        };

        /// <summary>
        /// Accepts the button at index only if it is a shown direct child of frame and a valid nav
        /// target, its OnClick names the event name, and that event's dictionary has the given
        /// label and type. For example, 7007 must bind selplace_left to label *switch_city of type
        /// callback. Any mismatch returns false, which makes Page fail.
        /// </summary>
        private static bool Action(InputManager input, SpriteControl frame, int index, string name, string label, string type)
        {
            if (input._controller.GetSprite(index)?.TryCast<ButtonControl>() is not ButtonControl button
                || !Child(button, frame) || !input.IsValidNav(button) || button.OnClick?.AsString() != name)
                return false;
            if (input._controller.GetEvent(name)?.TryCast<ScriptDictionary>() is ScriptDictionary action)
                return action["label"]?.AsString() == label && action["type"]?.AsString() == type;
            return false;
        }

        /// <summary>
        /// The city frame 7001 under page 7000, the topmost modal, with its selplace_return button
        /// 7009. It does not check whether the page is ready for input.
        /// </summary>
        private static bool Surface(InputManager input, out SpriteControl surface)
        {
            // The out value is cleared first so every failure path leaves it null.
            surface = null;
            var controller = input._controller;
            if (controller is null || input._modals is null || input._modals.Count == 0
                || NativeExitPopupHandler.BlocksGameplay(input))
                return false;
            var page = controller.GetSprite(7000);
            var frame = controller.GetSprite(7001)?.TryCast<SpriteControl>();
            var back = controller.GetSprite(7009)?.TryCast<ButtonControl>();
            // The page must be the last entry in _modals, frame 7001 must be its child, and back
            // button 7009 must be a child of the frame bound to selplace_return.
            if (page is null || !page || input._modals[input._modals.Count - 1] != page.UID
                || frame is null || !frame || GameAccess.PointerOf(frame.ParentControl) != GameAccess.PointerOf(page)
                || back is null || !back || GameAccess.PointerOf(back.ParentControl) != GameAccess.PointerOf(frame)
                || back.OnClick?.AsString() != "selplace_return")
                return false;
            surface = frame;
            return true;
        }

        private static bool Page(InputManager input, out SpriteControl frame)
        {
            frame = null;
            if (!Surface(input, out var surface) || !input.EnableNavigation || input._navs is null)
                return false;
            var controller = input._controller;
            var top = controller._executor._contexts.Top();
            // The executor's top context must be select_place and stable, with nothing waited on
            // and no popup showing; if any of these fails, the page counts as pending.
            if (top?.GetFile() != "select_place" || !controller._executor.IsStable()
                || controller._waiter?._waiting is not null || controller._popupMgr?.IsShowing() == true
                || !Shown(surface) || !input.IsValidNav(surface) || !Child(controller.GetSprite(7002), surface)
                || !Child(controller.GetSprite(7006), surface) || !input.IsValidNav(controller.GetSprite(7006))
                || !Action(input, surface, 7007, "selplace_left", "*switch_city", "callback")
                || !Action(input, surface, 7008, "selplace_right", "*switch_city", "callback")
                || !Action(input, surface, 7009, "selplace_return", "*return", "jump"))
                return false;
            frame = surface;
            return true;
        }

        /// <summary>
        /// True while the surface exists but Page's readiness checks still fail; the patches use
        /// this to skip native navigation and EnterNav in that window.
        /// </summary>
        internal static bool IsPending(InputManager input) => Surface(input, out var surface) && !Page(input, out _);

        /// <summary>
        /// Resulting order: heading 7006, then 7007 and 7008 unless disabled or with Value 2, then
        /// the remaining native rows, then return 7009 last. Sets _heading as a side effect, which
        /// Update relies on.
        /// </summary>
        internal static void SelectScope(InputManager input, List<SerializableControl> rows)
        {
            if (!Page(input, out _)) return;
            var controller = input._controller;
            // Removing these first keeps the native list from holding them twice.
            rows.RemoveAll(row => row.Index >= 7006 && row.Index <= 7009);
            _heading = controller.GetSprite(7006).Cast<SpriteControl>();
            var outside = new List<SerializableControl> { _heading };
            foreach (var index in new[] { 7007, 7008 })
            {
                var button = controller.GetSprite(index).Cast<ButtonControl>();
                if (!button.Disabled && button.Value != 2) outside.Add(button);
            }
            rows.InsertRange(0, outside);
            rows.Add(controller.GetSprite(7009));
        }

        internal static void Update(InputManager input)
        {
            if (!Page(input, out _)) return;
            var list = input._controller.GetSprite(7002);
            // The same list instance means focus was already entered for it.
            if (GameAccess.PointerOf(list) == GameAccess.PointerOf(_enteredList)) return;
            _enteredList = list;
            // Called with a throwaway list only so that _heading is set before EnterNav.
            SelectScope(input, new List<SerializableControl>());
            FocusRevision++;
            // Page has just succeeded, so IsPending is false and OutingCityEnterPatch lets this
            // native call run.
            var entered = input.EnterNav(_heading);
            DebugLogger.Log(LogCategory.Handler, "OutingCity", $"List ready;uid={list.UID};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The native city heading could not receive focus.");
                ScreenReader.Say(Loc.Get("outing_city_focus_failed"), true);
            }
        }

        /// <summary>
        /// Matches only the captured heading, by pointer; false once _heading is null or destroyed.
        /// </summary>
        internal static bool IsInformation(SerializableControl row) =>
            row is not null && row && _heading is not null && _heading && GameAccess.PointerOf(row) == GameAccess.PointerOf(_heading);

        /// <summary>
        /// Labels only controls 7006–7009, and only when they are shown children of the ready
        /// frame. The heading label embeds the city name from CityKey; any other index returns
        /// false with an empty label.
        /// </summary>
        internal static bool TryGetLabel(SerializableControl row, out string label)
        {
            label = string.Empty;
            if (!row || row._controller is null || !Page(row._controller.GetInput(), out var frame)
                || !Child(row, frame))
                return false;
            switch (row.Index)
            {
                case 7006:
                    label = Loc.Get("outing_city_heading", Loc.Get(CityKey(row.Cast<SpriteControl>())));
                    break;
                case 7007:
                    label = Loc.Get("outing_city_previous");
                    break;
                case 7008:
                    label = Loc.Get("outing_city_next");
                    break;
                case 7009:
                    label = Loc.Get("outing_city_return");
                    break;
                default:
                    return false;
            }

            return true;
        }

        internal static bool CanConfirmInformation(InputManager input) =>
            IsInformation(input._focus) && Page(input, out _);

        /// <summary>
        /// When the heading is destroyed, focus is cancelled if it sits there, and the reference is
        /// dropped so IsInformation stops matching a dead object.
        /// </summary>
        internal static void Destroying(SerializableControl row)
        {
            if (!IsInformation(row)) return;
            var input = row._controller?.GetInput();
            if (input is not null && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row))
                input.CancelNav();
            _heading = null;
        }
    }

    /// <summary>
    /// Returning false skips the native Focus call whenever its target is the heading.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class OutingCityFocusPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc) => !OutingCityNavigationHandler.IsInformation(sc);
    }

    /// <summary>
    /// Runs first among prefixes. A cancel press always reaches native code, and the whole native
    /// update is skipped while the page is pending. A confirm on the heading is handed to
    /// ReadOnlyConfirmationHandler, whose result decides whether native code runs.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class OutingCityConfirmPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InputManager __instance)
        {
            if (__instance.CancelKeyPressed()) return true;
            if (OutingCityNavigationHandler.IsPending(__instance)) return false;
            if (!OutingCityNavigationHandler.CanConfirmInformation(__instance) || !__instance.ConfirmKeyPressed())
                return true;
            return ReadOnlyConfirmationHandler.Consume(__instance, "OutingCity");
        }
    }

    /// <summary>
    /// While pending, EnterNav reports false without running the native method.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
    internal static class OutingCityEnterPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InputManager __instance, ref bool __result)
        {
            if (!OutingCityNavigationHandler.IsPending(__instance)) return true;
            __result = false;
            return false;
        }
    }
}
