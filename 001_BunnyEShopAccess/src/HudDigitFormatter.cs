/*
 * Reads numbers drawn as digit image sprites and makes the initial shop details page navigable.
 * HudDigitFormatter orders glyphs left to right and turns file names made of a prefix and one
 * digit into text. The shop handler finds the page as the topmost modal ancestor of question 7012
 * that holds Confirm and Back buttons, recognised by their jump actions through
 * InitialShopDetailsPolicy. SelectScope lists the readable information rows in InformationOrder,
 * then Confirm and Back, and records those rows in Information, which IsInformation, TryGetLabel
 * and the patches consult. Update enters the question once per page, and Harmony prefixes keep
 * information rows out of native Focus and pass confirm on them to ReadOnlyConfirmationHandler.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.Injection;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BunnyEShopAccess
{
    internal static class HudDigitFormatter
    {
        /// <summary>
        /// Example with prefix "num_": files "num_3" at X 20 and "num_1" at X 5 give "13". A glyph
        /// that is not exactly the prefix plus one ASCII digit makes the whole read fail, and no
        /// glyphs gives false with empty text.
        /// </summary>
        internal static bool TryRead(IEnumerable<(float X, string File)> glyphs, string prefix, out string text)
        {
            text = string.Empty;
            var ordered = new List<(float X, string File)>(glyphs);
            // Sorting by X makes the digit order follow screen position, not enumeration order.
            ordered.Sort((left, right) => left.X.CompareTo(right.X));
            var digits = new StringBuilder();
            foreach ((float X, string File) glyph in ordered)
            {
                if (!glyph.File.StartsWith(prefix, StringComparison.Ordinal) || glyph.File.Length != prefix.Length + 1)
                    return false;
                char digit = glyph.File[prefix.Length];
                if (digit is < '0' or > '9') return false;
                digits.Append(digit);
            }
            text = digits.ToString();
            return text.Length > 0;
        }
    }

    internal static partial class InitialShopDetailsNavigationHandler
    {
        /// <summary>
        /// Maps the pointer of each information row recorded by SelectScope to its sprite; entries
        /// leave only through Destroying or Reset.
        /// </summary>
        private static readonly Dictionary<IntPtr, TextSpriteExControl> Information = new();
        /// <summary>
        /// Page whose question was last entered; it is dropped once the Unity object is destroyed.
        /// </summary>
        private static SerializableControl _enteredPage;

        internal static void Reset()
        {
            Information.Clear();
            _enteredPage = null;
        }

        private static bool Shown(SerializableControl control) =>
            control is not null && control && control.Visible && control.Alpha > 0 && control.gameObject.activeInHierarchy;

        /// <summary>
        /// OnClick must be a ScriptArray of exactly six elements; its first four, with the file of
        /// detached image 10001, go to the policy as target, file, command and expression.
        /// </summary>
        private static string ActionKey(ButtonControl button)
        {
            if (button is null || !button) return null;
            ScriptArray action = button.OnClick?.TryCast<ScriptArray>();
            if (action is null || action.Count is not 6) return null;
            SpriteControl image = button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
            return InitialShopDetailsPolicy.ActionKey(image?._file, action[0]?.AsString(), action[1]?.AsString(),
                action[2]?.AsString(), action[3]?.AsString());
        }

        /// <summary>
        /// The page is the topmost modal that holds the native question 7012, shown and navigable,
        /// with its Confirm and Back buttons among the navigable controls under it.
        /// </summary>
        private static bool TryGetPage(InputManager input, out SpriteControl page, out ButtonControl confirm,
            out ButtonControl back)
        {
            page = null; confirm = null; back = null;
            if (input._controller is null || input._navs is null || input._modals is null || input._modals.Count == 0 ||
                !input.EnableNavigation) return false;
            // The page is the ancestor of 7012 whose UID is the top modal, so the question must
            // lie under the topmost modal or the walk ends at null.
            int top = input._modals[input._modals.Count - 1];
            SerializableControl owner = input._controller.GetSprite(7012);
            while (owner is not null && owner.UID != top) owner = owner.ParentControl;
            SpriteControl candidate = owner?.TryCast<SpriteControl>();
            // The question 7012 itself must be readable for the page to count.
            if (!Shown(candidate) || ReadableRow(input, candidate, 7012) is null) return false;
            foreach (SerializableControl control in input._navs)
            {
                ButtonControl button = control?.TryCast<ButtonControl>();
                if (!Shown(button) || !input.IsValidNav(button) || !TitlePageNavigationHandler.BelongsTo(button, candidate))
                    continue;
                string key = ActionKey(button);
                // ??= keeps the first match in _navs order when several buttons carry the same
                // action.
                if (key == "initial_shop_confirm") confirm ??= button;
                else if (key == "event_back") back ??= button;
            }
            // Both buttons are required; without either, all outputs stay null.
            if (confirm is null || back is null)
            {
                confirm = null; back = null;
                return false;
            }
            page = candidate;
            return true;
        }

        /// <summary>
        /// Null unless the row at index is a shown, navigable text of the page with laid-out text.
        /// </summary>
        private static TextSpriteExControl ReadableRow(InputManager input, SpriteControl page, int index)
        {
            TextSpriteExControl row = input._controller.GetSprite(index)?.TryCast<TextSpriteExControl>();
            return Shown(row) && row._innertxt is not null && row._innertxt && row._innertxt.Count > 0 &&
                input.IsValidNav(row) && TitlePageNavigationHandler.BelongsTo(row, page) ? row : null;
        }

        internal static bool IsInformation(SerializableControl control) =>
            control is not null && Information.ContainsKey(GameAccess.PointerOf(control));

        /// <summary>
        /// Information rows read their own text; Confirm and Back read their action.
        /// </summary>
        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            // Labels are given only while the page is current, looked up through the control's own
            // controller.
            if (control is null || !control || control._controller is null ||
                !TryGetPage(control._controller.GetInput(), out SpriteControl page, out ButtonControl confirm,
                    out ButtonControl back)) return false;
            if (IsInformation(control))
            {
                TextSpriteExControl row = ReadableRow(control._controller.GetInput(), page, control.Index);
                // A recorded pointer must still be the live sprite at its index, so a replaced
                // sprite gets no label.
                if (row is null || GameAccess.PointerOf(row) != GameAccess.PointerOf(control)) return false;
                label = Loc.Get("dialog_text", SystemTipSubtitleHandler.Read(row));
                return true;
            }
            if (GameAccess.PointerOf(control) != GameAccess.PointerOf(confirm) &&
                GameAccess.PointerOf(control) != GameAccess.PointerOf(back)) return false;
            // ActionKey is not null here, because TryGetPage matched this button by that key.
            label = Loc.Get(ActionKey(control.Cast<ButtonControl>()));
            return true;
        }

        internal static void Update(InputManager input)
        {
            if (_enteredPage is not null && !_enteredPage)
                _enteredPage = null;
            if (!TryGetPage(input, out SpriteControl page, out _, out _) ||
                GameAccess.PointerOf(page) == GameAccess.PointerOf(_enteredPage))
                return;

            _enteredPage = page;
            var rows = new List<SerializableControl>();
            // Called only to fill Information before focus moves; the collected list is discarded.
            SelectScope(input, rows);
            // Public EnterNav moves keyboard focus from the parent scope to the native question.
            bool entered = input.EnterNav(input._controller.GetSprite(7012));
            DebugLogger.Log(LogCategory.Handler, "InitialShopDetails",
                $"initial question;uid={page.UID};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The native initial-shop question could not receive focus.");
                ScreenReader.Say(Loc.Get("initial_shop_details_focus_failed"), true);
            }
        }

        internal static void SelectScope(InputManager input, List<SerializableControl> rows)
        {
            if (!TryGetPage(input, out SpriteControl page, out ButtonControl confirm, out ButtonControl back)) return;
            rows.Clear();

            // Missing or unreadable rows are skipped, and order follows InformationOrder, so 7014
            // comes before 7013.
            foreach (int index in InitialShopDetailsPolicy.InformationOrder)
            {
                TextSpriteExControl sprite = ReadableRow(input, page, index);
                if (sprite is null) continue;
                Information[GameAccess.PointerOf(sprite)] = sprite;
                rows.Add(sprite);
            }

            rows.Add(confirm);
            rows.Add(back);
        }

        internal static bool CanConfirmInformation(InputManager input) =>
            IsInformation(input._focus) && TryGetPage(input, out _, out _, out _);

        /// <summary>
        /// Cancels focus if it rests on the destroyed row, then forgets the row.
        /// </summary>
        internal static void Destroying(SerializableControl control)
        {
            if (!IsInformation(control)) return;
            if (control._controller is not null)
            {
                InputManager input = control._controller.GetInput();
                if (input is not null && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(control))
                    input.CancelNav();
            }
            Information.Remove(GameAccess.PointerOf(control));
        }
    }

    internal static class InitialShopDetailsPolicy
    {
        /// <summary>The three sales rows, express service, restock, discount, labor, foot traffic, cash and debt in native order.</summary>
        internal static IReadOnlyList<int> InformationOrder { get; } =
            Array.AsReadOnly(new[] { 7014, 7013, 7015, 7016, 7017, 7018, 7019, 7020, 7032, 7033 });

        /// <summary>
        /// Needs an empty file and expression and the command "jump", then maps the image and
        /// target pair; e.g. ("dlc_shoptype_back_a", "*return", "", "jump", "") gives "event_back",
        /// and any other pair gives null.
        /// </summary>
        internal static string ActionKey(string image, string target, string file, string command, string expression) =>
            file == "" && command == "jump" && expression == "" ? (image, target) switch
            {
                ("dlc_shoptype_confirm_a", "*ok") => "initial_shop_confirm",
                ("dlc_shoptype_back_a", "*return") => "event_back",
                _ => null
            } : null;
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class InitialShopDetailsFocusPatch
    {
        [HarmonyPrefix]
        static bool Prefix(SerializableControl sc) => !InitialShopDetailsNavigationHandler.IsInformation(sc);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class InitialShopDetailsConfirmPatch
    {
        [HarmonyPrefix]
        static bool Prefix(InputManager __instance)
        {
            // Native UpdateNavigation runs unless an information row of the current page is
            // focused and confirm, not cancel, is pressed.
            if (!InitialShopDetailsNavigationHandler.CanConfirmInformation(__instance) ||
                __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
                return true;
            return ReadOnlyConfirmationHandler.Consume(__instance, "InitialShopDetails");
        }
    }
}
