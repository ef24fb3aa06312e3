/*
 * Runs in-game checks of the Eternal Hunt voyage as Unity coroutines on a live player, throwing an
 * exception at the first failed assertion. Run builds a fixture (a full inventory, an optional
 * bound bed and an optional crafted ship) and requests entry. It then checks arrival, hull
 * mooring, optional wreck or combat coverage, and the return journey. Inventories are compared as
 * Base64 strings of a native save, and InspectInventory logs per-slot differences before a failing
 * comparison. Combat is driven from Run, while Reload runs in a later process and verifies the
 * checkpoint files Run and the finale audit leave in the saves folder.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// Holds no fields. Every method receives the player, the log and the saves folder as arguments, so
/// Run and Reload can run in separate processes and share state only through files.
/// </summary>
internal static class EternalHuntAudit
{
    /// <summary>
    /// Full inventory save as Base64, so a partial reward/restore cannot masquerade as preserved progress.
    /// </summary>
    private static string Inventory(Player p)
    {
        // Writes the live inventory through the game's own Save into a fresh package. Two captures
        // are equal only when everything that save records matches exactly.
        ZPackage package = new();
        p.GetInventory().Save(package);
        return System.Convert.ToBase64String(package.GetArray());
    }

    /// <summary>
    /// Passes a saved inventory once through a native load/save cycle for comparison after a restart.
    /// </summary>
    private static string NativeReloadedInventory(string saved, Player reference)
    {
        // Uses the live player's grid size so Load can place each saved item at its original
        // position. The name string is only a label.
        Inventory inventory = new(
            "Native restart comparison",
            null,
            reference.GetInventory().GetWidth(), reference.GetInventory().GetHeight());
        // One Load/Save round trip yields the bytes the game itself would write for this
        // checkpoint after reloading it. Reload therefore compares the restarted player against
        // this, not against the raw pre-restart string.
        inventory.Load(new ZPackage(System.Convert.FromBase64String(saved)));

        ZPackage package = new();
        inventory.Save(package);
        return System.Convert.ToBase64String(package.GetArray());
    }

    /// <summary>
    /// Text form of one slot for diff logging. A null slot becomes MISSING, so an emptied position
    /// is reported instead of throwing. Custom data is JSON-serialized so that its contents compare
    /// as text.
    /// </summary>
    private static string Describe(ItemDrop.ItemData item) => item is null ? "MISSING" :
        $"{item.m_dropPrefab.name} stack={item.m_stack} durability={item.m_durability} equipped={item.m_equipped} data={JsonConvert.SerializeObject(item.m_customData)}";

    private static void InspectInventory(string expected, Player p, ManualLogSource log)
    {
        // Only logs and never throws. It loads the expected snapshot into a scratch inventory and
        // walks its items, so it reports changed or lost items at expected positions but not new
        // items in slots that were empty.
        Inventory before = new($"Expected audit equipment", null,
            p.GetInventory().GetWidth(), p.GetInventory().GetHeight());
        before.Load(new ZPackage(System.Convert.FromBase64String(expected)));
        foreach (ItemDrop.ItemData item in before.GetAllItems())
        {
            // Looks up by grid position, not by item identity. An item that moved to another slot
            // shows as a difference in both places only if the old slot is now different.
            ItemDrop.ItemData actual = p.GetInventory().GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
            if (Describe(item) != Describe(actual))
                log.LogInfo($"[ETERNAL INVENTORY DIFF] {item.m_gridPos} before={Describe(item)} after={Describe(actual)}");
        }
    }

    /// <summary>
    /// Combat may lower item durability, but cannot alter any stack, slot or equipment flag.
    /// </summary>
    private static bool OnlyCombatWear(string before, Player p)
    {
        // Durability is copied from the live item into the loaded copy, and then the whole copy is
        // re-serialized and compared. Any other difference in stack, slot, equip flag or custom
        // data still fails.
        Inventory prior = new("Combat wear comparison", null,
            p.GetInventory().GetWidth(), p.GetInventory().GetHeight());
        prior.Load(new ZPackage(System.Convert.FromBase64String(before)));
        foreach (ItemDrop.ItemData item in prior.GetAllItems())
        {
            ItemDrop.ItemData actual = p.GetInventory().GetItemAt(item.m_gridPos.x, item.m_gridPos.y);
            // A missing item or negative durability fails at once. The .01 margin allows float
            // rounding only. Example: a pike saved at 200 passes at 180 but fails at 200.5,
            // because 200.5 is greater than 200.01.
            if (actual is null || actual.m_durability < 0 || actual.m_durability > item.m_durability + .01f) return false;
            // Mutates only the scratch copy loaded from the string; the player's inventory is
            // untouched.
            item.m_durability = actual.m_durability;
        }
        ZPackage package = new();
        prior.Save(package);
        // Compares against the full live capture, so an extra item in a slot that was empty before
        // combat also fails.
        return System.Convert.ToBase64String(package.GetArray()) == Inventory(p);
    }

    /// <summary>
    /// saves is the folder for checkpoint files, and source is the player's ordinary boat, which
    /// must remain in the world. Each wait loop has its own deadline and is followed by a Check, so
    /// a timeout surfaces as a thrown failure rather than a hang.
    /// </summary>
    internal static System.Collections.IEnumerator Run(
        string saves,
        Player p,
        Ship source,
        ManualLogSource log)
    {
        // Captured by Tagged, so it must be assigned from the receipt before the trial ship is
        // searched for.
        string id = null;
        void Check(bool ok, string label)
        {
            // Throws before logging, so the log contains only labels that passed, and the last one
            // shows how far the run got.
            if (!ok) throw new System.Exception("Eternal Hunt: " + label);
            log.LogInfo("[ETERNAL CHECK] " + label);
        }
        bool Tagged(Ship s) => s.GetComponent<ZNetView>()?.GetZDO()?.GetString("BA_eternal_ship") == id;

        // Turns off debug fly and god mode so damage and movement behave normally. The return step
        // later asserts that god mode is still off.
        p.m_debugFly = false;
        p.SetGodMode(false);
        bool wreckAudit = System.Environment.GetCommandLineArgs().Contains("-eternal-wreck-audit");
        // The hammer is added only in wreck mode and before the stone filling, so it has a slot;
        // the wreck steps later find it by prefab name and would throw without it.
        if (wreckAudit) p.GetInventory().AddItem(EquipmentRecord.Create("Hammer"));
        ItemDrop.ItemData boardingPike = EquipmentRecord.Create("BA_BoardingPike");
        Check(p.GetInventory().AddItem(boardingPike), "Real boarding pike added to travel fixture");
        // The pike is equipped before the snapshot, so the equipped flag is part of every byte
        // comparison.
        p.EquipItem(boardingPike);
        yield return new WaitForSecondsRealtime(1f);
        // Full stacks in every empty slot cannot hide a partial restore.
        while (p.GetInventory().HaveEmptySlot())
        {
            // Each iteration adds one maximum stack of stone. The loop ends when no slot is empty
            // or AddItem refuses, so it cannot spin forever.
            ItemDrop.ItemData stones = EquipmentRecord.Create("Stone");
            stones.m_stack = stones.m_shared.m_maxStackSize;
            if (!p.GetInventory().AddItem(stones)) break;
        }
        // before is recaptured after boarding and after combat, while expected keeps this first
        // snapshot for the boarding-time comparison.
        string before = Inventory(p);
        string expected = before;
        // The original boat's id and position are kept so later checks can prove it still exists
        // and lies within 20 m of here.
        ZDOID sourceUid = source.GetComponent<ZNetView>().GetZDO().m_uid;
        Vector3 sourceAt = source.transform.position;
        // A recoverable native item stays behind in the original boat.
        Container bounty = source.GetComponentInChildren<Container>();
        ItemDrop.ItemData retainedFish = EquipmentRecord.Create("Fish1");
        retainedFish.m_stack = 3;
        // Puts three fish in the source boat's container and saves it, so the original vessel
        // carries real contents through the voyage.
        bounty.GetInventory().AddItem(retainedFish);
        bounty.Save();

        // Exercise the native bound-bed path when configured; otherwise the world fallback remains proven.
        bool boundBed = System.Environment.GetCommandLineArgs().Contains("-eternal-valid-bed");
        Vector3 bedSpawn = Vector3.zero;
        if (boundBed)
        {
            // Throws if the start location has no icon, because the bed is placed relative to it.
            Check(ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 origin),
                "Located native start area for the bound-bed fixture");
            // Places the bed 25 m east of the start area, 0.1 m above generated terrain height, so
            // it is not buried.
            Vector3 bedAt = origin + Vector3.right * 25f;
            bedAt.y = WorldGenerator.instance.GetHeight(bedAt) + .1f;
            Bed bed = Object.Instantiate(PrefabManager.Instance.GetPrefab("bed"), bedAt, Quaternion.identity)
                .GetComponent<Bed>();
            // Owning the bed and then storing its spawn point as the profile's custom spawn makes
            // it the bound bed the return should use. The final check allows 3 m from this point.
            bed.SetOwner(p.GetPlayerID(), "Travel audit sailor");
            bedSpawn = bed.GetSpawnPoint();
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(bedSpawn);
        }
        else
        {
            // A nearby/missing binding must still be canonicalized by native world spawn selection.
            Game.instance.GetPlayerProfile().SetCustomSpawnPoint(sourceAt + Vector3.forward * 25f);
        }

        Skills.Skill fishing = p.GetSkills().GetSkill(Skills.SkillType.Fishing);
        // Arbitrary known skill values. The return check requires both to be exactly unchanged.
        fishing.m_level = 37f;
        fishing.m_accumulator = 11f;
        if (EternalFinale.Audit || wreckAudit)
        {
            // Spawn the real crafted ship and board it for the finale and wreck fixtures.
            Ship crafted = Object.Instantiate(HuntStoryAssets.ShipPrefab,
                sourceAt + Vector3.right * 40f, Quaternion.identity).GetComponent<Ship>();
            // Moves the player 2.2 m above the ship's origin. The 4 s wait lets the ship register
            // the player before Ship.GetLocalShip is checked.
            MobySession.MovePlayer(p, crafted.transform.TransformPoint(0f, 2.2f, 0f), Quaternion.identity);
            yield return new WaitForSecondsRealtime(4f);
            ZDO craftedOriginal = crafted.GetComponent<ZNetView>().GetZDO();
            Check(Ship.GetLocalShip() == crafted && crafted.IsPlayerInBoat(p), "Native fixture boards the real crafted Pequod");
            // Logs any inventory difference from boarding but does not fail here; the entry check
            // later compares against a fresh snapshot.
            if (Inventory(p) != expected) InspectInventory(expected, p, log);
            if (wreckAudit)
            {
                // Fit the aft workbench with hammer and timber, then repair ordinary hull damage.
                PequodWorkbench craftedWorkbench = crafted.GetComponentInChildren<PequodWorkbench>();
                ItemDrop.ItemData hammer = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Hammer");
                MobySession.MovePlayer(p, crafted.transform.TransformPoint(
                    PequodWorkbench.Mount + new Vector3(0, .12f, 1)), crafted.transform.rotation);
                p.EquipItem(hammer, false);
                yield return new WaitForSecondsRealtime(.35f);
                // The first interaction, with a hammer but no wood, must be accepted without
                // installing the bench.
                Check(!craftedWorkbench.Installed && craftedWorkbench.Interact(p, false, false),
                    "Empty aft fitting accepts hammer interaction");
                yield return new WaitForSecondsRealtime(.3f);
                Check(!craftedWorkbench.Installed, "Missing wood leaves the fitting empty");
                Inventory playerInventory = p.GetInventory();
                // Removes one stone stack to free a slot for the timber, since the loop above
                // filled every empty slot.
                playerInventory.RemoveItem(playerInventory.GetAllItems().First(i => i.m_dropPrefab.name == "Stone"));
                ItemDrop.ItemData wood = EquipmentRecord.Create("Wood");
                // Supplies 11 wood and interacts twice. Exactly 1 left means the first interaction
                // took 10 and the second, on an installed bench, took nothing.
                wood.m_stack = 11;
                Check(playerInventory.AddItem(wood), "Boarding fixture supplies workbench timber");
                craftedWorkbench.Interact(p, false, false);
                craftedWorkbench.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(.5f);
                Check(craftedWorkbench.Installed && playerInventory.CountItems(wood.m_shared.m_name) == 1,
                    "Installing costs ten wood once");
                CraftingStation workbench = craftedWorkbench.GetComponentInChildren<CraftingStation>();
                // Requires the bench's crafting station to be usable and to be the station found
                // for build range at the ship's position.
                Check(workbench != null && workbench.CheckUsable(p, false)
                    && CraftingStation.HaveBuildStationInRange(workbench.m_name, crafted.transform.position) == workbench,
                    "Native uncovered workbench provides building range aboard ship");
                WearNTear craftedHull = crafted.GetComponent<WearNTear>();
                // Deals 15% of maximum health to the hull. One hammer interaction must bring the
                // stored health back to within 1 of maximum; a missing value reads as maximum.
                craftedHull.ApplyDamage(craftedHull.m_health * .15f, null);
                craftedWorkbench.Interact(p, false, false);
                yield return new WaitForSecondsRealtime(.4f);
                Check(Mathf.Abs(craftedOriginal.GetFloat(ZDOVars.s_health, craftedHull.m_health) - craftedHull.m_health) < 1f,
                    "Hammer at installed bench repairs ordinary sailing hull");
            }
            p.EquipItem(boardingPike, false);
            // The hammer equip and the wood change altered the inventory, so the entry comparison
            // uses a snapshot taken after the pike is re-equipped.
            before = Inventory(p);
            // Admits the crafted ship together with the crew recorded at its uid. A null result
            // fails the check.
            Check(EternalHunt.Instance.BeginPequod(
                EternalHunt.Instance.CrewAt(craftedOriginal.m_uid), craftedOriginal) != null,
                "Real Pequod admitted with original return marker");
        }
        else
        {
            EternalHunt.Instance.RequestTrial();
        }

        // Polls each frame for up to 65 s until the recovery receipt reaches the "arena" stage.
        float readyEnd = Time.realtimeSinceStartup + 65f;
        while (Time.realtimeSinceStartup < readyEnd && EternalHunt.Instance.Recovery?.Stage != "arena")
        {
            yield return null;
        }

        HuntRecovery receipt = EternalHunt.Instance.Recovery;
        Check(receipt?.Stage == "arena", "Real routed request/ready/entry reaches the shared test region");
        // Only reached when the receipt exists; the previous Check throws if it is null.
        id = receipt.Id;
        // The expected landing point depends on whether the receipt is for the Pequod (ship deck)
        // or a plain trial (arrival point 0). Either must be within 8 m.
        Check(Vector3.Distance(p.transform.position, receipt.Pequod ? EternalHuntArena.ShipPoint : EternalHuntArena.Arrival(0)) < 8f, "Crew arrives on the Pequod deck or development trial landing");
        if (Inventory(p) != before) InspectInventory(before, p, log);
        Check(Inventory(p) == before, "Full inventory and equipped weapon survive entry byte-for-byte");
        Check(ZDOMan.instance.GetZDO(sourceUid) != null && Vector3.Distance(
            ZDOMan.instance.GetZDO(sourceUid).GetPosition(), sourceAt) < 20f,
            "Original boat remains in the ordinary sea");
        // Single throws unless exactly one crew member is recorded, which keeps this a
        // single-player fixture.
        Check(EternalHunt.Instance.State.Find(id).Crew.Single().Arrived,
            "Server records an acknowledged arrival");

        // Find the temporary ship by its persisted hunt tag.
        Ship trial = null;
        float bootEnd = Time.realtimeSinceStartup + 15f;
        // Searches for up to 15 s, one frame per attempt, because the tagged ship may appear some
        // frames after arrival.
        while (Time.realtimeSinceStartup < bootEnd && trial == null)
        {
            trial = Object.FindObjectsByType<Ship>(FindObjectsSortMode.None)
                .FirstOrDefault(Tagged);
            yield return null;
        }
        // The trial ship must have a different uid from the source boat, so the original boat was
        // not moved into the hunt.
        Check(trial != null && trial.GetComponent<ZNetView>().GetZDO().m_uid != sourceUid,
            "Separate persistent network ship exists as temporary Pequod");
        WaterVolume volume = null;
        // The water level at the ship must be above the arena centre minus 5, which rules out
        // sampling the ordinary sea.
        Check(Floating.GetWaterLevel(trial.transform.position, ref volume) > EternalHuntArena.Center.y - 5f,
            "Temporary Pequod samples the native elevated water");

        // Throw the live body downward and let the trial hull mooring hold it over a few physics steps.
        int updatesBefore = HuntTrialHullPatch.Updates;
        // Makes the body dynamic with gravity and a 50 m/s downward velocity. If the mooring patch
        // does not act, the ship would visibly fall.
        trial.m_body.isKinematic = false;
        trial.m_body.useGravity = true;
        trial.m_body.linearVelocity = Vector3.down * 50f;
        // Four physics steps plus one frame give the patch a chance to run. The check then needs
        // its counter to have grown, gravity to be off again and the body to be within 0.2 m of
        // the ship point.
        for (int i = 0; i < 4; i++) yield return new WaitForFixedUpdate();
        yield return null;
        log.LogInfo($"[ETERNAL MOORING] updates={HuntTrialHullPatch.Updates - updatesBefore} position={trial.transform.position} body={trial.m_body.position} gravity={trial.m_body.useGravity} kinematic={trial.m_body.isKinematic}");
        Check(HuntTrialHullPatch.Updates > updatesBefore && !trial.m_body.useGravity &&
            Vector3.Distance(trial.m_body.position, EternalHuntArena.ShipPoint) < .2f,
            "Trial hull mooring cancels an injected falling-body impulse instead of entering the ordinary world");

        if (wreckAudit)
        {
            // Wait until the server starts combat.
            EternalHuntState preCombat = EternalHunt.Instance.State;
            float startEnd = Time.realtimeSinceStartup + 30f;
            // Waits up to 30 s for the server to set a combat state.
            while (preCombat.Find(id).Combat == HuntCombat.None && Time.realtimeSinceStartup < startEnd)
            {
                yield return null;
            }
            WearNTear hull = trial.GetComponent<WearNTear>();
            ZDO origin = hull.m_nview.GetZDO();
            // Damage the battle hull before repairing it at the aft workbench.
            hull.ApplyDamage(hull.m_health * .4f, null);
            float burned = origin.GetFloat(ZDOVars.s_health, 0f);
            ItemDrop.ItemData hammer = p.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Hammer");
            p.EquipItem(hammer, false);
            MobySession.MovePlayer(p, trial.transform.TransformPoint(
                PequodWorkbench.Mount + new Vector3(0, .12f, 1)), trial.transform.rotation);
            yield return new WaitForSecondsRealtime(.7f);
            PequodWorkbench workbench = trial.GetComponentInChildren<PequodWorkbench>();
            Check(workbench.Installed, "Installed workbench follows the crew into battle");
            workbench.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(.6f);
            // One repair must add a fifth of maximum health. Example: with a maximum of 1000 and a
            // stored 600 after damage, the check needs about 800, within 1.
            Check(Mathf.Abs(origin.GetFloat(ZDOVars.s_health, 0f) - burned - hull.m_health * .2f) < 1f,
                "Hammer at the aft workbench restores one fifth of the battle hull");
            // A second interaction 0.3 s later must leave the stored health exactly equal, which
            // tests the repair cooldown.
            float cooldownValue = origin.GetFloat(ZDOVars.s_health, 0f);
            workbench.Interact(p, false, false);
            yield return new WaitForSecondsRealtime(.3f);
            Check(origin.GetFloat(ZDOVars.s_health, 0f) == cooldownValue,
                "Repair cooldown prevents duplicate patches");

            // Native damage authority reaches the placed hull. Do not mutate its cached health field.
            hull.ApplyDamage(hull.m_health * 2f, null);
            yield return new WaitForSecondsRealtime(2f);
            Check(preCombat.Find(id).Wrecked && EternalHuntCombat.Actor(id, true) == null,
                "Native hull breaks and crew remain stranded in the hunt");
            // Put the castaway in the water beside the wreck for Moby to pursue.
            MobySession.MovePlayer(p, EternalHuntArena.ShipPoint + Vector3.right * 6f, Quaternion.identity);
            // Allows up to 90 s for the castaway to be taken, then up to 70 s for the recovery
            // receipt to clear.
            float recoveryEnd = Time.realtimeSinceStartup + 90f;
            while (!preCombat.Find(id).Crew.Single().Taken && Time.realtimeSinceStartup < recoveryEnd)
            {
                yield return null;
            }
            Check(preCombat.Find(id).Crew.Single().Taken, "Moby hunts the castaway and catches them with his jaw");
            recoveryEnd = Time.realtimeSinceStartup + 70f;
            while (EternalHunt.Instance.Recovery != null && Time.realtimeSinceStartup < recoveryEnd)
            {
                yield return null;
            }
            HuntRecord wreck = preCombat.Find(id);
            // The grave is searched for at the recorded ship X/Z and a fixed height of 31, within
            // 12 m.
            Vector3 wreckPoint = new(wreck.ShipX, 31f, wreck.ShipZ);
            // SingleOrDefault throws if two matching tombstones exist, so a duplicate grave also
            // fails.
            ZDO grave = ZDOMan.instance.m_objectsByID.Values.SingleOrDefault(z =>
                z.GetPrefab() == "Player_tombstone".GetStableHashCode() &&
                Vector3.Distance(z.GetPosition(), wreckPoint) < 12f);
            // The wreck must not credit a completed hunt.
            Check(grave != null && grave.GetByteArray(ZDOVars.s_items) != null &&
                  preCombat.Completions(wreck.Crew.Single().Key) == 0,
                "One native grave with the swimmer's inventory is at the original ocean wreck");
            // Loads the grave's item bytes into an 8x8 scratch inventory only to search it for the
            // pike.
            Inventory stranded = new("Recovered grave", null, 8, 8);
            stranded.Load(new ZPackage(grave.GetByteArray(ZDOVars.s_items)));
            Check(stranded.GetAllItems().Any(i => i.m_dropPrefab.name == "BA_BoardingPike"),
                "Ocean grave contains the actual boarding pike");
            log.LogInfo("[SHIPWRECK PASS] Physical hull loss, repair, swimmer pursuit and defeat recovery.");
            // Wreck mode ends here; the return path and the inventory checkpoint file are not
            // reached.
            yield break;
        }

        // Optional combat or boarding coverage runs inside the hunt.
        if (System.Environment.GetCommandLineArgs().Contains("-eternal-combat") ||
            System.Environment.GetCommandLineArgs().Contains("-eternal-boarding"))
        {
            // When both flags are given, boarding coverage runs instead of Combat.
            IEnumerator fight = System.Environment.GetCommandLineArgs().Contains("-eternal-boarding")
                ? EternalBoardingAudit.Run(saves, p, trial, id, Check, log)
                : Combat(saves, p, trial, id, Check, log);
            while (fight.MoveNext()) yield return fight.Current;
            // Combat may wear durability, so the exact return comparison switches to the
            // post-combat snapshot.
            if (!OnlyCombatWear(before, p)) InspectInventory(before, p, log);
            Check(OnlyCombatWear(before, p), "Combat retains every item, stack, slot and equipment state; only normal durability wear is allowed");
            before = Inventory(p);
        }

        // Give a forked fixture process the same independently verifiable voyage checkpoint.
        File.WriteAllText(Path.Combine(saves, "eternal-inventory.txt"), before);

        if (EternalFinale.Audit)
        {
            IEnumerator finale = EternalFinaleAudit.Watch(saves, p, id, Check, log);
            while (finale.MoveNext()) yield return finale.Current;
        }

        // Optionally save character and world inside the hunt for an actual process restart.
        if (System.Environment.GetCommandLineArgs().Contains("-eternal-save-inside"))
        {
            // Saves the profile and world and then stops. The return is left for Reload in the
            // next process.
            HuntProfileSavePatch.Save();
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSecondsRealtime(5f);
            log.LogInfo("[ETERNAL SAVE PASS] Character and world saved inside for actual process restart.");
            yield break;
        }

        EternalHunt.Instance.RequestReturn();
        // Waits up to 70 s for the return to clear the recovery receipt.
        float returnEnd = Time.realtimeSinceStartup + 70f;
        while (Time.realtimeSinceStartup < returnEnd && EternalHunt.Instance.Recovery != null)
        {
            yield return null;
        }
        Check(EternalHunt.Instance.Recovery == null, "Return acknowledged and durable recovery receipt cleared");
        // A height below 1000 is the same test Reload uses for having left the hunt region.
        Check(!p.IsDead() && !p.IsTeleporting() && p.transform.position.y < 1000f, "Same living player returns with control restored");
        Check(!p.InGodMode(), "Temporary passage protection restores prior normal mode");
        if (Inventory(p) != before) InspectInventory(before, p, log);
        Check(Inventory(p) == before, "Full inventory and equipped weapon survive return byte-for-byte");
        if (boundBed)
        {
            Check(Vector3.Distance(bedSpawn, p.transform.position) < 3f,
                "Real bound bed is found after loading and used for return");
        }
        else
        {
            Check(ZoneSystem.instance.GetLocationIcon(Game.instance.m_StartLocation, out Vector3 origin) &&
                  Vector3.Distance(origin, p.transform.position) < 15f,
                "Missing bound bed falls back to native world spawn");
        }
        Check(fishing.m_level == 37f && fishing.m_accumulator == 11f, "Safe travel applies no fishing skill or XP loss");
        Check(EternalHunt.Instance.State.Find(id).Phase == HuntPhase.Closed, "Server persists a terminal trial exactly once");
        // No ZDO may still carry this hunt's ship tag. The source boat's ZDO must survive.
        Check(!ZDOMan.instance.m_objectsByID.Values.Any(z => z.GetString("BA_eternal_ship") == id), "Only tagged trial ship is cleaned up");
        Check(ZDOMan.instance.GetZDO(sourceUid) != null, "Original vessel remains after trial cleanup");
        // Fails on any tombstone in the loaded scene, including ones unrelated to this hunt.
        Check(!Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).Any(), "Safe return creates no tombstone");
        Check(!ZDOMan.instance.m_objectsByID.Values.Any(z => EternalHuntCombat.Id(z) == id),
            "Tagged Moby is removed without ordinary death during safe return");

        if (EternalFinale.Audit)
        {
            IEnumerator reward = EternalFinaleAudit.Reward(saves, p, id, Check, log);
            while (reward.MoveNext()) yield return reward.Current;
            // Overwrites the checkpoint with the post-reward inventory, then saves, so Reload
            // compares against the inventory that includes the reward.
            File.WriteAllText(Path.Combine(saves, "eternal-inventory.txt"), Inventory(p));
            HuntProfileSavePatch.Save();
            ZNet.instance.Save(true, false, false);
            yield return new WaitForSecondsRealtime(5f);
        }

        log.LogInfo("[ETERNAL TRAVEL PASS] Native local-host path; not a two-client network certification.");
    }

    /// <summary>
    /// Drives Moby through phases I and II and the protected boarding handoff on the trial hull.
    /// </summary>
    private static IEnumerator Combat(
        string saves,
        Player p,
        Ship ship,
        string id,
        System.Action<bool, string> check,
        ManualLogSource log)
    {
        // Requests combat and waits 2 s before looking for the boss by its hunt id.
        // SingleOrDefault throws if two bosses match.
        EternalHunt.Instance.RequestCombat();
        yield return new WaitForSecondsRealtime(2f);
        WhiteWhaleBoss boss = Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None)
            .SingleOrDefault(b => EternalHuntCombat.Id(b.Data) == id);
        // A full-health phase-I boss has exactly 30000 health here. Later thresholds are checked
        // against this figure.
        check(boss != null && boss.Phase == 1 && boss.Character.GetHealth() == 30000f,
            "Routed start creates a full-health phase-I Moby in the new hunt");
        check(boss.GetComponent<MarineVisual>()?.WhaleRig != null && boss.GetComponent<EternalBoarding>() != null,
            "Existing skeleton and common back geometry use the shared progression adapter");
        check(boss.GetComponent<CharacterDrop>().m_drops.Count == 0 && boss.Character.m_defeatSetGlobalKey == "",
            "New hunt Moby has no ordinary loot or boss-defeat world key");
        // Sets a foreign owner id, and the check expects ownership to stay with this session.
        boss.Data.SetOwner(42424242L);
        check(boss.Data.GetOwner() == ZDOMan.GetSessionID(),
            "Tagged boss refuses native ownership migration to an arbitrary peer");
        List<ZDO> near = new();
        // CreateObjects fills near with what the interest hook selects. Exactly three entries are
        // required: boss, trial ship and player.
        ZNetScene.instance.CreateObjects(near, new List<ZDO>());
        check(near.Count == 3 && near.Contains(boss.Data) &&
              near.Contains(ship.GetComponent<ZNetView>().GetZDO()) &&
              near.Contains(p.GetComponent<ZNetView>().GetZDO()),
            "Dedicated interest hook includes only encounter actors and authenticated crew");
        // A second combat request one frame later must still leave a single boss with this id.
        EternalHunt.Instance.RequestCombat();
        yield return null;
        check(Object.FindObjectsByType<WhiteWhaleBoss>(FindObjectsSortMode.None)
                .Count(b => EternalHuntCombat.Id(b.Data) == id) == 1,
            "Repeated combat start cannot create a duplicate boss");

        WearNTear hull = ship.GetComponent<WearNTear>();
        // Stored hull health before the first strike; a missing value reads as maximum.
        float health = hull.m_nview.GetZDO().GetFloat(ZDOVars.s_health, hull.m_health);
        float end = Time.realtimeSinceStartup + 65f;
        Vector3 began = boss.transform.position;
        // Waits up to 65 s for the boss's first hit. The hull must then be lower and the boss must
        // have moved more than 10 m.
        while (Time.realtimeSinceStartup < end && boss.Hits == 0)
        {
            yield return null;
        }
        check(boss.Hits > 0 && hull.m_nview.GetZDO().GetFloat(ZDOVars.s_health, hull.m_health) < health,
            "Natural opening attack reaches the native trial hull and deals damage");
        check(Vector3.Distance(began, boss.transform.position) > 10f && boss.Data.GetFloat("eh_speed", 0f) > 0f,
            "Existing swimming controller moves Moby and publishes animation speed");

        // AuditHold keeps the boss in its current phase, so the threshold clamp can be observed
        // before the phase advances.
        boss.AuditHold = true;
        HitData damage = new() { m_point = boss.Character.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
        damage.m_damage.m_pierce = 100000f;
        float held = boss.Character.GetHealth();
        // Sent with this session's id but no attacker set, the 100000 pierce hit must not change
        // health.
        boss.Character.RPC_Damage(ZDOMan.GetSessionID(), damage);
        check(boss.Character.GetHealth() == held, "Environmental damage cannot advance the hunt");
        damage.SetAttacker(p);
        // Now with the player as attacker but a foreign sender id, health must still not change.
        boss.Character.RPC_Damage(42424242L, damage);
        check(boss.Character.GetHealth() == held,
            "Forged peer cannot damage Moby using another sailor's attacker identity");
        // A direct hit of 100000 pierce would overkill, but health must stop at 19500 of 30000
        // while phase 1 is held.
        boss.Character.Damage(damage);
        yield return null;
        check(Mathf.Abs(boss.Character.GetHealth() - 19500f) < 1f && boss.Phase == 1,
            "Native overkill stops exactly at phase-I threshold until the coordinator advances");
        // Releasing the hold and waiting a physics step and a frame must advance to phase 2 and
        // the Wrath combat state without changing health.
        boss.AuditHold = false;
        yield return new WaitForFixedUpdate();
        yield return null;
        check(boss.Phase == 2 && EternalHunt.Instance.State.Find(id).Combat == HuntCombat.Wrath,
            "Server checkpoint advances phase II without resetting health");

        bool tail = false;
        bool breach = false;
        bool captured = false;
        int hits = boss.Hits;
        // Allows up to 210 s for both a tail and a breach contact.
        end = Time.realtimeSinceStartup + 210f;
        // Opens the capture in the parent folder of saves for the whole phase-II loop; using
        // disposes it afterwards.
        using (SquidCapture capture = new(Path.GetDirectoryName(saves), false, false))
        {
            while (Time.realtimeSinceStartup < end && (!tail || !breach))
            {
                // Shorten recovery pauses so the phase cycles within the audit window.
                if (boss.Move == WhiteWhaleMove.Recover && boss.Age < 12f)
                    MobyStoredTime.WriteMobyTime(boss.Data, "ww_time", MobySession.Now - 13d);
                // Takes one still, once the breach has been running 0.7 s beyond its windup.
                if (boss.Move == WhiteWhaleMove.Breach && boss.Age > MobyRealmRules.Windup(boss.Move) + .7f && !captured)
                {
                    capture.Still("eternal-combat-breach.jpg", ship.transform.position + Vector3.up * 4f,
                        new Vector3(65f, 32f, 60f), 10f);
                    captured = true;
                }
                if (boss.Hits > hits)
                {
                    hits = boss.Hits;
                    // Each new hit reads the recorded impact move, and the flags accumulate, so a
                    // tail and a breach can arrive in any order.
                    WhiteWhaleMove move = (WhiteWhaleMove)boss.Data.GetInt("eh_impactMove", 0);
                    tail |= move == WhiteWhaleMove.Tail;
                    breach |= move == WhiteWhaleMove.Breach;
                    log.LogInfo($"[ETERNAL COMBAT CONTACT] {move} hull={hull.m_nview.GetZDO().GetFloat(ZDOVars.s_health, hull.m_health)}");
                }
                yield return null;
            }
        }
        check(tail & breach,
            "Phase II naturally cycles through tail and breach with real hull contacts at the elevated sea level");
        // Damage of 100000 through the native path must leave the stored hull health at 1 or more.
        hull.ApplyDamage(100000f, null);
        check(ship != null && hull.m_nview.GetZDO().GetFloat(ZDOVars.s_health, 0f) >= 1f,
            "Battered temporary Pequod remains afloat for the later scripted finale");

        boss.AuditHold = true;
        // Under hold, zero health and OnDeath must leave the boss alive at 9000 of 30000, the
        // second threshold.
        boss.Character.SetHealth(0f);
        boss.Character.OnDeath();
        check(boss.Character.GetHealth() == 9000f && !boss.Character.IsDead(),
            "Direct zero-health and ordinary OnDeath attempts cannot kill Eternal Moby");
        boss.AuditHold = false;
        yield return new WaitForFixedUpdate();
        yield return null;
        // After release, phase 3 and BoardingReady must be persisted instead of a victory.
        check(boss.Phase == 3 && EternalHunt.Instance.State.Find(id).Combat == HuntCombat.BoardingReady,
            "Second threshold persists boarding-ready state instead of victory");
        boss.Character.Damage(damage);
        yield return new WaitForSecondsRealtime(2f);
        // Repeating the earlier 100000 hit must not kill, lower health from 9000 or count a stab.
        check(!boss.Character.IsDead() && boss.Character.GetHealth() == 9000f && boss.Boarding.Stabs == 0,
            "Further hits cannot invoke the old 27th-stab kill path");
        // A NaN health assignment must still read back as exactly 9000.
        boss.Character.SetHealth(float.NaN);
        check(boss.Character.GetHealth() == 9000f,
            "Invalid numeric health cannot bypass the living terminal threshold");
        // The boss keeps its hunt tag and the hunt stays in the Arena phase, so no completion is
        // recorded.
        check(boss.Data.GetString("BA_eternal_boss", "") == id &&
              EternalHunt.Instance.State.Find(id).Phase == HuntPhase.Arena,
            "Hunt remains unfinished with no rewards or completed voyage manufactured");
        log.LogInfo("[ETERNAL COMBAT PASS] Native local-host phases I/II and protected boarding handoff; real multiplayer validation deferred.");
    }

    /// <summary>
    /// Checks the actual character profile after a restart in a new process. This tests save-time durability
    /// rather than only the immediately cached, serialized object graph.
    /// </summary>
    internal static IEnumerator Reload(string saves, Player p, ManualLogSource log)
    {
        // Wait for the return receipt to clear and the sailor to leave the hunt region after the restart.
        float recoveryEnd = Time.realtimeSinceStartup + 80f;
        // Waits up to 80 s for the receipt to clear and the player to drop below 1000 m.
        while (Time.realtimeSinceStartup < recoveryEnd &&
               (EternalHunt.Instance.Recovery != null || p.transform.position.y > 1000f))
        {
            yield return null;
        }
        // Whichever snapshot Run or the finale reward wrote last is the expected inventory.
        string expected = File.ReadAllText(Path.Combine(saves, "eternal-inventory.txt"));
        // The reloaded capture is written alongside the expected one so the two files can be
        // compared outside the game.
        File.WriteAllText(Path.Combine(saves, "eternal-inventory-reloaded.txt"), Inventory(p));
        log.LogInfo($"[ETERNAL RELOAD STATE] receipt={EternalHunt.Instance.Recovery?.Stage ?? "none"} dead={p.IsDead()} teleport={p.IsTeleporting()} position={p.transform.position} inventoryExact={Inventory(p) == expected}");
        if (Inventory(p) != expected) InspectInventory(expected, p, log);
        // Compares against the expected snapshot after one native load/save round trip, not the
        // raw string.
        bool preserved = Inventory(p) == NativeReloadedInventory(expected, p);
        log.LogInfo($"[ETERNAL RELOAD STATE] exactAfterOneNativeSaveLoad={preserved}");
        // Any remaining receipt, death, teleport, high position or inventory mismatch fails the
        // restart.
        if (EternalHunt.Instance.Recovery != null || p.IsDead() || p.IsTeleporting() ||
            p.transform.position.y > 1000f || !preserved)
        {
            throw new System.Exception(
                "Eternal Hunt actual restart did not preserve inventory and return the living sailor.");
        }
        // Every ledger hunt must be Closed after recovery, including ones this run did not create.
        if (EternalHunt.Instance.State.Ledger.Hunts.Any(h => h.Phase != HuntPhase.Closed))
            throw new System.Exception("Interrupted server ledger not closed after recovery.");

        string boarding = Path.Combine(saves, "eternal-boarding.txt");
        if (File.Exists(boarding))
        {
            // The boarding file holds a hunt id. Its checkpoint must be finale-ready with wounds
            // summing to 27.
            HuntBoardingProgress progress = EternalHunt.Instance.State.Find(File.ReadAllText(boarding))?.Boarding;
            if (progress is not { FinaleReady: true } || progress.Wounds.Sum() != 27)
                throw new System.Exception("Boarding checkpoint lost on restart.");
            log.LogInfo("[ETERNAL BOARDING RELOAD PASS] 27-hit checkpoint retained; crew returned without replaying the finale.");
        }
        string finalePath = Path.Combine(saves, "eternal-finale.txt");
        string pendingFinalePath = Path.Combine(saves, "eternal-finale-interrupted.txt");
        if (File.Exists(finalePath) || File.Exists(pendingFinalePath))
        {
            // When both finale files exist, the interrupted one is checked.
            string id = File.ReadAllText(File.Exists(pendingFinalePath) ? pendingFinalePath : finalePath);
            HuntRecord record = EternalHunt.Instance.State.Find(id);
            string crew = record.Crew.Single().Key;
            // Once impact is recorded, the completion, destroyed ship and reward must survive the restart.
            if (record.Finale?.Completed != true || !record.Finale.ShipDoomed ||
                EternalHunt.Instance.State.Completions(crew) != 1 ||
                ZDOMan.instance.m_objectsByID.Values.Any(z =>
                    z.GetString("BA_eternal_pequod_origin") == id))
                throw new System.Exception("Ending history or destroyed ship regressed on reload.");
            if (File.Exists(pendingFinalePath))
            {
                // For an interrupted finale the tooth must still be pending for this hunt, and the
                // pack must still be full.
                if (EternalHunt.Instance.State.PendingTooth(crew) != id || p.GetInventory().HaveEmptySlot())
                    throw new System.Exception("Interrupted full-pack entitlement lost.");
                log.LogInfo("[ETERNAL ENDING RECOVERY PASS] Post-impact restart completes hunt, keeps Pequod destroyed, returns living crew, and retains pending tooth.");
            }
            else
            {
                // For a finished finale no tooth may be pending, and the player's custom data must
                // hold the receipt key for this world and hunt.
                if (EternalHunt.Instance.State.PendingTooth(crew) is not null ||
                    !p.m_customData.ContainsKey(HuntToothReward.Receipt(
                        record == null ? 0 : EternalHunt.Instance.State.Ledger.World, id)))
                    throw new System.Exception("Claimed tooth receipt lost.");
                log.LogInfo("[ETERNAL ENDING RELOAD PASS] Completed hunt and acknowledged tooth persist without duplicate delivery.");
            }
        }
        // No tagged encounter actor may survive the restart.
        if (ZDOMan.instance.m_objectsByID.Values.Any(z =>
                EternalHuntCombat.Tagged(z) || !string.IsNullOrEmpty(z.GetString("BA_eternal_ship"))))
        {
            throw new System.Exception("Interrupted encounter actors were not removed on restart.");
        }
        log.LogInfo("[ETERNAL RELOAD PASS] Actual world/character reload recovered the living sailor and preserved the full inventory.");
    }
}
