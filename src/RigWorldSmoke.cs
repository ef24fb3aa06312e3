/*
 * Runs an in-process smoke test of the boat fishing rig, lobster pots and expedition components
 * outside any live session. It builds a network context, player, boat and creature as inactive
 * GameObjects and drives the components directly. Run saves the static singletons it overwrites,
 * fills them with test instances, then executes Check calls in a fixed sequence. Each Check throws
 * on failure, so the first failing check aborts everything after it. Later checks rely on state
 * left by earlier ones: rig tiers, the mounted net, inventory contents and the Fishing accumulator
 * carry over. PotChecks and ExpeditionSmoke run last on the same player and ZDOMan, and the
 * finally block restores globals and destroys every tracked object whether the run passed or
 * threw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal static class RigWorldSmoke
    {
        /// <summary>
        /// Number of Check calls executed in the current run, reset at the start of Run. Because a
        /// failed Check throws, the count only reaches the PASS log line when every check
        /// succeeded.
        /// </summary>
        private static int _checks;
        /// <summary>
        /// Next user id for ZDOIDs made by View. It restarts at 1 each run, so ids follow creation
        /// order: player 1, boat 2, creature 3, lobster pot 4.
        /// </summary>
        private static uint _id;

        /// <summary>
        /// Increments before testing, so a failing check is still counted. The thrown exception
        /// unwinds to Run's catch, which logs it and returns false.
        /// </summary>
        private static void Check(bool result, string message)
        {
            _checks++;
            if (!result)
                throw new Exception("Rig component check failed: " + message);
        }

        /// <summary>
        /// Returns true only when every check passes. Any exception, whether from Check or from the
        /// exercised components, is logged and turns into false.
        /// </summary>
        internal static bool Run(ManualLogSource log)
        {
            // The finally block sets ZNet.m_instance and ZDOMan.s_instance to null instead of
            // restoring them. This guard ensures both were already null, so no running session is
            // overwritten.
            if (ZNet.instance != null || ZDOMan.instance != null)
                throw new Exception("Rig fixtures require a menu-only smoke process.");
            // These four statics are replaced during the test and put back in finally.
            ZRoutedRpc oldRpc = ZRoutedRpc.s_instance;
            bool oldServer = ZNet.m_isServer;
            Player oldPlayer = Player.m_localPlayer;
            bool oldExists = Player.m_localPlayerExists;
            // Every GameObject made through Object or instantiated later is added here so finally
            // can destroy it.
            List<GameObject> objects = new List<GameObject>();
            // Declared outside try so finally can unregister or destroy whichever of them were
            // created. The null checks there cover a failure before creation.
            ShipFishingRig rig = null;
            Character creature = null;
            SE_Harpooned effect = null;
            _checks = 0;
            _id = 1U;
            try
            {
                // Object returns inactive GameObjects, so Unity does not call Awake on components
                // added to them. Fields such as m_nview are wired by hand, and rig.Awake is
                // invoked explicitly.
                ZNet net = Object("Test network context", objects).AddComponent<ZNet>();
                ZNet.m_instance = net;
                ZNet.m_isServer = true;
                net.m_routedRpc = new ZRoutedRpc(true);
                // Assigned to the network only; finally clears ZDOMan.s_instance rather than
                // restoring an earlier value.
                ZDOMan manager = new ZDOMan(512);
                net.m_zdoMan = manager;
                GameObject playerObject = Object("Test fishing player", objects);
                ZNetView playerView = View(playerObject, manager);
                Player player = playerObject.AddComponent<Player>();
                player.m_nview = playerView;
                player.m_seman = new SEMan(player, playerView);
                player.m_skills = playerObject.AddComponent<Skills>();
                player.m_skills.m_player = player;
                // A bare Skills component has no skill definitions, so the list is copied from the
                // registered Player prefab. A new list keeps additions from reaching the prefab's
                // own list.
                player.m_skills.m_skills = new List<Skills.SkillDef>(PrefabManager.Cache.GetPrefab<GameObject>("Player").GetComponent<Skills>().m_skills);
                Player.m_localPlayer = player;
                Player.m_localPlayerExists = true;
                // Fishing starts at level 20. The stamina checks raise it to 100 for comparison
                // and then set it back to 20.
                Skills.Skill fishing = player.GetSkills().GetSkill(Skills.SkillType.Fishing);
                fishing.m_level = 20F;
                GameObject boatObject = Object("Test boat", objects);
                ZNetView boatView = View(boatObject, manager);
                Ship ship = boatObject.AddComponent<Ship>();
                ship.m_nview = boatView;
                ship.m_body = boatObject.AddComponent<Rigidbody>();
                ship.m_players.Add(player);
                rig = boatObject.AddComponent<ShipFishingRig>();
                // Called explicitly because the boat object is inactive and Unity skipped Awake.
                rig.Awake();
                // Harpoon anchor at positive local z (bow), net anchor at negative z (stern), more
                // than 4 units apart.
                Check(rig.HarpoonAnchor.z > 0F && rig.NetAnchor.z < 0F && Vector3.Distance(rig.HarpoonAnchor, rig.NetAnchor) > 4F, "Bow and stern are spatially separated");
                // For each native hull prefab, LocalAnchorFor must place the harpoon station ahead
                // of the net station by more than 1 unit.
                foreach (string hull in new[] { "Karve", "VikingShip", "VikingShip_Ashlands" })
                {
                    Ship native = PrefabManager.Cache.GetPrefab<GameObject>(hull).GetComponent<Ship>();
                    Vector3 bow = ShipFishingRig.LocalAnchorFor(native, RigStation.Harpoon), stern = ShipFishingRig.LocalAnchorFor(native, RigStation.Net);
                    Check(bow.z > stern.z && Vector3.Distance(bow, stern) > 1F, "Native hull places holder ahead of winch: " + hull);
                }
                player.GetInventory().AddItem(Item("BA_HarpoonHolderKit"));
                // Installing with the holder kit in inventory must raise HolderTier to 1. The next
                // check confirms the kit was removed.
                Check(rig.Install(player) && rig.HolderTier == 1, "Installation persists the holder");
                Check(!player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "BA_HarpoonHolderKit"), "Kit consumed once");
                player.GetInventory().AddItem(Item("BA_TrawlNetKit"));
                // A second Install with the net kit sets NetTier to 1, so both fittings start the
                // loop at tier 1.
                Check(rig.Install(player) && rig.NetTier == 1, "Installation persists the net");

                // Each pass starts with NetTier and HolderTier at tier-1. For tier 2: raw metal at
                // the stern is refused (Net 1, stack still 2), and the crafted net mounts (Net 2,
                // Holder 1). The old tier-1 net returns to inventory. The same metal used at the
                // bow then raises Holder to 2.
                foreach (int tier in new[] { 2, 3, 4 })
                {
                    ItemDrop.ItemData metal = Item(RigRules.Metal(tier));
                    metal.m_stack = 2;
                    player.GetInventory().AddItem(metal);
                    // Fetches the instance actually held in the inventory, so the stack-of-2
                    // assertions observe what the rig would consume.
                    ItemDrop.ItemData rawMetal = player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == metal.m_dropPrefab.name);
                    // Player position decides which station range applies, so it is moved before
                    // each station interaction.
                    player.transform.position = rig.NetAnchor;
                    Check(!rig.UseItem(player, rawMetal, RigStation.Net) && rig.NetTier == tier - 1 && rawMetal.m_stack == 2, "Raw metal cannot replace a forge-crafted net");
                    ItemDrop.ItemData crafted = Item(NetCatalog.Prefab(tier));
                    // Marker read back after packing to prove the mounted item's custom data is
                    // carried, not regenerated.
                    crafted.m_customData["smoke"] = "crafted tier " + tier;
                    player.GetInventory().AddItem(crafted);
                    crafted = player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == NetCatalog.Prefab(tier));
                    Check(rig.MountNet(player, crafted, true) && rig.NetTier == tier && rig.HolderTier == tier - 1, "A carried crafted net mounts independently of the bow holder");
                    Check(player.GetInventory().GetAllItems().Any(i => NetCatalog.Tier(i) == tier - 1), "Swapping returns the previous physical net");
                    player.transform.position = rig.HarpoonAnchor;
                    Check(rig.UseItem(player, rawMetal, RigStation.Harpoon) && rig.NetTier == tier && rig.HolderTier == tier, "Holder reinforcement is separate from net reinforcement");
                }
                player.transform.position = rig.NetAnchor;
                // Copper is not a rig metal here; using it at the stern must fail and leave both
                // units in the stack.
                ItemDrop.ItemData uselessMaterial = Item("Copper");
                uselessMaterial.m_stack = 2;
                player.GetInventory().AddItem(uselessMaterial);
                ItemDrop.ItemData copper = player.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "Copper");
                Check(!rig.UseItem(player, copper, RigStation.Net) && copper.m_stack == 2, "No charge for useless metal");
                // After the loop NetTier is 4, so packing must return the tier-4 crafted net and
                // keep the winch installed.
                Check(rig.PackNet(player) && rig.NetTier == 0 && rig.WinchInstalled, "Packing returns the net while preserving the stern winch");
                ItemDrop.ItemData packedNet = player.GetInventory().GetAllItems().Single(i => NetCatalog.Tier(i) == 4);
                Check(packedNet.m_customData["smoke"] == "crafted tier 4", "Mounted item metadata survives swap and packing");
                // Flags the packed net as broken. Mounting must then report State 2, and packing
                // must keep the flag on the returned item.
                packedNet.m_customData["BA_NetBroken"] = "1";
                Check(rig.MountNet(player, packedNet, true) && rig.State == 2, "Mounting a broken item preserves its condition");
                Check(rig.PackNet(player), "Broken net can be recovered");
                ItemDrop.ItemData repaired = player.GetInventory().GetAllItems().Single(i => NetCatalog.Tier(i) == 4);
                Check(repaired.m_customData.ContainsKey("BA_NetBroken"), "Packing cannot repair a broken net for free");
                // The flag is removed by hand so an intact net is mounted again for the hauling
                // checks.
                repaired.m_customData.Remove("BA_NetBroken");
                Check(rig.MountNet(player, repaired, true) && rig.State == 0, "Intact crafted net can be mounted again");

                // Saves the serialized mounted net, swaps in text that cannot be decoded, and
                // expects PackNet to refuse without touching it. The saved value is then written
                // back so later steps have a valid mounted net.
                string unreadableOriginal = rig.Data.GetString("BA_rig_netItem_v1", "");
                rig.Data.Set("BA_rig_netItem_v1", "unreadable original");
                Check(!rig.PackNet(player) && rig.Data.GetString("BA_rig_netItem_v1", "") == "unreadable original", "Unreadable mounted item is preserved and locked");
                rig.Data.Set("BA_rig_netItem_v1", unreadableOriginal);
                // Emptied so landing checks can count exactly the items that hauling produces.
                player.GetInventory().RemoveAll();
                SetCatch(rig, 5);
                // Zero stamina must leave progress at 0 and the Fishing accumulator unchanged.
                player.m_stamina = 0F;
                float exhausted = fishing.m_accumulator;
                rig.Haul(player, 0.25F);
                Check(rig.Data.GetFloat("BA_rig_progress", 0F) == 0F && fishing.m_accumulator == exhausted, "Exhaustion blocks hauling and XP");
                Check(player.GetInventory().GetAllItems().Count == 0, "Exhaustion cannot land fish");
                player.m_stamina = 1000F;
                // Two hauls with the same time step measure stamina spent at level 20 and at level
                // 100. The level-100 cost must be positive and smaller.
                rig.Haul(player, 0.25F);
                float lowSkillCost = 1000F - player.m_stamina;
                fishing.m_level = 100F;
                player.m_stamina = 1000F;
                rig.Haul(player, 0.25F);
                Check(1000F - player.m_stamina > 0F && 1000F - player.m_stamina < lowSkillCost, "Native stamina cost decreases with Fishing skill");
                fishing.m_level = 20F;
                // Earlier hauls advanced progress, so the catch is reset before hauling to
                // completion.
                SetCatch(rig, 5);
                player.m_stamina = 1000F;
                float before = fishing.m_accumulator;
                // Hauls in 0.25 steps while State is 1 (hauling). The 100-step cap ends the loop
                // if landing never happens, and the following check then fails.
                for (int step = 0; step < 100 && rig.State == 1; step++) rig.Haul(player, 0.25F);
                Check(rig.State == 0 && player.GetInventory().GetAllItems().Single().m_quality == 5, "Native hauling lands fish and stows net");
                Check((fishing.m_accumulator > before), "Native Fishing skill improves on landing");
                // XP gained from a quality-5 fish, compared below with the gain from a quality-1
                // fish.
                float highXp = fishing.m_accumulator - before;
                player.GetInventory().RemoveAll();
                SetCatch(rig, 1);
                player.m_stamina = 1000F;
                before = fishing.m_accumulator;
                for (int step = 0; step < 100 && rig.State == 1; step++) rig.Haul(player, 0.25F);
                Check(fishing.m_accumulator - before > 0F && fishing.m_accumulator - before < highXp, "Higher-level fish award more native XP");

                SetCatch(rig, 5);
                player.GetInventory().RemoveAll();
                // Places a full stack of Wood in every grid cell by adding directly to the item
                // list, so no slot or stack has room left.
                for (int y = 0; y < player.GetInventory().GetHeight(); y++)
                    for (int x = 0; x < player.GetInventory().GetWidth(); x++)
                    {
                        ItemDrop.ItemData filler = Item("Wood");
                        filler.m_stack = filler.m_shared.m_maxStackSize;
                        filler.m_gridPos = new Vector2i(x, y);
                        player.GetInventory().GetAllItems().Add(filler);
                    }
                // Progress 1 makes the next Haul attempt to land at once. With no room, the cargo
                // string and XP must stay exactly as they were.
                rig.Data.Set("BA_rig_progress", 1F);
                player.m_stamina = 1000F;
                string unchanged = rig.Data.GetString("BA_rig_cargo_v1", "");
                before = fishing.m_accumulator;
                rig.Haul(player, 0.25F);
                Check(unchanged == rig.Data.GetString("BA_rig_cargo_v1", "") && fishing.m_accumulator == before, "Full inventory preserves boat cargo and XP");

                GameObject creatureObject = Object("Test harpooned creature", objects);
                ZNetView creatureView = View(creatureObject, manager);
                creature = creatureObject.AddComponent<Character>();
                creature.m_nview = creatureView;
                // Registered in the global character list so the rig can find the creature;
                // finally removes it again.
                Character.GetAllCharacters().Add(creature);
                effect = ScriptableObject.CreateInstance<SE_Harpooned>();
                effect.m_character = creature;
                effect.m_startEffectInstances = new GameObject[0];
                // Attaching the harpoon effect with the player as attacker models a thrown
                // harpoon.
                effect.SetAttacker(player);
                // The player is still at the stern anchor from the net checks, so securing must
                // fail there.
                Check(!rig.SecureHarpoon(player), "Cannot secure a harpoon from the stern winch");
                player.transform.position = rig.HarpoonAnchor;
                Check(rig.SecureHarpoon(player) && rig.Target == creature.GetZDOID(), "Harpoon hands off to boat");
                // With the line held by the boat, zero stamina must neither end the effect nor
                // drain the player further.
                player.m_stamina = 0F;
                effect.UpdateStatusEffect(0.1F);
                Check(!effect.IsDone() && player.m_stamina == 0F, "Mounted harpoon holds with zero stamina");
                // Clearing the stored target in the ZDO is enough for the effect to report done.
                rig.Data.Set("BA_rig_target", ZDOID.None);
                Check(effect.IsDone(), "Boat releases line without reattaching player");
                // Resetting m_broken and re-attaching models a fresh throw at the same creature.
                effect.m_broken = false;
                effect.SetAttacker(player);
                Check(rig.SecureHarpoon(player), "Released target can be secured by a new throw");
                // A second attach before securing must not resolve back to this rig through
                // ForTarget.
                effect.SetAttacker(player);
                Check(ShipFishingRig.ForTarget(creature) == null, "Re-harpooning cannot silently reuse a stale boat anchor");
                Check(rig.SecureHarpoon(player), "New throw secures at the bow");
                ZDOID tethered = rig.Target;
                // Forces an idle stern with empty cargo so a net can deploy while the bow tether
                // is active.
                rig.Data.Set("BA_rig_state", 0);
                rig.Data.Set("BA_rig_cargo_v1", "");
                player.transform.position = rig.NetAnchor;
                Check(rig.InteractAtStation(player, false, false, RigStation.Net) && rig.State == 1 && rig.Target == tethered, "Stern deploys a net independently of an active bow tether");
                // Interacting with the third argument true cuts the net (State 2) while the bow
                // target stays unchanged.
                Check(rig.InteractAtStation(player, false, true, RigStation.Net) && rig.State == 2 && rig.Target == tethered, "Stern cutting never releases the bow tether");
                // State 1 is restored to check that a bow release leaves a deployed net alone.
                rig.Data.Set("BA_rig_state", 1);
                player.transform.position = rig.HarpoonAnchor;
                Check(rig.InteractAtStation(player, false, true, RigStation.Harpoon) && rig.Target == ZDOID.None && rig.State == 1, "Bow release never cuts a deployed stern net");
                // Both the stern net (State 2) and the bow line (towBroken) are marked broken. The
                // same LeatherScraps stack then repairs each one only at its own station.
                rig.Data.Set("BA_rig_state", 2);
                rig.Data.Set("BA_rig_towBroken", true);
                ItemDrop.ItemData bootRepair = Item("LeatherScraps");
                bootRepair.m_stack = 4;
                player.GetInventory().RemoveAll();
                player.GetInventory().AddItem(bootRepair);
                player.transform.position = rig.NetAnchor;
                // Fetched again because the stack held in the inventory is what the rig consumes.
                bootRepair = player.GetInventory().GetAllItems().Single();
                Check(rig.UseItem(player, bootRepair, RigStation.Net) && rig.State == 0 && rig.Data.GetBool("BA_rig_towBroken", false), "Stern repair does not silently repair a bow line");
                player.transform.position = rig.HarpoonAnchor;
                bootRepair = player.GetInventory().GetAllItems().Single();
                Check(rig.UseItem(player, bootRepair, RigStation.Harpoon) && !rig.Data.GetBool("BA_rig_towBroken", false), "Bow line has its own repair interaction");
                // Each station's hover text must start with its own title and omit the other
                // station's actions.
                Check(rig.HoverText(RigStation.Harpoon).StartsWith("Bow harpoon holder") && !rig.HoverText(RigStation.Harpoon).Contains("Deploy net"), "Bow tooltip only offers harpoon actions");
                Check(rig.HoverText(RigStation.Net).StartsWith("Stern trawling winch") && !rig.HoverText(RigStation.Net).Contains("Secure your"), "Stern tooltip only offers net actions");

                // Gives the creature the White Whale species and boss flag. The harpoon must still
                // attach, and the tier-4 holder left from the upgrade loop must secure it. m_boss
                // is cleared afterwards so later code does not see a boss.
                MarineCreature whale = creature.gameObject.AddComponent<MarineCreature>();
                whale.Species = MarineSpecies.TheWhiteWhale;
                whale.Awake();
                creature.m_boss = true;
                effect.m_broken = false;
                effect.SetAttacker(player);
                Check(!effect.m_broken && creature.IsBoss(), "Moby accepts a native harpoon while retaining boss identity");
                player.transform.position = rig.HarpoonAnchor;
                Check(rig.SecureHarpoon(player), "Black-metal bow holder can secure the White Whale");
                creature.m_boss = false;

                // The using block disposes the RigVisual after its checks; it is expected to
                // create named child nodes under the ship.
                using (new RigVisual(rig))
                {
                    Transform harpoonVisual = ship.transform.Find("BA_HarpoonAnchor"), netVisual = ship.transform.Find("BA_NetAnchor");
                    Check(harpoonVisual != null && netVisual != null && harpoonVisual != netVisual, "Separate visual nodes are created for both fittings");
                    Check(harpoonVisual.GetComponent<RigControl>().Station == RigStation.Harpoon && netVisual.GetComponent<RigControl>().Station == RigStation.Net, "Each collider routes to its own station");
                    Check(Vector3.Distance(harpoonVisual.position, rig.HarpoonAnchor) < 0.01F && Vector3.Distance(netVisual.position, rig.NetAnchor) < 0.01F, "Visuals and physics anchors agree");
                    // The true argument includes inactive renderers, so every rope under the net
                    // node must generate lighting data.
                    Check(netVisual.GetComponentsInChildren<LineRenderer>(true).All(l => l.generateLightingData), "Tow ropes have normals for native lighting");
                }
                // For every material kind, the Karve prefab must supply a native material. The
                // clone must be a distinct object with the same shader and main texture and no
                // emission. Each clone is destroyed at the end of its iteration.
                foreach (RigMaterialKind kind in System.Enum.GetValues(typeof(RigMaterialKind)))
                {
                    Material configured = RigVisual.FindNativeMaterial(PrefabManager.Cache.GetPrefab<GameObject>("Karve"), kind);
                    Material clone = RigVisual.CloneNativeMaterial(PrefabManager.Cache.GetPrefab<GameObject>("Karve"), kind);
                    Check(configured != null && clone != configured && clone.shader == configured.shader, "Fitting material clones a configured native shader: " + kind);
                    if (configured.HasProperty("_MainTex")) Check(clone.GetTexture("_MainTex") == configured.GetTexture("_MainTex"), "Native texture is retained: " + kind);
                    Check(!clone.IsKeywordEnabled("_EMISSION") && (!clone.HasProperty("_EmissionColor") || clone.GetColor("_EmissionColor").maxColorComponent == 0F), "Material is not emissive: " + kind);
                    UnityEngine.Object.Destroy(clone);
                }
                // Shares the player, ZDOMan, cleanup list and Fishing skill, which is at level 20
                // at this point.
                PotChecks(player, manager, objects, fishing);
                Check(ExpeditionSmoke.Run(player, ship, manager, log), "Expedition components and persistence pass");
                log.LogInfo("PASS: " + _checks + " rig/pot component checks (crafted nets, native stamina/XP, fittings, pots and harpoon handoff).");
                return true;
            }
            catch (Exception exception)
            {
                // Logs whichever exception stopped the run, including the message of the failing
                // Check.
                log.LogError(exception);
                return false;
            }
            finally
            {
                // Removes the test creature and rig from global registries so no one looks up
                // destroyed components.
                if (creature != null) Character.GetAllCharacters().Remove(creature);
                if (rig != null) ShipFishingRig.All.Remove(rig);
                Player.m_localPlayer = oldPlayer;
                Player.m_localPlayerExists = oldExists;
                // Nulling is correct because the guard at the top proved both singletons were null
                // before the run.
                ZNet.m_instance = null;
                ZNet.m_isServer = oldServer;
                ZDOMan.s_instance = null;
                ZRoutedRpc.s_instance = oldRpc;
                // The effect is a ScriptableObject, not in the objects list, so it is destroyed
                // separately.
                if (effect != null) ScriptableObject.Destroy(effect);
                // Destroy is deferred by Unity to the end of the frame.
                foreach (GameObject obj in objects) UnityEngine.Object.Destroy(obj);
            }
        }

        /// <summary>
        /// Creates an inactive object so no Awake or Update runs on added components, and records
        /// it for cleanup.
        /// </summary>
        private static GameObject Object(string name, List<GameObject> objects)
        {
            GameObject obj = new GameObject(name);
            obj.SetActive(false);
            objects.Add(obj);
            return obj;
        }

        /// <summary>
        /// Gives the object a ZDO owned by the current session and registers it in the manager's id
        /// map so id lookups resolve. For the first call the id is (session, 1). The prefab hash is
        /// taken from the object name, and health is set to 100.
        /// </summary>
        private static ZNetView View(GameObject obj, ZDOMan manager)
        {
            ZNetView view = obj.AddComponent<ZNetView>();
            ZDOID id = new ZDOID(ZDOMan.GetSessionID(), _id++);
            view.m_zdo = ZDOPool.Create(id, Vector3.zero);
            view.m_zdo.SetOwnerInternal(ZDOMan.GetSessionID());
            manager.m_objectsByID.Add(id, view.m_zdo);
            view.m_zdo.SetPrefab(obj.name.GetStableHashCode());
            view.m_zdo.Set(ZDOVars.s_health, 100F);
            return view;
        }

        /// <summary>
        /// Clones the prefab's item data so changes to stack, quality or custom data never touch
        /// the prefab template. m_dropPrefab is set because the checks identify items by
        /// m_dropPrefab.name.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab)
        {
            GameObject prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            ItemDrop.ItemData data = prefabObject.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefabObject;
            data.m_stack = 1;
            return data;
        }

        /// <summary>
        /// Writes a one-fish cargo of the given quality into the rig's ZDO as a 6x4 encoded
        /// inventory. It sets State 1 and progress 0, so the next Haul starts from the beginning.
        /// </summary>
        private static void SetCatch(ShipFishingRig rig, int level)
        {
            Inventory cargo = new Inventory("Net", null, 6, 4);
            ItemDrop.ItemData fish = Item("Fish1");
            fish.m_quality = level;
            fish.m_pickedUp = true;
            // PlanInsert computes the placement and Apply performs it on the same cargo inventory.
            TackleStorage.PlanInsert(cargo, fish, 1).Apply(cargo);
            rig.Data.Set("BA_rig_cargo_v1", TackleStorage.Encode(cargo));
            rig.Data.Set("BA_rig_state", 1);
            rig.Data.Set("BA_rig_progress", 0F);
        }

        /// <summary>
        /// Exercises lobster pots through water validation, soaking, early recovery, hauling,
        /// all-or-nothing recovery and recreation from a saved ZDO. Inventory, stamina and skill
        /// level carry over from one step to the next.
        /// </summary>
        private static void PotChecks(Player player, ZDOMan manager, List<GameObject> objects, Skills.Skill fishing)
        {
            // Valid depth is 15 to 80 inclusive: 14.9 and 80.1 fail, 15 and 80 pass.
            Check(!LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 14.9F) && LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 15F) && LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 80F) && !LobsterFishing.ValidWater(Heightmap.Biome.Ocean, 80.1F), "Pot depth limits are enforced");
            // Any biome other than Ocean fails, and so does a NaN depth.
            Check(!LobsterFishing.ValidWater(Heightmap.Biome.BlackForest, 30F) && !LobsterFishing.ValidWater(Heightmap.Biome.Ocean, float.NaN), "Pot needs valid deep Ocean water");
            Check(TackleStorage.Accepts(Item("BA_Lobster")), "Lobsters can be stored in the tackle bag");
            GameObject potObject = Object("Test lobster pot", objects);
            View(potObject, manager);
            LobsterPot pot = potObject.AddComponent<LobsterPot>();
            pot.Awake();
            // Crafter id, crafter name and custom data are set so each recovery can be checked for
            // returning this same crafted pot.
            ItemDrop.ItemData pre = Item("BA_DeepOceanPot");
            pre.m_crafterID = 123L;
            pre.m_crafterName = "test sailor";
            pre.m_customData["maker"] = "original";
            string original = EquipmentRecord.Encode(pre);
            // Ready time is 180 seconds in the future, so the pot is still soaking.
            pot.Initialize(original, 30F, ZNet.instance.GetTime().AddSeconds(180D).Ticks);
            // Moves the player onto the pot so hauling and recovery happen in range.
            player.transform.position = potObject.transform.position;
            player.GetInventory().RemoveAll();
            Check(pot.ReadPot(out ItemDrop.ItemData readPot) && readPot.m_customData["maker"] == "original" && readPot.m_crafterName == "test sailor", "Physical pot metadata roundtrips through native storage");
            player.m_stamina = 1000F;
            float before = fishing.m_accumulator;
            pot.Haul(player, 0.25F);
            Check(pot.Data.GetFloat("BA_pot_progress", 0F) == 0F && fishing.m_accumulator == before, "Soaking cannot award catch or XP");
            Check(pot.Recover(player, false) && player.GetInventory().GetAllItems().Single().m_customData["maker"] == "original", "Early recovery returns the same crafted pot without a catch");
            // After a successful recovery the buoy no longer holds a pot, so a second attempt must
            // fail.
            Check(!pot.Recover(player, false), "Recovered buoy cannot duplicate equipment");

            // A ready time one tick in the past makes the pot ready. Count 3 and level 3 mean a
            // catch of three quality-3 lobsters.
            pot.Initialize(original, 30F, ZNet.instance.GetTime().Ticks - 1L);
            pot.Data.Set("BA_pot_count", 3);
            pot.Data.Set("BA_pot_level", 3);
            player.GetInventory().RemoveAll();
            player.m_stamina = 0F;
            pot.Haul(player, 0.25F);
            Check(pot.Data.GetFloat("BA_pot_progress", 0F) == 0F && fishing.m_accumulator == before, "Exhaustion blocks lobster hauling and XP");
            fishing.m_level = 20F;
            player.m_stamina = 1000F;
            pot.Haul(player, 0.25F);
            float lowSkillCost = 1000F - player.m_stamina;
            fishing.m_level = 100F;
            player.m_stamina = 1000F;
            pot.Haul(player, 0.25F);
            Check(1000F - player.m_stamina > 0F && 1000F - player.m_stamina < lowSkillCost, "Fishing skill lowers pot hauling stamina");
            fishing.m_level = 20F;
            before = fishing.m_accumulator;
            // A carried item whose reference must remain in the inventory after the catch is
            // added.
            player.GetInventory().AddItem(Item("Wood"));
            ItemDrop.ItemData existing = player.GetInventory().GetAllItems().Single();
            // Stamina is refilled each step so only the 100-step cap or redemption stops the loop.
            for (int step = 0; step < 100 && !pot.Data.GetBool("BA_pot_redeemed", false); step++)
            {
                player.m_stamina = 1000F;
                pot.Haul(player, 0.25F);
            }
            Check(player.GetInventory().GetAllItems().Any(i => ReferenceEquals(i, existing)), "Recovery preserves equipped/carried item references");
            Check(player.GetInventory().GetAllItems().Any(i => i.m_dropPrefab.name == "BA_Lobster" && i.m_quality == 3 && i.m_stack == 3), "Ready pot yields its saved catch and quality");
            Check(player.GetInventory().GetAllItems().Any(LobsterFishing.IsPot) && fishing.m_accumulator > before, "Successful hauling returns the pot and awards Fishing XP");
            before = fishing.m_accumulator;
            Check(!pot.Recover(player, true) && fishing.m_accumulator == before, "Repeated retrieval cannot duplicate lobsters or XP");
            // A ready pot with two lobsters and progress 1 tests recovery against a packed
            // inventory. Full: nothing changes. One free slot: still refused, because pot and
            // catch need two. Two free slots: both are recovered together.
            pot.Initialize(original, 30F, ZNet.instance.GetTime().Ticks - 1L);
            pot.Data.Set("BA_pot_count", 2);
            pot.Data.Set("BA_pot_level", 2);
            pot.Data.Set("BA_pot_progress", 1F);
            player.GetInventory().RemoveAll();
            for (int y = 0; y < player.GetInventory().GetHeight(); y++)
                for (int x = 0; x < player.GetInventory().GetWidth(); x++)
                {
                    ItemDrop.ItemData filler = Item("Wood");
                    filler.m_stack = filler.m_shared.m_maxStackSize;
                    filler.m_gridPos = new Vector2i(x, y);
                    player.GetInventory().GetAllItems().Add(filler);
                }
            Check(!pot.Recover(player, true) && !pot.Data.GetBool("BA_pot_redeemed", false) && pot.Data.GetString("BA_pot_item", "") == original && fishing.m_accumulator == before, "Full inventory preserves pot, catch and XP");
            player.GetInventory().GetAllItems().RemoveAt(0);
            Check(!pot.Recover(player, true) && !pot.Data.GetBool("BA_pot_redeemed", false), "One free slot cannot partially recover pot and catch");
            player.GetInventory().GetAllItems().RemoveAt(0);
            Check(pot.Recover(player, true), "Two free slots recover both pot and catch atomically");
            // A record that cannot be decoded must make Recover fail and stay stored unchanged.
            pot.Initialize("unsupported original record", 30F, ZNet.instance.GetTime().Ticks - 1L);
            Check(!pot.Recover(player, false) && pot.Data.GetString("BA_pot_item", "") == "unsupported original record", "Unreadable pot data is preserved, never replaced");

            // Game and ZNetScene singletons are replaced below and restored in the inner finally.
            ZNetScene oldScene = ZNetScene.s_instance;
            Game oldGame = Game.instance;
            try
            {
                Game.instance = Object("Test game context", objects).AddComponent<Game>();
                ZNetScene scene = Object("Test net scene", objects).AddComponent<ZNetScene>();
                ZNetScene.s_instance = scene;
                GameObject prefab = PrefabManager.Instance.GetPrefab("BetterAngling_LobsterPotBuoy");
                // Registers the buoy prefab under its stable name hash so CreateObject can resolve
                // the saved ZDO's prefab.
                scene.m_namedPrefabs.Add(prefab.name.GetStableHashCode(), prefab);
                // Instantiating the active prefab runs Awake, which must create and own a ZDO for
                // the buoy.
                GameObject instance = UnityEngine.Object.Instantiate(prefab, new Vector3(0F, 30F, 0F), Quaternion.identity);
                objects.Add(instance);
                LobsterPot buoy = instance.GetComponent<LobsterPot>();
                Check(instance.activeInHierarchy && buoy.Data != null && buoy.View.IsOwner(), "Registered buoy prefab activates and creates its native ZDO");
                buoy.Initialize(original, 30F, ZNet.instance.GetTime().Ticks - 1L);
                buoy.Data.Set("BA_pot_count", 2);
                buoy.Data.Set("BA_pot_level", 3);
                buoy.Data.Set("BA_pot_progress", 0.4F);
                ZDO data = buoy.Data;
                Check(data.Persistent && data.Distant && data.GetPrefab() == "BetterAngling_LobsterPotBuoy".GetStableHashCode(), "Buoy is persistent and uses its registered network prefab hash");
                // The ZDO is removed from the scene's instance map before the object is destroyed,
                // so CreateObject builds a new object for the same ZDO.
                scene.m_instances.Remove(data);
                UnityEngine.Object.DestroyImmediate(instance);
                GameObject recreated = scene.CreateObject(data);
                objects.Add(recreated);
                LobsterPot recreatedPot = recreated.GetComponent<LobsterPot>();
                // The recreated pot must hold the very same ZDO object and decode the original
                // crafted metadata.
                Check(ReferenceEquals(recreatedPot.Data, data) && recreatedPot.ReadPot(out ItemDrop.ItemData recreatedItem) && recreatedItem.m_customData["maker"] == "original", "Native ZNetScene recreates the same stored pot from a saved ZDO");
                Check(recreatedPot.Ready && recreatedPot.Data.GetInt("BA_pot_count", 0) == 2 && recreatedPot.Data.GetInt("BA_pot_level", 0) == 3 && Math.Abs(recreatedPot.Data.GetFloat("BA_pot_progress", 0F) - 0.4F) < 0.001F, "Soak, rolled catch and hauling progress survive sector recreation");
            }
            finally
            {
                Game.instance = oldGame;
                ZNetScene.s_instance = oldScene;
                // Clears the static ZNetView init fields so no leftover ZDO reference reaches
                // views created afterwards.
                ZNetView.m_initZDO = null;
                ZNetView.m_useInitZDO = false;
            }
        }
    }
}
