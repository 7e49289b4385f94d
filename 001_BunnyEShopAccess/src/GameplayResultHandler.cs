/*
 * Turns the game's result and daily report sprites into screen reader speech. Update polls at most
 * every 100 ms. While OperationResultWaitHandler reports a held result wait, it reads three text
 * sprites under root 2300 and speaks them together once for each pair of wait pointer and texts;
 * when the wait ends, the cached pointer and texts are cleared. The static helpers check that the
 * report page and its body are visible and belong together, build the localized daily report from
 * six text sprites, and map result buttons to localization keys through ReportButtonLabelPolicy.
 * They all read text through ReadText, which returns empty for a missing, hidden, inactive or
 * foreign sprite, so callers treat empty as absent.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using Il2CppNVLMaker.Components;
using Il2CppSystem.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BunnyEShopAccess
{
    /// <summary>The native script owns the result sprites and registered navigation; this class never mutates them.</summary>
    internal sealed class GameplayResultHandler
    {
        /// <summary>
        /// Gate time for the poll: before it, Update answers from cached state without touching any
        /// sprite.
        /// </summary>
        private DateTime _nextPoll;
        private string _lastResult = string.Empty, _lastCapacity = string.Empty, _lastExtra = string.Empty;
        /// <summary>
        /// Pointer of the held wait last announced; IntPtr.Zero means no result is current, and
        /// Update returns that between polls.
        /// </summary>
        private IntPtr _action;

        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);

        /// <summary>
        /// Announces the operation result (texts 2200, 2201 and optional 2202 under root 2300) once
        /// per held result wait, and again if its text changes. True while that result is current
        /// and announced, so the late continue hint is queued after it.
        /// </summary>
        internal bool Update(GameAccess access, InputManager input)
        {
            // A result announced in the last poll still reports true for up to 100 ms, so the
            // continue hint keeps its place behind it.
            if (DateTime.UtcNow < _nextPoll) return _action != IntPtr.Zero;
            _nextPoll = DateTime.UtcNow.Add(PollInterval);
            if (!OperationResultWaitHandler.IsCurrent(input))
            {
                _action = IntPtr.Zero;
                // Clearing the pointer as well as the texts means the next held wait is announced
                // even if the game reuses the same wait object and text.
                _lastResult = _lastCapacity = _lastExtra = string.Empty;
                return false;
            }
            Controller controller = input._controller;
            SerializableControl root = controller.GetSprite(2300);
            // Any part may be empty; the join below drops empty parts, so "A", "" and "B" are
            // spoken as "A。B".
            string result = ReadText(controller, 2200, root), capacity = ReadText(controller, 2201, root),
                extra = ReadText(controller, 2202, root);
            // The held wait identifies the result, so a repeated operation with the same text is
            // announced again.
            IntPtr action = GameAccess.PointerOf(controller._waiter._waiting);
            if (action == _action && result == _lastResult && capacity == _lastCapacity && extra == _lastExtra)
                return true;
            _action = action;
            _lastResult = result; _lastCapacity = capacity; _lastExtra = extra;
            ScreenReader.Say(Loc.Get("dialog_text",
                string.Join("。", new[] { result, capacity, extra }.Where(text => text.Length > 0))), true);
            return true;
        }

        /// <summary>
        /// Succeeds only when page 3000 is visible and active, sprite 3001 shows "edu_result_frame"
        /// inside it, body 3015 belongs to it and is navigable, and ReadReport yields text; on
        /// failure both outputs are null.
        /// </summary>
        internal static bool TryGetReportBody(
            InputManager input,
            out TextSpriteControl body,
            out SerializableControl root)
        {
            body = null;
            root = null;
            Controller controller = input._controller;
            SerializableControl page = controller.GetSprite(3000);
            SpriteControl artwork = controller.GetSprite(3001)?.TryCast<SpriteControl>();

            if (page is null || !page.Visible || !page.gameObject.activeInHierarchy ||
                artwork?._file != "edu_result_frame" || !TitlePageNavigationHandler.BelongsTo(artwork, page))
                return false;

            body = controller.GetSprite(3015)?.TryCast<TextSpriteControl>();
            if (body is null || !TitlePageNavigationHandler.BelongsTo(body, page) ||
                !input.IsValidNav(body) || ReadReport(page).Length == 0)
            {
                // Reset here because body was assigned before the later checks, so a failed call
                // never hands out a partial result.
                body = null;
                return false;
            }

            root = page;
            return true;
        }

        /// <summary>
        /// Returns empty unless texts 3032, 3033 and 3034 all read; 3015, 3016 and 3017 may be
        /// empty and are passed as they are, in the argument order 3015, 3032, 3017, 3034, 3016,
        /// 3033.
        /// </summary>
        internal static string ReadReport(SerializableControl report)
        {
            Controller controller = report._controller;
            string animal = ReadText(controller, 3032, report), daily = ReadText(controller, 3033, report),
                temperature = ReadText(controller, 3034, report);
            if (animal.Length == 0 || daily.Length == 0 || temperature.Length == 0) return string.Empty;
            return Loc.Get("daily_report", ReadText(controller, 3015, report), animal,
                ReadText(controller, 3017, report), temperature, ReadText(controller, 3016, report), daily);
        }

        /// <summary>
        /// Empty when the sprite at index is missing, is not text, is hidden or inactive, or lies
        /// outside root; otherwise the sanitized text.
        /// </summary>
        internal static string ReadText(Controller controller, int index, SerializableControl root)
        {
            TextSpriteControl sprite = controller.GetSprite(index)?.TryCast<TextSpriteControl>();
            return sprite is null || !sprite.Visible || !sprite.gameObject.activeInHierarchy ||
                !TitlePageNavigationHandler.BelongsTo(sprite, root) ? string.Empty : TextSanitizer.Clean(sprite._text);
        }

        /// <summary>
        /// Only buttons 3003 and 7009 whose first detached sprite is "edu_btn_result_ok_a" look for
        /// a report frame: root is 3000 or 7000 and the icon is the next index, e.g. 3003 gives
        /// root 3000 and icon 3001. Returns false when the policy yields no key.
        /// </summary>
        internal static bool TryGetButtonLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            ButtonControl button = control.TryCast<ButtonControl>();
            SpriteControl detached = button?.GetDetached(0)?.TryCast<SpriteControl>();
            string reportFrame = null;
            if (button is { Index: 3003 or 7009 } && detached?._file == "edu_btn_result_ok_a")
            {
                int rootIndex = button.Index == 3003 ? 3000 : 7000;
                SerializableControl root = control._controller.GetSprite(rootIndex);
                SpriteControl icon = control._controller.GetSprite(rootIndex + 1)?.TryCast<SpriteControl>();
                if (root is not null && icon is not null && TitlePageNavigationHandler.BelongsTo(control, root) &&
                    TitlePageNavigationHandler.BelongsTo(icon, root)) reportFrame = icon._file;
            }
            // reportFrame stays null unless the button and the icon share that root.
            string key = ReportButtonLabelPolicy.KeyFor(detached?._file, control.Index, reportFrame);
            if (key is null) return false;
            label = Loc.Get(key);
            return true;
        }
    }
}
