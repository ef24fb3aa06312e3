/*
 * Builds a manual playtest session around one player and one longship. Prepare, which requires
 * command-line opt-in flags, strips and refills the player's inventory, fits the ship, feeds the
 * player, stocks a tackle bag and the ship's chest, and writes the resulting loadout to a text
 * file. HandOff then either attaches one specialised playtest component (Moby, orca or dolphin, in
 * that priority) or starts the default whale-and-squid duel, saves, and opens the menu. From then
 * on Update maps function keys to encounters, clearing and rescue, and OnGUI draws the matching
 * key banner; both stay idle until HandOff sets _ready.
 */
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Linq;
using System.IO;
using UnityEngine;

namespace BetterAngling
{
    // Minimal local harness for human-piloted testing.
    public sealed class InteractivePlaytest : MonoBehaviour
    {
        /// <summary>
        /// Captured in Prepare; Update swaps this for the current local player while a Moby test
        /// runs, and Rescue restores this player to the ship.
        /// </summary>
        Player _player;
        Ship _ship;
        string _root;
        ManualLogSource _log;
        bool _ready;
        int _stars;
        /// <summary>
        /// The ship's position at Prepare time; Rescue spawns a replacement longship here if the
        /// original is gone.
        /// </summary>
        Vector3 _site;
        DolphinPlaytest _dolphins;
        OrcaPlaytest _orcas;
        MobyPlaytest _moby;

        internal static bool Requested => Environment.GetCommandLineArgs().Contains("-betterangling-playtest");

