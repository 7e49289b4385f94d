using HarmonyLib;
using Il2CppNVLMaker;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess
{
    /// <summary>The native script writes the data sprites and owns return navigation; no state or input action is replaced.</summary>
    internal static partial class HarvestReportNavigationHandler
    {
        private static readonly List<ButtonControl> Rows = new();
        private static readonly HashSet<IntPtr> UnreadableRows = new();
        private static SerializableControl _page;
        private static SpriteControl _heading;
        private static IntPtr _activePage;
        private static DateTime _nextRefresh;
        /// <summary>
        /// The Unity liveness check and Alpha &gt; 0 make destroyed or faded controls count as
        /// absent.
        /// </summary>
        private static bool Shown(SerializableControl control) => control is not null && control && control.Visible &&
            control.Alpha > 0 && control.gameObject.activeInHierarchy;

        /// <summary>
        /// Recognised only when 7000 is the topmost modal and all of these belong to it: the
        /// "harvest_frame" background, the registered "harvest_return" button and the visible list
        /// 7102.
        /// </summary>
        private static bool TryGetPage(InputManager input, out SerializableControl page, out ButtonControl back,
            out SerializableControl list, out SpriteControl heading)
        {
            page = null; back = null; list = null; heading = null;
            if (!input.EnableNavigation || input._controller is null || input._navs is null || input._modals is null ||
                input._modals.Count == 0) return false;

            Controller controller = input._controller;
            SerializableControl candidate = controller.GetSprite(7000), list7102 = controller.GetSprite(7102);
            SpriteControl background = controller.GetSprite(7001)?.TryCast<SpriteControl>();
            ButtonControl action = controller.GetSprite(7009)?.TryCast<ButtonControl>();
            if (!Shown(candidate) || input._modals[^1] != candidate.UID || background?._file != "harvest_frame" ||
                !Shown(background) || !TitlePageNavigationHandler.BelongsTo(background, candidate) ||
                !input.IsValidNav(background) || action?.OnClick?.AsString() != "harvest_return" || !Shown(action) ||
                !input.IsValidNav(action) || !input.IsRegistered(action) ||
                !TitlePageNavigationHandler.BelongsTo(action, candidate) || !Shown(list7102) ||
                !TitlePageNavigationHandler.BelongsTo(list7102, candidate)) return false;
            page = candidate; back = action; list = list7102; heading = background;
            return true;
        }

        /// <summary>
        /// Compares native pointers, so a rebuilt page with the same indices is not current until
        /// _page points at it.
        /// </summary>
        private static bool IsCurrent(InputManager input) =>
            TryGetPage(input, out SerializableControl page, out _, out _, out _) && GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);

        internal static bool IsInformation(SerializableControl control)
        {
            IntPtr pointer = GameAccess.PointerOf(control);
            if (pointer == IntPtr.Zero) return false;
            if (IsHeading(control)) return true;
            // Needs both a pointer match and a live row, so a destroyed row no longer counts.
            foreach (ButtonControl row in Rows) if (GameAccess.PointerOf(row) == pointer && row) return true;
            return false;
        }

        internal static bool CanConfirm(InputManager input) => IsCurrent(input) && IsInformation(input._focus);

        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            if (!IsInformation(control) || control._controller is not { } controller || !IsCurrent(controller.GetInput())) return false;
            if (IsHeading(control)) { label = Loc.Get("harvest_heading"); return true; }

            SerializableControl itemGroup = control.GetDetachedByIndex(10001);
            TextSpriteControl name = itemGroup?.GetDetachedByIndex(10002)?.TryCast<TextSpriteControl>();
            TextSpriteControl quantity = itemGroup?.GetDetachedByIndex(10003)?.TryCast<TextSpriteControl>();
            string itemName = Shown(name) ? TextSanitizer.Clean(name._text) : string.Empty;
            string itemQuantity = Shown(quantity) ? TextSanitizer.Clean(quantity._text) : string.Empty;
            IntPtr pointer = GameAccess.PointerOf(control);
            if (itemName.Length == 0 || itemQuantity.Length == 0)
            {
                if (UnreadableRows.Add(pointer))
                    DebugLogger.Warning($"Unreadable native harvest item: index={control.Index}.");
                // The row still gets a spoken label when its text cannot be read.
                label = Loc.Get("harvest_read_failed");
                return true;
            }

            UnreadableRows.Remove(pointer);
            label = Loc.Get("harvest_row", itemName, itemQuantity);
            return true;
        }

        internal static void Reset()
        {
            Rows.Clear(); UnreadableRows.Clear(); _page = null; _heading = null; _activePage = IntPtr.Zero;
            // MinValue makes the next refresh due at once.
            _nextRefresh = DateTime.MinValue;
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class HarvestReportHeadingFocusPatch
    {
        /// <summary>
        /// Returning false skips the native Focus, so native focus never lands on the heading.
        /// </summary>
        [HarmonyPrefix] static bool Prefix(SerializableControl sc) => !HarvestReportNavigationHandler.IsHeading(sc);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class HarvestReportConfirmPatch
    {
        [HarmonyPrefix]
        static bool Prefix(InputManager __instance)
        {
            // Cancel is checked first, so a press that includes cancel always reaches the native
            // handler.
            if (!HarvestReportNavigationHandler.CanConfirm(__instance) || __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
                return true;
            return ReadOnlyConfirmationHandler.Consume(__instance, "HarvestReport");
        }
    }
}
