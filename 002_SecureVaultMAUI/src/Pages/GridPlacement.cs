/*
 * Adds a view to a grid and sets its column and row in one chainable call.
 */
namespace SecureVault.MAUI.Pages;

internal static class GridPlacement
{
    public static Microsoft.Maui.Controls.Grid At(
        this Microsoft.Maui.Controls.Grid grid, Microsoft.Maui.IView view, int column, int row)
    {
        grid.Children.Add(view);
        grid.SetColumn(view, column);
        grid.SetRow(view, row);
        // Returning the same grid lets placements chain, as in grid.At(a, 0, 0).At(b, 1, 0).
        return grid;
    }
}
