/*
 * Builds the spoken label for a place button on the outing map: the place name plus its collection
 * progress. IsRow recognizes the button by its placebtn_ action, its parent 7002 and its
 * normal/over images, and those images also mark free mode. TryGetLabel reads the name from nested
 * text 10001→10003 and rebuilds the button's bound event to get the place id from its expression.
 * It then fetches counts, through FreeOutingCollectionHandler in free mode or otherwise through
 * the itemCollectionRate script. When the counts can't be read, it still returns a label saying
 * collection is unavailable.
 */
using System;
using System.Globalization;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static class OutingCollectionHandler
    {
        /// <summary>
        /// freeMode is set from the two images even when the method then returns false.
        /// </summary>
        private static bool IsRow(SerializableControl control, out bool freeMode)
        {
            freeMode = false;
            if (control is null || !control || control._controller is null
                || control.TryCast<ButtonControl>() is not ButtonControl row) return false;
            var action = row.OnClick?.AsString();
            var normal = (control.GetDetachedByIndex(10001)?.TryCast<SpriteControl>())?._file;
            var over = (control.GetDetachedByIndex(10002)?.TryCast<SpriteControl>())?._file;
            freeMode = normal == "dlc_mapbutton_normal" && over == "dlc_mapbutton_over";
            return action is not null && action.StartsWith("placebtn_", StringComparison.Ordinal)
                && row.ParentControl?.Index == 7002 && (freeMode || normal == "mapbtn_normal" && over == "mapbtn_over");
        }

        /// <summary>
        /// A place row is focused while the script executor is not yet stable.
        /// </summary>
        internal static bool IsPending(InputManager input, SerializableControl focus) =>
            IsRow(focus, out _) && !input._controller._executor.IsStable();

        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            if (!IsRow(control, out var freeMode)) return false;
            var name = control.GetDetachedByIndex(10001)?.GetDetachedByIndex(10003)
                ?.TryCast<TextSpriteControl>();
            if (!OutingCollectionFormatter.TryGetName(name?._text, out var place, freeMode)) return false;
            var controller = control._controller;
            string action = default;
            ScriptDictionary binding = default;
            Event evaluated = default;
            try
            {
                action = control.TryCast<ButtonControl>().OnClick.AsString();
                binding = controller.GetEvent(action)?.TryCast<ScriptDictionary>();
                if (binding is not null)
                {
                    evaluated = new Event(action, binding);
                    // Only a jump to *return whose expression is placeButtonClickExp(id) yields a
                    // place id.
                    if (evaluated.type == "jump"
                        && evaluated.label == "*return"
                        && OutingCollectionFormatter.TryGetPlaceId(evaluated.exp, out var placeId))
                    {
                        // The id goes into a fresh variable dictionary so the script can read it
                        // as access_outing_place.
                        var variables = new ScriptDictionary();
                        variables["access_outing_place"] = ScriptData.Create(placeId).Cast<IScriptValue>();
                        if (freeMode)
                        {
                            if (FreeOutingCollectionHandler.TryReadCounts(
                                    controller, variables, out var current, out var total))
                            {
                                // A total of zero returns false with no label at all, unlike the
                                // other failures, which fall through to the unavailable label.
                                if (total == 0)
                                    return false;
                                if (OutingCollectionFormatter.TryFormat(name._text, current, total, out label,
                                        allowUnstarred: true))
                                    return true;
                            }
                        }
                        else if (controller.EvalScript("itemCollectionRate(access_outing_place)", variables)
                                ?.TryCast<ScriptArray>() is ScriptArray result && result.Count == 2
                            && int.TryParse(result[0].AsString(), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var current)
                            && int.TryParse(result[1].AsString(), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var total)
                            && OutingCollectionFormatter.TryFormat(name._text, current, total, out label))
                            return true;
                    }
                }
                // Reached when the binding is missing, is not a jump to *return, has unreadable
                // counts, or TryFormat rejects them.
                DebugLogger.Warning("The native place collection binding or counts were invalid.");
            }
            catch (Exception ex)
            {
                DebugLogger.Error("Reading native place collection counts failed", ex);
            }
            // The row was recognized, so a name-only label is still returned as success.
            label = Loc.Get("outing_collection_unavailable", place);
            return true;
        }
    }
}