        internal void Prepare(Player player, Ship ship, string root, ManualLogSource log)
        {
            // Because && binds tighter than ||, this throws whenever WorldAudit is not requested,
            // and also when neither the playtest flag nor the follow-up-audit flag is on the
            // command line.
            if (!Requested && !Environment.GetCommandLineArgs().Contains("-betterangling-followup-audit") || !WorldAudit.Requested) throw new InvalidOperationException("Playtest opt-in missing.");
            _player = player; _ship = ship; _root = root; _log = log; _site = ship.transform.position;

            player.SetInventorySize(9);
            player.m_maxCarryWeight = 2500f;
            player.GetInventory().RemoveAll();

            // Temporary test rig: install the real first-tier goods and complete the normal fitting interaction.
            Give("BA_HarpoonHolderKit"); Give("BA_TrawlNetKit");
            ShipFishingRig rig = ship.GetComponent<ShipFishingRig>();
            // Both Install calls must return true, otherwise preparation stops with an exception.
            if (!rig.Install(player) || !rig.Install(player)) throw new Exception("Could not fit the test longship.");
            if (!ship.GetComponent<BoatFishHold>().Install(player, Give("BA_FishHoldKit"))) throw new Exception("Could not install test fish hold.");

            // Keep the starter player deliberately simple and consistent across repeated tests.
            Give("BA_WhaleHarpoon"); Give("BA_BoardingPike"); Give("FishingRod"); Give("BA_BoatHook");
            Give("Hammer");
            Give("BA_CatchJournal");
            Give("BA_DeepOceanPot");
            ItemDrop.ItemData bag = Give("BA_TackleBag");
            // The custom-data entries mark the bag as active and select the ocean bait for it.
            bag.m_customData["BetterAngling.TackleBag.Active"] = "1";
            bag.m_customData["BetterAngling.TackleBag.Bait"] = "FishingBaitOcean";
            // Each bait recipe output goes into the bag as 50, every distinct fish as 2, plus 5
            // each of the three meats; Pack throws if the bag runs out of room.
            foreach (BaitDefinition bait in RecipeCatalog.All)
            {
                Pack(bag, bait.Output, 50);
            }
            foreach (string fish in FoodCatalog.All.Select(f => f.Fish).Distinct())
            {
                Pack(bag, fish, 2);
            }
            Pack(bag, "BA_SquidMeat", 5); Pack(bag, "BA_WhaleMeat", 5); Pack(bag, "BA_Lobster", 5);

            // The basic tackle bag was already given above, so only the other bag variants are
            // added here.
            foreach (TackleBagDefinition artifact in TackleBagCatalog.All.Where(t => t.Prefab != "BA_TackleBag"))
            {
                Give(artifact.Prefab);
            }
            // Nets up to tier 4 and holds below station 5 go to the player; higher tiers are
            // placed in the ship's container further down.
            foreach (NetDefinition net in NetCatalog.All.Where(n => n.Tier <= 4))
            {
                Give(net.Prefab);
            }
            Give("BA_HarpoonHolderKit");
            foreach (FishHoldDefinition hold in FishHoldCatalog.All.Where(h => h.Station < 5))
            {
                Give(hold.Prefab);
            }
            Give("BA_DeepOceanPot", 2);
            foreach (FoodDefinition food in FoodCatalog.All)
            {
                Give(food.Prefab, 5);
            }
            foreach (string dish in new[] { "BA_LobsterBroth", "BA_SailorsCalamari", "BA_WhaleStew" }) { Give(dish, 10); }
            Give("BA_SquidInk", 4); Give("BA_WhaleTooth", 4);

            Give("BA_WhiteWhaleScrimshaw"); Give("BA_WhiteWhaleCall");
            Give("BA_MobyTrophy");
            foreach (HideBuoyDefinition hide in BuoyCatalog.All) Give(hide.Prefab);
            Give("BA_WhaleHide", 10); Give("BA_WhaleBlubber", 20); Give("BA_SquidBeak", 3);
            Give("BA_BlubberLamp");
            Give("BA_SearedWhaleSteak", 10); Give("BA_StuffedSquid", 10); Give("BA_AbyssalBoardingPike"); Give("KnifeChitin");
            // Give returns the inventory item, so each iron armour piece is equipped straight from
            // the stack it created.
            foreach (string gear in new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron" }) player.EquipItem(Give(gear), false);
            player.m_debugFly = false; player.SetGodMode(true); player.ClearFood();

            foreach (string meal in new[] { "BA_SailorsCalamari", "BA_WhaleStew", "BA_LobsterBroth" })
            {
                // Food is cleared first, so these three meals become the player's only active
                // foods.
                player.EatFood(EquipmentRecord.Create(meal));
            }
            player.UpdateFood(0f, true);
            // Stamina is filled after the meals are eaten and food is updated, so it reaches the
            // food-raised maximum rather than the base value.
            player.m_stamina = player.GetMaxStamina();
            Skills.Skill fishing = player.GetSkills().GetSkill(Skills.SkillType.Fishing);
            fishing.m_level = 25f; fishing.m_accumulator = 0f;
            player.GetInventory().Changed(); player.SetLookDir(ship.transform.right, 0f);

            // The first Container found under the ship serves as its chest; fittings that are too
            // large for the player are stored there.
            Container mealBoat = ship.GetComponentInChildren<Container>();
            foreach (string fitting in NetCatalog.All.Where(n => n.Tier > 4).Select(n => n.Prefab)
                .Concat(FishHoldCatalog.All.Where(h => h.Station >= 5).Select(h => h.Prefab)))
            {
                ItemDrop.ItemData item = EquipmentRecord.Create(fitting);
                if (mealBoat == null || !mealBoat.GetInventory().AddItem(item))
                {
                    throw new Exception("No room for test fitting: " + fitting);
                }
            }
            foreach (FoodDefinition meal in LobsterFoodCatalog.All.Where(f => f.Prefab != "BA_LobsterBroth"))
            {
                if (mealBoat == null) throw new Exception("Test boat has no meal storage.");
                // Each lobster meal except the broth, which the player already carries, goes into
                // the chest as a stack of 5; a null plan means there is no room and aborts.
                ItemDrop.ItemData item = EquipmentRecord.Create(meal.Prefab); item.m_stack = 5;
                TackleStorage.InsertPlan insertion = TackleStorage.PlanInsert(mealBoat.GetInventory(), item, 5);
                if (insertion == null) throw new Exception("No room for test meal: " + meal.Prefab);
                insertion.Apply(mealBoat.GetInventory());
            }
            mealBoat.GetInventory().Changed(); mealBoat.Save();

            // Writes three sections: the player's items, the packed bag contents, and the ship
            // chest contents, each as "prefab xcount".
            File.WriteAllLines(Path.Combine(root, "playtest-inventory.txt"),
                player.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)
                .Concat(new[] { "", "Packed tackle bag:" })
                .Concat(TackleStorage.Read(bag).Inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack))
                .Concat(new[] { "", "Boat meal chest:" })
                .Concat(mealBoat.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
            _log.LogInfo("[PLAYTEST SUPPLIES] slots=" + player.GetInventory().NrOfItems()
                + "/72; bag=" + TackleStorage.Read(bag).Inventory.NrOfItems() + "/24; stamina=" + player.GetMaxStamina() + "; fishing=25; fitted longship ready.");
        }
        /// <summary>
        /// Must run after Prepare, because it relies on _player, _ship, _root and _log. Setting
        /// _ready first enables Update and OnGUI.
        /// </summary>
        internal void HandOff()
        {
            _ready = true;
            if (MobyPlaytest.Requested)
            {
                _moby = gameObject.AddComponent<MobyPlaytest>(); _moby.Prepare(_player, _ship, _root, _log);
            }
            else if (OrcaPlaytest.Requested)
            {
                _orcas = gameObject.AddComponent<OrcaPlaytest>(); _orcas.Prepare(_player, _ship, _root, _log);
            }
            else if (DolphinPlaytest.Requested)
            {
                _dolphins = gameObject.AddComponent<DolphinPlaytest>(); _dolphins.Prepare(_player, _ship, _root, _log);
            }
            else StartEncounter(0); // Start in the starboard duel, not at the menu.
            // Saves the player profile and the world right after the loadout and the encounter or
            // sub-test are set up.
            Game.instance.SavePlayerProfile(true, false); ZNet.instance.Save(true, false, false);
            // The text written here matches the on-screen banner for the Moby, orca and dolphin
            // modes; only the default ocean mode uses a different wording.
            File.WriteAllText(Path.Combine(_root, "playtest-ready.txt"), (_moby != null
                ? "MOBY TEST   F11 Ishmael | F6 summon | F7 phase | F8 retreat | F9 safety | F10 boat / rescue"
                : _orcas != null
                ? "ORCA TEST   F6 ice hunt | Shift+F6 clear | F7 boat fight | Shift+F7 water hunt | F8 breach | F10 rescue"
                : _dolphins != null
                ? "DOLPHIN PLAYTEST   F6 reset pod + fish | F7 fish-slap demo | F8 breach demo | F10 back aboard / repair"
                : "OceanPlaytest ready. F6 duel; Shift+F6 clear; F7 squid; Shift+F7 whale; F10 rescue/repair.")
                + "\nPlayer safety: " + _player.InGodMode() + "\n" + _ship.transform.position);
            // Showing the game menu pauses play until the tester closes it.
            Menu.instance.Show();
            _log.LogInfo("[PLAYTEST READY] Paused for player handoff. No automatic quit, follow lock, or combat audit.");
        }

        /// <summary>
        /// Creates the stack, asks TackleStorage for a placement plan, and throws if none exists.
        /// It returns the last inventory item with that prefab name, which may not be the exact
        /// object created, for example when BA_DeepOceanPot is given a second time.
        /// </summary>
        ItemDrop.ItemData Give(string prefab, int count = 1)
        {
            ItemDrop.ItemData item = EquipmentRecord.Create(prefab);
            item.m_stack = count;
            Inventory inventory = _player.GetInventory();
            TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(inventory, item, count);
            if (plan == null) throw new Exception("Playtest inventory cannot fit " + prefab);
            plan.Apply(inventory);
            inventory.Changed();
            return inventory.GetAllItems().Last(i => i.m_dropPrefab.name == prefab);
        }
        static void Pack(ItemDrop.ItemData bag, string prefab, int count)
        {
            if (!TackleStorage.TryAdd(bag, EquipmentRecord.Create(prefab), count))
                throw new Exception("Playtest bag cannot fit " + prefab);
        }

        /// <summary>
        /// Removes only creatures that Spawn flagged as fixtures and that this client owns, so wild
        /// creatures are left alone.
        /// </summary>
        void ClearEncounter()
        {
            foreach (MarineCreature active in UnityEngine.Object.FindObjectsByType<MarineCreature>(FindObjectsSortMode.None))
            {
                if (active != null && active.Data != null && active.Data.GetBool("BA_interactive_fixture")
                    && active.View.IsOwner()) active.View.Destroy();
            }
        }

        /// <summary>
        /// Spawns the kind's prefab facing along forward, sets its level, and sets the fixture flag
        /// that ClearEncounter looks for.
        /// </summary>
        MarineCreature Spawn(MarineKind kind, Vector3 position, Vector3 forward, int level)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(MarineEncounters.Prefab(kind));
            MarineCreature creature = UnityEngine.Object.Instantiate(prefab, position, Quaternion.LookRotation(forward)).GetComponent<MarineCreature>();
            MarineEncounters.InitializeSquidLevel(creature.Character, level);
            creature.Data.Set("BA_interactive_fixture", true);
            return creature;
        }

