/*
 * Reads the current-week sales total by evaluating the native getSalesThisWeek() script on the
 * focused control's controller and passing the result through ShopWeeklyIncomeFormatter. A null
 * result, a value that is neither a number nor a string, empty formatted text and any exception
 * all return the localized unreadable-value text. A shared flag makes failures log once until the
 * next successful read. IsPending lets a caller wait while the executor is still running.
 */
using System;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>Attaches only the native current-week total to its exact focused result.</summary>
internal static class ShopWeeklyIncomeHandler
{
    private static bool _failureReported;

    internal static bool IsPending(InputManager input, SerializableControl focus)
    {
        // True only when the focus is the weekly-income entry and the controller's script executor
        // reports it is not stable.
        return ShopInformationHandler.IsWeeklyIncome(focus) && !input._controller._executor.IsStable();
    }

    internal static string Read(SerializableControl control)
    {
        try
        {
            var result = control._controller.EvalScript("getSalesThisWeek()", null);
            if (result == null ||
                (result.GetValueType() is not ScriptValueType.Number and not ScriptValueType.String))
                return Unavailable();

            string formatted = ShopWeeklyIncomeFormatter.Format(result.AsString());
            if (formatted.Length == 0) return Unavailable();
            // A good read clears the flag, so the next failure is logged again.
            _failureReported = false;
            return formatted;
        }
        catch (Exception exception)
        {
            return Unavailable(exception);
        }
    }

    private static string Unavailable(Exception? exception = null)
    {
        // Logging happens once per run of consecutive failures, but the localized fallback text is
        // returned on every failure.
        if (!_failureReported)
        {
            if (exception == null)
                DebugLogger.Warning("The native current-week sales getter returned an unsupported value.");
            else
                DebugLogger.Error("Reading native current-week sales failed", exception);
            _failureReported = true;
        }
        return Loc.Get("shop_unreadable_value");
    }
}
