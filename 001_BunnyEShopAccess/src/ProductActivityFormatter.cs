namespace BunnyEShopAccess;

/// <summary>
/// Split a raw activity text into its name and description lines. When either
/// part is empty no label is produced.
/// </summary>
internal static class ProductActivityFormatter
{
    internal static bool TryFormat(string? raw, out string label)
    {
        label = string.Empty;
        if (raw is null) return false;
        // Only the first newline splits, so "A\nB\nC" gives name "A" and description "B\nC" before
        // cleaning.
        int split = raw.IndexOf('\n');
        if (split < 0) return false;
        string name = TextSanitizer.Clean(raw[..split]);
        string description = TextSanitizer.Clean(raw[(split + 1)..]);
        if (name.Length == 0 || description.Length == 0) return false;
        label = Loc.Get("product_activity_row", name, description);
        return true;
    }
}
