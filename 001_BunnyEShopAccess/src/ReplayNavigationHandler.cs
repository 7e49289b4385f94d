/*
 * Makes the native event-replay page navigable and labeled for a screen reader. Surface and Page
 * recognize the page from fixed sprites, the top modal and the running script context. SelectScope
 * builds the row list, Update restores focus to the last row or to the heading frame, and
 * TryGetLabel names each row from its card image or visible story text. Three Harmony prefixes
 * block native focus on the heading and on frozen buttons, hold navigation while the page is still
 * settling, and route confirm on read-only rows to ReadOnlyConfirmationHandler. _page and
 * _lastFocus are shared state, cleared by Reset or when their rows are destroyed.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using System.Collections.Generic;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static class ReplayNavigationHandler
    {
        /// <summary>
        /// Frame of the page currently followed; when Update sees a different frame, it drops
        /// _lastFocus.
        /// </summary>
        private static SpriteControl _page;
        /// <summary>
        /// Last focused row inside the page, which Update restores after focus is lost; cleared
        /// when that row is destroyed.
        /// </summary>
        private static SerializableControl _lastFocus;

        /// <summary>
        /// Compares native pointers rather than managed references; null on either side gives
        /// false, so two nulls are not the same.
        /// </summary>
        private static bool Same(SerializableControl a, SerializableControl b)
        {
            return a is not null && b is not null && GameAccess.PointerOf(a) == GameAccess.PointerOf(b);
        }

        /// <summary>
        /// A row counts as shown only if its Unity object is still alive, Visible is set, Alpha is
        /// above zero and it is active in the hierarchy.
        /// </summary>
        private static bool Shown(SerializableControl row)
        {
            return row is not null && row && row.Visible && row.Alpha > 0f &&
                row.gameObject.activeInHierarchy;
        }

        internal static void Reset()
        {
            _page = null;
            _lastFocus = null;
        }

        internal static bool IsHeading(SerializableControl row)
        {
            // The page frame itself serves as the heading row.
            return _page is not null && _page && Same(row, _page);
        }

        internal static bool IsChoice(SerializableControl row)
        {
            // Choices are the card buttons in the current page whose parent is 7300 or 7500.
            return row is not null && row && _page is not null && _page &&
                TitlePageNavigationHandler.BelongsTo(row, _page) &&
                row.ParentControl?.Index is 7300 or 7500;
        }

        internal static bool SuppressNativeFocus(SerializableControl row)
        {
            // When this returns true, ReplayFocusPatch skips the native InputManager.Focus call
            // for the row.
            if (IsHeading(row))
                return true;
            return _page is not null && _page && TitlePageNavigationHandler.BelongsTo(row, _page) &&
                (row.TryCast<ButtonControl>()?.IsFreezed ?? false);
        }

        private static bool Surface(InputManager input, out SpriteControl frame)
        {
            frame = null;
            var controller = input._controller;
            // There is no surface unless a modal is open and no exit popup blocks gameplay.
            if (controller is null || input._modals == null || input._modals.Count == 0 ||
                NativeExitPopupHandler.BlocksGameplay(input))
            {
                return false;
            }
            var surface = controller.GetSprite(7000);
            var candidate = controller.GetSprite(7001)?.TryCast<SpriteControl>();
            var close = controller.GetSprite(7009)?.TryCast<ButtonControl>();
            // The page is recognized only by this exact structure: a shown frame 7001 with the
            // replay frame image under surface 7000, and close button 7009 under that frame with
            // the "replay_return" click. The surface must also be the topmost modal.
            if (!Shown(candidate) || candidate._file != "dlc_eventreplay_frame" ||
                surface is null || !surface ||
                !Same(candidate.ParentControl, surface) ||
                !Same(close?.ParentControl, candidate) ||
                close?.OnClick?.AsString() != "replay_return" ||
                input._modals[input._modals.Count - 1] != surface.UID)
            {
                return false;
            }
            frame = candidate;
            return true;
        }

        private static bool Page(InputManager input, out SpriteControl frame)
        {
            // Beyond Surface, Page requires the page to be ready. Navigation must be enabled, the
            // frame fully opaque and navigable, and the executor stable with "free_event_replay"
            // on top of the context stack. No wait may be pending and no popup showing.
            if (!Surface(input, out frame) || !input.EnableNavigation || input._navs == null)
                return false;
            var controller = input._controller;
            var executor = controller._executor;
            var contexts = executor?._contexts;
            return contexts?.contexts != null && contexts.contexts.Count > 0 &&
                frame.Alpha >= 1f && input.IsValidNav(frame) && executor.IsStable() &&
                contexts.Top()?.GetFile() == "free_event_replay" &&
                controller._waiter?._waiting == null && controller._popupMgr?.IsShowing() != true;
        }

        internal static bool IsPending(InputManager input)
        {
            // Pending is the gap in which the surface is up but Page still fails. The
            // UpdateNavigation and EnterNav prefixes hold native navigation off during it.
            return Surface(input, out _) && !Page(input, out _);
        }

        private static string CardName(ButtonControl button, bool category)
        {
            var name = ReplayLabelPolicy.CardName(
                button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file, category);
            if (name == null)
                return null;
            // Example: a character button at index 7303 needs the script call
            // "ReplaySubGoPage(2)", since 7303 − 7301 = 2. A category card named from its image
            // instead needs "SetReplayMainType('name')".
            var expected = category ? "SetReplayMainType('" + name + "')" :
                "ReplaySubGoPage(" + (button.Index - 7301) + ")";
            var onClick = button.OnClick?.TryCast<ScriptArray>();
            // The first four click-array entries must match exactly, and entry 4 must carry an
            // "index" equal to the button's own index. Any mismatch returns null, so the card is
            // neither listed nor labeled.
            if (onClick == null || onClick.Count != 7 ||
                onClick[0]?.AsString() != (category ? "*update_tab" : "*update_list") ||
                onClick[1]?.AsString() != "" || onClick[2]?.AsString() != "callback" ||
                onClick[3]?.AsString() != expected)
            {
                return null;
            }
            var arguments = onClick[4]?.TryCast<ScriptDictionary>();
            return arguments != null && arguments.ContainsKey("index") &&
                arguments["index"].AsString() == button.Index.ToString()
                    ? name : null;
        }

        private static bool IsStory(ButtonControl button)
        {
            // Stories are buttons at index 7400 or higher, under parent 7102, whose icon child
            // 10001 shows the replay data image.
            return button.Index >= 7400 && button.ParentControl?.Index == 7102 &&
                button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file ==
                    "dlc_eventreplay_data";
        }

        private static void AppendGroup(InputManager input, SpriteControl frame,
            List<SerializableControl> rows, int parentIndex, int first, bool stories)
        {
            var parent = input._controller.GetSprite(parentIndex);
            if (!Shown(parent) || !TitlePageNavigationHandler.BelongsTo(parent, frame))
                return;
            // Scans consecutive indices from first. The first index that is missing or has another
            // parent ends the group, so a gap stops the scan; hidden, non-navigable or unmatched
            // buttons are skipped without ending it.
            for (var index = first; ; index++)
            {
                var candidate = input._controller.GetSprite(index)?.TryCast<ButtonControl>();
                if (candidate is null || !Same(candidate.ParentControl, parent))
                    break;
                if (!Shown(candidate) || !input.IsValidNav(candidate))
                    continue;
                // Cards under parent 7500 are checked as categories, and all others as characters.
                var wanted = stories ? IsStory(candidate) :
                    CardName(candidate, parentIndex == 7500) != null;
                if (wanted)
                    rows.Add(candidate);
            }
        }

        internal static void SelectScope(InputManager input, List<SerializableControl> rows)
        {
            if (!Page(input, out var frame))
                return;
            // Rows come in this order: heading frame, category cards, character cards, stories,
            // then the close button. If the page is not ready, the native list is left untouched.
            rows.Clear();
            rows.Add(frame);
            AppendGroup(input, frame, rows, 7500, 7501, false);
            AppendGroup(input, frame, rows, 7300, 7301, false);
            AppendGroup(input, frame, rows, 7102, 7400, true);
            var close = input._controller.GetSprite(7009);
            if (Shown(close) && input.IsValidNav(close))
                rows.Add(close);
        }

        internal static void Update(InputManager input)
        {
            if (!Page(input, out var frame))
                return;
            // A new frame drops the remembered focus, because that focus belongs to the old page.
            var changed = !Same(_page, frame);
            if (changed)
            {
                _page = frame;
                _lastFocus = null;
            }
            // While focus stays inside an unchanged page, it is only remembered.
            if (!changed && input._focus is not null && TitlePageNavigationHandler.BelongsTo(input._focus, frame))
            {
                _lastFocus = input._focus;
                return;
            }
            // On an unchanged page, focus held elsewhere is left alone; a restore happens only for
            // a new page or when no control has focus.
            if (!changed && input._focus is not null)
                return;
            var scope = input.GetTopControls();
            try
            {
                // Restores the remembered row only if it is still alive and listed among the top
                // controls; otherwise focus goes to the heading frame.
                var target = _lastFocus is not null && _lastFocus &&
                    scope != null && scope.Contains(_lastFocus) ? _lastFocus : frame;
                var entered = input.EnterNav(target);
                DebugLogger.Log(LogCategory.Handler, "Replay", "restore;index=" +
                    target.Index + ";entered=" + entered);
                if (!entered)
                {
                    DebugLogger.Warning("The native replay page could not receive accessible focus.");
                    ScreenReader.Say(Loc.Get("replay_focus_failed"), true);
                }
            }
            finally
            {
                // The pooled list from GetTopControls is released even if EnterNav or logging
                // throws.
                if (scope != null)
                    ListPool<SerializableControl>.Release(scope);
            }
        }

        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            // Only controls inside a ready page get a label here; returning false leaves the
            // control to other label sources.
            if (control._controller is null ||
                !Page(control._controller.GetInput(), out var frame) ||
                !TitlePageNavigationHandler.BelongsTo(control, frame))
            {
                return false;
            }
            if (Same(control, frame))
            {
                label = Loc.Get("event_title_self");
                return true;
            }
            var button = control.TryCast<ButtonControl>();
            if (button is null)
                return false;
            if (button.Index == 7009)
            {
                label = Loc.Get("event_back");
                return true;
            }
            var category = button.ParentControl?.Index == 7500;
            if (category || button.ParentControl?.Index == 7300)
            {
                var name = CardName(button, category);
                if (name != null)
                {
                    label = Loc.Get(category ? "replay_category" : "replay_character", name);
                    // Value 2 marks the selected card, whose label is wrapped in the selected
                    // phrase.
                    if (button.Value == 2)
                        label = Loc.Get("replay_selected", label);
                    return true;
                }
            }
            if (!IsStory(button))
                return false;
            // A story counts as locked when its value is 3 and it has no click script; its label
            // then gives only the number.
            var locked = button.Value == 3 && button.OnClick == null;
            (int icon, int text)[] slots =
            {
                (10001, 10005),
                (10002, 10006),
                (10007, 10009)
            };
            // Each slot pairs an icon container with its text child. The first slot whose
            // container and text are both shown and whose text parses as a story title gives the
            // label.
            foreach (var slot in slots)
            {
                var container = button.GetDetachedByIndex(slot.icon);
                var text = container?.GetDetachedByIndex(slot.text)?.TryCast<TextSpriteExControl>();
                if (Shown(container) && Shown(text) && text._innertxt != null &&
                    ReplayLabelPolicy.TryStory(text._innertxt.GetSubText(0, text._innertxt.Count),
                        locked, out label))
                {
                    return true;
                }
            }
            // A story with no readable slot still returns true, with a failure label and a logged
            // warning.
            DebugLogger.Warning("Replay row has no readable visible title: " + button.Index);
            label = Loc.Get("replay_read_failed");
            return true;
        }

        internal static bool IsReadOnly(InputManager input)
        {
            // Read-only means the heading frame, a frozen button in the page, or a story without a
            // click script.
            if (!Page(input, out var frame))
                return false;
            if (Same(input._focus, frame))
                return true;
            var button = input._focus?.TryCast<ButtonControl>();
            return button is not null && TitlePageNavigationHandler.BelongsTo(button, frame) &&
                (button.IsFreezed || (IsStory(button) && button.OnClick == null));
        }

        internal static void Destroying(SerializableControl row)
        {
            // Only rows of the followed page matter. A destroyed focused row cancels navigation, a
            // destroyed remembered row is forgotten, and a destroyed frame resets all state.
            if (_page is null || !_page || !TitlePageNavigationHandler.BelongsTo(row, _page))
                return;
            var input = row._controller?.GetInput();
            if (input is not null && Same(input._focus, row))
                input.CancelNav();
            if (Same(_lastFocus, row))
                _lastFocus = null;
            if (Same(row, _page))
                Reset();
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class ReplayFocusPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc)
        {
            // Returning false makes Harmony skip the native Focus method.
            return !ReplayNavigationHandler.SuppressNativeFocus(sc);
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class ReplayConfirmPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InputManager __instance)
        {
            // Cancel always reaches the native handler, even while the page is pending.
            if (__instance.CancelKeyPressed())
                return true;
            // While the page is pending, the native navigation update is skipped entirely.
            if (ReplayNavigationHandler.IsPending(__instance))
                return false;
            // Confirm on a read-only row runs natively only if ReadOnlyConfirmationHandler.Consume
            // returns true; all other input passes through unchanged.
            return !__instance.ConfirmKeyPressed() ||
                !ReplayNavigationHandler.IsReadOnly(__instance) ||
                ReadOnlyConfirmationHandler.Consume(__instance, "Replay");
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
    internal static class ReplayEnterPatch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InputManager __instance, ref bool __result)
        {
            if (!ReplayNavigationHandler.IsPending(__instance))
                return true;
            // While pending, EnterNav reports failure without running, so no focus lands before
            // the page is ready.
            __result = false;
            return false;
        }
    }
}
