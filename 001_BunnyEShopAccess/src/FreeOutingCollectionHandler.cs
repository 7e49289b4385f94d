/*
 * Counts the distinct item ids that the save's eventlist_free_map_label table lists for the
 * current outing place. It also counts how many of them the script function isOnMarket reports as
 * true. Malformed data gives false, and a place missing from the table gives true with 0 of 0.
 */
namespace BunnyEShopAccess;

internal static class FreeOutingCollectionHandler
{
    internal static bool TryReadCounts(
        Il2CppNVLMaker.Controller controller,
        Il2CppNVLMaker.ScriptDictionary parameters,
        out int current,
        out int total)
    {
        // Outputs start at zero. On a mid-loop failure, current may already be incremented, so
        // callers should ignore the outputs when the result is false.
        current = total = 0;
        var context = controller._executor._contexts.@global.variables;
        var flags = context.ContainsKey("f")
            ? context["f"]?.TryCast<Il2CppNVLMaker.ScriptDictionary>()
            : null;
        var save = context.ContainsKey("tf")
            ? context["tf"]?.TryCast<Il2CppNVLMaker.ScriptDictionary>()
            : null;
        // Requires a truthy f.GameMode and a tf dictionary that holds the label table.
        if (flags is null || !flags.ContainsKey("GameMode") ||
            !flags["GameMode"].AsBool() || save is null ||
            !save.ContainsKey("eventlist_free_map_label"))
        {
            return false;
        }

        var labels = save["eventlist_free_map_label"]
            ?.TryCast<Il2CppNVLMaker.ScriptDictionary>();
        // The place is resolved by evaluating a script expression against the caller's parameters.
        var place = controller.EvalScript(
            "getPlaceInfo(access_outing_place)",
            parameters)?.TryCast<Il2CppNVLMaker.ScriptDictionary>();
        if (labels is null || place is null || !place.ContainsKey("name"))
            return false;
        var name = place["name"]?.AsString();
        if (string.IsNullOrEmpty(name)) return false;
        // A place with no entry is a valid empty result, not an error.
        if (!labels.ContainsKey(name)) return true;

        var places = labels[name]?.TryCast<Il2CppNVLMaker.ScriptDictionary>();
        if (places is null) return false;
        // The set removes duplicates across locations: ids 5, 7 and 5 give a total of 2.
        var itemIds = new HashSet<int>();
        foreach (var location in places)
        {
            var items = location.Value?.TryCast<Il2CppNVLMaker.ScriptArray>();
            if (items is null) return false;
            foreach (var entry in items)
            {
                var item = entry?.TryCast<Il2CppNVLMaker.ScriptDictionary>();
                if (item is null) return false;
                var value = item.ContainsKey("itemid")
                    ? item["itemid"]?.AsString()
                    : null;
                // A missing or empty itemid is skipped. NumberStyles.None rejects signs, spaces
                // and separators such as "-3", " 4" or "1,000", and any such id, or zero, fails
                // the whole read.
                if (string.IsNullOrEmpty(value)) continue;
                if (!int.TryParse(
                        value,
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out var id) || id <= 0) return false;
                itemIds.Add(id);
            }
        }

        foreach (var id in itemIds)
        {
            // This overwrites access_outing_item in the caller's parameters, so it keeps the last
            // id after the loop.
            parameters["access_outing_item"] = Il2CppNVLMaker.ScriptData.Create(id)
                .Cast<Il2CppNVLMaker.IScriptValue>();
            var result = controller.EvalScript(
                "isOnMarket(access_outing_item)",
                parameters);
            // Only the exact strings "0" and "1" are accepted; any other result aborts the count.
            if (result is null || (result.AsString() is not ("0" or "1")))
                return false;
            if (result.AsBool()) current++;
        }
        total = itemIds.Count;
        return true;
    }
}
