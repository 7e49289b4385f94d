/*
 * Strips angle-bracket tags from game text, turns carriage returns, line feeds and tabs into
 * spaces, folds each run of whitespace into one space and trims the ends, so the screen reader
 * receives one plain line.
 */
using System.Text;
using Il2CppInterop.Runtime.Injection;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>
/// Normalizes game-authored presentation markup before the text reaches the screen reader.
/// </summary>
public static class TextSanitizer
{
    /// <summary>Removes markup tags, collapses whitespace and line breaks, and trims outer padding.</summary>
    public static string Clean(string? value)
    {
        // Null, empty and all-whitespace input all return an empty string, so callers never
        // receive null.
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        StringBuilder builder = new(value!.Length);
        bool insideTag = false;
        bool previousWasSpace = false;

        foreach (char character in value)
        {
            if (character == '<')
            {
                // Everything from a '<' through the next '>' is dropped. An unclosed '<' drops the
                // rest of the text, while a lone '>' outside a tag is kept.
                insideTag = true;
                continue;
            }
            if (insideTag)
            {
                if (character == '>')
                    insideTag = false;
                continue;
            }

            char normalised = character is '\r' or '\n' or '\t' ? ' ' : character;
            if (char.IsWhiteSpace(normalised))
            {
                // Only the first whitespace of a run is appended: "a\r\n\tb" becomes "a b".
                if (!previousWasSpace)
                    builder.Append(' ');
                previousWasSpace = true;
                continue;
            }
            builder.Append(normalised);
            previousWasSpace = false;
        }

        // Trim removes the single space left by whitespace or tags at either edge.
        return builder.ToString().Trim();
    }
}
