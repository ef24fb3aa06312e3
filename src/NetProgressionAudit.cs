/*
 * Runs in-game checks of the ship fishing rig, throwing an exception at the first failed
 * expectation and logging a line for each pass. InspectMounts goes boat by boat. It stands the
 * player on deck, uses CheckSeat to confirm that fittings rest on hull colliders, mounts and
 * deploys a net and takes screenshots; on the raft it instead confirms that nets are refused and
 * that old rig data is recovered. Run checks recipes and width rules, writes per-tier dimensions
 * to a CSV, then mounts, deploys, tows, renders and packs each net, and tests fish capture at the
 * net edge. RenderSpread copies the ship's visible renderers into a detached yard for orthographic
 * shots. Both coroutines yield waits, so they must be stepped by a coroutine runner. They also
 * write rig Data keys directly to force states.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    /// <summary>
    /// Holds no state; each check throws, so a run stops at its first failure.
    /// </summary>
    internal static class NetProgressionAudit
    {
        /// <summary>
        /// The first boat in the list reuses the ship passed in, and each later boat is spawned
        /// beside it. Every boat except the raft ends up with a deployed net, because nothing packs
        /// it again.
        /// </summary>
        internal static IEnumerator InspectMounts(string root, Ship first, ManualLogSource log)
        {
            // The player is frozen and the sky is pinned to clear noon so that positions and
            // screenshots stay the same from run to run.
            var player = Player.m_localPlayer;
            player.m_body.constraints = RigidbodyConstraints.FreezeAll;
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.m_debugEnv = "Clear";
            int spawned = 0;
            foreach (var boat in new[] { "Karve", "Raft", "VikingShip", "VikingShip_Ashlands", "BA_Pequod" })
            {
                // Spawned boats sit 12 units apart along world right: the second at +12, the third
                // at +24, and so on.
                var ship = spawned == 0
                    ? first
                    : UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(boat),
                        first.transform.position + Vector3.right * (spawned * 12), first.transform.rotation).GetComponent<Ship>();
                spawned++;
                ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
                var rig = ship.GetComponent<ShipFishingRig>();
                // Takes the net anchor in ship-local space and pulls it toward the centerline. For
                // example, a local x of 2 becomes 0.9, and the point is raised 0.15 so the player
                // stands on the deck instead of inside it.
                var deck = ship.transform.InverseTransformPoint(rig.NetAnchor);
                deck.x *= 0.45f;
                var stand = ship.transform.TransformPoint(deck + Vector3.up * 0.15f);
                player.transform.position = stand;
                player.m_body.position = stand;
                // Writing both the transform and the rigidbody position, then syncing, makes
                // physics queries such as IsPlayerInBoat see the new spot at once. The realtime
                // wait lets the player settle aboard.
                Physics.SyncTransforms();
                yield return new WaitForSecondsRealtime(0.6f);

                // Looked up before the raft branch. The raft branch searches the hierarchy again
                // rather than reusing this value.
                var anchor = ship.transform.Find("BA_NetAnchor");
                if (boat == "Raft")
                {
                    var inventory = player.GetInventory();
                    foreach (var net in NetCatalog.All)
                    {
                        var offered = EquipmentRecord.Create(net.Prefab);
                        inventory.AddItem(offered);
                        // Each catalog net must be refused three ways: UseItem returns false,
                        // Install returns false and the item stays in the inventory. Only then is
                        // it removed, so the next net is tested alone.
                        if (rig.UseItem(player, offered, RigStation.Net) || rig.Install(player) || !inventory.ContainsItem(offered))
                            throw new Exception("Raft accepted " + net.Name);
                        inventory.RemoveItem(offered);
                    }
                    // The raft's only accepted fitting is the harpoon holder kit, and installing
                    // it must give holder tier 1.
                    inventory.AddItem(EquipmentRecord.Create("BA_HarpoonHolderKit"));
                    if (!rig.Install(player) || rig.HolderTier != 1)
                        throw new Exception("Raft bow fitting");
                    // Raw Data writes imitate an older save: a net mounted with state 1 and a
                    // cargo holding one tagged fish, encoded through TackleStorage.
                    rig.Data.Set("BA_rig_net", 1);
                    rig.Data.Set("BA_rig_state", 1);
                    var oldFish = EquipmentRecord.Create("Fish1");
                    oldFish.m_customData["raft-test"] = "old catch";
                    var oldCatch = new Inventory("Old catch", null, 6, 4);
                    oldCatch.AddItem(oldFish);
                    rig.Data.Set("BA_rig_cargo_v1", TackleStorage.Encode(oldCatch));
                    // Waits one frame so the rig can react to the changed Data before its state is
                    // inspected.
                    yield return null;
                    // After the legacy data is loaded, the raft must show no winch, tension,
                    // deployed state or net objects, and net interaction must fail.
                    if (rig.WinchInstalled || rig.HasActiveTension || rig.State != 0
                        || rig.InteractAtStation(player, false, false, RigStation.Net)
                        || ship.transform.Find("BA_NetAnchor") != null || ship.transform.Find("BA_TrawlNet") != null)
                        throw new Exception("Legacy raft net still active");
                    // The first Install after loading must return the old catch, found by its
                    // custom data tag.
                    if (!rig.Install(player) || !inventory.GetAllItems().Any(i => i.m_customData.ContainsKey("raft-test")))
                        throw new Exception("Legacy raft catch recovery");
                    rig.Data.Set("BA_rig_state", 2);
                    // State 2 marks the legacy net as broken. One Install hands back a net item
                    // flagged BA_NetBroken and clears the tier, and a second Install must then
                    // fail, so the net is recovered only once.
                    if (!rig.Install(player) || rig.NetTier != 0
                        || !inventory.GetAllItems().Any(i => i.m_customData.ContainsKey("BA_NetBroken"))
                        || rig.Install(player))
                        throw new Exception("Legacy raft net recovery");
                    log.LogInfo("[WINCH CHECK] Raft rejected all seven net items, retained bow fitting and recovered old catch and broken net once");
                    continue;
                }

                // Every other boat must already carry an active anchor with an empty net slot.
                if (anchor == null || !anchor.gameObject.activeInHierarchy || rig.NetTier != 0)
                    throw new Exception(boat + " missing built-in empty winch");
                // Hull colliders are the solid, enabled ones other than the float collider, and
                // every support and crossing test below uses them.
                var hull = ship.GetComponentsInChildren<Collider>()
                    .Where(c => c.enabled && !c.isTrigger && c != ship.m_floatCollider).ToArray();
                bool drakkar = boat == "VikingShip_Ashlands";
                if (drakkar)
                {
                    var winch = anchor.Find("BA_Relic_drakkar-deck-winch");
                    var roller = anchor.Find("BA_Relic_drakkar-stern-roller");
                    // The deck winch and the stern roller must sit at least 2 units apart.
                    if (winch == null || roller == null || Vector3.Distance(winch.position, roller.position) < 2f)
                        throw new Exception("Drakkar stern fitting separation");
                    // Tests the four corners of the winch base, at ±0.65 and ±0.5 local and 0.43
                    // below its origin, then the bottom of the roller.
                    foreach (float x in new[] { -0.65f, 0.65f })
                        foreach (float z in new[] { -0.5f, 0.5f })
                            CheckSeat(ship, hull, winch.TransformPoint(new Vector3(x, -0.43f, z)));
                    CheckSeat(ship, hull, roller.TransformPoint(Vector3.down * 0.045f));
                }
                // Cast over a Transform enumerates only its direct children, so bed timbers nested
                // deeper are not counted.
                var timbers = anchor.Cast<Transform>().Where(t => t.name == "Bed timber").ToArray();
                // Non-Drakkar boats need exactly two bed timbers. The Drakkar checks whatever
                // timbers it has, possibly none.
                if (!drakkar && timbers.Length != 2)
                    throw new Exception(boat + " missing bed timbers");
                // Each timber is tested at two feet, ±0.42 along its local z and 0.5 below its
                // origin.
                foreach (var timber in timbers)
                    foreach (float z in new[] { -0.42f, 0.42f })
                        CheckSeat(ship, hull, timber.TransformPoint(new Vector3(0f, -0.5f, z)));

                var kit = EquipmentRecord.Create("BA_TrawlNetKit");
                player.GetInventory().AddItem(kit);
                // The exception text reports whether the player counts as aboard, since mounting
                // from the deck depends on it.
                if (!rig.UseItem(player, kit, RigStation.Net) || !rig.InteractAtStation(player, false, false, RigStation.Net))
                    throw new Exception(boat + " could not mount/deploy from deck; aboard=" + ship.IsPlayerInBoat(player));
                yield return null;

                // Collected after a one-frame wait so the deployed lines are already built.
                var lines = anchor.GetComponentsInChildren<LineRenderer>();
                if (drakkar)
                {
                    // Single throws unless exactly one line has three points. Exactly two enabled
                    // two-point bridle lines must then start within 0.01 of that line's last
                    // point.
                    var main = lines.Single(l => l.positionCount == 3);
                    if (!main.enabled || lines.Count(l => l.enabled && l.positionCount == 2
                        && Vector3.Distance(l.GetPosition(0), main.GetPosition(2)) < 0.01f) != 2)
                        throw new Exception("Drakkar net bridle disconnected");
                    // The segment between the main line's second and third points must not pass
                    // through any hull collider.
                    var warp = main.GetPosition(2) - main.GetPosition(1);
                    var warpRay = new Ray(main.GetPosition(1), warp.normalized);
                    foreach (var collider in hull)
                    {
                        if (collider.Raycast(warpRay, out var hit, warp.magnitude))
                            throw new Exception("Drakkar warp crosses " + collider.name + " at "
                                + ship.transform.InverseTransformPoint(hit.point));
                    }
                }
                else if (lines.Length != 2 || lines.Any(l => !l.enabled || l.positionCount != 3))
                {
                    // Other boats need exactly two lines, both enabled and each with three points.
                    throw new Exception(boat + " missing deployed tow lines");
                }
                log.LogInfo("[WINCH CHECK] " + boat + " both feet supported; mounted and deployed from deck");
                // The player is moved 5 units ahead and 2 units up, out of the rig's shots.
                var viewpoint = ship.transform.position + ship.transform.forward * 5f + ship.transform.up * 2f;
                player.transform.position = viewpoint;
                player.m_body.position = viewpoint;
                Physics.SyncTransforms();
                yield return new WaitForEndOfFrame();

                // The two false arguments match the transparent and orthographic options named in
                // RenderSpread, so these shots are opaque and in perspective.
                using (var capture = new SquidCapture(root, false, false))
                {
                    // The Drakkar shot aims 38% of the way from the net anchor toward the stern
                    // roller. TransformVector turns each offset with the ship's rotation and
                    // scale.
                    var target = drakkar
                        ? Vector3.Lerp(rig.NetAnchor, anchor.Find("BA_Relic_drakkar-stern-roller").position, 0.38f)
                        : rig.NetAnchor;
                    var offset = drakkar ? new Vector3(2.9f, 2.7f, 2.2f) : new Vector3(1.1f, 2.1f, -1.45f);
                    capture.Still("winches/" + boat + ".png", target, ship.transform.TransformVector(offset), 10f);
                    if (drakkar)
                    {
                        capture.Still("winches/Drakkar-stern.png", target,
                            ship.transform.TransformVector(new Vector3(3f, 5.8f, 4.2f)), 10f);
                        capture.Still("winches/Drakkar-ratchet.png", rig.NetAnchor + ship.transform.up * 0.32f,
                            ship.transform.TransformVector(new Vector3(-1.15f, 1.9f, 1.25f)), 10f);
                    }
                }
                // Only the Drakkar goes on to the salvage test.
                if (!drakkar) continue;

                stand = ship.transform.TransformPoint(deck + Vector3.up * 0.15f);
                player.transform.position = stand;
                player.m_body.position = stand;
                Physics.SyncTransforms();
                yield return new WaitForSecondsRealtime(0.5f);
                // Sets state 0 directly so the deployed trawl counts as hauled in, letting the
                // salvage basket mount on the same rig.
                rig.Data.Set("BA_rig_state", 0);
                var salvage = EquipmentRecord.Create("BA_SalvageTrawl");
                player.GetInventory().AddItem(salvage);
                if (!rig.UseItem(player, salvage, RigStation.Net) || !rig.InteractAtStation(player, false, false, RigStation.Net))
                    throw new Exception("Drakkar salvage fitting failed");
                // Forces a salvage depth of 100 before the frame wait, so the cable is laid out
                // for that depth when it is checked.
                rig.Data.Set("BA_salvage_depth", 100f);
                yield return null;
                // Reads the line components collected after the trawl deploy, so this relies on
                // those same renderers being repositioned for the basket.
                var cable = lines.Single(l => l.positionCount == 3);
                var direction = cable.GetPosition(2) - cable.GetPosition(1);
                var exitRay = new Ray(cable.GetPosition(1), direction.normalized);
                if (hull.Any(c => c.Raycast(exitRay, out _, direction.magnitude)))
                    throw new Exception("Deep salvage cable crosses the Drakkar stern");
                log.LogInfo("[WINCH CHECK] Drakkar salvage basket deployed from the same drum and clears the stern at depth");
            }
        }

        /// <summary>
        /// Throws unless some hull collider's surface lies near the given fitting bottom, measured
        /// along the ship's up axis.
        /// </summary>
        private static void CheckSeat(Ship ship, Collider[] hull, Vector3 bottom)
        {
            // The ray starts 0.35 above the foot and runs 0.36 down. A hit counts at 0.19 to 0.36,
            // so the surface may be up to 0.16 above the foot, meaning sunk into the hull, or up
            // to 0.01 below it, meaning a small gap.
            var ray = new Ray(bottom + ship.transform.up * 0.35f, -ship.transform.up);
            if (!hull.Any(c => c.Raycast(ray, out var hit, 0.36f) && hit.distance >= 0.19f))
                throw new Exception(ship.name + " unsupported winch fitting at " + ship.transform.InverseTransformPoint(bottom));
        }

        /// <summary>
        /// Must run with a mounted-capable rig on the given ship. It empties the player's
        /// inventory, and at the end it hands off to InteractivePlaytest.
        /// </summary>
        internal static IEnumerator Run(string root, Player player, Ship ship, ManualLogSource log)
        {
            // Wraps each check so that a failure carries the label and a pass is logged.
            Action<bool, string> check = (pass, label) =>
            {
                if (!pass) throw new Exception("Net progression: " + label);
                log.LogInfo("[NET CHECK] " + label);
            };
            ItemArtAudit.Validate(log, root);
            // Icons are rendered only for the nets above tier 4.
            foreach (var next in NetCatalog.All.Where(n => n.Tier > 4))
                TackleTierAudit.RenderIcon(root, next.Prefab, "net-icons");
            // The header must match the six fields joined for each row below.
            var rows = new List<string> { "Boat,Tier,HullWidth,NetWidth,SafeSpeed,Capacity" };
            foreach (var metal in new[] { "FlametalNew", "Gold" })
            {
                var material = ObjectDB.instance.GetItemPrefab(metal)?.GetComponent<ItemDrop>();
                // The check comes before the log line, which dereferences material, so a missing
                // metal throws the labelled exception instead of a null reference.
                check(material != null, "Native metal exists: " + metal);
                log.LogInfo("[NET MATERIAL] " + metal + " = "
                    + Localization.instance.Localize(material.m_itemData.m_shared.m_name));
            }
            foreach (var net in NetCatalog.All)
            {
                // Single throws if a net has no recipe or more than one.
                var recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.name == net.Prefab);
                check(recipe.m_enabled && recipe.m_craftingStation.name == "forge"
                    && recipe.m_minStationLevel == net.ForgeLevel
                    && recipe.m_resources.All(r => r.m_resItem != null && r.m_amount > 0),
                    "Valid forge recipe: " + net.Name);
            }
            foreach (var boat in new[] { "Karve", "VikingShip", "VikingShip_Ashlands", "BA_Pequod" })
            {
                var prefab = PrefabManager.Instance.GetPrefab(boat).GetComponent<Ship>();
                // TransformVector applies the collider's scale and rotation, and magnitude removes
                // the rotation, so hull is the world width of the float collider.
                var lossy = prefab.m_floatCollider.transform.TransformVector(Vector3.right * prefab.m_floatCollider.size.x);
                float hull = lossy.magnitude;
                // The "R" format with invariant culture gives round-trippable numbers without
                // decimal commas that would split CSV fields.
                for (int tier = 1; tier <= 6; tier++)
                    rows.Add(string.Join(",", boat, tier, hull.ToString("R", CultureInfo.InvariantCulture),
                        (RigRules.NetHalfWidth(tier, hull) * 2).ToString("R", CultureInfo.InvariantCulture),
                        RigRules.SafeSpeed(tier).ToString("R", CultureInfo.InvariantCulture), RigRules.Capacity(tier)));
                // Tier 1 must have a fixed half-width of 2, so a net 4 wide. Tier 6 must have a
                // half-width of twice the hull. For a hull 3 wide that gives a half-width of 6 and
                // a net 12 wide.
                check(RigRules.NetHalfWidth(1, hull) == 2f
                    && Math.Abs(RigRules.NetHalfWidth(6, hull) - hull * 2f) < 0.001f,
                    "Copper and bloodgold dimensions: " + boat);
            }
            File.WriteAllLines(Path.Combine(root, "net-widths.csv"), rows);

            var rig = ship.GetComponent<ShipFishingRig>();
            // The ship and player are frozen, and the player flies, so repeated mounts and tows
            // start from the same pose.
            ship.m_body.constraints = RigidbodyConstraints.FreezeAll;
            player.m_debugFly = true;
            player.m_body.constraints = RigidbodyConstraints.FreezeAll;
            player.GetInventory().RemoveAll();
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.5f;
            EnvMan.instance.m_debugEnv = "Clear";
            // The salvage basket is left out here and checked separately at the end.
            foreach (var net in NetCatalog.All.Where(n => n.Prefab != "BA_SalvageTrawl"))
            {
                // The player is placed at the anchor's local position, moved onto the centerline,
                // 0.5 lower and 1 forward.
                var aft = ship.transform.InverseTransformPoint(rig.NetAnchor);
                aft.x = 0f;
                aft.y -= 0.5f;
                aft.z += 1f;
                player.transform.position = ship.transform.TransformPoint(aft);
                player.m_body.position = player.transform.position;
                Physics.SyncTransforms();
                var item = EquipmentRecord.Create(net.Prefab);
                item.m_customData["audit-maker"] = "sailor";
                player.GetInventory().AddItem(item);
                // The true argument is passed on every MountNet call here. The custom data marker
                // is what the next check reads back.
                check(rig.MountNet(player, item, true) && rig.NetTier == net.Tier, "Mount crafted " + net.Name);
                // Proves the mounted net is stored as the same item data, with custom data intact.
                check(rig.TryMountedNet(out var mountedItem)
                    && mountedItem.m_customData["audit-maker"] == "sailor", "Mounted item metadata round-trips");
                check(rig.InteractAtStation(player, false, false, RigStation.Net) && rig.State == 1, "Deploy " + net.Name);
                // Steps the tow enumerator by hand and yields each of its values, so its waits
                // happen inside this coroutine.
                var tow = DrakkarNetArtAudit.Tow(ship, player, 4.2f);
                while (tow.MoveNext()) yield return tow.Current;
                // Takes the two enabled world-space lines with the fewest points. The spread check
                // reads the last point of each, and it throws on indexing if fewer than two exist.
                var lines = ship.transform.Find("BA_NetAnchor").GetComponentsInChildren<LineRenderer>()
                    .Where(l => l.enabled && l.useWorldSpace).OrderBy(l => l.positionCount).Take(2).ToArray();
                float visibleSpread = Vector3.Distance(
                    lines[0].GetPosition(lines[0].positionCount - 1),
                    lines[1].GetPosition(lines[1].positionCount - 1));
                // The distance between the two line ends must equal twice the rig's half-width
                // within 0.01.
                check(Math.Abs(visibleSpread - rig.NetHalfWidth * 2f) < 0.01f, "Visible spread matches fish-catching width");
                // With a half-width of 2, a point 2.6 from the center must count as inside and a
                // point 3.3 from it as outside. The detection edge therefore lies between 0.6 and
                // 1.3 beyond the visible spread.
                var inside = rig.NetCenter + ship.transform.right * (rig.NetHalfWidth + 0.6f);
                var outside = rig.NetCenter + ship.transform.right * (rig.NetHalfWidth + 1.3f);
                check(rig.ContainsFish(inside) && !rig.ContainsFish(outside), "Inside/outside net-edge detection");
                check(!rig.PackNet(player), "Deployed net cannot be packed");
                yield return new WaitForEndOfFrame();
                RenderSpread(root, net.Prefab, ship, rig);
                // Sets state 0 directly to stand for hauling in, because a deployed net must
                // refuse to pack.
                rig.Data.Set("BA_rig_state", 0);
                log.LogInfo("[NET PACK FIXTURE] aboard=" + ship.IsPlayerInBoat(player)
                    + " distance=" + Vector3.Distance(player.transform.position, rig.NetAnchor)
                    + " cargo=" + rig.ReadCargo().Inventory.NrOfItems());
                // Packing must return the physical item and clear the tier.
                check(rig.PackNet(player) && rig.NetTier == 0, "Recover physical " + net.Name);
                // Single requires exactly one matching item, which holds because the inventory is
                // emptied at the end of each pass.
                var recoveredItem = player.GetInventory().GetAllItems()
                    .Single(i => i.m_dropPrefab.name == net.Prefab);
                recoveredItem.m_customData["BA_NetBroken"] = "1";
                // Remounting an item flagged BA_NetBroken must put the rig in state 2.
                check(rig.MountNet(player, recoveredItem, true) && rig.State == 2,
                    "Broken state survives remount");
                check(rig.PackNet(player), "Broken net packs safely");
                player.GetInventory().RemoveAll();
            }

            var nativeCapture = EquipmentRecord.Create("BA_TrawlNetKit");
            player.GetInventory().AddItem(nativeCapture);
            check(rig.MountNet(player, nativeCapture, true), "Copper capture fixture mounted");
            // The fish sits 0.5 inside the tier 6 edge for this hull, far outside the copper net's
            // width.
            var point = rig.NetCenter + ship.transform.right * (RigRules.NetHalfWidth(6, rig.HullWidth) - 0.5f);
            var fish = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("Fish1"), point,
                Quaternion.identity).GetComponent<Fish>();
            // Zeroing speed, jump and avoidance keeps the fish from swimming off during the wait.
            fish.m_speed = 0f;
            fish.m_jumpChance = 0f;
            fish.m_avoidRange = 0f;
            // After the wait the fish is put back and its velocity cleared, since physics may have
            // moved it.
            yield return new WaitForSecondsRealtime(2f);
            fish.transform.position = point;
            fish.m_body.position = point;
            fish.m_body.linearVelocity = Vector3.zero;
            Physics.SyncTransforms();
            // Called with the copper net mounted but never deployed, and no cargo may result.
            rig.CaptureFish();
            check(rig.ReadCargo().Inventory.NrOfItems() == 0, "Copper cannot reach distant fish");

            var crafted = EquipmentRecord.Create(NetCatalog.Prefab(6));
            player.GetInventory().AddItem(crafted);
            // Mounts tier 6 while copper is still mounted, so MountNet must handle a swap.
            check(rig.MountNet(player, crafted, true), "Swap to crafted bloodgold");
            check(rig.InteractAtStation(player, false, false, RigStation.Net), "Pay out bloodgold for edge capture");
            var edgeTow = DrakkarNetArtAudit.Tow(ship, player, 4.2f);
            while (edgeTow.MoveNext()) yield return edgeTow.Current;
            // The same fish is moved to 0.5 inside the now-deployed bloodgold net's edge.
            point = rig.NetCenter + ship.transform.right * (rig.NetHalfWidth - 0.5f);
            fish.transform.position = fish.m_body.position = point;
            Physics.SyncTransforms();
            // While the fish's ZDO is marked hooked, capture must skip it; after the mark is
            // cleared, one call must take it.
            fish.m_nview.GetZDO().Set(ZDOVars.s_hooked, 1);
            rig.CaptureFish();
            check(rig.ReadCargo().Inventory.NrOfItems() == 0, "Wide nets still protect hooked fish");
            fish.m_nview.GetZDO().Set(ZDOVars.s_hooked, 0);
            rig.CaptureFish();
            // The check sums stack sizes, so a stack of two from a double capture would fail.
            check(rig.ReadCargo().Inventory.GetAllItems().Sum(i => i.m_stack) == 1,
                "Bloodgold captures the existing edge fish exactly once");
            // Cargo on board blocks packing. Clearing the encoded cargo and forcing state 0 makes
            // the net packable.
            check(!rig.PackNet(player), "Cargo blocks packing rather than losing fish");
            rig.Data.Set("BA_rig_cargo_v1", "");
            rig.Data.Set("BA_rig_state", 0);
            check(rig.PackNet(player), "Empty net packs after unloading");

            var salvage = EquipmentRecord.Create("BA_SalvageTrawl");
            player.GetInventory().AddItem(salvage);
            // The salvage basket must report IsSalvage and keep a half-width of 2 on any hull.
            check(rig.MountNet(player, salvage, true) && rig.IsSalvage && rig.NetHalfWidth == 2f,
                "Salvage basket keeps its original width");
            check(rig.PackNet(player), "Salvage fixture recovered");

            // Hands off to an interactive session. The chest is the first Container found under
            // the ship.
            player.gameObject.AddComponent<InteractivePlaytest>().Prepare(player, ship, root, log);
            var chest = ship.GetComponentInChildren<Container>().GetInventory();
            // The player must hold at most 72 items, and the chest must contain every net above
            // tier 4.
            check(player.GetInventory().NrOfItems() <= 72
                && NetCatalog.All.Where(n => n.Tier > 4).All(n =>
                    chest.GetAllItems().Any(i => i.m_dropPrefab.name == n.Prefab)),
                "Both new nets supplied in test boat chest without overflowing player inventory");
            log.LogInfo("[NET PROGRESSION PASS] Six recipes, all sprites, mounted saves, dimensions and native edge capture verified.");
        }

        /// <summary>
        /// Writes a text report of the ship's renderers and two orthographic PNGs, named by id,
        /// from a copy of the ship rebuilt away from the scene.
        /// </summary>
        internal static void RenderSpread(string root, string id, Ship ship, ShipFishingRig rig)
        {
            // The yard sits 5000 up with identity rotation. Copies are placed in ship-local
            // coordinates, so the ship's heading and position are removed.
            var yard = new GameObject("Net scale comparison");
            yard.transform.position = new Vector3(0f, 5000f, 0f);
            try
            {
                var rows = new List<string>();
                // Only renderers that are enabled and in active objects are copied, and of those
                // only meshes and line renderers.
                foreach (var renderer in ship.GetComponentsInChildren<Renderer>().Where(
                    r => r.enabled && r.gameObject.activeInHierarchy))
                {
                    var mesh = renderer.GetComponent<MeshFilter>();
                    var line = renderer as LineRenderer;
                    if (mesh == null && line == null) continue;
                    var copy = new GameObject(renderer.name);
                    // Every copy goes on layer 31.
                    copy.layer = 31;
                    copy.transform.SetParent(yard.transform, false);
                    if (line != null)
                    {
                        var sampled = new Mesh();
                        // A line's geometry is captured by baking it to a mesh as seen from the
                        // game camera.
                        line.BakeMesh(sampled, GameCamera.instance.GetComponent<Camera>(), false);
                        rows.Add(line.name + " vertices=" + sampled.vertexCount + " bounds=" + line.bounds
                            + " shader=" + line.sharedMaterial.shader.name + " color=" + line.startColor);
                        // Line copies take no scale, while mesh copies take the source's
                        // lossyScale.
                        copy.transform.localPosition = ship.transform.InverseTransformPoint(line.transform.position);
                        copy.transform.localRotation = Quaternion.Inverse(ship.transform.rotation) * line.transform.rotation;
                        // If the first baked vertex lies closer to GetPosition(0) as stored than
                        // after conversion from line space, the vertices are treated as world
                        // points and converted into line-local space.
                        if (line.useWorldSpace && sampled.vertexCount > 0
                            && Vector3.Distance(sampled.vertices[0], line.GetPosition(0))
                            < Vector3.Distance(line.transform.TransformPoint(sampled.vertices[0]), line.GetPosition(0)))
                        {
                            var converted = sampled.vertices;
                            for (int i = 0; i < converted.Length; i++)
                                converted[i] = line.transform.InverseTransformPoint(converted[i]);
                            sampled.vertices = converted;
                            sampled.RecalculateBounds();
                        }
                        copy.AddComponent<MeshFilter>().sharedMesh = sampled;
                        copy.AddComponent<MeshRenderer>().sharedMaterial = line.sharedMaterial;
                    }
                    else
                    {
                        copy.transform.localPosition = ship.transform.InverseTransformPoint(renderer.transform.position);
                        copy.transform.localRotation = Quaternion.Inverse(ship.transform.rotation) * renderer.transform.rotation;
                        copy.transform.localScale = renderer.transform.lossyScale;
                        copy.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
                        copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
                    }
                }
                // One line per copied line renderer, listing vertex count, bounds, shader and
                // start color.
                File.WriteAllLines(Path.Combine(root, id + "-renderers.txt"), rows);
                // StudioLighting is set up before either shot is taken.
                using (var capture = new SquidCapture(root, transparent: true, orthographic: true))
                {
                    capture.StudioLighting(1.4f, 0.75f, 0.55f);
                    var localTarget = yard.transform.position + ship.transform.InverseTransformPoint(rig.NetCenter);
                    // The net center is mapped into the yard. This shot aims 0.9 behind it, with a
                    // size of at least 1.9 that grows as 0.76 times the half-width.
                    capture.Still("net-detail/" + id + ".png", localTarget + Vector3.back * 0.9f,
                        new Vector3(3.7f, 2.4f, 4.6f), Mathf.Max(1.9f, rig.NetHalfWidth * 0.76f));
                    // The top-down spread shot aims at 0.4 times the net center's local offset,
                    // with a size of 1.6 times the hull width.
                    capture.Still("net-spreads/" + id + ".png",
                        yard.transform.position + ship.transform.InverseTransformPoint(rig.NetCenter) * 0.4f,
                        new Vector3(0f, 30f, -18f), rig.HullWidth * 1.6f);
                }
            }
            finally
            {
                // Runs even if a capture throws. Destroy takes effect later in the frame, so
                // deactivating first hides the copies at once.
                yard.SetActive(false);
                UnityEngine.Object.Destroy(yard);
            }
        }
    }
}
