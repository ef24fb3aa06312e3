/*
 * Registers the deep-ocean lobster pot, the lobster catch, the cauldron dishes and an invisible
 * persistent buoy prefab once the vanilla prefabs exist, and handles lowering a baited pot from a
 * boat. Deploy checks the boat, the buoy registry, buoy wear, the water and the bait before it
 * changes anything. It then spawns a buoy object that stores an encoded copy of the pot and a
 * ready time, and only after that removes the pot, the swapped buoy and one fish. Pots that hold
 * salvaged lobsters hand those back instead of deploying.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace BetterAngling
{
    /// <summary>
    /// One instance is expected per plugin, reachable through the static Instance that the
    /// constructor sets and Dispose clears.
    /// </summary>
    internal sealed class LobsterFishing : IDisposable
    {
        internal const string Pot = "BA_DeepOceanPot", Catch = "BA_Lobster", Dish = "BA_LobsterBroth", Buoy = "BetterAngling_LobsterPotBuoy";
        internal static LobsterFishing Instance;
        /// <summary>
        /// The value is read at each deployment, so changing it affects only pots lowered
        /// afterwards.
        /// </summary>
        internal readonly ConfigEntry<float> SoakDays;
        private readonly Harmony _harmony;
        private readonly ManualLogSource _log;
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<Recipe> _recipes = new List<Recipe>();
        internal LobsterFishing(ConfigFile config, ManualLogSource log)
        {
            Instance = this;
            _log = log;
            SoakDays = config.Bind("Lobster pots", "SoakDays", 1f,
                new ConfigDescription("Full in-game days before a baited deep-ocean pot is ready. Uses this world's day length and applies when deployed. Existing pots keep their saved ready time; the former SoakSeconds setting is no longer used.", new AcceptableValueRange<float>(.1f, 5f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Registration waits for the vanilla prefab event, because templates, stations and
            // ingredients are looked up by name.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            // Only PotUsePatch is applied under this Harmony id, so UnpatchSelf in Dispose removes
            // just that patch.
            _harmony = Harmony.CreateAndPatchAll(typeof(PotUsePatch), "lorlatia.valheim.betterangling.pots");
        }
        internal static bool UnpackSalvagedCatch(Player player, ItemDrop.ItemData pot)
        {
            if (!pot.m_customData.TryGetValue("BA_pot_savedCatch", out string saved)) return false;
            // The saved count and level must both parse and lie in 1–3; any other value keeps the
            // pot's data untouched so nothing is lost.
            if (!int.TryParse(saved, out int count) || count < 1 || count > 3 || !pot.m_customData.TryGetValue("BA_pot_savedLevel", out string savedLevel) || !int.TryParse(savedLevel, out int level) || level < 1 || level > 3)
            { Say(player, "Saved pot contents are unreadable; the original pot is preserved."); return false; }
            ItemDrop.ItemData lobsters = EquipmentRecord.Create(Catch);
            lobsters.m_quality = level; lobsters.m_stack = count; lobsters.m_pickedUp = true;
            // Space is planned before any data is removed, so a full inventory leaves the saved
            // catch on the pot for a later attempt.
            var plan = TackleStorage.PlanInsert(player.GetInventory(), lobsters, count, false);
            if (plan == null) { Say(player, "Make room for the saved lobsters, then use this pot again."); return false; }
            // The saved keys are cleared only once the insert plan exists, and the plan is applied
            // right afterwards.
            pot.m_customData.Remove("BA_pot_savedCatch");
            pot.m_customData.Remove("BA_pot_savedLevel");
            plan.Apply(player.GetInventory());
            player.GetInventory().Changed(false, false);
            Say(player, "Recovered " + count + " saved lobster(s). Refit the worn buoy before deploying the pot again.");
            return true;
        }
        private void Register()
        {
            // Skips a second run when the vanilla prefab event fires again, which would otherwise
            // add duplicate items.
            if (_items.Count != 0) return;
            Add(Pot, "Deep-ocean lobster pot", "Carry aboard a boat, face clear water and use to lower the pot in front of you in Ocean water 15-80m deep. Uses one raw fish as bait. Return to the buoy and hold Use to haul; Alternate Use recovers early without a catch.", "Iron", ItemDrop.ItemData.ItemType.Material, 1, 1, 8f);
            Add(Catch, "Deep-ocean lobster", "A lobster raised from a baited deep-water pot. Combine with regional crops at the cauldron for increasingly nourishing meals.", "Chitin", ItemDrop.ItemData.ItemType.Fish, 20, 3, 2f);
            Recipe(Pot, "forge", 3, "Iron:8,ElderBark:10,LeatherScraps:8,DeerHide:2");
            foreach (FoodDefinition food in LobsterFoodCatalog.All)
            {
                Add(food.Prefab, food.Name, food.Description, food.Template, ItemDrop.ItemData.ItemType.Consumable, 20, 1, 1f);
                // Last() is the item that Add just appended, so the food stats land on this dish.
                ItemDrop.ItemData.SharedData s = _items.Last().ItemDrop.m_itemData.m_shared;
                s.m_food = food.Health; s.m_foodStamina = food.Stamina; s.m_foodEitr = food.Eitr; s.m_foodBurnTime = food.Duration; s.m_foodRegen = food.Regen;
                Recipe(food.Prefab, "piece_cauldron", food.Tier, food.Costs);
            }
            // The buoy is an empty networked prefab with its renderer hidden, so only the trigger
            // box gives it a presence in the world.
            GameObject buoy = PrefabManager.Instance.CreateEmptyPrefab(Buoy, true);
            buoy.layer = LayerMask.NameToLayer("piece");
            buoy.GetComponent<Renderer>().enabled = false;
            BoxCollider zone = buoy.GetComponent<BoxCollider>();
            // The trigger is 1.1 × 1.5 × 1.1 m and raised 0.25 m, so most of its height sits above
            // the waterline where it is placed.
            zone.size = new Vector3(1.1f, 1.5f, 1.1f);
            zone.center = Vector3.up * .25f;
            zone.isTrigger = true;
            // Persistent and distant flags keep the buoy saved with the world and synced while
            // players are far from it.
            buoy.GetComponent<ZNetView>().m_persistent = true;
            buoy.GetComponent<ZNetView>().m_distant = true;
            buoy.AddComponent<LobsterPot>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(buoy, false));
            // Registration counts as done only if the manager returns this exact object for the
            // name.
            if (PrefabManager.Instance.GetPrefab(Buoy) != buoy) throw new InvalidOperationException("Could not register lobster buoy.");
            _log.LogInfo("Registered deep-ocean lobster pot, persistent buoy, lobster and " + LobsterFoodCatalog.All.Length + " progression dishes.");
        }
        private void Add(string prefab, string name, string description, string template, ItemDrop.ItemData.ItemType type, int stack, int quality, float weight)
        {
            CustomItem item = new CustomItem(prefab, template);
            var s = item.ItemDrop.m_itemData.m_shared;
            // Values inherited from the template item are cleared, such as its value, durability,
            // ammo type and status effects, so only the stats set here apply.
            s.m_name = name; s.m_description = description; s.m_itemType = type; s.m_maxStackSize = stack; s.m_maxQuality = quality; s.m_weight = weight; s.m_value = 0; s.m_ammoType = ""; s.m_useDurability = false; s.m_consumeStatusEffect = null; s.m_equipStatusEffect = null;
            if (!ItemManager.Instance.AddItem(item)) throw new InvalidOperationException("Could not register " + prefab);
            if (prefab == Pot || prefab == Catch) LobsterItemArt.Apply(item.ItemPrefab);
            if (LobsterFoodCatalog.Find(prefab) != null) FoodItemArt.Apply(item.ItemPrefab);
            _items.Add(item);
        }
        private void Recipe(string prefab, string station, int level, string costs)
        {
            // The cost string is split into item and amount pairs, for example
            // "Iron:8,ElderBark:10" gives 8 Iron and 10 ElderBark, and each name must resolve to a
            // prefab or registration throws with the parser's error.
            if (!IngredientParser.TryParse(costs, s => PrefabManager.Instance.GetPrefab(s) != null, out Ingredient[] ingredients, out string error)) throw new InvalidOperationException(error);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            // Single requires exactly one registered item with this prefab name, so Recipe must
            // run after Add for the same prefab.
            recipe.name = "Recipe_" + prefab; recipe.m_item = _items.Single(i => i.ItemPrefab.name == prefab).ItemDrop; recipe.m_enabled = true; recipe.m_amount = 1; recipe.m_minStationLevel = level;
            recipe.m_craftingStation = PrefabManager.Cache.GetPrefab<GameObject>(station).GetComponent<CraftingStation>();
            recipe.m_resources = ingredients.Select(c => new Piece.Requirement { m_resItem = PrefabManager.Instance.GetPrefab(c.Item).GetComponent<ItemDrop>(), m_amount = c.Amount }).ToArray();
            if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false))) throw new InvalidOperationException("Could not register " + recipe.name); _recipes.Add(recipe);
        }
        internal static bool IsPot(ItemDrop.ItemData item) => item?.m_dropPrefab != null && item.m_dropPrefab.name == Pot;
        internal static Vector3 DeploymentPoint(Player player, Ship ship)
        {
            Vector3 direction = GameCamera.instance != null ? GameCamera.instance.transform.forward : player.transform.forward;
            // The camera's forward is flattened to the horizontal; if that leaves almost nothing,
            // as when looking straight up or down, the player's facing is used instead.
            direction.y = 0; if (direction.sqrMagnitude < .01f) direction = player.transform.forward; direction.y = 0; direction.Normalize();
            Vector3 result = player.transform.position + direction * 3f;
            // If the spot 3 m ahead is within 1.5 m of the hull horizontally, the point moves to
            // the hull edge nearest a spot 40 m ahead and then 2 m beyond it, so the pot is
            // lowered clear of the boat.
            Vector3 hull = MarineCreature.ClosestHull(ship, result);
            if (Vector3.Distance(new Vector3(hull.x, 0, hull.z), new Vector3(result.x, 0, result.z)) < 1.5f)
                result = MarineCreature.ClosestHull(ship, player.transform.position + direction * 40f) + direction * 2f;
            return result;
        }
        /// <summary>
        /// A NaN depth fails; both ends are inclusive, so 15 m and 80 m pass while 14.9 m does not.
        /// </summary>
        internal static bool ValidWater(Heightmap.Biome biome, float depth) => biome == Heightmap.Biome.Ocean && !float.IsNaN(depth) && depth >= 15f && depth <= 80f;
        internal bool Deploy(Player player, ItemDrop.ItemData item)
        {
            if (BoatFishing.Instance?.Enabled.Value != true || player == null || player != Player.m_localPlayer || player.IsDead() || player.IsTeleporting() || !IsPot(item) || !player.GetInventory().ContainsItem(item)) return false;
            // A pot holding salvaged lobsters is emptied instead of deployed; if that failed and
            // the data is still present, deployment stops here.
            if (UnpackSalvagedCatch(player, item)) return true;
            if (item.m_customData.ContainsKey("BA_pot_savedCatch")) return false;
            Ship ship = Ship.GetLocalShip();
            if (ship == null || !ship.IsPlayerInBoat(player)) { Say(player, "Lower the pot from aboard a boat."); return false; }
            if (!BuoyMarkers.CanTrack(player)) { Say(player, "Your buoy registry is full or unreadable. Recover a marked pot or restore its saved data before deploying another."); return false; }
            Vector3 point = DeploymentPoint(player, ship);
            ItemDrop.ItemData buoy = BuoySelection.Resolve(player);
            var fitted = BuoyCatalog.Find(BuoyCatalog.Type(item));
            // The fitted buoy wears out like a carried one; with 3 days and an 1800 s day it is
            // worn once its wear reaches 5400.
            bool worn = fitted.Days > 0 && BuoyCatalog.Wear(item) >= fitted.Days * ((EnvMan.instance?.m_dayLengthSec ?? 1200L));
            if (worn && buoy == null) { Say(player, "The fitted buoy is worn out. Carry a fresh hide buoy, then deploy the pot again."); return false; }
            WaterVolume water = null; float level = Floating.GetWaterLevel(point, ref water);
            WorldGenerator world = WorldGenerator.instance; if (world == null) return false;
            // Depth is the water surface height minus the terrain height at the deployment point.
            float depth = level - world.GetHeight(point); Heightmap.Biome biome = world.GetBiome(point);
            if (!ValidWater(biome, depth)) { Say(player, "Lobster pots need Ocean water 15-80m deep. Here: " + depth.ToString("F0") + "m, " + biome + "."); return false; }
            Inventory pack = player.GetInventory();
            // Bait is the first FishRaw stack in the inventory's item order.
            ItemDrop.ItemData bait = pack.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "FishRaw" && i.m_stack > 0);
            if (bait == null) { Say(player, "Carry one raw fish to bait the pot."); return false; }
            // A pot carrying a fitted buoy keeps it; turning it in for another buoy restocks the carried one.
            ItemDrop.ItemData carriedPot = item.Clone();
            ItemDrop.ItemData returnedBuoy = null;
            // The chosen buoy replaces the fitted one when the fitted buoy is worn or is of a
            // different type; a matching fresh buoy stays on the pot and the carried one is kept.
            bool replace = buoy != null && (worn || BuoyCatalog.Type(buoy) != fitted.Id);
            if (replace)
            {
                if (!worn)
                {
                    // An unworn fitted buoy comes back as its own item and keeps the pot's wear; a
                    // worn one is discarded.
                    returnedBuoy = EquipmentRecord.Create(fitted.Prefab);
                    returnedBuoy.m_customData["BA_buoy_wear"] = BuoyCatalog.Wear(item).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
                }
                // The pot copy takes on the new buoy's type and wear, and that copy is what gets
                // encoded into the placed buoy.
                carriedPot.m_customData["BA_buoy_type"] = BuoyCatalog.Type(buoy);
                carriedPot.m_customData["BA_buoy_wear"] = BuoyCatalog.Wear(buoy).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            string record = EquipmentRecord.Encode(carriedPot);
            // A copy of the inventory, without the pot and the swapped buoy, tests whether the
            // returned buoy fits before anything real changes.
            Inventory trial = TackleStorage.Copy(pack);
            trial.GetAllItems().RemoveAll(i => i.m_gridPos == item.m_gridPos || (replace && i.m_gridPos == buoy.m_gridPos));
            var returned = returnedBuoy == null ? null : TackleStorage.PlanInsert(trial, returnedBuoy, 1, false);
            if (returnedBuoy != null && returned == null) { Say(player, "Make room for the pot's previous buoy."); return false; }
            // The buoy floats 0.15 m above the water level measured at the point.
            point.y = level + .15f;
            GameObject placed = UnityEngine.Object.Instantiate(PrefabManager.Instance.GetPrefab(Buoy), point, Quaternion.identity);
            LobsterPot state = placed.GetComponent<LobsterPot>();
            // Without a LobsterPot with data that this client owns, the spawned object is removed
            // and nothing is taken from the player.
            if (state == null || state.Data == null || !state.View.IsOwner())
            {
                UnityEngine.Object.Destroy(placed); return false;
            }
            // The ready time is now plus SoakDays of in-game seconds, stored as ticks; 1 day with
            // a 1200 s day gives 1200 s.
            state.Initialize(record, depth, ZNet.instance.GetTime().AddSeconds((double)(SoakDays.Value * (EnvMan.instance?.m_dayLengthSec ?? 1200L))).Ticks);
            state.InitializeHide(carriedPot, false);
            BuoyMarkers.Track(player, state);
            // Items are removed only after the buoy exists, and the returned buoy is then placed
            // by a fresh plan against the real inventory.
            pack.GetAllItems().Remove(item);
            if (replace) pack.GetAllItems().Remove(buoy);
            if (returnedBuoy != null) TackleStorage.PlanInsert(pack, returnedBuoy, 1, false).Apply(pack);
            // One fish is used from the bait stack, and the stack is removed when it reaches zero.
            if (--bait.m_stack == 0) pack.GetAllItems().Remove(bait);
            pack.Changed(false, false);
            Say(player, "Baited lobster pot lowered. Return to this buoy after " + SoakDays.Value.ToString("0.#") + " in-game day(s); hold Use to haul.");
            return true;
        }
        internal bool ValidateRegistered()
        {
            GameObject buoy = PrefabManager.Instance.GetPrefab(Buoy);
            // Two plain items plus one per dish are expected, but only the pot and the dishes have
            // recipes, hence 1 plus the dish count.
            bool ok = _items.Count == 2 + LobsterFoodCatalog.All.Length && _recipes.Count == 1 + LobsterFoodCatalog.All.Length &&
                _items.All(i => ObjectDB.instance.GetItemPrefab(i.ItemPrefab.name) == i.ItemPrefab) && _recipes.All(r => ObjectDB.instance.m_recipes.Contains(r)) && buoy != null && buoy.activeSelf && buoy.GetComponent<LobsterPot>() != null && buoy.GetComponent<ZNetView>().m_persistent;
            _log.LogInfo("Lobster pot registration: " + (ok ? "valid." : "FAILED.")); return ok;
        }
        internal static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);
        /// <summary>
        /// Instance is cleared only when it still points at this object, so a newer instance is
        /// left in place.
        /// </summary>
        public void Dispose() { PrefabManager.OnVanillaPrefabsAvailable -= Register; _harmony.UnpatchSelf(); if (Instance == this) Instance = null; }
    }
}
