/*
 * Exercises EternalHuntState's rules through an in-memory store and, in the last test, through the
 * file-backed EternalHuntStore. The helpers build a state over a preset ledger for world 7 and
 * drive a passage in its required order: Begin, every crewman acknowledging Preparing, Enter, then
 * every crewman acknowledging Arena. Each test then pushes one rule at a time and checks that
 * out-of-order, duplicate or early calls return false or null or throw, and that a refused call
 * writes nothing where that is asserted.
 */
using System;
using System.IO;
using System.Linq;
using BetterAngling;
using Xunit;

// The Eternal Hunt ledger (jobs 22, 23): passages, boarding and finale, story clues and voyages, the ledger file.
public class RulesHuntTests
{
    /// <summary>
    /// Keeps the ledger in memory. Load hands back the last saved ledger itself, or a fresh one for
    /// the asked world when nothing was saved, so a state reading it sees exactly what it last
    /// wrote.
    /// </summary>
    sealed class Memory : IHuntStore
    {
        internal HuntLedger Saved;
        public HuntLedger Load(long world) => Saved ?? new HuntLedger { World = world };
        public void Save(HuntLedger ledger) => Saved = ledger;
    }

    /// <summary>
    /// Seeds the store with a world 7 ledger holding the given voyages and opens the state for
    /// world 7, so the world check at load passes.
    /// </summary>
    static EternalHuntState Ledger(params HuntVoyage[] voyages) => new EternalHuntState(new Memory { Saved = new HuntLedger { World = 7, Voyages = voyages.ToList() } }, 7);
    /// <summary>
    /// The first crewman named becomes captain, so at least one name is needed. Each voyage gets a
    /// fresh id and rides ship user 1 with the given ship id.
    /// </summary>
    static HuntVoyage Voyage(Pursuit stage, uint ship, params string[] crew) => new HuntVoyage { Id = Guid.NewGuid().ToString("N"), Captain = crew[0], Crew = crew.ToList(), ShipUser = 1, ShipId = ship, SecondsPerDay = 120, Stage = stage };

    // Begins a passage and brings its whole crew into the arena.
    static string InArena(EternalHuntState state, bool pequod, params string[] crew)
    {
        // Acknowledging Arena before Enter is refused, and Enter waits for every Preparing
        // acknowledgement, so these steps only succeed in this order.
        string id = state.Begin(crew, 1, 2, 0, pequod);
        foreach (string key in crew) Assert.True(state.Acknowledge(id, key, HuntPhase.Preparing));
        Assert.True(state.Enter(id));
        foreach (string key in crew) Assert.True(state.Acknowledge(id, key, HuntPhase.Arena));
        return id;
    }

    [Fact]
    public void OnlyOnePassageHoldsTheArenaAndAnInterruptedOneReturnsItsCrewSafely()
    {
        var state = Ledger();
        string first = state.Begin(new[] { "a", "b" }, 1, 2, 0);
        // A second Begin throws while the first passage is open, even with a different crew.
        Assert.Throws<InvalidOperationException>(() => state.Begin(new[] { "c" }, 1, 3, 0));
        Assert.False(state.Acknowledge(first, "a", HuntPhase.Arena)); // still preparing
        Assert.True(state.Acknowledge(first, "a", HuntPhase.Preparing));
        Assert.False(state.Enter(first)); // b is not ready
        Assert.True(state.Acknowledge(first, "b", HuntPhase.Preparing));
        Assert.True(state.Enter(first));

        // Recovery turns the entered passage into Returning rather than dropping it, so its crew
        // still has to acknowledge coming home.
        state.RecoverInterrupted();
        Assert.Equal((HuntPhase.Returning, "The interrupted passage returns its crew safely."), (state.Find(first).Phase, state.Find(first).Reason));
        Assert.Throws<InvalidOperationException>(() => state.Begin(new[] { "a" }, 1, 3, 0)); // a has not come home yet
        long revision = state.Ledger.Revision;
        // A crew name of 300 characters is refused. The revision and hunt count read before and
        // after show that the refusal wrote nothing.
        Assert.Throws<InvalidOperationException>(() => state.Begin(new[] { "c", new string('x', 300) }, 1, 3, 0));
        Assert.Equal((revision, 1), (state.Ledger.Revision, state.Ledger.Hunts.Count)); // a refused record changes nothing
        // With both crewmen's Returning acknowledged, the passage reaches Closed.
        Assert.True(state.Acknowledge(first, "a", HuntPhase.Returning) && state.Acknowledge(first, "b", HuntPhase.Returning));
        Assert.Equal(HuntPhase.Closed, state.Find(first).Phase);
    }

