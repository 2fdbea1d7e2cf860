namespace CompanionDock;

/// <summary>
/// One button place of the launcher: on a page, either a compact cell (two per column in each
/// row) or a wide cell (one per column, in the two rows below the compact ones).
/// </summary>
public readonly record struct LauncherSlot(int Page, bool Wide, int Row, int Column)
{
    public string Key => $"{Page}:{(Wide ? "wide" : "compact")}:{Row}:{Column}";

    public static LauncherSlot? Parse(string key)
    {
        var parts = key.Split(':');
        return parts.Length == 4 && int.TryParse(parts[0], out var page) && page >= 0 && parts[1] is "wide" or "compact"
            && int.TryParse(parts[2], out var row) && row >= 0 && int.TryParse(parts[3], out var column) && column >= 0
                ? new LauncherSlot(page, parts[1] == "wide", row, column) : null;
    }

    /// <summary>Every slot a page of the grid shows, compact cells first, row by row.</summary>
    public static IEnumerable<LauncherSlot> Visible(int page, LauncherGrid grid)
    {
        for (var row = 0; row < grid.Rows; row++)
            for (var column = 0; column < 2 * grid.Columns; column++)
                yield return new LauncherSlot(page, false, row, column);
        for (var row = 0; row < 2; row++)
            for (var column = 0; column < grid.Columns; column++)
                yield return new LauncherSlot(page, true, row, column);
    }
}
