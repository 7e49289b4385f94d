/*
 * Turns native replay data into label text. CardName takes a card name from its image file name,
 * and TryStory parses rendered story text such as "No.3 Title" into a localized story label, or
 * into a locked label that keeps only the number.
 */
using System.Text.RegularExpressions;
namespace BunnyEShopAccess
{
    internal static class ReplayLabelPolicy
    {
        private static readonly Regex StoryTitle = new Regex(
            @"\ANo\.(?<number>[1-9][0-9]*)\s+(?<title>.+)\z",
            RegexOptions.CultureInvariant);
        internal static string CardName(string image, bool category)
        {
            // The character prefix begins with the category prefix, so a character image also
            // passes the category prefix check. It is then rejected by the "_a" suffix check or by
            // the two accepted category names.
            var prefix = category ? "dlc_eventreplay_" : "dlc_eventreplay_char_";
            if (image == null || !image.StartsWith(prefix, System.StringComparison.Ordinal))
                return null;
            var name = image.Substring(prefix.Length);
            if (category)
            {
                if (!name.EndsWith("_a", System.StringComparison.Ordinal))
                    return null;
                name = name.Substring(0, name.Length - 2);
                if (name != "萝卜店" && name != "其他")
                    return null;
            }
            return name.Length == 0 ? null : name;
        }
        internal static bool TryStory(string rendered, bool locked, out string label)
        {
            label = string.Empty;
            var match = StoryTitle.Match(TextSanitizer.Clean(rendered));
            // The whole cleaned text must match: a number without a leading zero, whitespace, then
            // a title. "No.0 X" and "No.12" fail, and TryParse also rejects numbers too large for
            // int.
            if (!match.Success || !int.TryParse(match.Groups["number"].Value, out var number))
                return false;
            if (locked)
            {
                label = Loc.Get("replay_locked", number);
                return true;
            }
            var title = match.Groups["title"].Value.Trim();
            // A title made only of '?' or '？' yields no label, so the caller moves on to its next
            // text slot.
            if (title.Length == 0 || title.Replace("？", "").Replace("?", "").Trim().Length == 0)
                return false;
            label = Loc.Get("replay_story", number, title);
            return true;
        }
    }
}
