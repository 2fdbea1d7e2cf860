using CompanionDock;
using Xunit;

public class LinkPromptTests
{
    // LinkPrompt hands the typed text to DockDesign.WebAddress and returns what it gives.
    [Fact]
    public void AddressWithoutSchemeBecomesHttpsAndEmptyTextIsRefused()
    {
        Assert.Equal("https://example.com/", DockDesign.WebAddress("example.com"));
        Assert.Null(DockDesign.WebAddress(""));
    }
}
