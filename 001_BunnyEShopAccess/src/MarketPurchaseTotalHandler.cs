/*
 * Builds the spoken purchase total for a proposed quantity by evaluating a read-only game script
 * expression with the quantity bound as access_purchase_quantity. Read accepts only a non-negative
 * integer result. Anything else, including an exception, yields the unavailable message, and only
 * the first failure after a success is logged.
 */
using System;
using System.Globalization;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    // The quote is the cash deduction: current money minus the money left after
    // buying the proposed quantity, clamped to the money flag's limits.
    internal static class MarketPurchaseTotalHandler
    {
        /// <summary>
        /// The remaining money is built as a string and evaluated with an (int) cast before
        /// setLimit clamps it. With total money 1000, quantity 5 and market price 30, the inner
        /// value is 1000+(-150) = 850, so the quote is 150 unless clamping changes it.
        /// </summary>
        private const string QuoteExpression =
            "getTotalMoney()-setLimit(eval('(int)('+getTotalMoney()+'+'+" +
            "(-access_purchase_quantity*getItemMarketPrice(f.cur_item_id))+')')," +
            "getFlagInfo('金钱').min,getFlagInfo('金钱').max)";
        /// <summary>
        /// Limits logging to one entry per run of failures; a successful quote clears it.
        /// </summary>
        private static bool _failureReported;

        internal static string Read(Controller controller, string name, int quantity)
        {
            try
            {
                var values = new ScriptDictionary();
                values["access_purchase_quantity"] = ScriptData.Create(quantity).Cast<IScriptValue>();
                var quote = controller.EvalScript(QuoteExpression, values);
                // A non-integer or negative result is treated as unavailable, for example when
                // clamping raises the remainder above current money.
                if (quote == null || quote.GetValueType() != ScriptValueType.Int ||
                    !long.TryParse(quote.AsString(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out long cost) || cost < 0)
                {
                    return Unavailable(name, quantity, null);
                }
                _failureReported = false;
                return Loc.Get("market_purchase_total", name, quantity, cost);
            }
            catch (Exception exception)
            {
                return Unavailable(name, quantity, exception);
            }
        }

        private static string Unavailable(string name, int quantity, Exception exception)
        {
            if (!_failureReported)
            {
                if (exception == null)
                {
                    DebugLogger.Warning("The native purchase quote returned an invalid cash deduction.");
                }
                else
                {
                    DebugLogger.Error("The read-only native purchase quote failed", exception);
                }
                _failureReported = true;
            }
            return Loc.Get("market_purchase_total_unavailable", name, quantity);
        }
    }
}