        /// <summary>
        /// Scenario 0 is the whale-versus-squid duel, 1 is a lone squid, and any other value is a
        /// whale ramming the ship.
        /// </summary>
        void StartEncounter(int scenario)
        {
            // A missing ship is replaced by Rescue first, since every spawn position below is
            // measured from the ship.
            if (_ship == null) Rescue();
            ClearEncounter();
            Vector3 side = _ship.transform.right, forward = _ship.transform.forward;
            // The duel is centred 27 units to starboard and 1 unit below the ship's origin.
            Vector3 duelCenter = _ship.transform.position + side * 27f - Vector3.up;
            if (scenario == 0)
            {
                // The whale and squid start 32 units apart, facing each other. The whale's level
                // is at least 2: with _stars 0 or 1 it is 2, with _stars 2 it is 3. The squid's
                // level is _stars + 1.
                MarineCreature whale = Spawn(MarineKind.Whale, duelCenter - forward * 16f, forward, Math.Max(2, _stars + 1));
                MarineCreature challenger = Spawn(MarineKind.Squid, duelCenter + forward * 16f, -forward, _stars + 1);
                whale.CommitWhaleTarget(challenger.gameObject);
                Say("Whale vs squid off the starboard side. F6 restarts the fight.");
            }
            else if (scenario == 1) { Spawn(MarineKind.Squid, duelCenter, -side, _stars + 1); Say("Squid approach: watch the opposite rail after it dives."); }
            else { Spawn(MarineKind.Whale, _ship.transform.position - forward * 40f - Vector3.up, forward, _stars + 1).CommitWhaleTarget(_ship.gameObject); Say("Whale cycle: ram, tail, ram, tail, breach. Two-star direct breach sinks the longship!"); }
            _log.LogInfo("[PLAYTEST ENCOUNTER] scenario=" + scenario + "; selectedStars=" + _stars);
        }

