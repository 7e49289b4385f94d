namespace BunnyEShopAccess;

/// <summary>
/// Translate a still frame of the product category icon sheet into its
/// localized category name.
/// </summary>
internal static class ProductCategoryFormatter
{
    private const string CategoryTexture = "tyitemtypeicon";

    internal static bool TryRead(string file, int frame, bool playing, out string category)
    {
        category = string.Empty;
        // Only a still frame of this sheet names a category. Frame 1 has its own key, frames 2 to
        // 18 map to numbered keys, and other frames return false.
        if (file != CategoryTexture || playing) return false;
        if (frame == 1) category = Loc.Get("product_category_self_grown");
        else if (frame >= 2 && frame <= 18) category = Loc.Get($"product_category_{frame}");
        return category.Length > 0;
    }
}
