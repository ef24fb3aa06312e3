/*
 * Runs as a coroutine that drives a mounted fishing net and a moored boat through scripted states,
 * checking the live catch text and HUD counter and then the hidden sailing-pace gate that decides
 * whether a wild dolphin escorts the boat. Catch states are produced by writing the rig's synced
 * data directly through SetCatch, and each write is followed by frame yields so the HUD has
 * redrawn before anything is read. The dolphin section depends on the boat being repositioned
 * first and the pace observer being disabled, so only explicit Tick calls advance its timer. Any
 * failed check throws and ends the coroutine; each passing check is logged.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.IO;

namespace BetterAngling
{
    // Live numeric fishing feedback plus proper wild-dolphin sailing context.
    internal static class FishingFeedbackAudit
    {
        internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log)
        {
            // A failed check throws immediately, so nothing after the first broken expectation
            // runs; only passing labels reach the log.
            Action<bool,string> check = (ok,label) => {
                if (!ok) throw new Exception("Fishing feedback: " + label);
                log.LogInfo("[FEEDBACK CHECK] " + label);
            };
            ShipFishingRig rig = ship.GetComponent<ShipFishingRig>();
            // Freezing both bodies keeps the ship and player from drifting while their positions
            // are set by hand and compared below.
            ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
            player.GetComponent<Rigidbody>().constraints = RigidbodyConstraints.FreezeAll;
            player.m_debugFly = true;
            player.GetInventory().RemoveAll();
            // Places the player in ship-local space relative to the net anchor: centred on the
            // keel line, half a unit lower and one unit forward, then converted back to world
            // space.
            Vector3 aboard = ship.transform.InverseTransformPoint(rig.NetAnchor);
            aboard.x = 0f;
            aboard.y -= 0.5f;
            aboard.z += 1f;
            player.transform.position = ship.transform.TransformPoint(aboard);
            player.GetComponent<Rigidbody>().position = player.transform.position;
            // Pushes the hand-moved transforms into the physics scene before any rig or pace code
            // queries it.
            Physics.SyncTransforms();
            ItemDrop.ItemData gear = EquipmentRecord.Create(NetCatalog.Prefab(6));
            player.GetInventory().AddItem(gear);
            check(rig.MountNet(player, gear, true), "Bloodgold fixture mounted");
            // Two yields, one frame and then end of frame, let the rig text and the HUD counter
            // refresh before they are compared.
            SetCatch(rig, 0); yield return null;
            yield return new WaitForEndOfFrame();
            check(rig.NetCatchStatus == "Fish: 0 / 16", "Empty net shows zero, with its tier capacity");

            SetCatch(rig, 3); yield return null;
            yield return new WaitForEndOfFrame();
            // SetCatch(3) stores two stackable fish plus one other, so the inventory reports 2
            // occupied slots while the status must still read 3 fish.
            check(rig.ReadCargo().Inventory.NrOfItems() == 2 && rig.NetCatchStatus == "Fish: 3 / 16", "Counter counts fish within stacks, not occupied slots");
            check(rig.HoverText(RigStation.Net).Contains(rig.NetCatchStatus), "Winch reports the same live count");
            Canvas hud = Hud.instance.m_staminaBar2Root.GetComponentInParent<Canvas>();
            // Locates the HUD counter by its current text, and keeps that Text reference for the
            // full and broken-line checks further on.
            Text counter = hud.GetComponentsInChildren<Text>().FirstOrDefault(t => t.text.Contains("Fish: 3 / 16"));
            check(counter != null && counter.gameObject.activeInHierarchy, "Live counter visible beneath the stamina/tension bar");
            IterationAudit.CaptureCanvas(hud, Path.Combine(root,"net-counter-partial.png"));

            player.m_stamina = 1000f;
            // Progress set to 1 means this single Haul call completes a pull, so the count drops
            // from 3 to 2 without any waiting.
            rig.Data.Set("BA_rig_progress", 1f);
            rig.Haul(player, .25f);
            check(rig.NetCatchStatus == "Fish: 2 / 16", "Actual native haul decrements the displayed remaining count");

            SetCatch(rig, 16); yield return null;
            yield return new WaitForEndOfFrame();
            // The full case needs both the rig's status string and the on-screen text to carry the
            // FULL marker.
            check(rig.NetCatchStatus == "Fish: 16 / 16 — FULL" && counter.text.Contains("FULL"), "Full net is clearly marked in the HUD (" + rig.NetCatchStatus + "; " + counter.text + ")");
            IterationAudit.CaptureCanvas(hud, Path.Combine(root,"net-counter-full.png"));

            // Cargo that cannot be decoded must give a distinct status, and the stored string must
            // come back unchanged.
            rig.Data.Set("BA_rig_cargo_v1", "unreadable"); yield return null;
            check(rig.NetCatchStatus == "Catch unavailable" && rig.Data.GetString("BA_rig_cargo_v1","") == "unreadable", "Unreadable cargo is not misreported as an empty net or overwritten");
            // State 2 is the broken-line state; the counter held from the earlier search must no
            // longer be active in the hierarchy.
            rig.Data.Set("BA_rig_state", 2); yield return null;
            yield return new WaitForEndOfFrame();
            check(rig.NetCatchStatus == "" && !counter.gameObject.activeInHierarchy, "Broken line still hides the meter and catch count");
            // Clears cargo and returns to state 0 so that PackNet can recover the net.
            rig.Data.Set("BA_rig_cargo_v1", ""); rig.Data.Set("BA_rig_state", 0);
            check(rig.PackNet(player), "Counter fixture recovered");

            ItemDrop.ItemData salvage = EquipmentRecord.Create("BA_SalvageTrawl");
            player.GetInventory().AddItem(salvage);
            // Mounting a salvage trawl must leave the catch status empty rather than showing a
            // fish count.
            check(rig.MountNet(player, salvage, true) && rig.NetCatchStatus == "", "Salvage is not labelled as fish cargo");

            DolphinBoatPace pace = ship.GetComponent<DolphinBoatPace>();
            check(pace != null, "Native boat gets the hidden pace observer");
            // Validate the native unpowered ceiling before this live boat can
            // influence the wildlife fixture below.
            pace.enabled = false;
            ship.m_body.constraints = RigidbodyConstraints.None;
            // Target height is one unit under the water surface at the centre of mass, adjusted by
            // the ship's water-level offset; the ship is then shifted so its centre of mass sits
            // at that height.
            float skimDepth = DolphinCreature.Water(ship.m_body.worldCenterOfMass) + ship.m_waterLevelOffset - 1f;
            ship.transform.position += Vector3.up * (skimDepth - ship.m_body.worldCenterOfMass.y);
            ship.m_body.position = ship.transform.position;
            // Moving the ship moved its deck, so the player is put back at the same ship-local
            // spot.
            player.transform.position = ship.transform.TransformPoint(aboard);
            player.GetComponent<Rigidbody>().position = player.transform.position;
            Physics.SyncTransforms();
            // Sailing speeds below are set as 90% of this ceiling, and it must land between 0 and
            // 30.
            float ceiling = DolphinBoatPace.TopSpeed(ship);
            check(ceiling > 0f && ceiling < 30f, "Native sail/drag coefficients provide a finite boat-specific speed reference");
            log.LogInfo("[FEEDBACK BOAT REFERENCE] " + ceiling);

            // Spawns 25 units to the ship's starboard side, close enough for an escort check.
            DolphinCreature dolphin = DolphinWildlife.SpawnAt(ship.transform.position + ship.transform.right * 25f);
            check(dolphin != null, "Server can create rare wildlife in valid deep Ocean habitat");
            dolphin.AuditHold = true;

            // Sets the dolphin's next-fish time five minutes ahead of network time, beyond the
            // span of this test.
            dolphin.Data.Set("BA_dolphin_nextFish", (ZNet.instance.GetTime() + TimeSpan.FromMinutes(5d)).Ticks);

            ship.m_body.linearVelocity = Vector3.zero;
            pace.Tick(0.25f);
            dolphin.ChooseDestination();
            // A stationary boat must not be escorted, and the chosen destination must lie more
            // than 60 units from it.
            check(dolphin.EscortBoat == null && Vector3.Distance(dolphin.Destination, ship.transform.position) > 60f, "Dolphin gives a stopped boat room");
            ship.m_body.linearVelocity = ship.transform.forward * ceiling * 0.9f;
            // 240 ticks of 0.25 s accumulate exactly 60 s, which must still fall short of
            // eligibility.
            for (int i = 0; i < 240; i++) pace.Tick(0.25f);
            dolphin.ChooseDestination();
            check(!DolphinBoatPace.Eligible(ship) && dolphin.EscortBoat == null, "Exactly a minute does not yet start an escort");
            // One more tick brings the total to 60.25 s, past the threshold, before the dolphin
            // re-chooses.
            pace.Tick(0.25f); dolphin.ChooseDestination();
            // Logs the pace inputs (elapsed time, velocity, crew, depth, disable level,
            // uprightness, ownership) ahead of the checks that depend on them.
            log.LogInfo("[FEEDBACK PACE] elapsed=" + rig.Data.GetFloat("BA_dolphin_pace", 0f) + " velocity=" + ship.m_body.linearVelocity + " crew=" + ship.m_players.Count + " depth=" + (ship.m_body.worldCenterOfMass.y - DolphinCreature.Water(ship.m_body.worldCenterOfMass) - ship.m_waterLevelOffset) + " disable=" + ship.m_disableLevel + " upright=" + ship.transform.up.y + " owner=" + ship.m_nview.IsOwner() + " eligible=" + DolphinBoatPace.Eligible(ship) + " escort=" + (dolphin.EscortBoat == ship));

            check(DolphinBoatPace.Eligible(ship) && dolphin.EscortBoat == ship, "Continuous qualifying sailing lets a nearby dolphin swim alongside");
            // Backdates the last pace stamp by three seconds to stand for evidence that is no
            // longer being refreshed.
            rig.Data.Set("BA_dolphin_paceAt", DolphinCreature.Now - TimeSpan.FromSeconds(3d).Ticks);
            check(!DolphinBoatPace.Eligible(ship), "Unloaded/stale boat evidence cannot attract a dolphin");

            // Slowing down discards the now-false accumulation immediately.
            ship.m_body.linearVelocity = Vector3.zero;
            pace.Tick(0.25f); dolphin.ChooseDestination();
            // A single tick at zero velocity must clear eligibility and end the escort.
            check(!DolphinBoatPace.Eligible(ship) && dolphin.EscortBoat == null, "Slowing down resets the timer and releases the escort");

            // Ownership handoff starts a fresh observation instead of
            // inheriting the old owner's evidence.
            rig.Data.Set("BA_dolphin_pace", 61f);
            long owner = ship.m_nview.GetZDO().GetOwner();
            // Owner is switched for one tick and then restored; after that, one moving tick must
            // leave under one second accumulated.
            ship.m_nview.GetZDO().SetOwner(owner + 1L);
            pace.Tick(0.25f);
            ship.m_nview.GetZDO().SetOwner(owner);
            ship.m_body.linearVelocity = ship.transform.forward * ceiling * 0.9f;
            pace.Tick(0.25f);
            check(!DolphinBoatPace.Eligible(ship) && rig.Data.GetFloat("BA_dolphin_pace", 0f) < 1f, "Ownership handoff starts a fresh observed sailing interval");
            ship.m_body.linearVelocity = Vector3.zero;

            // Turns the observer back on and removes the test dolphin before the last HUD scan.
            pace.enabled = true;
            dolphin.View.Destroy();
            // The true argument includes inactive Text objects, so hidden elements cannot carry
            // pace or timer wording either.
            check(!hud.GetComponentsInChildren<Text>(true).Any(t => t.text.Contains("75%") || t.text.Contains("paceAt") || t.text.Contains("escort timer")),
                "No sailing calculation or timer is exposed in the HUD");
            log.LogInfo("[FISHING FEEDBACK PASS] Live net count/full/haul/broken states and hidden dolphin sailing gate verified.");
        }

        // Three fish deliberately fill two slots. Also covers the full state.
        private static void SetCatch(ShipFishingRig rig, int count)
        {
            // A 6 by 4 scratch inventory holds the catch; it is encoded into the rig's cargo key
            // and the rig is set to state 1.
            Inventory inventory = new Inventory("Counter fixture", null, 6, 4);
            // For 3 the loop adds only two of the first fish so the third can be a different kind;
            // 0 adds none and 16 adds sixteen of the same fish.
            for (int i = 0; i < (count == 3 ? 2 : count); i++)
                if (!inventory.AddItem(EquipmentRecord.Create("Fish1"))) throw new Exception("Counter fixture could not add fish");
            if (count == 3) inventory.AddItem(EquipmentRecord.Create("Fish2"));
            rig.Data.Set("BA_rig_cargo_v1", TackleStorage.Encode(inventory));
            rig.Data.Set("BA_rig_state", 1);
        }
    }
}
