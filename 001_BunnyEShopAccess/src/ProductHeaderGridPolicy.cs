using System;
namespace BunnyEShopAccess;
// The formerly hidden native header is exactly a 2x3 activation grid: state row, type row, and
// all-products, delete, and top actions. It wraps vertically without wrapping unrelated columns.
internal static class ProductHeaderGridPolicy {
    /// <summary>
    /// Cells 0 to 5 are laid out as row = cell / 2 and column = cell % 2. Cells 0 to 3 are filters
    /// and cells 4 and 5 are the action row.
    /// </summary>
    internal const int Columns = 2, Rows = 3, BatchStart = 4;
    internal static bool IsFilter(int cell) => cell is >= 0 and < BatchStart;
    /// <summary>
    /// The row is clamped and the column kept. Vertical(1, 1) = 3, and Vertical(5, 1) stays 5.
    /// </summary>
    internal static int Vertical(int cell, int offset) => Math.Clamp(cell / Columns + offset, 0, Rows - 1) * Columns + cell % Columns;
    /// <summary>
    /// The column is clamped within the row. Horizontal(2, 1) = 3, and Horizontal(2, -1) stays 2.
    /// </summary>
    internal static int Horizontal(int cell, int offset) => cell / Columns * Columns + Math.Clamp(cell % Columns + offset, 0, Columns - 1);
    // Product review starts at the nearer top action, while batch activation can return to its button.
    internal static int FromProducts(int rememberedCell) => BatchStart + rememberedCell % Columns;
    /// <summary>
    /// Only a downward move from the action row leaves the grid for the product list.
    /// </summary>
    internal static bool LeavesForProducts(int cell, int offset) => cell >= BatchStart && offset > 0;
    /// <summary>
    /// Space activates only when Enter is not pressed on the same frame.
    /// </summary>
    internal static bool Activates(int cell, bool spaceDown, bool enterDown) => cell is >= 0 and < 6 && spaceDown && !enterDown;
}
