/*
 * Checks Pacing's conversions: every pose choice survives the trip through a saved level, choice 1
 * waits longer than choice 3, and travel levels 1 and 10 are labelled "5 min" and "0.5 sec".
 */
using CompanionDock;
using Xunit;

public class PacingSettingsTests
{
    [Fact]
    public void PoseChoiceSavedAsLevelReadsBackAsTheSameChoice()
    {
        for (int choice = 0; choice < Pacing.PoseChoices.Length; choice++)
            Assert.Equal(choice, Pacing.PoseChoice(Pacing.PoseLevel(Pacing.PoseLevelOf(choice))));
        Assert.True(Pacing.PoseWait(Pacing.PoseLevelOf(1)) > Pacing.PoseWait(Pacing.PoseLevelOf(3)));
    }

    [Fact]
    public void StrollLevelsReadAsTheirWaits()
    {
        Assert.Equal("5 min", Pacing.Label(Pacing.TravelWait(1)));
        Assert.Equal("0.5 sec", Pacing.Label(Pacing.TravelWait(10)));
    }
}
