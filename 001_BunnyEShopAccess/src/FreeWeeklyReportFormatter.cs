/*
 * Builds spoken lines for the weekly report. Each Field names the sprite indexes of a title, a
 * value and an optional change, and Format reads them through the given delegate into localized
 * templates.
 */
using System.Collections.Generic;

namespace BunnyEShopAccess;

internal static class FreeWeeklyReportFormatter
{
    internal sealed record Field(int Title, int Value, int Change = 0);

    internal static readonly IReadOnlyList<Field> Fields = System.Array.AsReadOnly(new[]
    {
        new Field(3112, 3117), new Field(3113, 3119),
        new Field(3114, 3132), new Field(3115, 3134),
        new Field(3212, 3217, 3232), new Field(3213, 3218, 3233),
        new Field(3214, 3219, 3234), new Field(3215, 3220, 3235),
        new Field(3216, 3236)
    });

    internal static string Format(Field field, System.Func<int, string> read)
    {
        string value = read(field.Value);
        if (field.Value == 3236) value = value.ToUpperInvariant();
        string result = Loc.Get("weekly_report_value", read(field.Title), value);
        // A Change of 0 means there is no change text; for example, Field(3212, 3217, 3232)
        // formats title 3212 with value 3217 and then wraps that with change 3232.
        return field.Change == 0
            ? result
            : Loc.Get("weekly_report_change", result, read(field.Change));
    }
}
