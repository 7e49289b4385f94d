/*
 * Watches page switches on the save/load list and supplies a focus order for its controls. A
 * postfix on the typed SendEvent overload passes each successful send to ObservePageEvent, which
 * recognises a page-button script and, while the list is the top modal, stores the current content
 * sprite 7099. IsAwaitingPageContent then reports whether a given content is still that old list.
 * ObserveRefresh sets the same field for the redraw requested after a deletion. Page buttons are
 * identified from the shape of their click script.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
namespace BunnyEShopAccess
{
    [HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), new[]
    {
        typeof(IScriptValue),
        typeof(ScriptDictionary),
    })]
    internal static class SaveLoadPageEventPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Controller __instance, IScriptValue val, bool __result)
        {
            if (__result)
            {
                SaveLoadPageHandler.ObservePageEvent(__instance, val);
            }
        }
    }

    internal static class SaveLoadNavigationPolicy
    {
        internal static bool TryGetPageNumber(string callback, string argument, out int page)
        {
            page = -1;
            // The page must lie in 0-10 and the callback text must name the same page. For
            // example, argument "3" requires the callback "SLGoPage(3)".
            return int.TryParse(argument, out page) && page >= 0 && page <= 10 &&
                callback == $"SLGoPage({page})";
        }

        /// <summary>
        /// Slot rows sl_btn0 to sl_btn5 map to keys 0-5, and page buttons map to 6 plus their page,
        /// so page 2 gives 8. Everything else gets int.MaxValue and sorts last.
        /// </summary>
        internal static int OrderKey(string action, int? page)
        {
            if (action != null && action.StartsWith("sl_btn", StringComparison.Ordinal) &&
                int.TryParse(action.Substring(6), out int slot) && slot >= 0 && slot <= 5)
            {
                return slot;
            }
            return page == null ? int.MaxValue : 6 + page.Value;
        }

        /// <summary>
        /// Each item's input position is kept as a tiebreak, so items with equal keys keep their
        /// original order even though List.Sort alone does not guarantee that.
        /// </summary>
        internal static List<T> Order<T>(IEnumerable<T> controls, Func<T, int> key)
        {
            List<(T Value, int Key, int Order)> ordered = new List<(T Value, int Key, int Order)>();
            foreach (T control in controls)
            {
                ordered.Add((control, key(control), ordered.Count));
            }
            ordered.Sort((left, right) => left.Key != right.Key ?
                left.Key.CompareTo(right.Key) : left.Order.CompareTo(right.Order));
            List<T> result = new List<T>(ordered.Count);
            foreach ((T value, _, _) in ordered)
            {
                result.Add(value);
            }
            return result;
        }
    }

    internal static class SaveLoadPageHandler
    {
        /// <summary>
        /// The list content that was showing when a page change or redraw was requested. It stays
        /// set until Reset or the next request replaces it.
        /// </summary>
        private static SerializableControl _pageChangeContent;

        internal static void ObservePageEvent(Controller controller, IScriptValue value)
        {
            if (!TryGetPageNumber(value?.TryCast<ScriptArray>(), out int page) ||
                !IsCurrentPage(controller.GetInput()))
            {
                return;
            }
            _pageChangeContent = controller.GetSprite(7099);
            DebugLogger.Log(LogCategory.Handler, "SaveLoadPage",
                $"native page request={page};oldContent={_pageChangeContent?.UID}");
        }

        /// <summary>
        /// Also false when the stored object has been destroyed, through the Unity implicit bool.
        /// </summary>
        internal static bool IsAwaitingPageContent(SerializableControl content) =>
            _pageChangeContent != null && _pageChangeContent &&
            GameAccess.PointerOf(_pageChangeContent) == GameAccess.PointerOf(content);

        internal static void Reset() => _pageChangeContent = null;

        internal static void ObserveRefresh(Controller controller) =>
            _pageChangeContent = controller.GetSprite(7099);

        /// <summary>
        /// The save/load page is current only when its root is the topmost modal and sprite 7009 is
        /// the "sl_return" button. The page root comes from TitlePageNavigationHandler.
        /// </summary>
        internal static bool IsCurrentPage(InputManager input)
        {
            SerializableControl page = TitlePageNavigationHandler.GetPageRoot(input);
            return page != null && input._modals != null &&
                input._modals.Count > 0 &&
                input._modals[input._modals.Count - 1] == page.UID &&
                input._controller.GetSprite(7009)?.TryCast<ButtonControl>()?.OnClick?.AsString() == "sl_return";
        }

        internal static bool TryGetPageNumber(SerializableControl control, out int page) =>
            TryGetPageNumber(control.TryCast<ButtonControl>()?.OnClick?.TryCast<ScriptArray>(), out page);

        /// <summary>
        /// Expects at least five entries: "callback" at index 2, the callback text at index 3 and a
        /// dictionary with a "page" key at index 4.
        /// </summary>
        private static bool TryGetPageNumber(ScriptArray script, out int page)
        {
            page = -1;
            if (script == null || script.Count <= 4 ||
                script[2]?.AsString() != "callback" ||
                script[4]?.TryCast<ScriptDictionary>() is not ScriptDictionary parameters ||
                !parameters.ContainsKey("page"))
            {
                return false;
            }
            return SaveLoadNavigationPolicy.TryGetPageNumber(
                script[3]?.AsString(), parameters["page"]?.AsString(), out page);
        }

        internal static int OrderKey(SerializableControl control) =>
            SaveLoadNavigationPolicy.OrderKey(
                control.TryCast<ButtonControl>()?.OnClick?.AsString(),
                TryGetPageNumber(control, out int page) ? page : (int?)null);
    }
}
