/*
 * Drives the native purchase quantity dialog as one focusable body with a virtual grid of actions.
 * Update detects the dialog page, finds its ItemCountWindow, walks the window's transforms to bind
 * step, max, clear, OK and close buttons, checks that each binding is unique, and focuses the
 * body. The grid's row and column choose which button TryGetLabel describes and HandleConfirm
 * clicks, while Move, Boundary and HandleHorizontal change the cell and refocus through Select.
 * Harmony prefixes skip native Focus on the body, route confirmation through HandleConfirm, and
 * reset the captured state when the window closes.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppNVLMaker;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BunnyEShopAccess
{
    /// <summary>
    /// Virtual cursor over five rows: 0 item information, 1 increase steps then max, 2 decrease
    /// steps then clear, 3 purchase, 4 back; it starts at row 1, column 0.
    /// </summary>
    internal sealed class MarketPurchaseGrid
    {
        internal int Row { get; private set; } = 1;
        internal int Column { get; private set; }

        /// <summary>
        /// Applies a purely vertical or purely horizontal move and reports whether the cell
        /// changed; diagonal input does nothing. Columns move only on rows 1 and 2 and are clamped
        /// to lastColumn, which callers pass as the step count, so with steps 1 and 10 columns run
        /// 0 to 2 and column 2 is max or clear. Column is kept across row changes.
        /// </summary>
        internal bool Move(int vertical, int horizontal, int lastColumn)
        {
            int row = Row, column = Column;
            if (vertical != 0 && horizontal == 0)
            {
                Row = Math.Clamp(Row + vertical, 0, 4);
            }
            else if (horizontal != 0 && vertical == 0 &&
                     (Row == 1 || Row == 2))
            {
                Column = Math.Clamp(Column + horizontal, 0, lastColumn);
            }
            return row != Row || column != Column;
        }
        /// <summary>
        /// Home jumps to row 0 and End to row 4; already being there returns false and leaves the
        /// column alone.
        /// </summary>
        internal bool Boundary(bool home)
        {
            int target = home ? 0 : 4;
            if (target == Row) return false;
            Row = target;
            return true;
        }
        internal void Reset() { Row = 1; Column = 0; }
    }

    internal static partial class MarketPurchaseHandler
    {
        /// <summary>
        /// One bound native button: its localisation key, its count step (0 for single actions) and
        /// its rank.
        /// </summary>
        private sealed record ActionRow(Button Button, string Key, int Step, int Rank);
        /// <summary>
        /// The navigable prefab control the dialog focuses, compared to the page body by native
        /// pointer.
        /// </summary>
        private static PrefabControl _body;
        private static ItemCountWindow _window;
        /// <summary>
        /// _suspended marks a captured dialog that is not the current page; _failureReported stops
        /// all handling, through IsCurrent, until Reset.
        /// </summary>
        private static bool _suspended, _failureReported;
        private static readonly List<ActionRow> Actions = new();
        private static readonly MarketPurchaseGrid Grid = new();
        /// <summary>
        /// Distinct step sizes in ascending order; each one is a grid column on rows 1 and 2.
        /// </summary>
        private static readonly List<int> Steps = new();
        /// <summary>
        /// Bumped on every Select and Reset, so its value changes whenever the dialog refocuses or
        /// is dropped.
        /// </summary>
        internal static long FocusRevision { get; private set; }

        /// <summary>
        /// Native button names, compared without case: btn_add{step} and btn_sub{step} change the
        /// count by a step, and the single actions are btn_max, btn_clear, btn_ok and btn_close.
        /// Rank orders the actions; those below 5 change the count.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex StepButton = new(
            @"\Abtn_(add|sub)([0-9]+)\z",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        private static readonly Dictionary<string, (string Key, int Rank)> SingleButtons =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ["btn_max"] = ("market_max", 3),
                ["btn_clear"] = ("market_clear", 4),
                ["btn_ok"] = ("market_purchase", 5),
                ["btn_close"] = ("event_back", 6)
            };

        /// <summary>
        /// The dialog counts only while sprite 7700 is visible, active and the last modal, its 7701
        /// child is the ItemCountPrefab.prefab and navigable, and the Back sprite at 7009 still has
        /// the market_return action.
        /// </summary>
        private static bool TryGetPage(InputManager input, out PrefabControl body)
        {
            body = null;
            if (input._controller == null || input._modals == null ||
                input._modals.Count == 0) return false;
            var page = input._controller.GetSprite(7700);
            var window = input._controller.GetSprite(7701)
                ?.TryCast<PrefabControl>();
            var back = input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
            if (page == null || !page || !page.Visible ||
                !page.gameObject.activeInHierarchy ||
                input._modals[input._modals.Count - 1] != page.UID ||
                window?._file != "ItemCountPrefab.prefab" ||
                !input.IsValidNav(window) ||
                !TitlePageNavigationHandler.BelongsTo(window, page) ||
                back?.OnClick?.AsString() != "market_return") return false;
            body = window;
            return true;
        }

        /// <summary>
        /// Live only after a capture with no reported failure and while the same prefab, by native
        /// pointer, is still the page body.
        /// </summary>
        private static bool IsCurrent(InputManager input) =>
            !_failureReported && _window != null && _window &&
            TryGetPage(input, out var body) &&
            GameAccess.PointerOf(body) == GameAccess.PointerOf(_body);

        internal static bool IsBody(SerializableControl control) =>
            control != null && _body != null &&
            GameAccess.PointerOf(control) == GameAccess.PointerOf(_body);

        /// <summary>
        /// On the purchase row the total depends on the count, so it is not settled while the
        /// script executor is not stable or the shown count text differs from PurchaseCount.
        /// </summary>
        internal static bool IsQuotePending(InputManager input, SerializableControl focus) =>
            IsBody(focus) && IsCurrent(input) && Grid.Row == 3 &&
            (!input._controller._executor.IsStable() ||
             TextSanitizer.Clean(_window.text_PurchaseCount?.text) != _window.PurchaseCount.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// Narrows the navigable controls to the body alone while the dialog is current.
        /// </summary>
        internal static void SelectScope(InputManager input,
            List<SerializableControl> controls)
        {
            if (!IsCurrent(input)) return;
            controls.Clear();
            controls.Add(_body);
        }

        internal static bool Move(InputManager input, int offset)
        {
            if (!IsCurrent(input)) return false;
            // Focus is re-entered when the cell changes or nothing is focused; true is returned
            // whenever the dialog is current, even at a clamped edge, so the move counts as
            // handled.
            if (Grid.Move(offset, 0, Steps.Count) || input._focus == null) Select(input);
            return true;
        }

        internal static void HandleHorizontal(InputManager input)
        {
            if (!IsCurrent(input) || !input.EnableNavigation || !IsBody(input._focus) ||
                !Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()) return;
            bool left = Input.GetKeyDown(KeyCode.LeftArrow), right = Input.GetKeyDown(KeyCode.RightArrow);
            // Exactly one of Left or Right must be newly pressed, with Up and Down not held.
            if (left == right || Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.DownArrow)) return;
            if (Grid.Move(0, left ? -1 : 1, Steps.Count)) Select(input);
        }

        internal static bool Boundary(InputManager input, bool home)
        {
            if (!IsCurrent(input)) return false;
            if (Grid.Boundary(home) || input._focus == null) Select(input);
            return true;
        }

        private static void Select(InputManager input)
        {
            FocusRevision++;
            bool entered = input.EnterNav(_body);
            DebugLogger.Log(LogCategory.Handler, "MarketPurchase",
                $"row={Grid.Row};column={Grid.Column};entered={entered}");
            // A failed entry is reported once, after which IsCurrent stays false until Reset.
            if (!entered) ReportFailure();
        }

        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            if (!IsBody(control) || control._controller == null ||
                !IsCurrent(control._controller.GetInput())) return false;
            string count = TextSanitizer.Clean(_window.text_PurchaseCount.text);
            // Row 0 speaks the item name and the count; it has no action, and CurrentAction would
            // throw for it.
            if (Grid.Row == 0)
            {
                label = Loc.Get("market_purchase_body",
                    TextSanitizer.Clean(_window.text_ItemName.text), count);
                return true;
            }
            var action = CurrentAction();
            string name = action.Key switch
            {
                "market_clear" => Loc.Get("market_minimum"),
                "market_max" => Loc.Get("dialog_text", TextSanitizer.Clean(_window.text_Max.text)),
                "market_purchase" => Loc.Get("dialog_text",
                    TextSanitizer.Clean(_window.text_Ok.text)),
                _ => Loc.Get(action.Key, action.Step)
            };
            // The purchase row adds the total for the current PurchaseCount, count-changing
            // actions (rank below 5: increase, decrease, max, clear) also speak the count, and
            // Back speaks its name alone.
            label = action.Key == "market_purchase"
                ? MarketPurchaseTotalHandler.Read(control._controller, name,
                    _window.PurchaseCount)
                : action.Rank < 5
                ? Loc.Get("market_purchase_action", name, count) : name;
            return true;
        }

        internal static bool HandleConfirm(InputManager input)
        {
            // Only a confirm press without cancel on the focused body is taken over; otherwise
            // native UpdateNavigation runs.
            if (!IsCurrent(input) || !IsBody(input._focus) ||
                !input.ConfirmKeyPressed() || input.CancelKeyPressed()) return false;
            // From here true is returned even when nothing is clicked, so native UpdateNavigation
            // is skipped for this frame.
            if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()) return true;
            // Only a fresh Enter or keypad Enter press clicks; confirm inputs other than these two
            // keys do nothing.
            if (!Input.GetKeyDown(KeyCode.Return) &&
                !Input.GetKeyDown(KeyCode.KeypadEnter)) return true;
            if (Grid.Row == 0) return true;
            var action = CurrentAction();
            // A missing, inactive or non-interactable button is announced as unavailable instead
            // of clicked.
            if (action.Button == null || !action.Button.gameObject.activeInHierarchy || !action.Button.IsInteractable())
            {
                ScreenReader.Say(Loc.Get("market_action_unavailable"), true);
                return true;
            }
            DebugLogger.Log(LogCategory.Handler, "MarketPurchase",
                $"invoke={action.Key};step={action.Step};before={_window.PurchaseCount}");
            // Clicking through the button's own onClick lets the native window apply the change to
            // the count.
            action.Button.onClick.Invoke();
            return true;
        }

        /// <summary>
        /// Captures the quantity window when its page is first seen, builds the action grid from
        /// the window's buttons and focuses the body. While another modal covers the page the
        /// dialog is suspended, and focus returns to the body when it shows again.
        /// </summary>
        internal static void Update(InputManager input)
        {
            if (!TryGetPage(input, out var body))
            {
                // A window that is only covered keeps its state; one that is gone drops it.
                if (_window != null && _window && _body != null && _body) _suspended = true;
                else if (_window is not null || _body is not null) Reset();
                return;
            }
            // For the same prefab, only a dialog coming back after being covered is refocused; one
            // whose failure was reported is left alone.
            if (GameAccess.PointerOf(body) == GameAccess.PointerOf(_body))
            {
                if (!_suspended || _failureReported || _window == null || !_window) return;
                _suspended = false;
                Select(input);
                return;
            }
            // A new prefab replaces all state; if the window component is not found yet, nothing
            // is captured and a later Update tries again.
            var window = body.GetComponentInChildren<ItemCountWindow>();
            if (window == null || !window) return;
            Reset();
            _body = body;
            _window = window;
            Bind(window.transform);
            // Sorting makes columns ascend: bound buttons add10, add1 and add100 give Steps 1, 10,
            // 100, columns 0 to 2, and max or clear at column 3.
            Steps.Sort();
            DebugLogger.Log(LogCategory.Handler, "MarketPurchase",
                $"actions={Actions.Count};steps={string.Join(",", Steps)}");
            // An unsupported layout is reported once and leaves the native dialog alone.
            if (!ValidateGridBindings())
            {
                ReportFailure();
                return;
            }
            Select(input);
        }

        /// <summary>
        /// Adds every button under node, inactive ones too, whose name is a known binding.
        /// </summary>
        private static void Bind(Transform node)
        {
            var button = node.gameObject.GetComponent<Button>();
            string name = node.gameObject.name ?? string.Empty;
            var match = StepButton.Match(name);
            // NumberStyles.None allows digits only, and step 0 is not bound.
            if (button != null && match.Success &&
                int.TryParse(match.Groups[2].Value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int step) && step > 0)
            {
                bool increase = string.Equals(match.Groups[1].Value, "add", StringComparison.OrdinalIgnoreCase);
                Actions.Add(new ActionRow(button, increase ? "market_increase" : "market_decrease", step,
                    increase ? 1 : 2));
                // Both the add and sub buttons carry the same step, so it is stored once.
                if (!Steps.Contains(step)) Steps.Add(step);
            }
            else if (button != null && SingleButtons.TryGetValue(name, out var single))
            {
                Actions.Add(new ActionRow(button, single.Key, 0, single.Rank));
            }
            // Recurses depth-first into every child.
            for (int i = 0; i < node.childCount; i++) Bind(node.GetChild(i));
        }

        /// <summary>
        /// The native window is closing, so its captured body must not stay current.
        /// </summary>
        internal static void Closing(ItemCountWindow window)
        {
            // Only the window captured here resets the state; another ItemCountWindow closing is
            // ignored.
            if (_window is null || GameAccess.PointerOf(window) != GameAccess.PointerOf(_window)) return;
            DebugLogger.Log(LogCategory.Handler, "MarketPurchase", "closing");
            Reset();
        }

        /// <summary>
        /// Warns and speaks once per capture; the flag also makes IsCurrent false, leaving the
        /// native dialog alone.
        /// </summary>
        private static void ReportFailure()
        {
            if (_failureReported) return;
            _failureReported = true;
            DebugLogger.Warning("The native purchase prefab has an unsupported or unavailable button binding.");
            ScreenReader.Say(Loc.Get("market_read_failed"), true);
        }

        internal static void Reset()
        {
            _body = null;
            _window = null;
            Actions.Clear();
            Steps.Clear();
            Grid.Reset();
            _suspended = false;
            _failureReported = false;
            FocusRevision++;
        }

        /// <summary>
        /// Each single action must be bound exactly once, and each step needs exactly one increase
        /// and one decrease button; an add5 without a sub5, for example, fails the layout.
        /// </summary>
        private static bool ValidateGridBindings()
        {
            foreach (var key in new[] { "market_max", "market_clear",
                     "market_purchase", "event_back" })
            {
                if (Actions.FindAll(action => action.Key == key).Count != 1)
                {
                    return false;
                }
            }
            foreach (int step in Steps)
            {
                foreach (var key in new[] { "market_increase", "market_decrease" })
                {
                    if (Actions.FindAll(action => action.Key == key && action.Step == step).Count != 1)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Column Steps.Count on rows 1 and 2 picks max or clear, and a smaller column picks the
        /// step at that index; the validated bindings guarantee a match.
        /// </summary>
        private static ActionRow CurrentAction()
        {
            string key = Grid.Row switch
            {
                1 => Grid.Column == Steps.Count ? "market_max" : "market_increase",
                2 => Grid.Column == Steps.Count ? "market_clear" : "market_decrease",
                3 => "market_purchase",
                4 => "event_back",
                _ => throw new InvalidOperationException("The quantity information row has no action.")
            };
            int step = key is "market_increase" or "market_decrease" ? Steps[Grid.Column] : 0;
            return Actions.Find(action => action.Key == key && action.Step == step) ??
                   throw new InvalidOperationException("The validated native purchase binding is missing.");
        }
    }

    [HarmonyPatch(typeof(InputManager), "Focus")]
    internal static class MarketPurchaseFocusPatch
    {
        /// <summary>
        /// Skips native Focus only for the body; every other control focuses normally.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc) => !MarketPurchaseHandler.IsBody(sc);
    }

    [HarmonyPatch(typeof(InputManager), "UpdateNavigation")]
    internal static class MarketPurchaseConfirmPatch
    {
        /// <summary>
        /// HandleConfirm returning true skips native UpdateNavigation for that call.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(InputManager __instance) =>
            !MarketPurchaseHandler.HandleConfirm(__instance);
    }

    [HarmonyPatch(typeof(ItemCountWindow), "ClosePrefab")]
    internal static class MarketPurchaseClosingPatch
    {
        /// <summary>
        /// Runs before ClosePrefab, so the captured state is dropped before the window goes.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ItemCountWindow __instance) =>
            MarketPurchaseHandler.Closing(__instance);
    }
}
