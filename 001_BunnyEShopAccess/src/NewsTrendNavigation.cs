/*
 * Makes the news chart inside the phone frame navigable. TryGetPage recognises the page from the
 * click wait, the script context and a fixed chain of sprites. Update focuses the chart heading
 * once for each new frame, and SelectScope builds the rows as the heading, then the plain buttons
 * under it ordered by Index, then the phone frame root. Each control handed out is remembered in
 * KnownRows, which the labels and the Focus, EnterNav and UpdateNavigation prefixes consult until
 * Destroying drops it. TryGetLabel speaks each row, and HandleConfirmation lets only the root
 * continue the script through the native click.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppNVLMaker;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess
{
    internal static partial class NewsTrendNavigationHandler
    {
        /// <summary>
        /// Rows are keyed by native pointer, so the same control matches whichever managed wrapper
        /// reaches it. Entries stay until Destroying or Reset removes them.
        /// </summary>
        private static readonly Dictionary<IntPtr, SerializableControl> KnownRows = new Dictionary<IntPtr, SerializableControl>();
        /// <summary>
        /// Pointers of rows whose text could not be read, kept so that the warning for each row is
        /// logged once.
        /// </summary>
        private static readonly HashSet<IntPtr> UnreadableRows = new HashSet<IntPtr>();
        /// <summary>
        /// The heading frame that focus last entered. A frame from TryGetPage that differs from
        /// this one is treated as a new chart page.
        /// </summary>
        private static SerializableControl _enteredFrame;
        /// <summary>
        /// The script context that was on top when the current frame was first seen. While it is
        /// still on the stack, the page counts as active even if another context sits above it.
        /// </summary>
        private static Context _chartContext;

        internal static void Reset()
        {
            KnownRows.Clear(); UnreadableRows.Clear();
            _enteredFrame = null; _chartContext = null;
        }

        /// <summary>
        /// Needs both the managed null check and Unity's destroyed-object check. Alpha must be
        /// fully opaque, so a row that is still fading in does not count.
        /// </summary>
        private static bool Shown(SerializableControl row)
            => row != null && row && row.Visible && row.Alpha >= 1.0f && row.gameObject.activeInHierarchy;

        private static bool Same(SerializableControl left, SerializableControl right)
            => GameAccess.PointerOf(left) == GameAccess.PointerOf(right);

        /// <summary>
        /// A row is any control SelectScope recorded in KnownRows and Destroying has not removed.
        /// </summary>
        private static bool IsRow(SerializableControl row)
            => row != null && KnownRows.ContainsKey(GameAccess.PointerOf(row));

        private static bool TryGetPage(InputManager input, out SpriteControl frame, out SpriteControl root)
        {
            frame = null;
            root = null;
            // A disabled navigator, any open modal or a blocking exit popup means the chart is not
            // the page in front.
            if (!input.EnableNavigation || input._controller == null || input._navs == null
                || input._modals == null || input._modals.Count != 0
                || NativeExitPopupHandler.BlocksGameplay(input))
            {
                return false;
            }
            Controller controller = input._controller;
            // The script must be parked on a click wait that accepts clicks; HandleConfirmation
            // later releases it.
            WaitClickRequest wait = controller._waiter?._waiting?.TryCast<WaitClickRequest>();
            if (wait == null || !wait.onclick) return false;
            Contexts contexts = controller._executor?._contexts;
            bool chartActive = false;
            // Searches the whole context stack for the remembered context by pointer, not only the
            // top.
            if (_chartContext != null && contexts?.contexts != null)
            {
                foreach (Context context in contexts.contexts)
                {
                    if (GameAccess.PointerOf(context) == GameAccess.PointerOf(_chartContext))
                    {
                        chartActive = true;
                        break;
                    }
                }
            }
            // Without the remembered context on the stack, the top context must come from the news
            // macro file.
            if (!chartActive && contexts?.Top()?.GetFile() != "macro_news") return false;

            // Sprites 1000 to 1003 must form root, mask, content and frame, each the parent of the
            // next, and the navigator must accept both root and frame.
            SpriteControl candidateRoot = controller.GetSprite(1000)?.TryCast<SpriteControl>();
            SpriteControl mask = controller.GetSprite(1001)?.TryCast<SpriteControl>();
            SpriteControl content = controller.GetSprite(1002)?.TryCast<SpriteControl>();
            SpriteControl candidateFrame = controller.GetSprite(1003)?.TryCast<SpriteControl>();
            if (!Shown(candidateRoot) || candidateRoot._file != "phone_frame"
                || !input.IsValidNav(candidateRoot)
                || !Shown(mask) || mask._file != "phone_mask"
                || !Same(mask.ParentControl, candidateRoot)
                || !Shown(content) || !Same(content.ParentControl, mask)
                || !Shown(candidateFrame) || candidateFrame._file != "dlcnewspic_info"
                || !Same(candidateFrame.ParentControl, content)
                || !input.IsValidNav(candidateFrame))
            {
                return false;
            }
            frame = candidateFrame; root = candidateRoot;
            // A new frame captures the context that is on top now. An already entered frame stays
            // valid only while its captured context is still on the stack.
            if (!Same(candidateFrame, _enteredFrame))
                _chartContext = contexts.Top();
            // Example: the frame was entered before, _chartContext is set and no longer on the
            // stack, so this returns false even though frame and root were already assigned.
            return !Same(candidateFrame, _enteredFrame) || _chartContext == null || chartActive;
        }

        internal static void Update(InputManager input)
        {
            // Drops a frame Unity has destroyed, so a rebuilt page is treated as new.
            if (_enteredFrame != null && !_enteredFrame) _enteredFrame = null;
            if (!TryGetPage(input, out SpriteControl frame, out SpriteControl _))
            {
                // When the page is gone, focus is cancelled if it still rests on a chart row.
                if (IsRow(input._focus)) input.CancelNav();
                return;
            }
            // For a frame already entered, focus is not moved again, which keeps the user's place
            // among the rows.
            if (Same(frame, _enteredFrame)) return;
            _enteredFrame = frame;
            // The throwaway list is passed only so that the rows are registered in KnownRows
            // before EnterNav runs.
            SelectScope(input, new List<SerializableControl>());
            bool entered = input.EnterNav(frame);
            DebugLogger.Log(LogCategory.Handler, "NewsTrend",
                $"Initial heading;uid={frame.UID};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The native news chart heading could not receive focus.");
                ScreenReader.Say(Loc.Get("news_trend_focus_failed"), true);
            }
        }

        /// <summary>
        /// Off the page, only the chart's own rows are removed from the caller's list, and the rest
        /// is left as it was.
        /// </summary>
        internal static void SelectScope(InputManager input, List<SerializableControl> rows)
        {
            if (!TryGetPage(input, out SpriteControl heading, out SpriteControl root))
            {
                rows.RemoveAll(IsRow);
                return;
            }
            rows.Clear();
            foreach (SerializableControl control in input._navs)
            {
                ButtonControl row = control?.TryCast<ButtonControl>();
                // Rows are visible buttons directly under the heading that have no click or enter
                // handler, so they are read-only entries.
                if (Shown(row) && input.IsValidNav(row) && Same(row.ParentControl, heading)
                    && row.OnClick == null && row.OnEnter == null) rows.Add(row);
            }
            // Example: buttons with Index 3, 1 and 2 give the order heading, 1, 2, 3, root.
            rows.Sort((left, right) => left.Index.CompareTo(right.Index));
            rows.Insert(0, heading);
            rows.Add(root);
            // Every entry, including the heading and the root, is registered.
            foreach (SerializableControl row in rows) KnownRows[GameAccess.PointerOf(row)] = row;
        }

        /// <summary>
        /// True for known rows that are sprites, such as the heading and root that SelectScope
        /// inserts. The Focus prefix refuses these.
        /// </summary>
        internal static bool IsAddedAnchor(SerializableControl row)
            => IsRow(row) && row.TryCast<SpriteControl>() != null;

        /// <summary>
        /// A known row is kept out of EnterNav once its page is no longer in front.
        /// </summary>
        internal static bool Exclude(InputManager input, SerializableControl row)
            => IsRow(row) && !TryGetPage(input, out _, out _);

        internal static bool TryGetLabel(SerializableControl row, out string label)
        {
            label = string.Empty;
            // Labels are given only while the row's page is current; otherwise this returns false
            // with an empty label.
            if (!IsRow(row) || row._controller == null
                || !TryGetPage(row._controller.GetInput(), out SpriteControl heading, out SpriteControl root))
            {
                return false;
            }
            if (Same(row, heading))
            {
                label = Loc.Get("news_trend_heading");
                return true;
            }
            if (Same(row, root))
            {
                label = Loc.Get("news_trend_continue");
                return true;
            }
            // Each chart button keeps its title and its trend value under detached child 10001, at
            // indices 10003 and 10004.
            SerializableControl content = row.GetDetachedByIndex(10001);
            TextSpriteExControl title = content?.GetDetachedByIndex(10003)?.TryCast<TextSpriteExControl>();
            TextSpriteExControl value = content?.GetDetachedByIndex(10004)?.TryCast<TextSpriteExControl>();
            string text = Shown(title) ? SystemTipSubtitleHandler.Read(title) : string.Empty;
            string trend = Shown(value) ? SystemTipSubtitleHandler.Read(value) : string.Empty;
            // A missing title or trend still returns true with the read-failed label, so a label
            // is always supplied for a known row.
            if (text.Length == 0 || trend.Length == 0)
            {
                // HashSet.Add returns false for a row already recorded, so each unreadable row
                // warns once until Destroying removes it.
                if (UnreadableRows.Add(GameAccess.PointerOf(row)))
                    DebugLogger.Warning($"Unreadable native news chart row: {row.Index}.");
                label = Loc.Get("news_trend_read_failed");
                return true;
            }
            label = Loc.Get("news_trend_row", text, ProductRowFormatter.FormatTrend(trend));
            return true;
        }

        internal static bool HandleConfirmation(InputManager input)
        {
            // Returning true makes the UpdateNavigation prefix skip the original. Cancel wins over
            // Confirm when both are pressed, and the root is the last row of the scope.
            if (!TryGetPage(input, out SpriteControl _, out SpriteControl last)
                || !IsRow(input._focus) || input.CancelKeyPressed()
                || !input.ConfirmKeyPressed()) return false;
            // Confirm on the heading or on a data row is consumed without acting, because only the
            // root continues the script.
            if (!Same(input._focus, last))
            {
                ReadOnlyConfirmationHandler.Consume(input, "NewsTrend");
                return true;
            }
            // The key is swallowed but ignored while the window is unfocused or a modifier is
            // held.
            if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()) return true;
            WaitRequest previous = input._controller._waiter._waiting;
            // Focus leaves the chart before the native click releases the wait.
            input.CancelNav();
            input._controller.OnClick();
            // If the waiter still holds the same request, the click did not release it, and the
            // failure is spoken.
            if (GameAccess.PointerOf(previous) == GameAccess.PointerOf(input._controller._waiter._waiting))
            {
                DebugLogger.Warning("Native news chart confirmation did not release its wait.");
                ScreenReader.Say(Loc.Get("news_trend_continue_failed"), true);
            }
            else DebugLogger.Log(LogCategory.Handler, "NewsTrend", "Continued through the native news click.");
            return true;
        }

        /// <summary>
        /// Runs as a row is destroyed. It first takes focus off the row, then forgets the row in
        /// both sets, so a reused pointer is not taken for a row.
        /// </summary>
        internal static void Destroying(SerializableControl row)
        {
            if (!IsRow(row)) return;
            if (row._controller != null)
            {
                InputManager input = row._controller.GetInput();
                if (input != null && Same(input._focus, row)) input.CancelNav();
            }
            KnownRows.Remove(GameAccess.PointerOf(row));
            UnreadableRows.Remove(GameAccess.PointerOf(row));
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class NewsTrendFocusPatch
    {
        /// <summary>
        /// Skips Focus for the heading and root anchors; other controls are focused as normal.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc) => !NewsTrendNavigationHandler.IsAddedAnchor(sc);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
    internal static class NewsTrendEnterPatch
    {
        /// <summary>
        /// Priority.First decides the exclusion ahead of lower-priority EnterNav prefixes. Setting
        /// __result to false reports failure to the caller.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InputManager __instance, SerializableControl target, ref bool __result)
        {
            if (!NewsTrendNavigationHandler.Exclude(__instance, target)) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class NewsTrendConfirmPatch
    {
        /// <summary>
        /// At default priority, this runs after the Priority.First result prefix and the exit popup
        /// prefix at 801.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(InputManager __instance) => !NewsTrendNavigationHandler.HandleConfirmation(__instance);
    }
}
