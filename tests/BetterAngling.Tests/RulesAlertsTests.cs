/*
 * Checks two CueRules decisions with fixed inputs: the cue the HUD shows from four flags, where a
 * clear first flag gives None even with the rest set and a set second flag gives Struggling or
 * Calm ahead of Bite, and whether a nibble is accepted.
 */
using BetterAngling;
using Xunit;

// Job 2: which alert the HUD shows, and which nibbles count as a bite.
public class RulesAlertsTests
{
    [Fact]
    public void CueNeedsFishingAndHookedOutranksBite()
    {
        Assert.Equal(FishingCue.None, CueRules.Resolve(false, true, true, true));
        Assert.Equal(FishingCue.Struggling, CueRules.Resolve(true, true, true, true));
        Assert.Equal(FishingCue.Calm, CueRules.Resolve(true, true, false, true));
        Assert.Equal(FishingCue.Bite, CueRules.Resolve(true, false, false, true));
        Assert.Equal(FishingCue.None, CueRules.Resolve(true, false, true, false));
    }

    [Fact]
    public void NibbleCountsOnlyOnOwnFloatWithRightBaitAndChangedTime()
    {
        Assert.True(CueRules.AcceptedNibble(true, 1f, 2f, true));
        Assert.False(CueRules.AcceptedNibble(false, 1f, 2f, true));
        Assert.False(CueRules.AcceptedNibble(true, 1f, 2f, false));
        // Equal times are refused: 2 and 2 fail where 1 and 2 pass.
        Assert.False(CueRules.AcceptedNibble(true, 2f, 2f, true));
    }
}
