/*
 * Runs the mod's handling of the game's save/load list and the sales-details screen through
 * Harmony patches and static state. Sales-details body controls are kept from taking focus, and
 * confirm on them goes to a read-only review. After a manual save, the SaveSlot postfix records
 * the controller and save page, and SaveCompletionHandler.Update clicks the native Return once the
 * game is idle. Delete on a focused slot row opens the game's own yes/no question. The SendEvent
 * postfixes record the answer, and SaveDeleteHandler.Update then deletes the slot's files on yes
 * and requests the list page again. The finished request is kept so the next focus announcement
 * can add the deletion notice.
 */
using System;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using Il2CppNVLMaker;
using UnityEngine.UI;

namespace BunnyEShopAccess
{
    /// <summary>
    /// A prefix that returns false skips the native Focus, so a control that IsBody accepts never
    /// receives focus through this call.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class SalesDetailsFocusPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc) =>
            !SalesDetailsNavigationHandler.IsBody(sc);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class SalesDetailsConfirmPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(InputManager __instance)
        {
            // Native navigation runs unless confirm alone is pressed on a body control while
            // navigation is enabled. When cancel and confirm are pressed together, the native code
            // handles them.
            if (!__instance.EnableNavigation ||
                !SalesDetailsNavigationHandler.IsBody(__instance._focus) ||
                __instance.CancelKeyPressed() ||
                !__instance.ConfirmKeyPressed())
            {
                return true;
            }
            if (!SalesDetailsNavigationHandler.CanReview(__instance))
            {
                return true;
            }
            // Consume's result becomes the prefix result: true lets the native UpdateNavigation
            // run as well, and false skips it for this call.
            return ReadOnlyConfirmationHandler.Consume(__instance, "SalesDetails");
        }
    }

    internal static class SaveCompletionHandler
    {
        /// <summary>
        /// Native pointers of the controller and save page seen at the slot write. A zero _page
        /// means no return is pending.
        /// </summary>
        private static IntPtr _controller;
        private static IntPtr _page;

        /// <summary>
        /// Records a return request only when sprite 7000 exists and sprite 7009 is an "sl_return"
        /// button belonging to that page. Any other screen that calls SaveSlot leaves the state
        /// unchanged.
        /// </summary>
        internal static void Saved(Controller controller)
        {
            controller.GetInput();
            SerializableControl page = controller.GetSprite(7000);
            ButtonControl ret = controller.GetSprite(7009)?.TryCast<ButtonControl>();
            // The implicit bool of a Unity object is false once the native object is destroyed, so
            // this also rejects a page that is gone.
            if (page == null || !page || ret?.OnClick?.AsString() != "sl_return" ||
                !TitlePageNavigationHandler.BelongsTo(ret, page))
            {
                return;
            }
            // Pointers are stored instead of wrappers, so Update compares the native objects
            // themselves.
            _controller = GameAccess.PointerOf(controller);
            _page = GameAccess.PointerOf(page);
            DebugLogger.Log(LogCategory.Handler, "SaveCompletion",
                $"native slot written;page={page.UID}");
        }

        /// <summary>
        /// Leaves the save page through its native Return once the game has finished saving. A save
        /// page that is still current but cannot be left is announced; any other page ends the
        /// request quietly.
        /// </summary>
        internal static void Update(InputManager input)
        {
            if (_page == IntPtr.Zero)
            {
                return;
            }
            Controller controller = input._controller;
            SerializableControl page = controller.GetSprite(7000);
            // A different controller, or a missing or replaced page, means the save page was left,
            // and the request is dropped without a message.
            if (GameAccess.PointerOf(controller) != _controller || page == null || !page ||
                GameAccess.PointerOf(page) != _page)
            {
                Reset();
                return;
            }
            // The save script may still run after the slot write, or a notice may cover the page, so
            // the return waits for both.
            if (!controller._executor.IsStable() || controller._waiter?._waiting != null ||
                !SaveLoadPageHandler.IsCurrentPage(input))
            {
                return;
            }
            // The request is cleared before the click, so it fires at most once, even when the
            // Return turns out to be unusable.
            Reset();
            ButtonControl ret = controller.GetSprite(7009)?.TryCast<ButtonControl>();
            if (!input.IsValidNav(ret) || !controller.IsEventSendable(ret.OnClick))
            {
                DebugLogger.Warning("The native save page could not be left after saving.");
                ScreenReader.Say(Loc.Get("save_return_unavailable"), true);
                return;
            }
            ret.SendClick();
            DebugLogger.Log(LogCategory.Handler, "SaveCompletion", $"native return;page={page.UID}");
        }

        internal static void Reset()
        {
            _controller = IntPtr.Zero;
            _page = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Patches the three-argument SaveSlot overload. Only its controller argument is read.
    /// </summary>
    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.SaveSlot), new[]
    {
        typeof(Controller),
        typeof(int),
        typeof(string),
    })]
    internal static class ManualSaveSlotPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Controller controller) => SaveCompletionHandler.Saved(controller);
    }

    internal static partial class SaveDeleteHandler
    {
        /// <summary>
        /// _pending lasts from the Delete key until the question has closed. _completed lasts from
        /// the deletion until CompleteAnnouncement or Reset consumes it. _questionRoot is the top
        /// modal that holds the question once it is seen, and _yesAccepted is the last yes or no
        /// observed.
        /// </summary>
        private static Request _pending;
        private static Request _completed;
        private static SerializableControl _questionRoot;
        private static bool _yesAccepted;

        /// <summary>
        /// Everything captured when Delete was pressed. Complete compares Page, Content and File
        /// with the live game to confirm the list is unchanged, and Question identifies the prompt
        /// on screen.
        /// </summary>
        private sealed record Request(
            SaveSlotFileStore.Snapshot Snapshot,
            SerializableControl Page,
            SerializableControl Content,
            ButtonControl Row,
            string File,
            string Question);

        internal static void Reset()
        {
            _pending = null;
            _completed = null;
            _questionRoot = null;
            _yesAccepted = false;
        }

        /// <summary>
        /// True while the list content sprite 7099 is still the one captured with the request. This
        /// holds after a deletion, or after a yes was accepted, until the game draws a new list.
        /// </summary>
        internal static bool IsStaleListSpeech(InputManager input)
        {
            if (!SaveLoadPageHandler.IsCurrentPage(input))
            {
                return false;
            }
            // A completed request takes precedence. A pending one counts only after its yes, so a
            // declined or unanswered question never marks list speech as stale.
            Request request = _completed ?? (_yesAccepted ? _pending : null);
            return request != null &&
                GameAccess.PointerOf(input._controller.GetSprite(7099)) ==
                GameAccess.PointerOf(request.Content);
        }

        /// <summary>
        /// True in the gap after the question is requested and before its root is recorded.
        /// SaveDeleteOpeningPatch skips native navigation during that gap.
        /// </summary>
        internal static bool IsOpening(InputManager input) =>
            _pending != null && _questionRoot == null && SaveLoadPageHandler.IsCurrentPage(input);

        internal static void Update(InputManager input)
        {
            try
            {
                // While a request is pending, Delete is not read again, and only Complete advances
                // the request.
                if (_pending != null)
                {
                    Complete(input);
                    return;
                }
                if (!UnityEngine.Application.isFocused ||
                    MenuBoundaryNavigationHandler.HasModifier() ||
                    !UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Delete) ||
                    !input.EnableNavigation || !SaveLoadPageHandler.IsCurrentPage(input))
                {
                    return;
                }
                ButtonControl row = input._focus?.TryCast<ButtonControl>();
                string action = row?.OnClick?.AsString();
                // Only slot rows count, meaning buttons whose action starts with "sl_btn" and that
                // are valid navigation targets. Other focused controls ignore Delete.
                if (row == null || action == null || !action.StartsWith("sl_btn", StringComparison.Ordinal) ||
                    !input.IsValidNav(row))
                {
                    return;
                }
                Controller controller = input._controller;
                ScriptDictionary callback = controller.GetEvent(action)?.TryCast<ScriptDictionary>();
                if (callback == null)
                {
                    throw new InvalidOperationException("The native slot event is missing.");
                }
                Event nativeEvent = new Event(action, callback);
                // The script file at the top of the executor's context stack. It is checked
                // against the event here and stored in the request for Complete to compare.
                string currentFile = controller._executor?._contexts?.Top()?.GetFile();
                DebugLogger.Log(LogCategory.Handler, "SaveDelete",
                    $"slot event={action};file={nativeEvent.file};currentFile={currentFile};label={nativeEvent.label};" +
                    $"type={nativeEvent.type};exp={nativeEvent.exp}");
                // An event with no file is treated as belonging to the current file. Any other
                // mismatch, or a slot that TryGetSlot rejects, aborts through the catch below.
                if ((!string.IsNullOrEmpty(nativeEvent.file) && nativeEvent.file != currentFile) ||
                    !SaveDeletePolicy.TryGetSlot(action, row.Index, currentFile, nativeEvent.label,
                        nativeEvent.type, nativeEvent.exp, out int slot))
                {
                    throw new InvalidOperationException("The native slot identity did not match the audited save UI.");
                }
                // A null snapshot ends the key press quietly, without the failure notice.
                SaveSlotFileStore.Snapshot snapshot = SaveSlotFileStore.Capture(controller.GetSaveRoot(), slot);
                if (snapshot == null)
                {
                    return;
                }
                // The game's file name for the slot must be the slot number plus ".nvlsav", for
                // example "14.nvlsav" for slot 14.
                if (controller._saveMgr.GetSlotFile(slot) != slot + ".nvlsav")
                {
                    throw new InvalidOperationException("The native slot path disagrees with its file.");
                }
                SerializableControl page = TitlePageNavigationHandler.GetPageRoot(input);
                SerializableControl content = controller.GetSprite(7099);
                if (page == null || content == null)
                {
                    throw new InvalidOperationException("The native save list is not ready.");
                }
                // Slots 0-5 use "delete_auto_question" with slot+1, so slot 0 is shown as 1. Later
                // slots use "delete_save_question" with slot-5, so slot 6 is 1 and slot 65 is 60.
                string question = Loc.Get(slot < 6 ? "delete_auto_question" : "delete_save_question",
                    slot < 6 ? slot + 1 : slot - 5);
                ScriptDictionary parameters = new ScriptDictionary();
                parameters["msg"] = ScriptData.Create(question).Cast<IScriptValue>();
                parameters["y"] = ScriptData.Null.Cast<IScriptValue>();
                parameters["image"] = ScriptData.Null.Cast<IScriptValue>();
                // The request is stored before Send. If the send is rejected, the throw reaches
                // the catch, which clears it again.
                _pending = new Request(snapshot, page, content, row, currentFile, question);
                if (!Send(controller, "macro_menu", "*askyesno", "call", parameters))
                {
                    throw new InvalidOperationException("The native confirmation call was rejected.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, here or in Complete, clears all deletion state before the failure
                // is logged and announced.
                Reset();
                DebugLogger.Error("Save deletion could not complete safely.", ex);
                ScreenReader.Say(Loc.Get("delete_save_failed"), true);
            }
        }

        /// <summary>
        /// Called from both SendEvent postfixes after a successful send. It reacts only to the two
        /// yes/no actions, and only while the visible question is this handler's own. A later
        /// choice overwrites an earlier one.
        /// </summary>
        internal static void ObserveChoice(Controller controller, string action)
        {
            if (action != "ynbtn_yes" && action != "ynbtn_no")
            {
                return;
            }
            if (!IsOwnQuestion(controller.GetInput()))
            {
                return;
            }
            _yesAccepted = action == "ynbtn_yes";
            DebugLogger.Log(LogCategory.Handler, "SaveDelete",
                $"native choice={action};slot={_pending.Snapshot.Slot}");
        }

        /// <summary>
        /// Runs every update while a request is pending; a throw reaches the failure path in Update.
        /// The question root is recorded when it appears. Once it has closed and the game is idle, a
        /// yes deletes the slot's files and redraws the list page, and anything else ends the request.
        /// </summary>
        private static void Complete(InputManager input)
        {
            Controller controller = input._controller;
            // "is null" keeps a recorded root recorded after the game destroys the question.
            if (_questionRoot is null)
            {
                if (IsOwnQuestion(input))
                {
                    // The root is recorded once and then used by IsOwnQuestion to tell this
                    // question apart from any later one.
                    _questionRoot = TopModal(input, controller.GetSprite(9002));
                    DebugLogger.Log(LogCategory.Handler, "SaveDelete", $"question shown;root={_questionRoot.UID}");
                }
                // Back on the idle list without the question means the prompt never opened.
                else if (SaveLoadPageHandler.IsCurrentPage(input) && controller._executor.IsStable())
                {
                    throw new InvalidOperationException("The native confirmation did not open.");
                }
                return;
            }
            // Waits until the question has closed and the script executor is stable, so the
            // answer's own script has finished first.
            if (IsOwnQuestion(input) || !controller._executor.IsStable())
            {
                return;
            }
            Request request = _pending;
            if (!_yesAccepted)
            {
                DebugLogger.Log(LogCategory.Handler, "SaveDelete", $"declined;slot={request.Snapshot.Slot}");
                Reset();
                return;
            }
            // Only the list the question was opened from may lose the slot.
            if (!SaveLoadPageHandler.IsCurrentPage(input) ||
                GameAccess.PointerOf(TitlePageNavigationHandler.GetPageRoot(input)) != GameAccess.PointerOf(request.Page) ||
                GameAccess.PointerOf(controller.GetSprite(7099)) != GameAccess.PointerOf(request.Content) ||
                controller._executor?._contexts?.Top()?.GetFile() != request.File)
            {
                throw new InvalidOperationException("The native save list changed while the question was open.");
            }
            // The request moves from pending to completed, which lets IsStaleListSpeech and
            // CompleteAnnouncement see it after the deletion.
            SaveSlotFileStore.Delete(request.Snapshot);
            _pending = null;
            _questionRoot = null;
            _yesAccepted = false;
            _completed = request;
            DebugLogger.Log(LogCategory.Handler, "SaveDelete", $"deleted slot={request.Snapshot.Slot}");
            // The list page holding the slot is requested again, so the game draws a new list
            // without the deleted save. Slots 0-5 are page 0, and every later page holds six slots.
            ButtonControl pageButton = null;
            foreach (SerializableControl control in input._navs)
            {
                // The page number is the slot divided by six. For example, slot 14 gives page 2.
                // The button must belong to the recorded page and be a valid navigation target.
                if (SaveLoadPageHandler.TryGetPageNumber(control, out int page) && page == request.Snapshot.Slot / 6 &&
                    TitlePageNavigationHandler.BelongsTo(control, request.Page) && input.IsValidNav(control))
                {
                    pageButton = control.TryCast<ButtonControl>();
                    break;
                }
            }
            // The old list is recorded first, so the title page waits for the new one before it
            // moves the focus.
            SaveLoadPageHandler.ObserveRefresh(controller);
            if (pageButton == null || !controller.SendEvent(pageButton.OnClick, new ScriptDictionary()))
            {
                throw new InvalidOperationException("The native save list could not be redrawn.");
            }
        }

        /// <summary>
        /// The yes/no text 9002 in its "yesno_frame" must show the pending request's question inside
        /// the top modal, and once recorded that modal must be the same question root.
        /// </summary>
        private static bool IsOwnQuestion(InputManager input)
        {
            // Returns false whenever no request is pending, which keeps ObserveChoice and Complete
            // from acting on an unrelated prompt.
            if (_pending == null || input == null)
            {
                return false;
            }
            TextSpriteControl text = input._controller.GetSprite(9002)?.TryCast<TextSpriteControl>();
            // The text is compared after TextSanitizer.Clean on both sides, so the displayed text
            // matches the request even after whatever Clean removes.
            if (text == null || !text || text.ParentControl?.TryCast<SpriteControl>()?._file != "yesno_frame" ||
                TextSanitizer.Clean(text._text) != TextSanitizer.Clean(_pending.Question))
            {
                return false;
            }
            SerializableControl root = TopModal(input, text);
            // Before a root is recorded, any top modal that contains the text is accepted.
            // Afterwards it must be the same native root.
            return root != null &&
                (_questionRoot is null || GameAccess.PointerOf(root) == GameAccess.PointerOf(_questionRoot));
        }

        /// <summary>
        /// The ancestor of control that is the top modal, or null when control is outside it.
        /// </summary>
        private static SerializableControl TopModal(InputManager input, SerializableControl control)
        {
            if (input._modals == null || input._modals.Count == 0)
            {
                return null;
            }
            // _modals holds UIDs, and its last entry is the topmost modal. The walk climbs parents
            // until it reaches that UID, and returns null if none matches.
            int top = input._modals[input._modals.Count - 1];
            while (control != null && control.UID != top)
            {
                control = control.ParentControl;
            }
            return control;
        }

        /// <summary>
        /// The first focus announcement on the save page after a deletion is prefixed once with the
        /// deletion notice. Elsewhere the finished request is dropped without a notice.
        /// </summary>
        internal static string CompleteAnnouncement(InputManager input, string announcement)
        {
            Request completed = _completed;
            if (completed == null)
            {
                return announcement;
            }
            // The completed request is consumed on its first call, even off the save page, so the
            // notice is added at most once.
            _completed = null;
            return SaveLoadPageHandler.IsCurrentPage(input) &&
                GameAccess.PointerOf(TitlePageNavigationHandler.GetPageRoot(input)) == GameAccess.PointerOf(completed.Page)
                ? Loc.Get("delete_save_done_focus", announcement)
                : announcement;
        }

        /// <summary>
        /// Builds a native event array in the order label, file, type, empty string, empty
        /// dictionary, true and empty string. It parses the array back through Event and throws
        /// unless file, label, type and enable match before anything is sent.
        /// </summary>
        private static bool Send(Controller controller, string file, string label, string type, ScriptDictionary parameters)
        {
            ScriptArray args = new ScriptArray();
            args.Add(ScriptData.Create(label).Cast<IScriptValue>());
            args.Add(ScriptData.Create(file).Cast<IScriptValue>());
            args.Add(ScriptData.Create(type).Cast<IScriptValue>());
            args.Add(ScriptData.Create(string.Empty).Cast<IScriptValue>());
            args.Add(new ScriptDictionary().Cast<IScriptValue>());
            args.Add(ScriptData.True.Cast<IScriptValue>());
            args.Add(ScriptData.Create(string.Empty).Cast<IScriptValue>());
            Event descriptor = new Event(string.Empty, EventExtensions.CreateEventArgs(args));
            if (descriptor.file != file || descriptor.label != label || descriptor.type != type || !descriptor.enable)
            {
                throw new InvalidOperationException("Native event descriptor validation failed.");
            }
            DebugLogger.Log(LogCategory.Handler, "SaveDelete", $"send={file}:{label};type={type}");
            return controller.SendEvent(args.Cast<IScriptValue>(), parameters);
        }
    }

    [HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), new[]
    {
        typeof(string),
        typeof(ScriptDictionary),
    })]
    internal static class SaveDeleteStringChoicePatch
    {
        // Only successful sends are passed on. ObserveChoice ignores every name except the two
        // yes/no actions.
        [HarmonyPostfix]
        private static void Postfix(Controller __instance, string name, bool __result)
        {
            if (__result)
            {
                SaveDeleteHandler.ObserveChoice(__instance, name);
            }
        }
    }

    [HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), new[]
    {
        typeof(IScriptValue),
        typeof(ScriptDictionary),
    })]
    internal static class SaveDeleteTypedChoicePatch
    {
        [HarmonyPostfix]
        private static void Postfix(Controller __instance, IScriptValue val, bool __result)
        {
            // A value that is not a script string gives null, which ObserveChoice ignores.
            if (__result)
            {
                SaveDeleteHandler.ObserveChoice(
                    __instance, val?.TryCast<ScriptDataString>()?.AsString());
            }
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class SaveDeleteOpeningPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(InputManager __instance) =>
            !SaveDeleteHandler.IsOpening(__instance);
    }

    internal static class SaveDeletePolicy
    {
        /// <summary>
        /// Accepts only actions sl_btn0 to sl_btn5, file "load" or "save", label "*slplace", type
        /// "call" and an exact two-assignment expression. For example,
        /// "tf.navSl=2;tf.recentSaveNum=14" on row 2 gives slot 14. The row number must equal
        /// rowIndex, and the slot must lie in 0-65.
        /// </summary>
        internal static bool TryGetSlot(string action, int rowIndex, string file,
            string label, string type, string expression, out int slot)
        {
            slot = -1;
            if (action == null || !System.Text.RegularExpressions.Regex.IsMatch(action, @"\Asl_btn[0-5]\z") ||
                file != "load" && file != "save" || label != "*slplace" || type != "call")
            {
                return false;
            }
            var match = System.Text.RegularExpressions.Regex.Match(
                expression ?? string.Empty, @"\Atf[.]navSl=(\d+);tf[.]recentSaveNum=(\d+)\z");
            return match.Success && int.TryParse(match.Groups[1].Value, out int actionRow) &&
                actionRow == rowIndex && int.TryParse(match.Groups[2].Value, out slot) &&
                slot >= 0 && slot <= 65;
        }
    }
}
