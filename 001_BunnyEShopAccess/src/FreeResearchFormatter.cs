/*
 * Turns raw on-screen research texts into localized spoken strings. Fixed text formats are matched
 * with anchored regular expressions and mapped to message keys. Text that matches no format falls
 * back to a generic message or is returned with only its level tokens rewritten.
 */
using System.Text.RegularExpressions;

namespace BunnyEShopAccess;

internal static class FreeResearchFormatter
{
    /// <summary>
    /// "1,200 -&gt; 1,500" yields from "1,200" and to "1,500", with the commas kept. A value such
    /// as "1200" falls back to the plain message, using the value as given rather than the cleaned
    /// one.
    /// </summary>
    internal static string DailyProgress(string title, string value)
    {
        var match = Regex.Match(
            TextSanitizer.Clean(value),
            @"\A(?<from>[0-9,]+)\s*->\s*(?<to>[0-9,]+)\z");
        return match.Success
            ? Loc.Get("free_research_progress_change",
                title,
                match.Groups["from"].Value,
                match.Groups["to"].Value)
            : Loc.Get("free_daily_value", title, value);
    }

    internal static string Overview(
        int index,
        string text,
        string investment = "")
    {
        text = TextSanitizer.Clean(text);
        // Index 2314 drops any trailing full-width or ASCII colon from the title and appends the
        // investment amount.
        if (index == 2314) return Loc.Get("free_research_value",
            text.TrimEnd('：', ':'),
            investment);
        // These three patterns catch the forms whose values are shown as "--" placeholders and map
        // them to fixed messages.
        if (Regex.IsMatch(text, @"\A当前研究项目[：:]\s*--\s+Lv--\z"))
            return Loc.Get("free_research_no_project");
        if (Regex.IsMatch(text, @"\A当前研究进度[：:]\s*--/--\z"))
            return Loc.Get("free_research_no_progress");
        if (Regex.IsMatch(text, @"\A研究经费消耗[：:]\s*--\s*/\s*天\z"))
            return Loc.Get("free_research_no_cost");
        var cost = Regex.Match(
            text,
            @"\A研究经费消耗[：:]\s*(?<value>[0-9,.]+)\s*/\s*天\z");
        if (cost.Success) return Loc.Get(
            "free_research_daily_cost",
            cost.Groups["value"].Value);
        // Otherwise, each standalone LvN token is replaced in place, so " Lv3" becomes the
        // localized level text with 3.
        return Regex.Replace(
            text,
            @"\bLv(?<value>[0-9]+)\b",
            match => Loc.Get("free_research_level", match.Groups["value"].Value));
    }

    internal static string Project(
        string name,
        string level,
        string progress,
        string effect,
        bool selected,
        bool available)
    {
        // Only a level text in the exact current-level form is rewritten; any other level text is
        // used as given.
        var currentLevel = Regex.Match(
            level,
            @"\A当前等级\s+Lv(?<value>[0-9]+)\z");
        if (currentLevel.Success)
            level = Loc.Get(
                "free_research_current_level",
                currentLevel.Groups["value"].Value);
        var value = Loc.Get(
            "free_research_project",
            name,
            level,
            progress);
        // Effect, selected and not-selectable are appended in that order through the same append
        // message; an empty effect is skipped.
        if (effect.Length > 0)
            value = Loc.Get("free_research_append", value, effect);
        if (selected)
            value = Loc.Get(
                "free_research_append",
                value,
                Loc.Get("free_research_selected"));
        if (!available)
            value = Loc.Get(
                "free_research_append",
                value,
                Loc.Get("free_research_not_selectable"));
        return value;
    }
}
