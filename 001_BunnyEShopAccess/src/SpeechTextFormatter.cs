/*
 * Strips leading zeros from plain integers in subtitle text before it is spoken, returning every
 * other token unchanged. The regex tries dates, clock times, comma-grouped numbers, exponents,
 * identifiers, dotted multi-part numbers and leading-dot decimals before the plain-number branch.
 * Only that last branch captures the integer group. For example, "007.50" becomes "7.50", while
 * "2024-01-05" matches the date branch and stays as it is.
 */
using System.Text.RegularExpressions;

namespace BunnyEShopAccess;

/// <summary>Normalizes subtitle tokens for speech without changing visible text.</summary>
internal static class SpeechTextFormatter
{
    internal static string Format(string text)
    {
        return Tokens.Replace(text, FormatToken);
    }

    private static string FormatToken(Match token)
    {
        Group group = token.Groups["integer"];
        // Tokens from any earlier branch lack the integer group and come back verbatim.
        if (!group.Success) return token.Value;
        string integer = group.Value;
        int firstSignificant = 0;
        while (firstSignificant < integer.Length - 1 && integer[firstSignificant] == '0') firstSignificant++;
        return firstSignificant == 0 ? token.Value
            : integer[firstSignificant..] + token.Groups["fraction"].Value;
    }

    /// <summary>
    /// Alternation is tried left to right at each position, so the branch order decides which
    /// tokens are protected. "A01" matches the identifier branch before the integer branch can
    /// reach it.
    /// </summary>
    private static readonly Regex Tokens = new(
        @"[0-9]{4}(?<dateSeparator>[/\-])[0-9]{1,2}\k<dateSeparator>[0-9]{1,2}" +
        @"|[0-9]+:[0-9]{2}(?::[0-9]{2})?(?:\.[0-9]+)?" +
        @"|[0-9]{1,3}(?:,[0-9]{3})+(?:\.[0-9]+)?" +
        @"|[0-9]+(?:\.[0-9]+)?[eE][+\-]?[0-9]+" +
        @"|[A-Za-z0-9_]*[A-Za-z_][A-Za-z0-9_]*(?:[.\-][A-Za-z0-9_]+)*" +
        @"|[0-9]+(?:\.[0-9]+){2,}" +
        @"|\.[0-9]+" +
        @"|(?<integer>[0-9]+)(?<fraction>\.[0-9]+)?",
        RegexOptions.CultureInvariant);
}