    [Fact]
    public void WreckedCrewIsTakenOneByOneAndTheTakenGoHomeWithoutEndingTheHunt()
    {
        var state = Ledger();
        string id = InArena(state, true, "a", "b");
        Assert.False(state.Wreck(id)); // no wreck before combat
        // Combat stages are taken in order. Jumping to Wrath is refused, while Leviathan, the
        // first stage, is accepted and makes a wreck possible.
        Assert.False(state.AdvanceCombat(id, HuntCombat.Wrath)); // one stage at a time
        Assert.True(state.AdvanceCombat(id, HuntCombat.Leviathan));
        Assert.True(state.Wreck(id));
        Assert.False(state.AdvanceCombat(id, HuntCombat.Wrath)); // a wreck fights no more

        // Taking a swimmer twice is refused. A taken crewman is marked Returned and may
        // acknowledge Returning while the passage stays in the arena; one still swimming may not.
        Assert.True(state.TakeSwimmer(id, "a"));
        Assert.False(state.TakeSwimmer(id, "a"));
        Assert.False(state.Acknowledge(id, "b", HuntPhase.Returning)); // b still swims in the arena
        Assert.True(state.Acknowledge(id, "a", HuntPhase.Returning)); // the taken one goes home alone
        Assert.Equal((HuntPhase.Arena, true), (state.Find(id).Phase, state.Find(id).Crew[0].Returned));
        // Taking the last swimmer ends the passage itself, moving it to Returning with its reason.
        Assert.True(state.TakeSwimmer(id, "b"));
        Assert.Equal((HuntPhase.Returning, "The White Whale took the last swimmer."), (state.Find(id).Phase, state.Find(id).Reason));
    }

    [Fact]
    public void BoardingRoundsCapStabsAndADoomedShipCompletesTheHuntForOneToothEach()
    {
        var state = Ledger();
        string id = InArena(state, false, "a");
        Assert.False(state.StartBoarding(id, 0)); // the whale is not ready to be boarded
        foreach (var stage in new[] { HuntCombat.Leviathan, HuntCombat.Wrath, HuntCombat.BoardingReady }) Assert.True(state.AdvanceCombat(id, stage));
        Assert.True(state.StartBoarding(id, 0));
        // t is the stab clock. Each Stab call advances it by 0.7 s before stabbing, even when the
        // stab is refused, so every call shifts the later times.
        double t = 0;
        bool Stab(int wound) => state.StabWound(id, "a", wound, t += 0.7);
        Assert.True(Stab(0) && Stab(0) && Stab(0));
        // A stab 0.6 s after the last is refused for cooldown, while 0.7 s apart passes. The next
        // Stab(0), at 2.8 s, clears the cooldown but is refused because wound 0 already took 3
        // stabs this round.
        Assert.False(state.StabWound(id, "a", 1, t + 0.6)); // cooldown
        Assert.False(Stab(0)); // 3 a wound in round 0
        Assert.False(state.StabWound(id, "z", 1, t + 1)); // not of the crew
        for (int round = 0; round < 3; round++)
        {
            // Each round takes 9 stabs, and stab / 3 maps them to wounds 0,0,0,1,1,1,2,2,2. Round
            // 0 starts at stab 3 because its three wound-0 stabs were made above.
            for (int stab = round == 0 ? 3 : 0; stab < 9; stab++) Assert.True(Stab(stab / 3));
            if (round == 2) break;
            // The next round opens 10 s past t but not 9 s past it. Three full rounds make the
            // finale ready.
            Assert.False(state.OpenBoardingRound(id, t + 9));
            Assert.True(state.OpenBoardingRound(id, t += 10));
        }
        Assert.True(state.Find(id).Boarding.FinaleReady);

        Assert.True(state.StartFinale(id, t));
        // The ship is doomed 18 s into the finale, and not at 17.9 s.
        Assert.False(state.DoomShip(id, t + 17.9));
        Assert.True(state.DoomShip(id, t + 18));
        state.RecoverInterrupted(); // the doomed ship counts as a completed hunt
        Assert.Equal((HuntPhase.Returning, true), (state.Find(id).Phase, state.Find(id).Finale.Completed));
        Assert.Null(state.PendingTooth("a")); // not home yet
        Assert.True(state.Acknowledge(id, "a", HuntPhase.Returning));
        Assert.Equal(id, state.PendingTooth("a"));
        // Receiving the tooth twice succeeds both times, yet it records one receipt and one
        // completion and clears the pending tooth.
        Assert.True(state.ReceiveTooth(id, "a") && state.ReceiveTooth(id, "a"));
        Assert.Equal(((string)null, 1, 1), (state.PendingTooth("a"), state.Find(id).Finale.Receipts.Count, state.Completions("a")));
    }

