/*
 * Wraps MelonLoader logging. Log writes only when Main.DebugMode is on, adding a category prefix
 * and an optional bracketed source. Warning and Error always write, prefixed with the mod name.
 */
using System;
using MelonLoader;

namespace BunnyEShopAccess;

public static class DebugLogger
{
    public static void Log(LogCategory category, string message)
    {
        if (!Main.DebugMode) return;
        MelonLogger.Msg(Prefix(category) + " " + message);
    }

    public static void Log(LogCategory category, string source, string message) =>
        Log(category, "[" + source + "] " + message);

    public static void LogScreenReader(string text) => Log(LogCategory.ScreenReader, text);

    public static void Warning(string message) => MelonLogger.Warning("[BunnyEShopAccess] " + message);

    public static void Error(string message, Exception exception) => MelonLogger.Error($"[BunnyEShopAccess] {message}: {exception}");

    /// <summary>
    /// Unlisted categories fall back to [DEBUG].
    /// </summary>
    private static string Prefix(LogCategory category) => category switch
    {
        LogCategory.ScreenReader => "[SR]",
        LogCategory.State => "[STATE]",
        LogCategory.Handler => "[HANDLER]",
        LogCategory.Game => "[GAME]",
        _ => "[DEBUG]"
    };
}
