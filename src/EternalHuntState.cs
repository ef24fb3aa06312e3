/*
 * Keeps a per-world ledger of hunts, voyages, sailor clues and story sites, and moves each through
 * its stages by copy-validate-save commits. Callers read the current Ledger through lookups such
 * as Find, Pending, Voyage and Sailing. They change it only through methods that check
 * preconditions on the live ledger, then call Commit with an edit. Commit applies the edit to a
 * JSON deep copy and runs the whole-ledger Validate on it before saving and swapping it in. Failed
 * preconditions return false or null; broken invariants throw. The Recover methods settle hunts
 * and voyages left in an active state.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BetterAngling
{
    internal sealed class EternalHuntState
    {
        private readonly IHuntStore store;
        /// <summary>
        /// Replaced as a whole object only by Commit, so it always holds the last ledger that
        /// passed Validate and was saved.
        /// </summary>
        internal HuntLedger Ledger { get; private set; }

        /// <summary>
        /// Schema is raised to 4 in memory only after validation accepts schemas 1 to 4; the store
        /// sees it at the next Commit.
        /// </summary>
        internal EternalHuntState(IHuntStore store, long world)
        {
            this.store = store; Ledger = store.Load(world); Validate(Ledger, world); Ledger.Schema = 4;
        }

        internal static void Validate(HuntLedger ledger, long world)
        {
            // A wrong world or schema throws NotSupportedException, while a structurally broken
            // ledger throws InvalidOperationException, so callers can tell the two apart.
            if (ledger != null && (ledger.Schema < 1 || ledger.Schema > 4 || ledger.World != world)) throw new NotSupportedException("Eternal Hunt ledger belongs to a different world or schema; do not downgrade it.");
            if (ledger == null || ledger.Revision < 0 || ledger.Hunts == null) throw new InvalidOperationException("Unrecognized Eternal Hunt world ledger; preserve it for recovery.");
            // ids catches duplicate hunt ids; crews catches a sailor who is unreturned in two
            // hunts; arenas counts hunts in Preparing or Arena, and at most one is allowed.
            var ids = new HashSet<string>(); var crews = new HashSet<string>(); int arenas = 0;
            foreach (var h in ledger.Hunts)
            {
                if (h == null || !Guid.TryParseExact(h.Id, "N", out _) || !ids.Add(h.Id) || !Enum.IsDefined(typeof(HuntPhase), h.Phase) || !Enum.IsDefined(typeof(HuntCombat), h.Combat) || h.Crew == null || h.Crew.Count < 1 || h.Crew.Count > 32 || h.Crew.Any(c => c == null || string.IsNullOrEmpty(c.Key) || c.Key.Length > 256) || h.Crew.Select(c => c.Key).Distinct().Count() != h.Crew.Count || h.Reason == null || h.Reason.Length > 160) throw new InvalidOperationException("Invalid Eternal Hunt record.");
                if (h.Pequod && new[] { h.ShipX, h.ShipY, h.ShipZ, h.ShipYaw }.Any(v => float.IsNaN(v) || float.IsInfinity(v) || h.ShipY > 100f)) throw new InvalidOperationException("Invalid Pequod return point.");
                // Preparing and Arena both reserve the single arena, which Begin also enforces
                // before adding a hunt.
                if (h.Phase == HuntPhase.Preparing || h.Phase == HuntPhase.Arena) arenas++;
                if (h.Phase == HuntPhase.Arena && h.Crew.Any(c => !c.Prepared)) throw new InvalidOperationException("Entry barrier was not met.");
                // Any combat step past Waiting needs the hunt out of Preparing and every crew row
                // Arrived.
                if (h.Combat != HuntCombat.Waiting && (h.Phase == HuntPhase.Preparing || h.Crew.Any(c => !c.Arrived))) throw new InvalidOperationException("Combat arrival barrier was not met.");
                if (h.Phase == HuntPhase.Closed && h.Crew.Any(c => !c.Returned)) throw new InvalidOperationException("Unacknowledged return.");
                ValidateBoarding(h); ValidateFinale(h);
                // Only unreturned rows are checked, so a sailor may appear in many hunts once they
                // have returned from the earlier ones.
                foreach (var c in h.Crew.Where(c => !c.Returned)) if (!crews.Add(c.Key)) throw new InvalidOperationException("A sailor has overlapping hunts.");
            }
            if (arenas > 1) throw new InvalidOperationException("Arena is already reserved.");
            ValidateStory(ledger);
        }

        private void Commit(Action<HuntLedger> update)
        {
            // The serialize/deserialize round trip gives update a deep copy. If update, Validate
            // or store.Save throws, Ledger still points at the previous revision.
            var next = JsonConvert.DeserializeObject<HuntLedger>(JsonConvert.SerializeObject(Ledger));
            // Revision rises by exactly one per successful commit, and Ledger is swapped only
            // after Save returns.
            update(next); next.Revision++; Validate(next, Ledger.World); store.Save(next); Ledger = next;
        }

        internal HuntRecord Find(string id) => Ledger.Hunts.FirstOrDefault(h => h.Id == id);
        /// <summary>
        /// LastOrDefault returns the newest hunt in which this sailor has not returned; Validate
        /// keeps that to at most one.
        /// </summary>
        internal HuntRecord Pending(string key) => Ledger.Hunts.LastOrDefault(h => h.Crew.Any(c => c.Key == key && !c.Returned));

        internal string Begin(IEnumerable<string> crew, long sourceUser, uint sourceId, long utc, bool pequod = false, float x = 0, float y = 0, float z = 0, float yaw = 0, string voyageId = null)
        {
            var keys = crew.ToArray();
            // Only one hunt may hold Preparing or Arena. No sailor may already have an unreturned
            // hunt.
            if (keys.Length == 0 || keys.Length > 32 || keys.Distinct().Count() != keys.Length || keys.Any(k => Pending(k) != null) || Ledger.Hunts.Any(h => h.Phase == HuntPhase.Preparing || h.Phase == HuntPhase.Arena)) throw new InvalidOperationException("The crew or arena already has an unfinished passage.");
            // The "N" format gives 32 hex digits with no hyphens, the only form Validate accepts
            // for hunt ids.
            var id = Guid.NewGuid().ToString("N");
            if (voyageId != null)
            {
                // Entering from a voyage needs that voyage Sailing at FinalTow, on the same ship
                // (sourceUser, sourceId) and with exactly the same crew set, ignoring order.
                var v = Voyage(voyageId);
                if (v?.Stage != Pursuit.FinalTow || v.Status != VoyageStatus.Sailing || v.ShipUser != sourceUser || v.ShipId != sourceId || !new HashSet<string>(v.Crew).SetEquals(keys)) throw new InvalidOperationException("This voyage cannot enter the maelstrom.");
            }
            // The voyage is linked to the new hunt and moved to Admission in the same commit, so
            // Validate sees both together.
            Commit(l => { l.Hunts.Add(new HuntRecord { Id = id, BeganUtc = utc, SourceUser = sourceUser, SourceId = sourceId, Pequod = pequod, ShipX = x, ShipY = y, ShipZ = z, ShipYaw = yaw, Crew = keys.Select(k => new HuntCrew { Key = k }).ToList() }); if (voyageId != null) { var v = l.Voyages.First(s => s.Id == voyageId); v.HuntId = id; v.Status = VoyageStatus.Admission; } });
            return id;
        }

        internal bool Acknowledge(string id, string key, HuntPhase phase)
        {
            var h = Find(id); var c = h?.Crew.FirstOrDefault(x => x.Key == key);
            // A crew member taken in the Arena can acknowledge Returning before the hunt itself is
            // Returning. This marks only their row and does not close the hunt.
            if (phase == HuntPhase.Returning && h != null && h.Phase == HuntPhase.Arena && c != null && c.Taken)
            {
                if (!c.Returned) Commit(l => l.Hunts.First(x => x.Id == id).Crew.First(x => x.Key == key).Returned = true);
                return true;
            }
            if (c == null || h.Phase != phase) return false;
            // An acknowledgement already recorded returns true without a commit, so repeated calls
            // are harmless.
            if (phase == HuntPhase.Preparing && c.Prepared || phase == HuntPhase.Arena && c.Arrived || phase == HuntPhase.Returning && c.Returned) return true;
            if (phase == HuntPhase.Closed) return false;
            // The last Returning acknowledgement closes the hunt in the same commit, which meets
            // Validate's rule that a Closed hunt has every row Returned.
            Commit(l => { var r = l.Hunts.First(x => x.Id == id); var row = r.Crew.First(x => x.Key == key); if (phase == HuntPhase.Preparing) row.Prepared = true; if (phase == HuntPhase.Arena) row.Arrived = true; if (phase == HuntPhase.Returning) { row.Returned = true; if (r.Crew.All(x => x.Returned)) r.Phase = HuntPhase.Closed; } });
            return true;
        }

        internal bool Wreck(string id)
        {
            // Only a Pequod hunt in the Arena, with combat past Waiting and no finale begun, can
            // be wrecked; an already wrecked hunt returns true.
            var h = Find(id); if (h?.Phase != HuntPhase.Arena || !h.Pequod || h.Combat == HuntCombat.Waiting || h.Finale != null) return false;
            if (!h.Wrecked) Commit(l => l.Hunts.First(x => x.Id == id).Wrecked = true); return true;
        }

        internal bool TakeSwimmer(string id, string key)
        {
            var h = Find(id); var c = h?.Crew.FirstOrDefault(x => x.Key == key);
            if (h?.Phase != HuntPhase.Arena || !h.Wrecked || c == null || c.Taken || !c.Arrived) return false;
            // Once every row is either Taken or Returned, the hunt moves to Returning. Example:
            // crew of three with one returned and one taken; taking the third switches the phase.
            Commit(l => { var r = l.Hunts.First(x => x.Id == id); r.Crew.First(x => x.Key == key).Taken = true; if (r.Crew.All(x => x.Taken || x.Returned)) { r.Phase = HuntPhase.Returning; r.Reason = "The White Whale took the last swimmer."; } }); return true;
        }

        internal bool Enter(string id)
        {
            // All crew must have acknowledged Preparing before the hunt moves to the Arena,
            // matching the entry barrier in Validate.
            var h = Find(id); if (h?.Phase != HuntPhase.Preparing || h.Crew.Any(c => !c.Prepared)) return false;
            Commit(l => l.Hunts.First(x => x.Id == id).Phase = HuntPhase.Arena); return true;
        }

        internal bool Return(string id, string reason)
        {
            // Returning or Closed hunts report success without a commit, so a repeated call leaves
            // the first reason in place.
            var h = Find(id); if (h == null) return false; if (h.Phase == HuntPhase.Returning || h.Phase == HuntPhase.Closed) return true;
            // A hunt whose finale ship is already doomed is finished as completed instead of
            // simply sent back.
            Commit(l => { var r = l.Hunts.First(x => x.Id == id); if (r.Finale?.ShipDoomed == true) Finish(l, r); else { r.Phase = HuntPhase.Returning; r.Reason = reason; } }); return true;
        }
        internal bool AdvanceCombat(string id, HuntCombat next)
        {
            var h = Find(id); if (h?.Phase != HuntPhase.Arena || h.Wrecked || h.Crew.Any(c => !c.Arrived)) return false;
            // Combat moves forward one enum step at a time. Example: from value 2 only value 3 is
            // accepted; asking for the current value returns true.
            if (next == h.Combat) return true; if (!Enum.IsDefined(typeof(HuntCombat), next) || (int)next != (int)h.Combat + 1) return false;
            Commit(l => l.Hunts.First(x => x.Id == id).Combat = next); return true;
        }
        internal void RecoverInterrupted()
        {
            // Returns early when no hunt is active, so nothing is saved and Revision does not
            // change.
            if (!Ledger.Hunts.Any(h => h.Phase == HuntPhase.Preparing || h.Phase == HuntPhase.Arena)) return;
            // A hunt whose ship was already doomed counts as completed. Any other hunt in
            // Preparing or Arena is sent back to Returning. Both happen in one commit.
            Commit(l => { foreach (var h in l.Hunts.Where(h => h.Phase == HuntPhase.Preparing || h.Phase == HuntPhase.Arena)) if (h.Finale?.ShipDoomed == true) Finish(l, h); else { h.Phase = HuntPhase.Returning; h.Reason = "The interrupted passage returns its crew safely."; } });
        }

        /// <summary>
        /// Times must be finite and non-negative; ValidateBoarding and ValidateFinale use the same
        /// test.
        /// </summary>
        private static bool Clock(double time) => !double.IsNaN(time) && !double.IsInfinity(time) && time >= 0;
        /// <summary>
        /// Boarding actions need an unwrecked Arena hunt at BoardingReady with every crew row
        /// Arrived.
        /// </summary>
        private static bool BoardingActive(HuntRecord h) => h != null && h.Phase == HuntPhase.Arena && !h.Wrecked && h.Combat == HuntCombat.BoardingReady && h.Crew.All(c => c.Arrived);
        internal bool StartBoarding(string id, double now)
        {
            var h = Find(id); if (!BoardingActive(h) || !Clock(now)) return false; if (h.Boarding != null) return true;
            // CrewScale records the crew size at the start and is checked later to stay between 1
            // and the crew count.
            Commit(l => l.Hunts.First(x => x.Id == id).Boarding = new HuntBoardingProgress { Began = now, RoundBegan = now, CrewScale = h.Crew.Count }); return true;
        }
        internal bool OpenBoardingRound(string id, double now)
        {
            // A new round opens only after a filled round set RoundUntil and that time has passed.
            // Clearing RoundUntil back to zero reopens stabbing.
            var h = Find(id); var b = h?.Boarding; if (!BoardingActive(h) || b == null || b.FinaleReady || !Clock(now) || b.RoundUntil == 0 || now < b.RoundUntil) return false;
            Commit(l => { var state = l.Hunts.First(x => x.Id == id).Boarding; state.Round++; state.RoundUntil = 0; state.RoundBegan = now; }); return true;
        }
        internal bool StabWound(string id, string key, int wound, double now)
        {
            var h = Find(id); var b = h?.Boarding; double last;
            // Each of the three wounds is capped at (Round + 1) * PerWound, and each sailor must
            // wait at least 0.65 seconds between hits. Example: PerWound 4 in round 1 lets each
            // wound reach 8.
            if (!BoardingActive(h) || b == null || b.FinaleReady || b.RoundUntil != 0 || wound < 0 || wound >= 3 || !Clock(now) || now < b.RoundBegan || !h.Crew.Any(c => c.Key == key && c.Arrived && !c.Returned) || b.Wounds[wound] >= (b.Round + 1) * b.PerWound || (b.LastHit.TryGetValue(key, out last) && now - last < 0.65)) return false;
            // Filling all three wounds ends the round. After round 2 the finale is ready; earlier
            // rounds set a 10-second pause before OpenBoardingRound can run.
            Commit(l => { var state = l.Hunts.First(x => x.Id == id).Boarding; state.Wounds[wound]++; state.LastHit[key] = now; if (state.Wounds.All(n => n == (state.Round + 1) * state.PerWound)) { if (state.Round == 2) state.FinaleReady = true; else state.RoundUntil = now + 10; } }); return true;
        }
        private static void ValidateBoarding(HuntRecord h)
        {
            var b = h.Boarding; if (b == null) return;
            // Each wound must lie between the floor of the current round and its cap, so counts
            // carried from earlier rounds stay within range.
            if (h.Combat != HuntCombat.BoardingReady || b.Round < 0 || b.Round > 2 || b.CrewScale < 1 || b.CrewScale > h.Crew.Count || b.Wounds == null || b.Wounds.Length != 3 || b.Wounds.Any(n => n < b.Round * b.PerWound || n > (b.Round + 1) * b.PerWound) || !Clock(b.Began) || !Clock(b.RoundBegan) || !Clock(b.RoundUntil) || b.RoundBegan < b.Began || b.LastHit == null || b.LastHit.Any(p => !h.Crew.Any(c => c.Key == p.Key) || !Clock(p.Value) || p.Value < b.Began)) throw new InvalidOperationException("Invalid shared boarding checkpoint.");
            var filled = b.Wounds.All(n => n == (b.Round + 1) * b.PerWound);
            // FinaleReady must be set exactly when round 2 is filled. RoundUntil must be set
            // exactly when an earlier round is filled, and must be later than RoundBegan.
            if (b.FinaleReady != (b.Round == 2 && filled) || (b.RoundUntil > 0 != (filled && b.Round < 2) || (b.RoundUntil > 0 && b.RoundUntil <= b.RoundBegan))) throw new InvalidOperationException("Invalid boarding round barrier.");
        }

        internal bool StartFinale(string id, double now)
        {
            var h = Find(id); if (h?.Phase != HuntPhase.Arena || h.Wrecked || h.Boarding?.FinaleReady != true || !Clock(now)) return false; if (h.Finale != null) return true;
            // Eligibility is fixed when the finale starts: crew who arrived and have not returned.
            // A later return does not change the list.
            var eligible = h.Crew.Where(c => c.Arrived && !c.Returned).Select(c => c.Key).ToList(); if (eligible.Count == 0) return false;
            Commit(l => l.Hunts.First(x => x.Id == id).Finale = new HuntFinale { Began = now, Eligible = eligible }); return true;
        }
        internal bool DoomShip(string id, double now)
        {
            // The ship can be doomed only 18 seconds or more after the finale began; a repeat call
            // returns true without a commit.
            var h = Find(id); if (h?.Phase != HuntPhase.Arena || h.Finale == null || !Clock(now) || now < h.Finale.Began + 18) return false;
            if (h.Finale.ShipDoomed) return true; Commit(l => l.Hunts.First(x => x.Id == id).Finale.ShipDoomed = true); return true;
        }
        /// <summary>
        /// Mutates the copy handed in by Commit: it marks the finale completed, sends the hunt to
        /// Returning and finishes every voyage linked to this hunt.
        /// </summary>
        private static void Finish(HuntLedger ledger, HuntRecord h)
        {
            h.Finale.Completed = true; h.Phase = HuntPhase.Returning; h.Reason = "The sea remembers.";
            foreach (var v in ledger.Voyages.Where(v => v.HuntId == h.Id)) v.Status = VoyageStatus.Finished;
        }
        internal bool FinishFinale(string id, double now)
        {
            // An already completed finale returns true first, even after the hunt has moved past
            // the Arena. Otherwise the ship must be doomed and 36.4 seconds must have passed since
            // the finale began.
            var h = Find(id); if (h?.Finale?.Completed == true) return true; if (h?.Phase != HuntPhase.Arena || h.Finale?.ShipDoomed != true || !Clock(now) || now < h.Finale.Began + 36.4f) return false;
            Commit(l => Finish(l, l.Hunts.First(x => x.Id == id))); return true;
        }
        /// <summary>
        /// Returns the first completed hunt where the sailor is eligible, has returned and has no
        /// receipt yet, or null if there is none.
        /// </summary>
        internal string PendingTooth(string key) => Ledger.Hunts.FirstOrDefault(h => h.Finale?.Completed == true && h.Finale.Eligible.Contains(key) && !h.Finale.Receipts.Contains(key) && h.Crew.First(c => c.Key == key).Returned)?.Id;
        internal bool ReceiveTooth(string id, string key)
        {
            var h = Find(id); if (h?.Finale?.Completed != true || !h.Finale.Eligible.Contains(key) || !h.Crew.First(c => c.Key == key).Returned) return false;
            // Each sailor gets at most one receipt per hunt; a repeat call returns true without a
            // commit.
            if (h.Finale.Receipts.Contains(key)) return true; Commit(l => l.Hunts.First(x => x.Id == id).Finale.Receipts.Add(key)); return true;
        }
        /// <summary>
        /// Counts completed hunts where the sailor was eligible, whether or not a receipt was
        /// taken.
        /// </summary>
        internal int Completions(string key) => Ledger.Hunts.Count(h => h.Finale?.Completed == true && h.Finale.Eligible.Contains(key));
        private static void ValidateFinale(HuntRecord h)
        {
            var f = h.Finale; if (f == null) return;
            // Receipts must be a distinct subset of Eligible and may exist only after completion.
            // Completion needs a doomed ship and a phase past the Arena.
            if (!Clock(f.Began) || h.Boarding?.FinaleReady != true || f.Eligible == null || f.Receipts == null || f.Eligible.Count == 0 || f.Eligible.Distinct().Count() != f.Eligible.Count || f.Eligible.Any(k => !h.Crew.Any(c => c.Key == k && c.Arrived)) || f.Receipts.Distinct().Count() != f.Receipts.Count || f.Receipts.Any(k => !f.Eligible.Contains(k)) || (f.Completed && (!f.ShipDoomed || h.Phase == HuntPhase.Arena || h.Phase == HuntPhase.Preparing)) || (!f.Completed && f.Receipts.Count != 0)) throw new InvalidOperationException("Invalid Eternal Hunt ending checkpoint.");
        }
        internal static void ValidateStory(HuntLedger l)
        {
            // Sailor keys must be unique, and each site kind ("wreck", "spout", "coffin") may
            // appear at most once. Offshore coordinates come as an X and Z pair or not at all.
            if (l.Sailors == null || l.Sites == null || l.Voyages == null || l.Sailors.Any(s => s == null || !lc(s.Key) || !Enum.IsDefined(typeof(HuntClue), s.Clue)) || l.Sailors.Select(s => s.Key).Distinct().Count() != l.Sailors.Count || l.Sites.Any(s => s == null || !new[] { "wreck", "spout", "coffin" }.Contains(s.Kind) || !ld(s.X) || !ld(s.Y) || !ld(s.Z) || !ld(s.Yaw) || s.OffshoreX.HasValue != s.OffshoreZ.HasValue || (s.OffshoreX.HasValue && (!ld(s.OffshoreX.Value) || !ld(s.OffshoreZ.Value)))) || l.Sites.Select(s => s.Kind).Distinct().Count() != l.Sites.Count) throw new InvalidOperationException("Invalid hunt story ledger.");
            var active = new HashSet<string>(); var voyages = new HashSet<string>(); var ships = new HashSet<string>();
            foreach (var v in l.Voyages)
            {
                // HuntId is never null; an empty string means no linked hunt, and any other value
                // must be an "N"-format GUID. Elapsed is kept within three days of SecondsPerDay.
                if (v == null || !Guid.TryParseExact(v.Id, "N", out _) || !voyages.Add(v.Id) || !Enum.IsDefined(typeof(VoyageStatus), v.Status) || !lc(v.Captain) || v.Crew == null || v.Crew.Count < 1 || v.Crew.Count > 32 || v.Crew.Any(k => !lc(k)) || v.Crew.Count != v.Crew.Distinct().Count() || !v.Crew.Contains(v.Captain) || v.RepelShots == null || v.RepelHits > v.HitsToStorm || v.Payouts < 0 || v.Payouts > v.RequiredPayouts || !ld(v.LastPayout) || v.RepelShots.Any(k => !lc(k)) || v.RepelShots.Distinct().Count() != v.RepelHits || !Enum.IsDefined(typeof(Pursuit), v.Stage) || !ld(v.StageAge) || v.StageAge < 0 || !ld(v.Elapsed) || !ld(v.SecondsPerDay) || v.SecondsPerDay < 1 || v.Elapsed < 0 || v.Elapsed > v.SecondsPerDay * 3 || v.HuntId == null || (v.HuntId != "" && !Guid.TryParseExact(v.HuntId, "N", out _))) throw new InvalidOperationException("Invalid hunt voyage.");
                // Among Sailing and Admission voyages, no two may share a ship (user:id) and no
                // sailor may sail in two.
                if (v.Status == VoyageStatus.Sailing || v.Status == VoyageStatus.Admission) { if (ships.Add(v.ShipUser + ":" + v.ShipId) && v.Crew.All(k => active.Add(k))) continue; throw new InvalidOperationException("Overlapping hunt voyages."); }
            }
        }
        /// <summary>
        /// A sailor with no row yet counts as Unmet.
        /// </summary>
        internal HuntClue Clue(string key) => Ledger.Sailors.FirstOrDefault(s => s.Key == key)?.Clue ?? HuntClue.Unmet;
        internal bool Discover(string key, HuntClue next)
        {
            // Clues advance one enum step at a time; asking for the current clue returns true
            // without a commit.
            var c = Clue(key); if (c == next) return true; if ((int)next != (int)c + 1 || !Enum.IsDefined(typeof(HuntClue), next)) return false;
            // The sailor's row is created on the first discovery.
            Commit(l => { var s = l.Sailors.FirstOrDefault(x => x.Key == key); if (s == null) l.Sailors.Add(s = new HuntSailor { Key = key }); s.Clue = next; }); return true;
        }
        /// <summary>
        /// Sites are stored only while the list is empty, so later calls are ignored.
        /// </summary>
        internal void Sites(IEnumerable<HuntSite> sites) { if (Ledger.Sites.Count == 0) Commit(l => l.Sites = sites.ToList()); }
        internal bool BeachWreck(HuntSite beach)
        {
            int i = Ledger.Sites.FindIndex(s => s.Kind == "wreck"); if (i < 0 || Ledger.Sites[i].Beached || beach.Kind != "wreck" || !beach.Beached) return false;
            // The replacement keeps the old wreck position as its offshore X and Z. The passed
            // object itself is changed before the commit.
            beach.OffshoreX = Ledger.Sites[i].X; beach.OffshoreZ = Ledger.Sites[i].Z; Commit(l => l.Sites[i] = beach); return true;
        }
        internal HuntVoyage Voyage(string id) => Ledger.Voyages.FirstOrDefault(v => v.Id == id);
        /// <summary>
        /// Returns the newest Sailing or Admission voyage containing the sailor; ValidateStory
        /// keeps that to at most one.
        /// </summary>
        internal HuntVoyage Sailing(string key) => Ledger.Voyages.LastOrDefault(v => (v.Status == VoyageStatus.Sailing || v.Status == VoyageStatus.Admission) && v.Crew.Contains(key));
        internal string BeginVoyage(string captain, IEnumerable<string> crew, long user, uint ship, double seconds)
        {
            // The captain needs the Harpoon clue and each sailor needs Warning. The crew holds the
            // captain, at most 32 sailors and no repeats. Failure returns null rather than throwing.
            var keys = crew.ToList(); if (!keys.Contains(captain) || keys.Count > 32 || keys.Distinct().Count() != keys.Count || Clue(captain) < HuntClue.Harpoon || keys.Any(k => Clue(k) < HuntClue.Warning || Sailing(k) != null || Pending(k) != null) || Ledger.Voyages.Any(v => v.ShipUser == user && v.ShipId == ship && (v.Status == VoyageStatus.Sailing || v.Status == VoyageStatus.Admission))) return null;
            // A new voyage starts at Sighting with this crew list, ship and day length in seconds.
            var id = Guid.NewGuid().ToString("N"); Commit(l => l.Voyages.Add(new HuntVoyage { Id = id, Captain = captain, Crew = keys, ShipUser = user, ShipId = ship, SecondsPerDay = seconds, Stage = Pursuit.Sighting })); return id;
        }
        internal bool Sail(string id, double elapsed, bool allAboardAndAtSea)
        {
            // Progress is credited only while the whole crew is aboard and at sea, the time step
            // is finite and positive, and the current stage has a finite duration.
            var v = Voyage(id); if (v?.Status != VoyageStatus.Sailing || double.IsInfinity(v.StageDuration) || !allAboardAndAtSea || elapsed <= 0 || double.IsNaN(elapsed) || double.IsInfinity(elapsed)) return false;
            if (v.LineStraining && v.StageAge >= v.WatchLimit) return false;
            // Each call credits at most 10 seconds. Example: elapsed 25 adds 10 to Elapsed, capped
            // at three days, and to StageAge, capped at WatchLimit. Reaching StageDuration moves
            // to the next stage with StageAge reset.
            Commit(l => { var r = l.Voyages.First(x => x.Id == id); var credited = Math.Min(10, elapsed); r.Elapsed = Math.Min(r.SecondsPerDay * 3, r.Elapsed + credited); r.StageAge = Math.Min(r.StageAge + credited, r.WatchLimit); if (r.StageAge >= r.StageDuration) { r.Stage = (Pursuit)((int)r.Stage + 1); r.StageAge = 0; } });
            return true;
        }
        internal bool PursuitContact(string id, Pursuit expected)
        {
            // Contact advances one stage when expected matches the current stage and Casting is
            // set, or always for Ram.
            var v = Voyage(id); if (v?.Status != VoyageStatus.Sailing || v.Stage != expected || (!v.Casting && expected != Pursuit.Ram)) return false;
            Commit(l => { var r = l.Voyages.First(x => x.Id == id); r.Stage = (Pursuit)((int)r.Stage + 1); r.StageAge = 0; }); return true;
        }
        internal bool PayLine(string id, int turn, double now)
        {
            // turn must equal the payouts already made, so each payout is counted once and in
            // order. Example: with Payouts at 2, only turn 2 is accepted.
            var v = Voyage(id); if (v?.Status != VoyageStatus.Sailing || !v.LineStraining || turn != v.Payouts || !Clock(now)) return false;
            Commit(l => { var r = l.Voyages.First(x => x.Id == id); r.Payouts++; r.LastPayout = now; }); return true;
        }
        internal bool RecordRepelHit(string id, string shot)
        {
            var v = Voyage(id); if (v?.Status != VoyageStatus.Sailing || v.Stage != Pursuit.Repel || string.IsNullOrEmpty(shot) || v.RepelShots.Contains(shot)) return false;
            // Shot ids are deduplicated before adding. Validation requires RepelHits to equal the
            // distinct shot count, and reaching HitsToStorm moves the voyage to Storm.
            Commit(l => { var r = l.Voyages.First(x => x.Id == id); r.RepelShots.Add(shot); if (r.RepelHits == r.HitsToStorm) { r.Stage = Pursuit.Storm; r.StageAge = 0; } });
            return true;
        }
        internal bool VoyageAdmission(string id, string hunt)
        {
            // A voyage already in Admission succeeds only for the hunt it is linked to.
            var v = Voyage(id); if (v?.Status == VoyageStatus.Admission) return v.HuntId == hunt;
            if (v?.Status != VoyageStatus.Sailing || v.Stage != Pursuit.FinalTow) return false;
            var h = Find(hunt); if (h?.Phase != HuntPhase.Preparing) return false;
            Commit(l => { var r = l.Voyages.First(x => x.Id == id); r.HuntId = hunt; r.Status = VoyageStatus.Admission; }); return true;
        }
        /// <summary>
        /// Interrupted and Finished are final; any other status is set to Finished or Interrupted
        /// in one commit.
        /// </summary>
        internal void StopVoyage(string id, bool finished = false) { var v = Voyage(id); if (v == null || v.Status == VoyageStatus.Interrupted || v.Status == VoyageStatus.Finished) return; Commit(l => l.Voyages.First(x => x.Id == id).Status = finished ? VoyageStatus.Finished : VoyageStatus.Interrupted); }
        internal void RecoverVoyages(Func<HuntVoyage, (long User, uint Ship)?> findHull = null)
        {
            if (!Ledger.Voyages.Any(v => v.Status == VoyageStatus.Sailing || v.Status == VoyageStatus.Admission)) return;
            // Only a voyage Sailing at FinalTow with no crew in an unreturned hunt may be moved to
            // a new hull by findHull. Pending reads the current Ledger, not the copy. Every other
            // active voyage, or one where findHull returns null, becomes Interrupted.
            Commit(l => { foreach (var v in l.Voyages.Where(v => v.Status == VoyageStatus.Sailing || v.Status == VoyageStatus.Admission)) { (long User, uint Ship)? hull = v.Status == VoyageStatus.Sailing && v.Stage == Pursuit.FinalTow && !v.Crew.Any(k => Pending(k) != null) ? findHull?.Invoke(v) : null; if (hull != null) { v.ShipUser = hull.Value.User; v.ShipId = hull.Value.Ship; } else v.Status = VoyageStatus.Interrupted; } });
        }
        /// <summary>
        /// Valid keys are non-empty and at most 256 characters, the same limit used for crew keys
        /// in hunts.
        /// </summary>
        internal static bool lc(string s) => !string.IsNullOrEmpty(s) && s.Length <= 256;
        internal static bool ld(double v) => !double.IsNaN(v) && !double.IsInfinity(v);
    }
}
