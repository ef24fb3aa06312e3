/*
 * Registers the marine content and runs the ocean encounter loop. When vanilla prefabs become
 * available, Register builds the items, foods and recipes, the creature prefabs cloned from the
 * Serpent, and a hidden persistent ledger prefab whose ZDO holds world-wide cooldowns and accepted
 * call ids. Update runs every frame on every peer: it binds the RPCs, retries any pending White
 * Whale call, and on the server starts a wildlife check near a random ship every 90 seconds. A
 * call moves the item from the inventory into the player's custom data and resends a request id to
 * the server until a reply either clears it or refunds the item. Warnings and kill credits are
 * broadcast to every peer and filtered locally by distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal sealed partial class MarineEncounters : IDisposable
    {
        /// <summary>
        /// These prefab names also serve as network keys: their stable hash codes identify the
        /// creatures' ZDOs in the population counts.
        /// </summary>
        internal const string Squid = "BetterAngling_GiantSquid";
        internal const string Whale = "BetterAngling_GiantWhale";
        internal const string Moby = "BetterAngling_MobyDick";
        internal const string Ink = "BA_SquidInk";
        internal const string Tooth = "BA_WhaleTooth";
        internal const string Clue = "BA_WhiteWhaleScrimshaw";
        internal const string Call = "BA_WhiteWhaleCall";
        internal const string Trophy = "BA_MobyTrophy";
        internal const string Blubber = "BA_WhaleBlubber";
        internal const string Beak = "BA_SquidBeak";
        /// <summary>
        /// Names the hidden prefab whose single ZDO stores world-wide state: BA_nextWildDuel,
        /// BA_nextWhaleCall and BA_calls_accepted.
        /// </summary>
        private const string Ledger = "BetterAngling_OceanLedger";
        /// <summary>
        /// The RPC names are registered in BindRpc and removed by their stable hash in Dispose.
        /// </summary>
        private const string RequestRpc = "BetterAngling_CallWhale";
        private const string ResponseRpc = "BetterAngling_CallReply";
        private const string WarnRpc = "BetterAngling_SeaWarning";
        private const string KillRpc = "BetterAngling_SeaKill";
        /// <summary>
        /// Keys in the local player's m_customData. PendingKey holds the encoded call item while it
        /// is out of the inventory, PendingId holds the request id sent to the server, and
        /// RefundKey marks a rejected call whose item still has to be returned.
        /// </summary>
        private const string PendingKey = "BetterAngling.PendingWhaleCall";
        private const string PendingId = "BetterAngling.PendingWhaleCallId";
        private const string RefundKey = "BetterAngling.WhaleCallRefund";
        /// <summary>
        /// Set by the constructor and cleared by Dispose, but only while it still points to this
        /// object.
        /// </summary>
        internal static MarineEncounters Instance;
        internal readonly ConfigEntry<bool> WildlifeEnabled;
        private readonly ManualLogSource _log;
        private readonly Harmony _harmony;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<Recipe> _recipes = new List<Recipe>();
        private ZRoutedRpc _rpc;
        /// <summary>
        /// The Time.time after which the next server wildlife check may run.
        /// </summary>
        private float _nextSpawn;
        /// <summary>
        /// The Time.time after which RetryPending may resend a request or retry a refund; zero
        /// forces an immediate attempt.
        /// </summary>
        private float _nextRetry;

        /// <summary>
        /// Binds the wildlife toggle and the squid, whale and audio settings, defers content
        /// registration until vanilla prefabs exist, and applies the Harmony patch classes one by
        /// one.
        /// </summary>
        internal MarineEncounters(ConfigFile config, ManualLogSource log)
        {
            Instance = this;
            _log = log;
            WildlifeEnabled = config.Bind("Ocean wildlife", "Enabled", true,
                new ConfigDescription("Allow server-managed squid, giant whales and rare dolphins in deep Ocean water. Moby requires the rare call ritual.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            ConfigureSquid(config);
            ConfigureWhales(config);
            SquidAudio.Configure(config);
            WhaleAudio.Configure(config);
            // Registration waits for this event because item templates, the Serpent clone source
            // and the crafting stations are all looked up by prefab name.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            _harmony = new Harmony("lorlatia.valheim.betterangling.marine");
            _harmony.CreateClassProcessor(typeof(WhiteWhaleMotionPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(WhiteWhaleStaggerPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(MobyBoardingBalancePatch)).Patch();
            _harmony.CreateClassProcessor(typeof(WhiteWhaleDeathPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(WhiteWhaleWeaknessPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(WhiteWhalePhaseGatePatch)).Patch();
            _harmony.CreateClassProcessor(typeof(MobySimulationPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(MobyActiveAreaPatch)).Patch();
            _harmony.CreateClassProcessor(typeof(MobySurfaceSpawnPatch)).Patch();
            foreach (Type patch in new[] { typeof(MarineAIPatch), typeof(MarineTurningPatch), typeof(MarineNativeTurnPatch),
                typeof(SwimmingKnifeEquipPatch), typeof(SwimmingKnifeKeepPatch), typeof(SwimmingKnifeAttackPatch),
                typeof(BoardingPikeAimPatch), typeof(BoardingPikeSweep), typeof(BoardingPikeRailPatch), typeof(BoardingPikeDeckPatch),
                typeof(BoatLampUsePatch), typeof(HideBuoyUsePatch), typeof(BuoyInventorySelectPatch), typeof(BuoySelectionBadgePatch), typeof(WhaleBreachMotionPatch),
                typeof(MobyDamagePatch), typeof(WhaleCallPatch), typeof(MobyProgressPatch), typeof(SquidDeathPatch), typeof(WhaleDeathPatch) })
            _harmony.CreateClassProcessor(patch).Patch();
        }

        /// <summary>
        /// Any value other than Whale or Squid maps to Moby.
        /// </summary>
        internal static string Prefab(MarineKind kind)
        {
            switch (kind)
            {
                case MarineKind.Whale: return Whale;
                case MarineKind.Squid: return Squid;
                default: return Moby;
            }
        }

        internal static string Name(MarineKind kind)
        {
            switch (kind)
            {
                case MarineKind.Whale: return "Giant sperm whale";
                case MarineKind.Squid: return "Colossal squid";
                default: return "Moby Dick, the White Whale";
            }
        }

        /// <summary>
        /// Builds all content once. Food and Recipe find items in _items with Single, so each must
        /// run after its item is created. Each recipe's ingredients must already resolve through
        /// PrefabManager, or parsing throws.
        /// </summary>
        private void Register()
        {
            // If the event fires again, this returns instead of registering duplicates.
            if (_items.Count != 0) return;
            Item(Ink, "Abyssal squid ink", "Ink from a deep-water squid. An ingredient in the White Whale call.", "Coal", ItemDrop.ItemData.ItemType.Material, 20, 1f);
            Item(Tooth, "Giant whale tooth", "A great sperm whale's tooth, useful for the White Whale call.", "WolfFang", ItemDrop.ItemData.ItemType.Material, 20, 2f);
            Item(Blubber, "Whale blubber", "Rich whale fat used to fuel a whaler's lamp.", "Resin", ItemDrop.ItemData.ItemType.Material, 50, 1f);
            Item(Beak, "Colossal squid beak", "A rare, curved abyssal beak. Its hard edge makes a formidable boarding pike.", "Chitin", ItemDrop.ItemData.ItemType.Material, 20, 2f);
            Item(Clue, "White Whale scrimshaw", "An exceedingly rare carving found with a giant whale. It describes a pale leviathan in Ocean water at least 40m deep. Craft a White Whale call at a level-3 forge. Prepare a strong ship and crew; he will answer deliberately.", "Chitin", ItemDrop.ItemData.ItemType.Material, 1, 1f);
            Item(Call, "Call of the White Whale", "Use aboard a boat in Ocean water at least 40m deep. A maelstrom carries you, your ship and its cargo into the Drowned Court. One call opens one hunt. Single-player prototype; retreat through the golden current.", "DragonTear", ItemDrop.ItemData.ItemType.Material, 1, 1f);
            Item(Trophy, "Moby Dick's Tooth", "A weathered ivory tooth from the White Whale. A testament to a battle survived, but never won.\n\nThe sea remembers.", "TrophySerpent", ItemDrop.ItemData.ItemType.Trophy, 1, 4f);
            Item("BA_SquidMeat", "Giant squid meat", "Clean squid meat for sailor's calamari at a level-3 cauldron.", "FishRaw", ItemDrop.ItemData.ItemType.Fish, 20, 1f);
            Item("BA_WhaleMeat", "Giant whale meat", "Rich whale meat for expedition stew at a level-3 cauldron.", "SerpentMeat", ItemDrop.ItemData.ItemType.Fish, 20, 2f);
            Item("BA_SailorsCalamari", "Sailor's calamari", "A sustaining meal for hauling and long watches at sea.", "CarrotSoup", ItemDrop.ItemData.ItemType.Consumable, 20, 1f);
            Item("BA_WhaleStew", "Whaler's expedition stew", "A hearty stew made from a giant catch.", "SerpentStew", ItemDrop.ItemData.ItemType.Consumable, 20, 1f);
            // Example: calamari gives 25 health and 75 stamina for 1800 s.
            Food("BA_SailorsCalamari", 25f, 75f);
            Food("BA_WhaleStew", 80f, 27f);
            // Cost strings are comma-separated Name:amount pairs. The call needs one scrimshaw,
            // four teeth, four ink and ten silver at a level-3 forge.
            Recipe(Call, "forge", 3, $"{Clue}:1,{Tooth}:4,{Ink}:4,Silver:10");
            Recipe("BA_SailorsCalamari", "piece_cauldron", 3, $"{"BA_SquidMeat"}:2,Onion:1,Thistle:1");
            Recipe("BA_WhaleStew", "piece_cauldron", 3, $"{"BA_WhaleMeat"}:2,Onion:2,Thistle:1");
            RegisterCrafting();
            RegisterBuoys();
            // Creates one creature prefab per MarineKind value; Prefab and Name supply each
            // value's prefab name and display name.
            foreach (MarineKind kind in Enum.GetValues(typeof(MarineKind))) Creature(kind);
            // The ledger is invisible and has no active collider. Its ZNetView is persistent and
            // distant, so its ZDO is saved with the world for LedgerData to find.
            var ledger = PrefabManager.Instance.CreateEmptyPrefab(Ledger, true);
            ledger.GetComponent<Renderer>().enabled = false;
            ledger.GetComponent<Collider>().enabled = false;
            ledger.GetComponent<ZNetView>().m_persistent = true;
            ledger.GetComponent<ZNetView>().m_distant = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(ledger, false));
            _log.LogInfo("Registered original squid/whale models, dedicated Moby encounter and marine rewards.");
        }

        /// <summary>
        /// Whale hide is created first. Then each catalog entry gets a hide buoy item and a
        /// workbench recipe costing two of its material, four leather scraps and two resin at its
        /// station level.
        /// </summary>
        private void RegisterBuoys()
        {
            Item("BA_WhaleHide", "Whale hide", "Thick waterproof skin for a buoy that never wears out.", "SealHide", ItemDrop.ItemData.ItemType.Material, 50, 2f);
            foreach (HideBuoyDefinition buoy in BuoyCatalog.All)
            {
                // A Days value of zero gives the indefinite-life text.
                Item(buoy.Prefab, buoy.Id + " hide buoy", "A stitched hide float. " + (buoy.Days == 0 ? "Indefinite life." : buoy.Days.ToString() + " in-game days of deployed life.") + " Right-click to select this buoy and lower a carried lobster pot. A missing pot shows a warning and consumes nothing. Using a pot directly chooses your selected buoy, or the first usable buoy from the top-left if none is selected. Shift + right-click aboard a boat places this buoy as a sea marker. Expired floats sink and can be salvaged.", "DeerHide", ItemDrop.ItemData.ItemType.Material, 1, 2f);
                Recipe(buoy.Prefab, "piece_workbench", buoy.Station, buoy.Material + ":2,LeatherScraps:4,Resin:2");
            }
        }

        /// <summary>
        /// Creates the crafted gear and the cauldron dishes. The three non-weapon items get
        /// MarineCrafting art after creation, while Weapon applies it to the weapons itself.
        /// </summary>
        private void RegisterCrafting()
        {
            Weapon("BA_WhaleHarpoon", "Whale-tooth harpoon", "A reinforced abyssal harpoon with an ivory point. Break a squid's crushing grip with 5/9/15 damaging hits at 0/1/2 stars using this or a boarding pike.", "SpearChitin", 30f);
            Weapon("BA_BoardingPike", "Squid-beak boarding pike", "A two-handed upward thrust for defending a deck. Break a squid's crushing grip with 5/9/15 damaging hits at 0/1/2 stars. Its attacks spare the boat you stand on.", "AtgeirBlackmetal", 85f);
            Weapon("BA_AbyssalBoardingPike", "Abyssal boarding pike", "A chitin-tipped upward thrust for early ocean expeditions. Less powerful than the colossal beak pike. Break a squid's crushing grip with 5/9/15 damaging hits at 0/1/2 stars; its thrust spares your own boat.", "AtgeirBronze", 55f);
            Item("BA_BlubberLamp", "Whaler's deck lamp", "Use aboard a boat to install. Add whale blubber at the lamp; one piece burns for 20 minutes. Alternate Use packs it when empty.", "Bronze", ItemDrop.ItemData.ItemType.Material, 1, 3f);
            Item("BA_SearedWhaleSteak", "Seared whale steak", "A rich sea hunter's feast with onions.", "SerpentStew", ItemDrop.ItemData.ItemType.Consumable, 20, 1f);
            Item("BA_StuffedSquid", "Barley-stuffed squid", "A sustaining meal for hauling nets and defending the deck.", "CarrotSoup", ItemDrop.ItemData.ItemType.Consumable, 20, 1f);
            foreach (string prefab in new[] { "BA_BlubberLamp", "BA_SearedWhaleSteak", "BA_StuffedSquid" })
                MarineCrafting.Art(PrefabManager.Instance.GetPrefab(prefab));
            Food("BA_SearedWhaleSteak", 90f, 30f);
            Food("BA_StuffedSquid", 30f, 90f);
            Recipe("BA_WhaleHarpoon", "forge", 2, "BA_WhaleTooth:3,Chitin:20,FineWood:12,LeatherScraps:6");
            Recipe("BA_BoardingPike", "forge", 3, "BA_SquidBeak:1,BA_WhaleTooth:2,Silver:12,ElderBark:10");
            Recipe("BA_AbyssalBoardingPike", "piece_workbench", 2, "Chitin:30,FineWood:12,LeatherScraps:6");
            Recipe("BA_BlubberLamp", "forge", 2, "Bronze:4,FineWood:6,BA_WhaleTooth:1,BA_WhaleBlubber:2");
            Recipe("BA_SearedWhaleSteak", "piece_cauldron", 4, "BA_WhaleMeat:2,Onion:2,Cloudberry:2");
            Recipe("BA_StuffedSquid", "piece_cauldron", 4, "BA_SquidMeat:2,BarleyFlour:4,Thistle:2");
        }

        /// <summary>
        /// Derives a weapon from a vanilla template: one quality level, 250 durability, weight 4
        /// and pure pierce damage with no per-level gain. Pikes are reshaped into a single short
        /// upward thrust used by both attack buttons. The harpoon's thrown attack gets its own
        /// projectile prefab that shows the item art.
        /// </summary>
        private void Weapon(string id, string name, string description, string template, float pierce)
        {
            var custom = new CustomItem(id, template);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_name = name; shared.m_description = description; shared.m_maxQuality = 1;
            shared.m_maxDurability = 250f; shared.m_weight = 4f;
            shared.m_damages = new HitData.DamageTypes { m_pierce = pierce };
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_attack = shared.m_attack.Clone();
            shared.m_secondaryAttack = shared.m_secondaryAttack.Clone();
            if (MarineCrafting.IsPike(id))
            {
                var attack = shared.m_attack;
                if (attack.m_attackChainLevels > 1) attack.m_attackAnimation += "0";
                attack.m_attackChainLevels = 1; attack.m_attackRange = 3.8f; attack.m_attackHeight = 1.25f;
                attack.m_attackAngle = 12f; attack.m_attackRayWidth = 0.3f; attack.m_maxYAngle = 70f;
                // The abyssal pike costs 14 stamina per thrust and the beak pike 18.
                attack.m_attackStamina = id == "BA_AbyssalBoardingPike" ? 14 : 18;
                // The secondary attack copies the tuned primary, so both buttons perform the same
                // thrust.
                shared.m_secondaryAttack = attack.Clone();
            }
            MarineCrafting.Art(custom.ItemPrefab);
            if (id == "BA_WhaleHarpoon")
            {
                // Prefers the secondary attack if it throws a projectile. If neither attack has
                // one, the harpoon keeps the template's behaviour.
                var thrown = shared.m_secondaryAttack.m_attackProjectile != null ? shared.m_secondaryAttack : shared.m_attack;
                if (thrown.m_attackProjectile != null)
                {
                    var projectile = PrefabManager.Instance.CreateClonedPrefab("BetterAngling_WhaleHarpoonProjectile", thrown.m_attackProjectile.name);
                    // Hides the cloned projectile's own visuals and replaces them with a copy of
                    // the first BA_ItemArt child found on the item, centred on the projectile.
                    foreach (var renderer in projectile.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
                    foreach (var lod in projectile.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
                    foreach (var child in custom.ItemPrefab.GetComponentsInChildren<Transform>(true))
                    {
                        if (child.name != "BA_ItemArt") continue;
                        var art = UnityEngine.Object.Instantiate(child.gameObject, projectile.transform);
                        art.transform.localPosition = Vector3.zero;
                        art.transform.localRotation = Quaternion.identity;
                        break;
                    }
                    PrefabManager.Instance.AddPrefab(new CustomPrefab(projectile, false));
                    thrown.m_attackProjectile = projectile;
                }
            }
            // A registration failure throws and aborts Register.
            if (!ItemManager.Instance.AddItem(custom)) throw new Exception("Could not register " + id);
            _items.Add(custom);
        }

        /// <summary>
        /// Creates a non-weapon item from a template with a fixed name, type, stack size and
        /// weight. It clears the value and ammo type, turns off durability and drops the template's
        /// status effects. Art is applied from every catalog that lists the prefab.
        /// </summary>
        private void Item(string prefab, string name, string description, string template, ItemDrop.ItemData.ItemType type, int stack, float weight)
        {
            var custom = new CustomItem(prefab, template);
            var shared = custom.ItemDrop.m_itemData.m_shared;
            shared.m_name = name; shared.m_description = description; shared.m_itemType = type;
            shared.m_maxStackSize = stack; shared.m_weight = weight; shared.m_maxQuality = 1;
            shared.m_value = 0; shared.m_ammoType = ""; shared.m_useDurability = false; shared.m_consumeStatusEffect = null; shared.m_equipStatusEffect = null;
            // Adds a Floating component to items that have a Rigidbody, so a drop at sea floats
            // instead of sinking.
            if (custom.ItemPrefab.GetComponent<Rigidbody>() != null && custom.ItemPrefab.GetComponent<Floating>() == null)
                custom.ItemPrefab.AddComponent<Floating>();
            if (MarineItemArt.HasArt(prefab)) MarineItemArt.Apply(custom.ItemPrefab);
            if (UtilityItemArt.HasArt(prefab)) UtilityItemArt.Apply(custom.ItemPrefab);
            if (FoodItemArt.HasArt(prefab)) FoodItemArt.Apply(custom.ItemPrefab);
            if (!ItemManager.Instance.AddItem(custom)) throw new Exception("Could not register " + prefab);
            _items.Add(custom);
        }

        /// <summary>
        /// Turns an existing item into food with an 1800 s burn time, regen 3 and no eitr. Throws
        /// unless the prefab appears exactly once in _items.
        /// </summary>
        private void Food(string prefab, float health, float stamina)
        {
            var shared = _items.Single(i => i.ItemPrefab.name == prefab).ItemDrop.m_itemData.m_shared;
            shared.m_food = health; shared.m_foodStamina = stamina; shared.m_foodEitr = 0f;
            shared.m_foodBurnTime = 1800f; shared.m_foodRegen = 3f;
        }

        /// <summary>
        /// Parses the cost string with a validator that requires each ingredient prefab to exist,
        /// then builds a single-output recipe at the given station and minimum level. A parse
        /// failure throws the parser's message; a registration failure throws with the recipe name.
        /// </summary>
        private void Recipe(string prefab, string station, int level, string costs)
        {
            if (!IngredientParser.TryParse(costs, n => PrefabManager.Instance.GetPrefab(n) != null, out Ingredient[] parsed, out string error))
                throw new Exception(error);
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + prefab;
            recipe.m_item = _items.Single(i => i.ItemPrefab.name == prefab).ItemDrop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_minStationLevel = level;
            // The station prefab must exist and carry a CraftingStation.
            recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(station).GetComponent<CraftingStation>();
            recipe.m_resources = parsed.Select(c => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(c.Item).GetComponent<ItemDrop>(),
                m_amount = c.Amount
            }).ToArray();
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
                throw new Exception("Could not register " + recipe.name);
            _recipes.Add(recipe);
        }

        /// <summary>
        /// Builds a creature by cloning the vanilla Serpent and hiding its renderers, LOD groups
        /// and child colliders, keeping the root collider and the AI. Generic stats come from
        /// MarineRules, kind-specific overrides follow, and Moby's block runs last, so its health,
        /// collider and mass replace the earlier values.
        /// </summary>
        private void Creature(MarineKind kind)
        {
            var prefab = PrefabManager.Instance.CreateClonedPrefab(Prefab(kind), "Serpent");
            prefab.transform.localScale = Vector3.one;
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (var lod in prefab.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (var child in prefab.GetComponentsInChildren<Collider>(true))
                if (child.gameObject != prefab) child.enabled = false;

            var character = prefab.GetComponent<Character>();
            character.m_name = Name(kind); character.m_health = MarineRules.Health(kind);
            character.m_group = "BetterAnglingOcean";
            character.m_boss = kind == MarineKind.Moby;
            // Moby is the only boss kind, and killing it sets the global key defeated_ba_moby.
            character.m_bossOrder = kind == MarineKind.Moby ? 99 : 0;
            character.m_bossEvent = "";
            character.m_defeatSetGlobalKey = kind == MarineKind.Moby ? "defeated_ba_moby" : "";
            character.m_dontHideBossHud = kind == MarineKind.Moby;
            // Whales join the AnimalsVeg faction; squid and Moby are sea monsters.
            character.m_faction = kind == MarineKind.Whale ? Character.Faction.AnimalsVeg : Character.Faction.SeaMonsters;
            if (kind == MarineKind.Whale) character.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
            character.m_swimDepth = kind == MarineKind.Squid ? 3f : 1.5f;
            character.m_swimSpeed = 3f; character.m_swimTurnSpeed = 30f;
            character.m_deathEffects = new EffectList();
            var collider = prefab.GetComponent<CapsuleCollider>();
            // Direction 2 lays the capsule along the local Z axis, the body's length.
            collider.direction = 2;
            collider.radius = kind == MarineKind.Moby ? 3f : kind == MarineKind.Squid ? 1.1f : 2.1f;
            collider.height = MarineRules.Length(kind); collider.center = Vector3.zero;
            // Hand-fitted capsules replace the generic radius and height for squid and whale; the
            // squid capsule is shifted 4 m backwards.
            if (kind == MarineKind.Squid) { collider.radius = 3.075f; collider.height = 14.1f; collider.center = new Vector3(0f, 0f, -4f); }
            if (kind == MarineKind.Whale) { collider.radius = 2.65f; collider.height = 19.8f; collider.center = new Vector3(0f, 0f, 0.3f); }
            prefab.GetComponent<Rigidbody>().mass = kind == MarineKind.Moby ? 2200 : kind == MarineKind.Squid ? 250 : 1500;
            // Stops the AI from attacking player-built objects.
            prefab.GetComponent<MonsterAI>().m_attackPlayerObjects = false;
            var view = prefab.GetComponent<ZNetView>(); view.m_persistent = true; view.m_distant = true;
            var drop = prefab.GetComponent<CharacterDrop>();
            drop.m_drops = new List<CharacterDrop.Drop>();
            // Drops appear 3.5 m above the body.
            drop.m_spawnOffset = Vector3.up * 3.5f;
            // A squid drops its beak at a 40 percent chance; a whale drops the scrimshaw clue at
            // 0.5 percent.
            if (kind == MarineKind.Squid) { Drop(drop, "BA_SquidMeat", 3, 5); Drop(drop, Ink, 1, 3); Drop(drop, Beak, 1, 1, 0.4f); }
            else if (kind == MarineKind.Whale) { Drop(drop, "BA_WhaleMeat", 6, 10); Drop(drop, Tooth, 2, 4); Drop(drop, Clue, 1, 1, 0.005f); Drop(drop, Blubber, 4, 8); Drop(drop, "BA_WhaleHide", 2, 4); }
            prefab.AddComponent<MarineCreature>().Species = (int)kind;
            prefab.AddComponent<MarineVisual>().Species = (int)kind;
            if (kind == MarineKind.Moby)
            {
                prefab.AddComponent<WhiteWhaleBoss>();
                character.m_health = 30000f;
                character.m_damageModifiers.m_poison = HitData.DamageModifier.Immune;
                collider.radius = 5.875f; collider.height = 50f;
                // Works out to 5000 × 1.25³ = 9765.625.
                prefab.GetComponent<Rigidbody>().mass = 5000f * Mathf.Pow(1.25f, 3f);
                // Moby has no CharacterDrop loot.
                drop.m_drops.Clear();
                WhaleAudio.PreparePrefab(prefab);
            }
            if (kind == MarineKind.Squid) prefab.AddComponent<SquidHitboxes>();
            if (kind == MarineKind.Squid) SquidAudio.PreparePrefab(prefab);
            if (kind == MarineKind.Whale) WhaleAudio.PreparePrefab(prefab);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        /// <summary>
        /// Star level does not scale drop amounts: m_levelMultiplier is off and m_dontScale is on.
        /// </summary>
        private static void Drop(CharacterDrop drop, string prefab, int min, int max, float chance = 1f)
        {
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = PrefabManager.Instance.GetPrefab(prefab),
                m_amountMin = min, m_amountMax = max, m_chance = chance, m_levelMultiplier = false, m_dontScale = true });
        }

        /// <summary>
        /// The full habitat test. Depth is the live water surface at the position, waves included,
        /// minus terrain height; MarineRules then decides per kind, together with whether the biome
        /// is Ocean. Returns false before the world generator exists.
        /// </summary>
        internal static bool ValidHabitat(MarineKind kind, Vector3 position)
        {
            var world = WorldGenerator.instance;
            if (world == null) return false;
            WaterVolume volume = null;
            float depth = Floating.GetWaterLevel(position, ref volume) - world.GetHeight(position);
            return MarineRules.Habitat(kind, world.GetBiome(position) == Heightmap.Biome.Ocean, depth);
        }

        /// <summary>
        /// Runs every frame on every peer. RPC binding and retrying a pending call happen
        /// everywhere; the rest is a server-only wildlife check at most once per 90 s.
        /// </summary>
        internal void Update()
        {
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            BindRpc();
            RetryPending();
            if (!ZNet.instance.IsServer() || !WildlifeEnabled.Value || Time.time < _nextSpawn || ZDOMan.instance == null) return;
            // The timer moves forward before any later return, so a check that finds nothing still
            // waits 90 s.
            _nextSpawn = Time.time + 90f;
            // At most four squid and whales may exist world-wide; Moby is not counted.
            int count = ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == Squid.GetStableHashCode() || z.GetPrefab() == Whale.GetStableHashCode());
            if (count >= 4) return;
            // Picks one ship at random by sorting on random keys.
            var ship = MarineCreature.Ships().OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
            if (ship == null) return;
            // A successful shared encounter uses up this check.
            if (TrySharedEncounter(ship.transform.position, UnityEngine.Random.value)) return;
            // Squid are chosen 45 percent of the time, whales otherwise.
            MarineKind kind = UnityEngine.Random.value < 0.45f ? MarineKind.Squid : MarineKind.Whale;
            // Skips the point search when two squid are already within 250 m of the ship;
            // TrySpawnSquid repeats the check at the chosen point.
            if (kind == MarineKind.Squid && ZDOMan.instance.m_objectsByID.Values.Count(z => z.GetPrefab() == Squid.GetStableHashCode() && Vector3.Distance(z.GetPosition(), ship.transform.position) < 250f) >= 2) return;
            // Tries up to five random points on a circle 80 m from the ship. The first valid one
            // gets exactly one spawn roll, whether or not that roll succeeds.
            for (int i = 0; i < 5; i++)
            {
                var flat = UnityEngine.Random.insideUnitCircle.normalized*80f;
                var point = ship.transform.position + new Vector3(flat.x,0,flat.y);
                if (ValidHabitat(kind,point))
                {
                    if (kind == MarineKind.Squid) TrySpawnSquid(point, EnvMan.IsNight(), UnityEngine.Random.value, UnityEngine.Random.value);
                    else TrySpawnWhale(point, EnvMan.IsNight(), UnityEngine.Random.value, UnityEngine.Random.value);
                    break;
                }
            }
        }

        /// <summary>
        /// Handlers are registered once per ZRoutedRpc instance; a new instance gets them
        /// registered again.
        /// </summary>
        private void BindRpc()
        {
            if (_rpc == ZRoutedRpc.instance) return;
            _rpc = ZRoutedRpc.instance;
            _rpc.Register<ZDOID, ZDOID, string>(RequestRpc, OnCall);
            _rpc.Register<string, bool, string>(ResponseRpc, OnReply);
            _rpc.Register<Vector3, string>(WarnRpc, OnWarning);
            _rpc.Register<ZPackage>(KillRpc, OnKill);
        }

        /// <summary>
        /// The client side of the call ritual; an existing Moby realm takes over. Otherwise the
        /// local living player must hold the call item aboard a boat in Moby habitat, with no call
        /// already pending. The item is encoded before one is removed, then stored with a fresh
        /// request id in custom data and sent at once. Returns true once the item has been taken.
        /// </summary>
        internal bool RequestCall(Player player, ItemDrop.ItemData item)
        {
            if (MobyRealm.Instance != null) return MobyRealm.Instance.Summon(player, item);
            if (player == null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() ||
                item?.m_dropPrefab?.name != Call || !player.GetInventory().ContainsItem(item)) return false;
            var ship = BoatFishHold.Aboard(player);
            if (ship == null || !ValidHabitat(MarineKind.Moby, ship.transform.position))
            {
                LobsterFishing.Say(player, "Call the White Whale from aboard a boat in Ocean water at least 40m deep.");
                return false;
            }
            if (player.m_customData.ContainsKey(PendingKey))
            {
                LobsterFishing.Say(player, "A whale call is awaiting a server response or item refund.");
                return false;
            }
            BindRpc();
            string encoded = EquipmentRecord.Encode(item);
            // The N format gives 32 hex digits, the length OnCall requires.
            string request = Guid.NewGuid().ToString("N");
            if (!player.GetInventory().RemoveItem(item, 1)) return false;
            player.m_customData[PendingKey] = encoded;
            player.m_customData[PendingId] = request;
            // Zeroing the timer makes RetryPending send now instead of up to 5 s later.
            _nextRetry = 0f;
            RetryPending();
            return true;
        }

        /// <summary>
        /// Resends the pending request every 5 s until OnReply settles it; a pending refund is
        /// retried instead of a send. Sending needs the player aboard a boat, and the boat's ZDO id
        /// goes with the player's ZDO id and the request id. A resend spawns nothing new, because
        /// the server answers an already accepted id with acceptance.
        /// </summary>
        private void RetryPending()
        {
            var player = Player.m_localPlayer;
            if (player == null || !player.m_customData.ContainsKey(PendingKey) || Time.time < _nextRetry) return;
            _nextRetry = Time.time + 5f;
            if (player.m_customData.ContainsKey(RefundKey)) { Refund(player); return; }
            var hold = BoatFishHold.Aboard(player);
            if (hold == null) return;
            _rpc.InvokeRoutedRPC(RequestRpc, player.GetZDOID(), hold.View.GetZDO().m_uid, player.m_customData[PendingId]);
        }

        /// <summary>
        /// Returns the world ledger ZDO and takes ownership so this peer may write to it. If none
        /// exists yet, it instantiates the ledger prefab.
        /// </summary>
        private ZDO LedgerData()
        {
            var zdo = ZDOMan.instance.m_objectsByID.Values.FirstOrDefault(z => z.GetPrefab() == Ledger.GetStableHashCode());
            if (zdo != null) { if (!zdo.IsOwner()) zdo.SetOwner(ZDOMan.GetSessionID()); return zdo; }
            return UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Ledger), Vector3.zero, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
        }

        /// <summary>
        /// The server handler. It rejects malformed ids and any sender that does not own the named
        /// player ZDO, and acknowledges an id already in the ledger as accepted without spawning
        /// again. Otherwise it checks ledger capacity, the loaded ship, a player distance of at
        /// most 20 m, habitat, a single active Moby, the world cooldown and deep water 65 m ahead.
        /// Only then does it spawn Moby and record the id and the next cooldown. Every rejection
        /// tells the client to refund.
        /// </summary>
        private void OnCall(long sender, ZDOID playerId, ZDOID shipId, string request)
        {
            if (!ZNet.instance.IsServer() || request == null || request.Length != 32) return;
            var playerZDO = ZDOMan.instance.GetZDO(playerId);
            var shipZDO = ZDOMan.instance.GetZDO(shipId);
            if (playerZDO == null || playerZDO.GetOwner() != sender || shipZDO == null) return;
            var ledger = LedgerData();
            string answered = ledger.GetString("BA_calls_accepted", "");
            if (answered.Split(',').Contains(request)) { Reply(sender, request, true, "The White Whale has answered this call."); return; }
            // The ledger holds at most 8192 accepted ids; past that, new calls are refused and
            // refunded.
            if (answered.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries).Length >= 8192)
            { Reply(sender, request, false, "This world's hunt ledger is full. Your call is returned."); return; }
            // The ship must be loaded on the server; a ZDO alone is not enough.
            var shipObject = ZNetScene.instance.FindInstance(shipId);
            var ship = shipObject != null ? shipObject.GetComponent<Ship>() : null;
            if (ship == null || Vector3.Distance(playerZDO.GetPosition(), ship.transform.position) > 20f || !ValidHabitat(MarineKind.Moby, ship.transform.position))
            { Reply(sender, request, false, "The boat must remain in deep Ocean water while the call is answered."); return; }
            if (ZDOMan.instance.m_objectsByID.Values.Any(z => z.GetPrefab() == Moby.GetStableHashCode()))
            { Reply(sender, request, false, "A White Whale hunt is already active. Your call is returned."); return; }
            long next = ledger.GetLong("BA_nextWhaleCall", 0L);
            var now = ZNet.instance.GetTime();
            if (next > now.Ticks)
            { Reply(sender, request, false, "The White Whale will not answer again yet. The world cooldown is 30 minutes; your call is returned."); return; }
            var point = ship.transform.position + ship.transform.forward * 65f;
            if (!ValidHabitat(MarineKind.Moby, point))
            { Reply(sender, request, false, "There is not enough deep water ahead of the boat. Your call is returned."); return; }
            // Places Moby 1.5 m below the water surface ahead of the bow.
            WaterVolume volume = null; point.y = Floating.GetWaterLevel(point, ref volume) - 1.5f;
            var whale = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Moby), point, Quaternion.identity).GetComponent<MarineCreature>();
            // If the spawned object has no ZDO data, the call is refunded.
            if (whale?.Data == null) { Reply(sender, request, false, "The hunt could not begin. Your call is returned."); return; }
            whale.InitializeEncounter(shipId, ship.transform.position);
            var list = answered.Split(new[]{','}, StringSplitOptions.RemoveEmptyEntries).ToList();
            list.Add(request);
            // Because the id is recorded here, a resend of this same request is answered as
            // already accepted.
            ledger.Set("BA_calls_accepted", string.Join(",", list));
            // The cooldown end is stored in ticks, the unit compared above.
            ledger.Set("BA_nextWhaleCall", ZNet.instance.GetTime().AddSeconds(MarineRules.CooldownSeconds).Ticks);
            Reply(sender, request, true, "Moby Dick has answered. Keep sea room; heed the charge warnings.");
        }

        /// <summary>
        /// Routed only to the requesting peer.
        /// </summary>
        private void Reply(long sender, string request, bool accepted, string text)
        {
            _rpc.InvokeRoutedRPC(sender, ResponseRpc, request, accepted, text);
        }

        /// <summary>
        /// The client handler. It uses only replies from the server peer that match the pending
        /// request id. Acceptance clears the pending keys. Rejection marks a refund and tries it at
        /// once, leaving RetryPending to repeat it if the inventory is full. The server's text is
        /// shown either way.
        /// </summary>
        private void OnReply(long sender, string request, bool accepted, string text)
        {
            if (_rpc == null || sender != _rpc.GetServerPeerID()) return;
            var player = Player.m_localPlayer;
            if (player == null || !player.m_customData.TryGetValue(PendingId, out string pending) || pending != request) return;
            if (accepted) ClearPending(player); else { player.m_customData[RefundKey] = "1"; Refund(player); }
            LobsterFishing.Say(player, text);
        }

        private static void ClearPending(Player player)
        {
            player.m_customData.Remove(PendingKey); player.m_customData.Remove(PendingId); player.m_customData.Remove(RefundKey);
        }

        /// <summary>
        /// Decodes the stored item, accepting only the call prefab, and plans a one-item insert.
        /// With no room it asks for a slot and keeps the pending keys, so the refund is retried; a
        /// failed decode also leaves them in place. The pending keys are cleared before the item is
        /// inserted.
        /// </summary>
        private static void Refund(Player player)
        {
            if (!EquipmentRecord.TryDecode(player.m_customData[PendingKey], i => i.m_dropPrefab.name == Call, out var item, out _)) return;
            var plan = TackleStorage.PlanInsert(player.GetInventory(), item, 1, false);
            if (plan == null) { LobsterFishing.Say(player, "Make one inventory slot for your refunded whale call."); return; }
            ClearPending(player);
            plan.Apply(player.GetInventory());
            player.GetInventory().Changed(false, false);
        }

        /// <summary>
        /// Broadcasts to every peer (target 0); each peer shows the text if its local player is
        /// within 250 m.
        /// </summary>
        internal void WarnNearby(Vector3 position, string text)
        {
            if (ZRoutedRpc.instance == null) return;
            BindRpc();
            _rpc.InvokeRoutedRPC(0L, WarnRpc, position, text);
        }

        private void OnWarning(long sender, Vector3 position, string text)
        {
            var player = Player.m_localPlayer;
            if (player != null && Vector3.Distance(player.transform.position, position) < 250f) LobsterFishing.Say(player, text);
        }

        /// <summary>
        /// Broadcasts a kill to every peer. The attackers string is a comma-separated list of
        /// player ids, and the write order must match the reads in OnKill.
        /// </summary>
        internal void NotifyKill(MarineKind kind, Vector3 position, ZDOID id, string attackers)
        {
            if (ZRoutedRpc.instance == null) return;
            BindRpc();
            var package = new ZPackage();
            package.Write((int)kind); package.Write(position); package.Write(id); package.Write(attackers);
            _rpc.InvokeRoutedRPC(0L, KillRpc, package);
        }

        /// <summary>
        /// Credits the kill to the local player only if the kind is a defined MarineKind, the
        /// player is within 200 m and their player id is in the attackers list. The journal call
        /// passes 5 for Moby, 3 for a whale and 2 for a squid and is keyed by hunt plus the ZDO id.
        /// The Fishing skill rises by 15 or 2 only when Record returns true.
        /// </summary>
        private void OnKill(long sender, ZPackage package)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            var kind = (MarineKind)package.ReadInt();
            var position = package.ReadVector3();
            var id = package.ReadZDOID();
            string attackers = package.ReadString();
            if (!Enum.IsDefined(typeof(MarineKind), kind) || Vector3.Distance(player.transform.position, position) > 200f ||
                !attackers.Split(',').Contains(player.GetPlayerID().ToString())) return;
            if (CatchJournal.Record(player, Prefab(kind), Name(kind), kind == MarineKind.Moby ? 5 : kind == MarineKind.Whale ? 3 : 2, 0f, 1, "Hunt", "hunt:" + id, position))
                player.RaiseSkill(Skills.SkillType.Fishing, kind == MarineKind.Moby ? 15 : 2);
        }

        /// <summary>
        /// A self-check that expects 26 items and 17 recipes. Register adds 11 items and 3 recipes,
        /// RegisterCrafting adds 6 and 6, and RegisterBuoys adds one hide plus one item and one
        /// recipe per buoy, so the totals match with eight catalog buoys. Each item must be the one
        /// ObjectDB holds and each recipe must be in ObjectDB. Each creature prefab must be active,
        /// with a matching MarineCreature kind, a MarineVisual and drops that all resolve.
        /// </summary>
        internal bool ValidateRegistered()
        {
            bool registered = _items.Count == 26 && _recipes.Count == 17 && _items.All(i => ObjectDB.instance.GetItemPrefab(i.ItemPrefab.name) == i.ItemPrefab) &&
                              _recipes.All(r => ObjectDB.instance.m_recipes.Contains(r));
            foreach (MarineKind kind in Enum.GetValues(typeof(MarineKind)))
            {
                var prefab = PrefabManager.Instance.GetPrefab(Prefab(kind));
                registered &= prefab != null && prefab.activeSelf && prefab.GetComponent<MarineCreature>()?.Kind == kind &&
                              prefab.GetComponent<MarineVisual>() != null &&
                              prefab.GetComponent<CharacterDrop>().m_drops.All(d => d.m_prefab != null);
            }
            _log.LogInfo("Marine encounter registration: " + registered);
            return registered;
        }

        /// <summary>
        /// Releases the audio clips and stops registration, then removes this instance's Harmony
        /// patches and deletes the four RPC handlers by hash, so a later instance can bind new
        /// ones.
        /// </summary>
        public void Dispose()
        {
            SquidAudio.DisposeClips(); WhaleAudio.DisposeClips(); EncounterBells.DisposeClip();
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            _harmony.UnpatchSelf();
            if (_rpc != null) foreach (string name in new[] { RequestRpc, ResponseRpc, WarnRpc, KillRpc }) _rpc.m_functions.Remove(name.GetStableHashCode());
            if (Instance == this) Instance = null;
        }
    }
}
