using CompanionDock;
using Xunit;

public class LauncherPlacementTests
{
    private static readonly Box Area = new(0, 0, 1000, 800);

    [Fact]
    public void OpensBesideTheCompanionInsideTheWorkAreaAndClearOfTheDock()
    {
        // On the left half it opens to the right, centred on the body.
        Assert.Equal((208.0, 300.0), LauncherPlacement.UtilityOrigin(new Box(100, 300, 100, 200), (300, 200), Area, []));
        // In the bottom-right corner it opens to the left, pulled up into the work area.
        var corner = new Box(850, 650, 100, 120);
        Assert.Equal((542.0, 600.0), LauncherPlacement.UtilityOrigin(corner, (300, 200), Area, []));
        // A dock on that spot sends it above, since the right side would cover the companion.
        Assert.Equal((700.0, 442.0), LauncherPlacement.UtilityOrigin(corner, (300, 200), Area, [new Box(400, 700, 500, 100)]));
    }
}
