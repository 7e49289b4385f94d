namespace BunnyEShopAccess;

/// <summary>
/// Read the category shown by the category icon inside a control, such as a
/// product row.
/// </summary>
internal static class ProductCategoryHandler
{
    /// <summary>
    /// Null when no category icon is shown or its frame names no category.
    /// </summary>
    internal static string? Read(Il2CppNVLMaker.SerializableControl control)
    {
        var icon = ProductSupplementHandler.FindIcon(control, "tyitemtypeicon");
        return icon is not null && ProductCategoryFormatter.TryRead(icon._file, icon._frame, icon._playing, out string category)
            ? category
            : null;
    }
}