    [Fact]
    public void VoyageAdvancesOnTimeOrOnContactAtItsStageAndEachRepelShotCountsOnce()
    {
        var state = Ledger();
        // Clues must be found in order, starting with Warning. All five let that crewman begin a
        // voyage as captain.
        Assert.False(state.Discover("a", HuntClue.Wreck)); // clues come one at a time
        foreach (var clue in new[] { HuntClue.Warning, HuntClue.Wreck, HuntClue.SpiritSpout, HuntClue.Prophecy, HuntClue.Harpoon }) Assert.True(state.Discover("a", clue));
        Assert.Null(state.BeginVoyage("b", new[] { "b" }, 1, 2, 120)); // b never met Ishmael
        Assert.Null(state.BeginVoyage("a", new string[0], 1, 2, 120)); // the captain is not in the crew
        Assert.Null(state.BeginVoyage("a", new[] { "a", "a" }, 1, 2, 120)); // a sailor is named twice
        string id = state.BeginVoyage("a", new[] { "a" }, 1, 2, 120);
        HuntVoyage V() => state.Voyage(id);
        Assert.False(state.Sail(id, 10, false)); // not all aboard at sea
        Assert.True(state.Sail(id, 10, true)); // sighting lasts 8 s
        Assert.False(state.Sail(id, 10, true)); // a cast waits for contact
        Assert.False(state.PursuitContact(id, Pursuit.LastCast));
        Assert.True(state.PursuitContact(id, Pursuit.FirstCast));
        Assert.False(state.PursuitContact(id, Pursuit.FirstTow)); // towing is no cast
        Assert.False(state.PayLine(id, 0, 1)); // the line is slack yet
        // Each Sail of 10 s moves the tow on until one is refused with the line straining. A
        // payout quoting the next count is then refused, and one quoting the current count is
        // accepted. Three such stalls bring the voyage to Mist.
        for (int step = 0; step < 20 && V().Stage == Pursuit.FirstTow; step++)
            if (!state.Sail(id, 10, true)) Assert.True(V().LineStraining && !state.PayLine(id, V().Payouts + 1, 1) && state.PayLine(id, V().Payouts, 1));
        Assert.Equal((Pursuit.Mist, 3), (V().Stage, V().Payouts)); // the tow stalls until every payout is made
        Assert.True(state.Sail(id, 10, true));
        Assert.False(state.RecordRepelHit(id, "shot0")); // repelling starts after the ram
        Assert.True(state.PursuitContact(id, Pursuit.Ram));
        // Repel hits count by shot name, so a repeated name is refused. The fifteenth distinct
        // shot moves the voyage to Storm.
        Assert.True(state.RecordRepelHit(id, "shot0"));
        Assert.False(state.RecordRepelHit(id, "shot0"));
        for (int shot = 1; shot < 15; shot++) Assert.True(state.RecordRepelHit(id, "shot" + shot));
        Assert.Equal((Pursuit.Storm, 15), (V().Stage, V().RepelHits));
    }