        /// <summary>
        /// Spawns a replacement longship if needed, repairs the hull, detaches the player, and
        /// places them 1.2 units above the ship's origin with the ship's velocity, so they don't
        /// slide off. It also refills stamina and the durability of every carried item.
        /// </summary>
        void Rescue()
        {
            if (_ship == null) { _ship = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab("VikingShip"), _site + Vector3.up, Quaternion.identity).GetComponent<Ship>(); Say("Replacement longship spawned. Use your spare fitting kits to equip it."); }
            _ship.GetComponent<WearNTear>().Repair();
            _player.AttachStop(); _player.m_debugFly = false;
            _player.transform.position = _ship.transform.TransformPoint(new Vector3(0f, 1.2f, 0f));
            _player.m_body.position = _player.transform.position; _player.m_body.linearVelocity = _ship.m_body.linearVelocity;
            _player.m_stamina = _player.GetMaxStamina();
            foreach (ItemDrop.ItemData item in _player.GetInventory().GetAllItems()) item.m_durability = item.GetMaxDurability();
            Say("Back aboard. Hull, equipment durability and stamina restored.");
        }
        void Say(string message) { _player.Message(MessageHud.MessageType.Center, message); }

        void Update()
        {
            // During a Moby test the local player object may change, so it is re-read each frame
            // to keep the following guard from failing.
            if (_moby != null && Player.m_localPlayer != null) _player = Player.m_localPlayer;
            // Controls run only after handoff, for the prepared local player, and only on the
            // server.
            if (!_ready || _player == null || Player.m_localPlayer != _player || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Keys are ignored while the menu, console, text input or chat has focus, so typing
            // doesn't trigger tests.
            if (Menu.IsVisible() || Console.IsVisible() || TextInput.IsVisible() || Chat.instance?.HasFocus() == true) return;
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            try
            {
                // The Moby test handles all of its own keys, including rescue. The orca and
                // dolphin tests keep F10 rescue here and receive the ship and key states.
                if (_moby != null) { _moby.Controls(); return; }
                if (_orcas != null) { if (Input.GetKeyDown(KeyCode.F10)) Rescue(); _orcas.Controls(_ship, shift); return; }
                if (_dolphins != null)
                {
                    if (Input.GetKeyDown(KeyCode.F10)) Rescue();
                    _dolphins.Controls(Input.GetKeyDown(KeyCode.F6), Input.GetKeyDown(KeyCode.F7), Input.GetKeyDown(KeyCode.F8), _ship);
                    return;
                }
                if (Input.GetKeyDown(KeyCode.F6))
                {
                    if (shift) { ClearEncounter(); Say("Encounter cleared. Fishing tests are ready."); } else StartEncounter(0);
                }
                if (Input.GetKeyDown(KeyCode.F7)) StartEncounter(shift ? 2 : 1);
                if (Input.GetKeyDown(KeyCode.F10)) Rescue();
                // F4 cycles the star setting 0 → 1 → 2 → 0; the new value only takes effect on the
                // next encounter spawned.
                if (Input.GetKeyDown(KeyCode.F4)) { _stars = (_stars + 1) % 3; Say("Next encounter: " + _stars + " stars (duel whale is at least one star)."); }
            }
            catch (Exception ex) { _log.LogError("[PLAYTEST CONTROL] " + ex); Say("Test control failed; see the playtest log."); }
        }
        void OnGUI()
        {
            if (!_ready || Player.m_localPlayer != _player) return;
            // Draws a 940-pixel-wide bar centred at the top of the screen, listing the keys for
            // whichever test mode is active.
            GUI.Box(new Rect((Screen.width - 940) / 2f, 6f, 940f, 29f), _moby != null
                ? "MOBY TEST   F11 Ishmael | F6 summon | F7 phase | F8 retreat | F9 safety | F10 boat / rescue"
                : _orcas != null
                ? "ORCA TEST   F6 ice hunt | Shift+F6 clear | F7 boat fight | Shift+F7 water hunt | F8 breach | F10 rescue"
                : _dolphins != null
                ? "DOLPHIN PLAYTEST   F6 reset pod + fish | F7 fish-slap demo | F8 breach demo | F10 back aboard / repair"
                : "OCEAN PLAYTEST   F6 duel | Shift+F6 clear | F7 squid | Shift+F7 whale | F4 stars | F10 rescue/repair");
        }
    }
}
