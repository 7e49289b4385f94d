/*
 * Recognizes the native after-sales dispute form and turns it into speech. TryGetBody confirms
 * that the form frame is the front-most modal and that both its agree and refuse buttons are live,
 * ReadRequest joins four text sprites into one localized request, and TryGetChoiceLabel swaps the
 * two button labels for localized agree and refuse text. ReadText and IsAvailableChoice are the
 * per-sprite checks these share. Controls are looked up by fixed sprite indices on the native
 * controller and must belong to the frame's parent.
 */
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess {
    /// <summary>
    /// Announces the native dispute request and localizes its choice buttons.
    /// </summary>
    internal static class AfterSalesContentHandler {
        /// <summary>
        /// Succeeds only when every check passes; on any false return both out values are null.
        /// </summary>
        internal static bool TryGetBody(
            InputManager input,
            out TextSpriteControl body,
            out SerializableControl root
        ) {
            body = null;
            root = null;
            SpriteControl frame = input._controller
                .GetSprite(2301)
                ?.TryCast<SpriteControl>();
            SerializableControl frameRoot = frame?.ParentControl;
            // The frame's parent must be the last modal UID, so a form sitting behind another
            // modal is rejected.
            if (frame?._file != "service_form_frame"
                || frameRoot == null
                || !frame.Visible
                || !frame.gameObject.activeInHierarchy
                || input._modals == null
                || input._modals.Count == 0
                || input._modals[input._modals.Count - 1] != frameRoot.UID
                || !IsAvailableChoice(
                    input,
                    frameRoot,
                    2302,
                    "edubtn_service_agree"
                )
                || !IsAvailableChoice(
                    input,
                    frameRoot,
                    2303,
                    "edubtn_service_refuse"
                )) {
                return false;
            }

            // Sprite 2312 is both the returned focus body and the date field that ReadRequest
            // reads.
            TextSpriteControl controlBody = input._controller
                .GetSprite(2312)
                ?.TryCast<TextSpriteControl>();
            // An empty request, meaning any of the four fields is missing, also fails, so a
            // half-built form is not reported as ready.
            if (controlBody == null
                || !input.IsValidNav(controlBody)
                || !TitlePageNavigationHandler.BelongsTo(controlBody, frameRoot)
                || ReadRequest(frameRoot).Length == 0) {
                return false;
            }

            body = controlBody;
            root = frameRoot;
            return true;
        }

        internal static string ReadRequest(SerializableControl root) {
            string date = ReadText(
                root,
                2312
            );
            string name = ReadText(
                root,
                2313
            );
            string type = ReadText(
                root,
                2314
            );
            string reason = ReadText(
                root,
                2315
            );
            // All four fields are required; if any one is blank the result is empty rather than a
            // partial sentence, e.g. a missing reason yields an empty string.
            return date.Length == 0 || name.Length == 0 || type.Length == 0
                   || reason.Length == 0
                ? string.Empty
                : Loc.Get(
                    "after_sales_request",
                    date,
                    name,
                    type,
                    reason
                );
        }

        internal static bool TryGetChoiceLabel(
            SerializableControl control,
            out string label
        ) {
            label = string.Empty;
            SpriteControl frame = control.ParentControl
                ?.TryCast<SpriteControl>();
            // A null parent and a different frame file both fail here, because the
            // null-conditional makes _file null.
            if (frame?._file != "service_form_frame") {
                return false;
            }

            // Only the two known OnEnter keys map to label keys; any other button in the same
            // frame gets null and the method returns false.
            string key = control.TryCast<ButtonControl>()?.OnEnter?.AsString()
                switch {
                    "edubtn_service_agree" => "event_service_agree",
                    "edubtn_service_refuse" => "event_service_refuse",
                    _ => null
                };
            if (key == null) {
                return false;
            }

            label = Loc.Get(key);
            return true;
        }

        private static string ReadText(
            SerializableControl root,
            int index
        ) {
            TextSpriteControl text = root._controller.GetSprite(index)
                ?.TryCast<TextSpriteControl>();
            // Hidden, inactive or foreign text counts as empty, which in turn makes ReadRequest
            // reject the form.
            return text == null
                   || !text.Visible
                   || !text.gameObject.activeInHierarchy
                   || !TitlePageNavigationHandler.BelongsTo(text, root)
                ? string.Empty
                : TextSanitizer.Clean(text._text);
        }

        private static bool IsAvailableChoice(
            InputManager input,
            SerializableControl root,
            int index,
            string action
        ) {
            ButtonControl button = input._controller.GetSprite(index)
                ?.TryCast<ButtonControl>();
            // A choice counts only when its OnEnter key matches the expected action, it sits under
            // the form root, and the input manager both registers it and accepts it as a
            // navigation target.
            return button != null
                   && button.OnEnter?.AsString() == action
                   && TitlePageNavigationHandler.BelongsTo(button, root)
                   && input.IsRegistered(button)
                   && input.IsValidNav(button);
        }
    }
}
