using CompanionDock;
using Xunit;

public class SidekickFirstRunTests
{
    [Fact]
    public void NewSidekickTakesItsKindsSpotOnTheDesktopGrid()
    {
        // As SidekickHost.Show and the SidekickWindow constructor join them for a sidekick with
        // nothing saved: found by id, default size, its catalog order filling the grid upward.
        var kind = DesktopSidekicks.Find("ai")!;
        var saved = new SidekickSettings();
        var area = (Left: 0.0, Top: 0.0, Right: 500.0, Bottom: 1000.0); // two columns
        var spot = DesktopSidekicks.DesktopSpot(DesktopSidekicks.PlacementIndex(kind.Id),
            DesktopSidekicks.Size(saved.Size), area);
        Assert.Equal((40.0, 1000 - 80 - 130 - 150.0), spot); // third: first column, second row up
    }

    [Fact]
    public void SavedSizeIsClampedOrFallsBack()
    {
        Assert.Equal(DesktopSidekicks.MaxSize, DesktopSidekicks.Size(300));
        Assert.Equal(DesktopSidekicks.MinSize, DesktopSidekicks.Size(50));
        Assert.Equal(DesktopSidekicks.DefaultSize, DesktopSidekicks.Size(double.NaN));
    }

    [Fact]
    public void DockSpotIsTheNearestGridPointClearOfOthers()
    {
        (double X, double Y) same((double X, double Y) p) => p;
        Assert.Equal((140.0, 100.0), DesktopSidekicks.DockSpot(true, 100, same, [], []));
        Assert.Equal((300.0, 100.0), DesktopSidekicks.DockSpot(false, 100, same, [], []));
        // Companions across the preferred row push the spot more than 55 away.
        Assert.Equal((140.0, 160.0), DesktopSidekicks.DockSpot(true, 100, same, [(140, 100), (100, 100), (180, 100)], []));
        // Every point clamped onto one within 65 of a helper leaves no spot at all.
        Assert.Null(DesktopSidekicks.DockSpot(true, 100, _ => (200, 100), [], [(260, 100)]));
    }

    [Fact]
    public void FirstRunSeedsTheDockFromTheStarterPack()
    {
        // As Settings.Load and App.ApplyFirstRun do for an empty folder, given an owned starter pack.
        Assert.True(FirstRun.IsNewInstall(false, false, false));
        var dock = new DockSettings();
        FirstRun.SeedDock(dock, FirstRun.StarterPack);
        Assert.True(dock.Enabled);
        Assert.Equal(FirstRun.StarterDock, dock.Design);
        Assert.Equal([FirstRun.StarterPack, FirstRun.StarterPack], dock.Teams);
    }

    [Fact]
    public void AnyExistingStoreOrNoOwnedCrewMeansNoSeeding()
    {
        Assert.False(FirstRun.IsNewInstall(true, false, false));
        Assert.False(FirstRun.IsNewInstall(false, true, false));
        Assert.False(FirstRun.IsNewInstall(false, false, true));
        // A customer who owns no whole crew gets no starter pack, and so no seeded dock.
        var customer = Collection.ForCustomer(Directory.CreateTempSubdirectory("firstrun-").FullName, Edition.LicenseKey!);
        Assert.Null(customer.StarterPack);
    }
}
