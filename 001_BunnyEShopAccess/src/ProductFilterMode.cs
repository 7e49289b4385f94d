/*
 * Enumerates product list filters by listing and stock state, and the outcomes of a listing
 * change.
 */
namespace BunnyEShopAccess;

internal enum ProductFilterMode
{
    All,
    Listed,
    Unlisted
}

internal enum ProductStockFilterMode
{
    All,
    InStock,
    OutOfStock
}

internal enum ProductListingOutcome
{
    Changed,
    Unchanged,
    Unavailable,
    Failed,
    Cancelled
}
