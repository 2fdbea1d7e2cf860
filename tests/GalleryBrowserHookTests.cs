using CompanionDock;
using Xunit;

public class GalleryBrowserHookTests
{
    // "Add Companions…" lists app.Collection.ByCrew (dock) or AvailableCharacters (companion):
    // a customer with nothing licensed or installed is offered none, and unreleased packs stay closed.
    [Fact]
    public void BrowserOffersNothingUnlicensed()
    {
        var customer = Collection.ForCustomer(Directory.CreateTempSubdirectory("browser-").FullName, Edition.LicenseKey!);
        Assert.Empty(customer.ByCrew);
        Assert.False(customer.Released("sea-misfits"));
        Assert.True(customer.Released("robots"));
    }

    // The mouse hook raises DoubleClicked when ClickPair.Add pairs two real presses.
    [Fact]
    public void SecondPressInsideTimeAndBoxMakesADoubleClickAndStartsOver()
    {
        var clicks = new ClickPair();
        Assert.False(clicks.Add(100, 100, 1000, 500, 2, 2));
        Assert.True(clicks.Add(102, 98, 1500, 500, 2, 2));
        Assert.False(clicks.Add(102, 98, 1600, 500, 2, 2));
    }

    [Fact]
    public void PressesTooLateOrTooFarDoNotPairButTimerWrapDoes()
    {
        var clicks = new ClickPair();
        clicks.Add(0, 0, 1000, 500, 2, 2);
        Assert.False(clicks.Add(0, 0, 1501, 500, 2, 2));
        Assert.False(clicks.Add(3, 0, 1600, 500, 2, 2));
        clicks.Add(int.MaxValue, 0, uint.MaxValue - 10, 500, 2, 2);
        Assert.False(clicks.Add(int.MinValue, 0, 20, 500, 2, 2));
        clicks.Add(0, 0, uint.MaxValue - 10, 500, 2, 2);
        Assert.True(clicks.Add(0, 0, 20, 500, 2, 2));
    }
}
