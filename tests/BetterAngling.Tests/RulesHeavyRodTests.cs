using BetterAngling;
using Xunit;

// Jobs 3 and 7: the heavy rod's fight clock, the fish's recovery and the line's strain.
public class RulesHeavyRodTests
{
    const long S = 10_000_000; // ticks per second

    [Theory]
    [InlineData(-1L, false, 0L)]                         // before the bite
    [InlineData(0L, true, 0L)]                           // the first 2.15 s run starts at the bite
    [InlineData(21_500_000L, false, 21_500_000L)]        // then a 3.85 s window to reel
    [InlineData(60_000_000L, true, 21_500_000L)]         // the second run, 2.9 s
    [InlineData(285_000_000L, true, 131_000_000L)]       // runs grew 2.15+2.9+3.65+4.4; the fifth is 5.15 s
    [InlineData(336_500_000L, false, 182_500_000L)]      // it ends after 5.15 s
    [InlineData(1_185_000_000L, true, 646_000_000L)]     // ten more 9 s cycles of 5.15 s runs
    [InlineData(1_236_500_000L, false, 697_500_000L)]
    public void FightClockRunsGrowThenRepeat(long sinceBite, bool running, long inRuns)
    {
        Assert.Equal((running, inRuns), HeavyRodRules.FightClock(sinceBite));
    }

    [Fact]
    public void FishRecoversFullRateInRunsHalfRateOtherwiseCappedAt100()
    {
        // 0..6 s: 2.15 s of run at 3/s plus 3.85 s of reel window at 1.5/s.
        Assert.Equal(50f + 2.15f * 3 + 3.85f * 1.5f, HeavyRodRules.RecoveredVitality(50f, 0, 6 * S), 3);
        // Time before the bite does not count.
        Assert.Equal(50f + 2.15f * 3, HeavyRodRules.RecoveredVitality(50f, -10 * S, 21_500_000), 3);
        Assert.Equal(100f, HeavyRodRules.RecoveredVitality(95f, 0, 600 * S));
        // A fish tired to 0 stays landed, and no time recovers nothing.
        Assert.Equal(0f, HeavyRodRules.RecoveredVitality(0f, 0, 600 * S));
        Assert.Equal(40f, HeavyRodRules.RecoveredVitality(40f, 6 * S, 6 * S));
    }

    [Fact]
    public void StrainHoldsForAStrokeThenEasesAQuarterPerSecond()
    {
        Assert.Equal(1f, HeavyRodRules.Relax(1f, 0.35));
        Assert.Equal(0.5f, HeavyRodRules.Relax(1f, 2.35), 4);
        Assert.Equal(0f, HeavyRodRules.Relax(1f, 30));
        Assert.Equal(1f, HeavyRodRules.Relax(3f, 0));
    }

    [Fact]
    public void ReelingAgainstARunWarnsOnTheThirdStrokeAndSnapsOnTheFifth()
    {
        // As HeavySeaFishing.Reel does: tension read through Relax, raised by each stroke 0.35 s apart.
        float tension = 0f;
        for (int stroke = 1; stroke <= 5; stroke++)
        {
            tension = HeavyRodRules.PullAgainstRun(HeavyRodRules.Relax(tension, HeavyRodRules.StrokeSeconds));
            Assert.Equal(stroke >= 3, tension >= HeavyRodRules.WarningTension);
            Assert.Equal(stroke == 5, tension >= 1f);
        }
        Assert.Equal(1f, tension);
        // Waiting 2 s before the next stroke lets the line ease back below the snap.
        Assert.Equal(0.6f, HeavyRodRules.PullAgainstRun(HeavyRodRules.Relax(0.88f, 2.35)), 4);
    }
}