    [Fact]
    public void OnlyTheWholeCrewAtFinalTowEntersAndRecoveryRebindsOnlySuchAVoyage()
    {
        // Three voyages: one at FinalTow with two crewmen, one still at Storm, and one at FinalTow
        // that never begins a hunt.
        HuntVoyage towing = Voyage(Pursuit.FinalTow, 2, "a", "b"), storm = Voyage(Pursuit.Storm, 3, "c"), waiting = Voyage(Pursuit.FinalTow, 4, "d");
        var state = Ledger(towing, storm, waiting);
        Assert.Throws<InvalidOperationException>(() => state.Begin(new[] { "a" }, 1, 2, 0, voyageId: towing.Id)); // not the whole crew
        Assert.Throws<InvalidOperationException>(() => state.Begin(new[] { "a", "b" }, 1, 3, 0, voyageId: towing.Id)); // another ship
        Assert.Throws<InvalidOperationException>(() => state.Begin(new[] { "c" }, 1, 3, 0, voyageId: storm.Id)); // too early
        // The crew may be named in any order. Beginning binds the hunt to the voyage and puts the
        // voyage in Admission.
        string hunt = state.Begin(new[] { "b", "a" }, 1, 2, 0, voyageId: towing.Id);
        Assert.Equal((VoyageStatus.Admission, hunt), (state.Voyage(towing.Id).Status, state.Voyage(towing.Id).HuntId));
        // Admission is granted for the hunt bound to that voyage, not for a random id and not on
        // another voyage.
        Assert.False(state.VoyageAdmission(towing.Id, Guid.NewGuid().ToString("N")));
        Assert.True(state.VoyageAdmission(towing.Id, hunt));
        Assert.False(state.VoyageAdmission(storm.Id, hunt));

        // Recovery marks the admitted voyage and the Storm voyage Interrupted. It gives the
        // waiting FinalTow voyage the ship the callback returns, (5, 6), and sets it Sailing.
        state.RecoverVoyages(v => (5, 6));
        Assert.Equal(new[] { VoyageStatus.Interrupted, VoyageStatus.Interrupted, VoyageStatus.Sailing }, state.Ledger.Voyages.Select(v => v.Status));
        Assert.Equal((5L, 6u), (state.Voyage(waiting.Id).ShipUser, state.Voyage(waiting.Id).ShipId));
    }

    [Fact]
    public void LedgerFileReloadsAndADamagedOrForeignFileIsRefusedAndKeptByteForByte()
    {
        // Each run uses a fresh temp folder, deleted in the finally block, and names the ledger
        // file after world 7.
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), path = Path.Combine(dir, "7.json");
        try
        {
            var state = new EternalHuntState(new EternalHuntStore(path), 7);
            Assert.True(state.Discover("a", HuntClue.Warning) && state.Discover("a", HuntClue.Wreck));
            // A second state reading the same file sees the last clue, so each Discover reaches
            // the disk.
            Assert.Equal(HuntClue.Wreck, new EternalHuntState(new EternalHuntStore(path), 7).Clue("a"));
            Assert.Throws<NotSupportedException>(() => new EternalHuntState(new EternalHuntStore(path), 8)); // another world's ledger

            // The range copies all but the last 9 bytes, leaving a truncated file.
            byte[] damaged = File.ReadAllBytes(path)[..^9];
            File.WriteAllBytes(path, damaged);
            var recovered = new EternalHuntState(new EternalHuntStore(path), 7);
            Assert.Equal(HuntClue.Warning, recovered.Clue("a")); // read from the backup of the save before
            Assert.True(recovered.Discover("a", HuntClue.Wreck));
            // The damaged bytes are kept unchanged in a file with a corrupt- suffix, and the
            // recovered state goes on accepting clues.
            Assert.Equal(damaged, File.ReadAllBytes(Directory.GetFiles(dir, "7.json.corrupt-*").Single()));

            // With both the file and its backup damaged, loading throws and leaves both files byte
            // for byte as they were.
            File.WriteAllBytes(path, damaged); File.WriteAllBytes(path + ".bak", damaged);
            Assert.ThrowsAny<Exception>(() => new EternalHuntState(new EternalHuntStore(path), 7));
            Assert.Equal(damaged.Concat(damaged), File.ReadAllBytes(path).Concat(File.ReadAllBytes(path + ".bak")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
