namespace BunnyEShopAccess;

/// <summary>
/// Rules for reviewing the product detail message as two rows: row 0 is the
/// title, row 1 the content. Home/End jump to the edges; Up/Down move between
/// the rows.
/// </summary>
internal static class ProductDetailsMessagePolicy
{
    internal const int Title = 0;
    internal const int Content = 1;

    internal static int Navigate(int current, bool up, bool down, bool home, bool end)
    {
        // Home/End take precedence over Up/Down. Pressing both keys of a pair cancels out, so Up
        // with Down keeps the current row.
        if (home != end) return home ? Title : Content;
        if (up != down) return up ? Title : Content;
        return current;
    }

    internal static string Describe(int row, bool firstAnnouncement, string content)
    {
        // The first announcement wraps the content in the full-text form.
        return !firstAnnouncement
            ? row == Title ? Loc.Get("product_details_title") : content
            : Loc.Get("product_details_full", content);
    }
}
