/*
 * Reads the current retail price of a market product row for its spoken label. Read resolves the
 * row's click action to its script event, gets the item id from that event's exp text through
 * MarketRetailPricePolicy, evaluates the item's name and formatted price, and speaks the price
 * only when that name matches the name shown on the row. IsPending reports that a focused product
 * row may still change while the script executor is not stable. Failures return the unavailable
 * message and are logged once until the next success.
 */
using System;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static class MarketRetailPriceHandler
    {
        private static bool _failureReported;
        internal static bool IsPending(InputManager input, SerializableControl focus) =>
            MarketNavigationHandler.IsProduct(focus) && !input._controller._executor.IsStable();

        internal static string Read(SerializableControl row, string displayedName)
        {
            try
            {
                var controller = row._controller;
                string action = row.TryCast<ButtonControl>()?.OnClick?.AsString();
                // The action names a script event whose exp field is handed to the policy,
                // together with the row index, to get the item id.
                if (action == null || controller.GetEvent(action)?.TryCast<ScriptDictionary>() is not ScriptDictionary command ||
                    !command.ContainsKey("exp") ||
                    !MarketRetailPricePolicy.TryReadItemId(command["exp"].AsString(), row.Index, out int itemId))
                {
                    return Unavailable(row.Index);
                }
                var param = new ScriptDictionary();
                param["access_market_item"] = ScriptData.Create(itemId).Cast<IScriptValue>();
                // The script returns a two-element array: the item's name and its price formatted
                // with the pattern {0:n0}.
                var quote = controller.EvalScript(
                    "[getItemInfo(access_market_item).name,format('{0:n0}',getItemPrice(access_market_item))]",
                    param)?.TryCast<ScriptArray>();
                // A name mismatch means the item id does not belong to this row, so no price is
                // spoken instead of a wrong one.
                if (quote == null || quote.Count != 2 ||
                    !MarketRetailPricePolicy.MatchesQuote(displayedName,
                        quote[0].AsString(), quote[1].AsString()))
                {
                    return Unavailable(row.Index);
                }
                _failureReported = false;
                return Loc.Get("market_current_retail", quote[1].AsString());
            }
            catch (Exception exception)
            {
                return Unavailable(row.Index, exception);
            }
        }

        /// <summary>
        /// Warning and error share one flag, so a run of failures logs only its first, whatever its
        /// kind.
        /// </summary>
        private static string Unavailable(int index, Exception exception = null)
        {
            if (!_failureReported)
            {
                if (exception == null)
                {
                    DebugLogger.Warning($"The native retail quote did not match market row {index}.");
                }
                else
                {
                    DebugLogger.Error($"Reading native retail price for market row {index} failed", exception);
                }

                _failureReported = true;
            }
            return Loc.Get("market_current_retail_unavailable");
        }
    }
}
