/*
 * Supplies the mod's spoken text. Get resolves a key from Strings and formats it, while
 * TryGetEventLabel and TryGetNavigationLabel turn game event names or numeric ids into text
 * through the key tables. Each public method first calls Initialize, which fills the tables
 * through the Add methods.
 */
using System;
using System.Collections.Generic;

namespace BunnyEShopAccess;

public static partial class Loc
{
    private static readonly Dictionary<string, string> Strings = new(StringComparer.Ordinal);

    private static readonly Dictionary<string, string> EventLabelKeys = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<int, string> NavigationLabelKeys = new();

    /// <summary>
    /// Set only after all three Add methods finish, so later calls to Initialize return at once.
    /// </summary>
    private static bool _initialized;

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        AddStrings();
        AddEventLabels();
        AddNavigationLabels();
        _initialized = true;
    }

    public static string Get(string key, params object[] args)
    {
        if (!_initialized)
        {
            Initialize();
        }

        // A missing key is logged, and the key text is returned in place of a template.
        if (!Strings.TryGetValue(key, out var value))
        {
            DebugLogger.Warning($"缺少本地化字符串: {key}");
            return key;
        }

        if (args.Length == 0)
        {
            return value;
        }

        try
        {
            // If a placeholder index exceeds the arguments given, the exception is logged and the
            // unformatted template is returned.
            return string.Format(value, args);
        }
        catch (FormatException exception)
        {
            DebugLogger.Error($"本地化格式错误: {key}", exception);
            return value;
        }
    }

    public static bool TryGetEventLabel(string eventName, out string label)
    {
        if (!_initialized)
        {
            Initialize();
        }

        // Explicit mappings win; numbered patterns are tried only when no mapping exists.
        if (EventLabelKeys.TryGetValue(eventName, out var key))
        {
            label = Get(key);
            return true;
        }

        if (TryGetNumberedEventLabel(eventName, out label))
        {
            return true;
        }

        label = string.Empty;
        return false;
    }

    public static bool TryGetNavigationLabel(int navigationId, out string label)
    {
        if (!_initialized)
        {
            Initialize();
        }

        if (NavigationLabelKeys.TryGetValue(navigationId, out var key))
        {
            label = Get(key);
            return true;
        }

        label = string.Empty;
        return false;
    }

    private static bool TryGetNumberedEventLabel(string eventName, out string label)
    {
        if (TryParseSuffix(eventName, "sl_btn", out var slot))
        {
            // Suffixes are zero-based, so sl_btn0 becomes save slot 1.
            label = Get("event_save_slot", slot + 1);
            return true;
        }

        if (TryParseSuffix(eventName, "sl_hover", out var hover))
        {
            label = Get("event_save_slot", hover + 1);
            return true;
        }

        if (TryParseSuffix(eventName, "itembtn_", out var item))
        {
            label = Get("event_item", item + 1);
            return true;
        }

        if (TryParseSuffix(eventName, "selitembtn_", out var selectedItem))
        {
            label = Get("event_select_item", selectedItem + 1);
            return true;
        }

        label = string.Empty;
        return false;
    }

    private static bool TryParseSuffix(string value, string prefix, out int number)
    {
        number = 0;
        // The prefix match ignores case, and the rest must parse entirely as an int, so sl_btn
        // with no digits, or sl_btnA, fails.
        return value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(value[prefix.Length..], out number);
    }
}
