/*
 * Runs an in-game coroutine audit that fits every fish hold kit and every net onto five ship
 * prefabs and throws on the first mismatch, so any failure stops the run. Run reuses the given
 * ship or spawns each other hull beside it, freezes ship and player physics, and puts the player
 * near the net anchor. For each hold it checks the recipe, the install and consumption outcome,
 * that the cargo is kept, the art and the physical seating through VerifySeat, then saves a still.
 * Legacy save paths are checked on Raft, Karve and VikingShip, and nets are mounted, towed and
 * checked against the hull with VerifyNetClear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal static class FishHoldFitAudit
    {
        /// <summary>
        /// Must be driven as a coroutine. Index 0 reuses first; every later hull is spawned 26
        /// units further along world x, so the fifth (index 4) sits 104 units to the right.
        /// </summary>
        internal static IEnumerator Run(string root, Ship first, Player player, ManualLogSource log)
        {
            // Pins time of day and weather so every capture below is taken under the same
            // conditions.
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = .5f;
            EnvMan.instance.m_debugEnv = "Clear";
            int index = 0; string[] crews = new[] { "Karve", "Raft", "VikingShip", "VikingShip_Ashlands", "BA_Pequod" };
            foreach (string crew in crews)
            {
                Ship ship = index == 0 ? first : UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(crew), first.transform.position + Vector3.right * index * 26, Quaternion.identity).GetComponent<Ship>();
                // Freezing the hull keeps it from bobbing or drifting while positions are measured
                // against its colliders.
                index++; ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
                yield return new WaitForSecondsRealtime(.4f);
                ShipFishingRig rig = ship.GetComponent<ShipFishingRig>();
                // The spawn point is the net anchor in ship-local space with x pulled toward the
                // centreline, e.g. a local x of 2.0 becomes 0.9.
                Vector3 spawn = ship.transform.InverseTransformPoint(rig.NetAnchor);
                spawn.x *= .45f;
                player.m_body.constraints = RigidbodyConstraints.FreezeAll;
                // Both the rigidbody and the transform are moved, and SyncTransforms lets physics
                // queries in the same frame see the new pose.
                player.m_body.position = player.transform.position = ship.transform.TransformPoint(spawn + Vector3.up * .15f);
                Physics.SyncTransforms(); yield return new WaitForSecondsRealtime(.6f);
                // Solid, enabled hull colliders other than the float collider, gathered once per
                // ship and reused by VerifySeat and VerifyNetClear.
                Collider[] hull = ship.GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger && c != ship.m_floatCollider).ToArray();
                // The inventory is emptied so the later ContainsItem and Single lookups see only
                // fixture items.
                BoatFishHold hold = ship.GetComponent<BoatFishHold>(); Inventory inv = player.GetInventory(); inv.RemoveAll();
                if (crew == "VikingShip") VerifyOldHolds(hold, player, log);
                FishHoldDefinition[] holds = FishHoldCatalog.All; for (int i = 0; i < holds.Length; i++)
                {
                    FishHoldDefinition item = holds[i]; ItemDrop.ItemData material = EquipmentRecord.Create(item.Prefab);
                    if (!inv.AddItem(material)) throw new Exception("Fixture inventory full");
                    Recipe recipe = ObjectDB.instance.GetRecipe(material);
                    // The recipe must exist, require exactly item.Station as its minimum station
                    // level, and have every resource resolved.
                    if (recipe == null || recipe.m_minStationLevel != item.Station || recipe.m_resources.Any(r => r.m_resItem == null)) throw new Exception("Missing hold recipe: " + item.Prefab);
                    // Expected fit: the Raft rejects every hold and the Karve takes only holds of
                    // at most 42 slots, so a 48-slot hold must fail there. The cargo string is
                    // saved first to detect side effects of a rejection.
                    bool fits = crew != "Raft" && (crew != "Karve" || item.Slots <= 42); string before = hold.Data.GetString("BA_hold_cargo_v1", "");
                    // Install's result must equal fits, and the kit must leave the inventory
                    // exactly when it fits.
                    if (hold.Install(player, material) != fits || inv.ContainsItem(material) == fits) throw new Exception(crew + " install or consumption: " + item.Prefab);
                    // A rejected install must leave the saved cargo unchanged; the kit is removed
                    // by hand before the next kit.
                    if (!fits) { if (hold.Data.GetString("BA_hold_cargo_v1", "") != before) throw new Exception("Rejected kit changed cargo"); inv.RemoveItem(material); continue; }
                    if (item.Slots == 24) { ItemDrop.ItemData marker = EquipmentRecord.Create("Fish1"); marker.m_customData["crew"] = crew; if (!hold.Store(player, marker)) throw new Exception("Initial hold storage: " + crew); }
                    // Waiting a frame and then to end of frame gives the hold control and its art
                    // time to appear before they are looked up.
                    yield return null; yield return new WaitForEndOfFrame();
                    FishHoldControl control = ship.GetComponentInChildren<FishHoldControl>();
                    if (control == null || control.transform.Find("BA_Relic_" + item.Model) == null) throw new Exception("Missing hold art on " + crew + ": " + item.Model);
                    if (hold.Read().Inventory.GetAllItems().Single().m_customData["crew"] != crew) throw new Exception("Lost catch during upgrade");
                    VerifySeat(control.transform, hull, crew);
                    // The kit icon is rendered only during the VikingShip pass.
                    if (crew == "VikingShip") TackleTierAudit.RenderIcon(root, item.Prefab, "hold-icons");
                    using (SquidCapture capture = new SquidCapture(root, false, false)) capture.Still("holds/" + crew + "-" + item.Model + ".png", control.transform.TransformPoint(Vector3.up * .22f), ship.transform.TransformVector(new Vector3(1.1f, 1.45f, -1.35f)), 10);
                }
                // Writes the last catalog kit straight into saved data, bypassing Install, with
                // cargo holding one tagged fish. These hulls cannot fit it, so this is recovered
                // rather than used.
                if (crew == "Raft" || crew == "Karve")
                {
                    ItemDrop.ItemData expanded = EquipmentRecord.Create(FishHoldCatalog.All.Last().Prefab);
                    hold.Data.Set("BA_hold_item", EquipmentRecord.Encode(expanded));
                    Inventory legacyCargo = FishHoldStorage.Read("", 60).Inventory;
                    ItemDrop.ItemData legacySave = EquipmentRecord.Create("Fish1"); legacySave.m_customData["crew"] = crew; legacyCargo.AddItem(legacySave);
                    hold.SetCargo(FishHoldStorage.Encode(legacyCargo)); yield return null; yield return new WaitForEndOfFrame();
                    // Expected: no control spawns, Store refuses, the first Recover succeeds, a
                    // second Recover fails, and Installed is false afterwards.
                    if (ship.GetComponentInChildren<FishHoldControl>() != null || hold.Store(player, legacySave) || !hold.Recover(player) || hold.Recover(player) || hold.Installed) throw new Exception(crew + " legacy kit recovery");
                    // The recovered kit is the one item carrying the recoveredCargo key; Single
                    // throws if there is none or more than one.
                    ItemDrop.ItemData recoveredTag = inv.GetAllItems().Single(i => i.m_customData.ContainsKey("BA_hold_recoveredCargo"));
                    if (FishHoldStorage.Read(recoveredTag.m_customData["BA_hold_recoveredCargo"], 60).Inventory.GetAllItems().Single().m_customData["crew"] != crew) throw new Exception("Legacy cargo lost");
                }
                NetDefinition[] nets = NetCatalog.All; for (int i = 0; i < nets.Length; i++)
                {
                    NetDefinition net = nets[i]; ItemDrop.ItemData tool = EquipmentRecord.Create(net.Prefab); inv.AddItem(tool);
                    bool fits = rig.MountNet(player, tool, true);
                    if (crew == "Raft")
                    {
                        // The Raft must refuse the net, keep the tool in the inventory and create
                        // no BA_NetAnchor.
                        if (fits || !inv.ContainsItem(tool) || ship.transform.Find("BA_NetAnchor") != null) throw new Exception("Raft net");
                        inv.RemoveItem(tool); continue;
                    }
                    if (!fits || !rig.InteractAtStation(player, false, false, RigStation.Net)) throw new Exception(crew + " mount " + net.Name + ": mounted=" + fits + ", aboard=" + ship.IsPlayerInBoat(player) + ", winch distance=" + Vector3.Distance(player.transform.position, rig.NetAnchor) + ", cargo=" + rig.ReadCargo().Inventory.NrOfItems());
                    // Unlike the realtime waits above, this wait follows the game's time scale
                    // while the net deploys.
                    yield return new WaitForSeconds(2.2f);
                    // The model's name depends on the net tier and on whether the rig is a salvage
                    // rig.
                    Transform model = ship.transform.Find("BA_TrawlNet/Fishing mesh/BA_Relic_" + NetCatalog.Model(net.Tier, rig.IsSalvage, false));
                    if (model == null || !model.gameObject.activeInHierarchy) throw new Exception("Missing net " + net.Name);
                    VerifyNetClear(model, hull, crew);
                    bool salvage = rig.IsSalvage;
                    // Runs the Tow coroutine inline and passes on each of its yields; for salvage
                    // rigs tow stays null and the loop condition fails at once.
                    for (IEnumerator tow = salvage ? null : DrakkarNetArtAudit.Tow(ship, player, 4.3f); !salvage && tow.MoveNext();) yield return tow.Current;
                    if (!salvage && rig.TowFill < .98f) throw new Exception(crew + " tow did not open " + net.Name);
                    if (!salvage) VerifyNetClear(model, hull, crew);
                    // Clears rig cargo, returns the rig to Stowed and moves the player back so
                    // each net starts from the same state.
                    rig.Data.Set("BA_rig_cargo_v1", ""); rig.Data.Set("BA_rig_state", (int)RigState.Stowed);
                    player.m_body.position = player.transform.position = ship.transform.TransformPoint(spawn + Vector3.up * .15f); Physics.SyncTransforms(); yield return null;
                }
                log.LogInfo("[HOLD FIT] " + crew + " passed seven box and seven net combinations");
            }
            log.LogInfo("[HOLD FIT PASS] All five hulls complete");
        }
        /// <summary>
        /// Builds a full legacy cargo for a 48-stack iron kit and a 60-stack black metal kit and
        /// checks that installing each kit keeps every stack.
        /// </summary>
        private static void VerifyOldHolds(BoatFishHold hold, Player player, ManualLogSource log)
        {
            foreach (var old in new[] { ("BA_FishHoldIron", 48), ("BA_FishHoldBlackMetal", 60) })
            {
                FishHoldDefinition definition = FishHoldCatalog.Find(old.Item1); Inventory cargo = FishHoldStorage.Read("", old.Item2).Inventory;
                // Stacks fill rows of six (i = 13 lands at column 1, row 2), each tagged with its
                // index, and are added to the list directly rather than through AddItem.
                for (int i = 0; i < old.Item2; i++) { ItemDrop.ItemData stack = EquipmentRecord.Create("Fish1"); stack.m_gridPos = new Vector2i(i % 6, i / 6); stack.m_customData["old-slot"] = i.ToString(); cargo.GetAllItems().Add(stack); }
                ItemDrop.ItemData kit = EquipmentRecord.Create(definition.Prefab); kit.m_customData["BA_hold_recoveredCargo"] = FishHoldStorage.Encode(cargo);
                // After install all old.Item2 stacks must be present and Store must refuse while
                // the hold is over capacity.
                Inventory inv = player.GetInventory(); if (!inv.AddItem(kit) || !hold.Install(player, kit) || hold.Read().Inventory.NrOfItems() != old.Item2 || hold.Store(player, EquipmentRecord.Create("Fish1"))) throw new Exception("Lost or writable overflow: " + definition.Metal);
                while (hold.Read().Inventory.NrOfItems() >= definition.Slots) if (!hold.Withdraw(player, hold.Read().Inventory.GetAllItems()[0])) throw new Exception("Overflow withdrawal: " + definition.Metal);
                Inventory read = hold.Read().Inventory;
                // Hold and player inventories together must still carry every distinct slot tag,
                // the hold must be Slots / 6 rows high, and the one free slot must accept a new
                // fish.
                if (read.GetAllItems().Concat(inv.GetAllItems()).Select(i => i.m_customData["old-slot"]).Distinct().Count() != old.Item2 || read.GetHeight() * 6 != definition.Slots || !hold.Store(player, EquipmentRecord.Create("Fish1"))) throw new Exception("Incorrect compacted capacity or lost metadata: " + definition.Metal);
                // Clears the saved kit, cargo and inventory so the next size starts empty.
                hold.Data.Set("BA_hold_item", ""); hold.Data.Set("BA_hold_cargo_v1", ""); inv.RemoveAll();
            }
            log.LogInfo("[HOLD FIT] Full legacy iron and black metal kits restored, excess withdrawn and storage resumed with every tagged stack accounted for.");
        }
        /// <summary>
        /// Checks that a hold rests on the hull and that its deployed volume does not cut into it.
        /// </summary>
        private static void VerifySeat(Transform station, Collider[] hull, string id)
        {
            foreach (float x in new[] { -.48f, .48f }) foreach (float z in new[] { -.22f, .22f })
                {
                    // Each of four corner feet casts 0.076 down from 0.06 above; a hit farther
                    // than 0.044 means the surface lies within 0.016 above or below the foot.
                    Vector3 foot = station.TransformPoint(new Vector3(x, 0, z)); Ray ray = new Ray(foot + station.up * .06f, -station.up);
                    if (!hull.Any(c => c.Raycast(ray, out RaycastHit hit, .076f) && hit.distance > .044f)) throw new Exception(id + " unsupported box foot at " + foot);
                }
            // A temporary trigger box standing in for the deployed hold, spanning 0.025 to 0.655
            // above the station origin.
            BoxCollider deployedBox = station.gameObject.AddComponent<BoxCollider>(); deployedBox.center = new Vector3(0, .34f, 0); deployedBox.size = new Vector3(1.56f, .63f, .74f); deployedBox.isTrigger = true;
            foreach (Collider surface in hull) if (Physics.ComputePenetration(deployedBox, station.position, station.rotation, surface, surface.transform.position, surface.transform.rotation, out Vector3 _, out float gap) && gap > .005f) throw new Exception(id + " hold crosses " + surface.name + " by " + gap);
            if (id == "BA_Pequod")
            {
                // Pequod deck art is not among the hull colliders, so its meshes under
                // BA_Relic_pequod-hull are tested through one reused temporary MeshCollider.
                MeshFilter[] art = station.parent.GetComponentsInChildren<MeshFilter>().Where(m => m.transform.parent?.name == "BA_Relic_pequod-hull").ToArray(); int checkedMeshes = 0;
                GameObject probe = new GameObject("Deck art clearance probe"); MeshCollider decorative = probe.AddComponent<MeshCollider>();
                foreach (MeshFilter part in art)
                {
                    // The probe takes the part's world scale because ComputePenetration gets
                    // position and rotation explicitly but reads scale from the transform.
                    decorative.sharedMesh = part.sharedMesh; probe.transform.localScale = part.transform.lossyScale; checkedMeshes++;
                    if (Physics.ComputePenetration(deployedBox, station.position, station.rotation, decorative, part.transform.position, part.transform.rotation, out Vector3 skinDirection, out float skinGap) && skinGap > .005f)
                        throw new Exception(id + " hold overlaps decorative mesh " + part.name + " by " + skinGap);
                }
                UnityEngine.Object.Destroy(probe);
                // Finding no art meshes counts as a failure rather than a silent pass.
                if (checkedMeshes == 0) throw new Exception("Pequod hull art missing");
            }
            UnityEngine.Object.Destroy(deployedBox);
        }
        /// <summary>
        /// Wraps each net mesh's local bounds in a temporary trigger box and fails if it sinks more
        /// than 0.01 into any hull collider.
        /// </summary>
        private static void VerifyNetClear(Transform model, Collider[] hull, string id)
        {
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>())
            {
                Bounds bounds = filter.sharedMesh.bounds; BoxCollider box = filter.gameObject.AddComponent<BoxCollider>(); box.isTrigger = true; box.center = bounds.center; box.size = bounds.size;
                foreach (Collider surface in hull) if (Physics.ComputePenetration(box, filter.transform.position, filter.transform.rotation, surface, surface.transform.position, surface.transform.rotation, out Vector3 _, out float gap) && gap > .01f)
                        throw new Exception(id + " deployed " + model.name + " crosses " + surface.name);
                UnityEngine.Object.Destroy(box);
            }
        }
    }
}
