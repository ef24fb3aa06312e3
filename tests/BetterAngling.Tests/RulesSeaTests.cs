/*
 * Calls the static sea rules directly with fixed numbers, without game objects. It covers lobster
 * pot water, net overload, tension and capacity, and marine habitat depth. It also covers the Moby
 * encounter's phase cycle, orca and dolphin spawn rolls, and the White Whale's health phases,
 * attack rotation, boarding progress and turning. Each test probes the edges, such as exact
 * limits, NaN, infinity, negative counts and long frames.
 */
using System;
using System.Linq;
using BetterAngling;
using Xunit;

// Rules of the sea: pots (job 9), nets (13), marine encounters (17), dolphins (18), orcas (19), the White Whale (20, 21).
public class RulesSeaTests
{
    [Fact]
    public void LobsterPotsNeedOcean15To80Deep()
    {
        Assert.True(LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 15f));
        Assert.True(LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 80f));
        // Both depth limits are inclusive: 15 and 80 pass, 14.9 and 80.1 fail.
        Assert.False(LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 14.9f));
        Assert.False(LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 80.1f));
        Assert.False(LobsterFishing.ValidWater(Heightmap.Biome.Ocean, float.NaN));
        Assert.False(LobsterFishing.ValidWater(Heightmap.Biome.BlackForest, 30f));
    }

    [Fact]
    public void NetBreaksAfterTwoSecondsOfOverTensionAndRecoversTwiceAsFast()
    {
        float over = 0f;
        // At 1.5 tension in 0.25 s steps, the net is still whole after seven steps (1.75 s) and
        // broken after the eighth (2 s).
        for (int step = 1; step <= 8; step++)
        {
            Assert.False(RigRules.Broken(over));
            over = RigRules.Overload(over, 1.5f, 0.25f);
        }
        Assert.True(RigRules.Broken(over));
        Assert.Equal(0.25f, RigRules.Overload(0f, 1.5f, 5f)); // one long frame counts as 0.25 s
        // At 0.9 the overload falls by 0.5 in 0.25 s, twice the rate at which it builds.
        Assert.Equal(0.5f, RigRules.Overload(1f, 0.9f, 0.25f));
        Assert.Equal(0f, RigRules.Overload(0.1f, 0.5f, 0.25f));
        // A net at its safe speed, unloaded and straight, runs at 0.70; tiers clamp to 1..6.
        Assert.Equal(0.70f, RigRules.NetTension(RigRules.SafeSpeed(3), 0, 0, 3), 4);
        Assert.Equal((6, 16), (RigRules.Capacity(0), RigRules.Capacity(9)));
    }

    [Fact]
    public void MarineHabitatNeedsFiniteOceanDepthByKind()
    {
        Assert.True(MarineRules.Habitat(MarineKind.Squid, true, 25f));
        // Minimum depths by kind: 30 for whales and 40 for Moby, each inclusive.
        Assert.False(MarineRules.Habitat(MarineKind.Whale, true, 29.9f));
        Assert.True(MarineRules.Habitat(MarineKind.Whale, true, 30f));
        Assert.False(MarineRules.Habitat(MarineKind.Moby, true, 39.9f));
        Assert.True(MarineRules.Habitat(MarineKind.Moby, true, 40f));
        // Out of the ocean, or at infinite or NaN depth, a squid has no habitat.
        Assert.False(MarineRules.Habitat(MarineKind.Squid, false, 100f));
        Assert.False(MarineRules.Habitat(MarineKind.Squid, true, float.PositiveInfinity));
        Assert.False(MarineRules.Habitat(MarineKind.Squid, true, float.NaN));
    }

    [Fact]
    public void MobyEncounterCyclesShortensWhenWoundedAndOnlyChargeHurts()
    {
        var phase = MobyPhase.Arrival;
        // Seven steps from Arrival run Circling through Recovery and wrap to Circling; Arrival
        // never comes back.
        var seen = Enumerable.Range(0, 7).Select(_ => phase = MarineRules.Next(phase)).ToArray();
        Assert.Equal(new[] { MobyPhase.Circling, MobyPhase.Sounding, MobyPhase.Warning, MobyPhase.Charge, MobyPhase.Recovery, MobyPhase.Circling, MobyPhase.Sounding }, seen);
        // Retreat leads only to itself.
        Assert.Equal(MobyPhase.Retreat, MarineRules.Next(MobyPhase.Retreat));

        // Sums the first five phases seen, Circling through Recovery, at a given health fraction.
        float Cycle(float health) => seen.Take(5).Sum(p => MarineRules.Duration(p, health));
        Assert.Equal((39f, 27f, 26f), (Cycle(1f), Cycle(0.5f), Cycle(0.2f)));
        // Enum.GetValues tests every phase, and only Charge may deal damage.
        Assert.Equal(new[] { MobyPhase.Charge }, Enum.GetValues<MobyPhase>().Where(MarineRules.CanDamage));
        // Charge speed steps up from 9 to 11 between health 0.6 and 0.5.
        Assert.Equal((9f, 11f), (MarineRules.Speed(MobyPhase.Charge, 0.6f), MarineRules.Speed(MobyPhase.Charge, 0.5f)));
    }

    [Fact]
    public void OrcaPodSpawnsOnlyWithinChanceCapAndEmptyWaters()
    {
        // 9 alive plus a pod of 3 reaches the cap of 12 exactly, which is allowed.
        Assert.True(OrcaRules.Spawn(0.05, true, true, true, 9, 0, 3));
        Assert.False(OrcaRules.Spawn(0.05, true, true, true, 10, 0, 3)); // 10 alive plus 3 is over the cap of 12
        Assert.False(OrcaRules.Spawn(0.12, true, true, true, 0, 0, 2));
        Assert.False(OrcaRules.Spawn(0.05, true, true, true, 0, 1, 2));
        Assert.False(OrcaRules.Spawn(0.05, false, true, true, 0, 0, 2));
        // A pod of one is refused; pods of 2 and 3 pass.
        Assert.False(OrcaRules.Spawn(0.05, true, true, true, 0, 0, 1));
        // Damage grows 50% a level, levels clamped to 1..3.
        Assert.Equal((150d, 300d, 300d), (OrcaRules.Damage(OrcaAttack.Breach, 0), OrcaRules.Damage(OrcaAttack.Breach, 3), OrcaRules.Damage(OrcaAttack.Breach, 9)));
    }

    [Fact]
    public void DolphinsComeOnARareRollAndNeedSixtyConsecutiveFreshSecondsOfFastSailing()
    {
        const double top = 10;
        double seconds = 0;
        // 260 quarter-second beats at 8 of a top speed of 10 would add up to 65 s; the counter
        // stops at 61.
        for (int i = 0; i < 260; i++) seconds = DolphinEncounterRules.Advance(seconds, 8, top, true, true, 0.25);
        Assert.Equal(61, seconds); // capped just above the requirement
        Assert.True(DolphinEncounterRules.Eligible(seconds, 1));
        Assert.False(DolphinEncounterRules.Eligible(seconds, 2.5)); // stale heartbeat
        Assert.False(DolphinEncounterRules.Eligible(seconds, -1));
        Assert.False(DolphinEncounterRules.Eligible(60, 0));

        Assert.Equal(0, DolphinEncounterRules.Advance(seconds, 7.5, top, true, true, 0.25)); // exactly 75% of top speed is not enough
        Assert.Equal(0, DolphinEncounterRules.Advance(seconds, 8, top, false, true, 0.25));
        Assert.Equal(0, DolphinEncounterRules.Advance(seconds, 8, top, true, false, 0.25));
        Assert.Equal(0, DolphinEncounterRules.Advance(seconds, 8, top, true, true, 0.6)); // a long gap restarts
        Assert.Equal(0, DolphinEncounterRules.SailingTopSpeed(double.NaN, 1, 1, 9.81, 0));
        // A top speed computed with 0 as its second input gives no progress at speed 8.
        Assert.Equal(0, DolphinEncounterRules.Advance(0, 8, DolphinEncounterRules.SailingTopSpeed(10, 0, 1, 9.81, 0), true, true, 0.25));
        // The server's roll: 5%, under the cap of 8 in the world, and none within 600 m of the boat.
        Assert.True(DolphinEncounterRules.SpawnRoll(0.049, true, true, true, 7, 0));
        // 0.049 passes and 0.05 fails, so the 5% bound is exclusive.
        Assert.False(DolphinEncounterRules.SpawnRoll(0.05, true, true, true, 0, 0));
        // 8 already alive meets the cap and is refused.
        Assert.False(DolphinEncounterRules.SpawnRoll(0.01, true, true, true, 8, 0));
        Assert.False(DolphinEncounterRules.SpawnRoll(0.01, true, true, true, 1, 1));
        Assert.False(DolphinEncounterRules.SpawnRoll(0.01, true, true, false, 0, 0));
    }

    [Fact]
    public void WhiteWhalePhasesFollowHealthAndAttacksRotate()
    {
        // Health above 0.65 is phase 1, above 0.3 is phase 2, and 0.3 or less is phase 3.
        Assert.Equal(new[] { 1, 2, 2, 3, 3 }, new[] { 0.66f, 0.65f, 0.31f, 0.3f, 0f }.Select(MobyRealmRules.Phase));
        // Phase 1 alternates Ram and Jaw by the attack counter; phase 3 cycles Breach, Tail, Ram,
        // Jaw and then starts over.
        Assert.Equal(new[] { WhiteWhaleMove.Ram, WhiteWhaleMove.Jaw, WhiteWhaleMove.Ram }, Enumerable.Range(0, 3).Select(c => MobyRealmRules.NextAttack(1, c)));
        Assert.Equal(new[] { WhiteWhaleMove.Breach, WhiteWhaleMove.Tail, WhiteWhaleMove.Ram, WhiteWhaleMove.Jaw, WhiteWhaleMove.Breach }, Enumerable.Range(0, 5).Select(c => MobyRealmRules.NextAttack(3, c)));
        Assert.Equal(326.4f, MobyRealmRules.Damage(WhiteWhaleMove.Breach, 3), 3);
    }

    [Fact]
    public void BoardingStabsWearDownTheWhaleScarByScarScaledByCrew()
    {
        Assert.Equal(30000f / 27, MobyRealmRules.BoardingRemaining(0), 2);
        Assert.Equal(0f, MobyRealmRules.BoardingRemaining(27));
        Assert.Equal(0f, MobyRealmRules.BoardingRemaining(40));
        // Negative stab counts act like zero, and counts past 27 leave nothing, just like 27.
        Assert.Equal(30000f / 27, MobyRealmRules.BoardingRemaining(-5), 2);
        Assert.Equal(30000f / 54, MobyRealmRules.BoardingRemaining(27, crew: 2), 2);
        // Stabs on the current scar: round 1 starts after 3 (or 3 × crew) stabs, capped at one scar.
        Assert.Equal(new[] { 0, 1, 3, 3 }, new[] { 2, 4, 7, 20 }.Select(c => MobyRealmRules.ScarProgress(c, 1)));
        // With crew 2, six stabs pass before the first round counts, so 9 stabs reach 3.
        Assert.Equal(3, MobyRealmRules.ScarProgress(9, 1, crew: 2));
        Assert.Equal(0, MobyRealmRules.ScarProgress(6, 5)); // rounds clamp to 2
    }

    [Fact]
    public void WhaleTurnIsLimitedInJerkRateAndFrameLength()
    {
        float acceleration = 0f;
        Assert.Equal(0.15f, MobyRealmRules.TurnRate(180f, 0f, ref acceleration, 1f), 4); // 1 s frame counts as 0.05 s
        // Acceleration reaches 3 in the shortened 0.05 s step, and 3 × 0.05 gives the 0.15 rate.
        Assert.Equal(3f, acceleration, 4);
        float rate = 0f; acceleration = 0f;
        // 400 steps of 0.05 s cover 20 s, and the rate ends at 32.
        for (int i = 0; i < 400; i++) rate = MobyRealmRules.TurnRate(180f, rate, ref acceleration, 0.05f);
        Assert.Equal(32f, rate, 3);
        Assert.Equal(0f, MobyRealmRules.TurnRate(180f, 5f, ref acceleration, -1f) - 5f, 4); // no time, no change
    }
}
