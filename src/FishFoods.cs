/*
 * Registers configurable fish dishes cooked at the cauldron, plus the feast platters from
 * FishFeasts, and keeps them in step with admin-only config settings. The constructor binds every
 * setting and subscribes Register to the vanilla-prefabs event and the feast tray hookup to the
 * pieces event. Register clones each dish's template food and builds a disabled recipe, then Apply
 * copies config values into item stats and recipe costs. A setting change only raises a dirty
 * flag; Update then reapplies every entry and refreshes the local player's known recipes.
 * ValidateRegistered checks the live objects against config, and Dispose removes the
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
namespace BetterAngling
{
    internal sealed class FishFoods : IDisposable
    {
        private readonly ManualLogSource _log;
        private readonly ConfigFile _config;
        private readonly ConfigEntry<bool> _enabled;
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// One removal action per bound setting, run by Dispose to detach Changed from that entry.
        /// </summary>
        private readonly List<Action> _unsubscribe = new List<Action>();
        private readonly FishFeasts _feasts = new FishFeasts();
        /// <summary>
        /// Set once Register finishes its loop; it blocks a second registration and keeps Update
        /// idle until the entries exist.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// Raised by Changed and cleared by Update, so a burst of setting changes costs a single
        /// reapply pass.
        /// </summary>
        private volatile bool _dirty;

        internal FishFoods(ConfigFile config, ManualLogSource log)
        {
            _config = config;
            _log = log;
            // Master switch: when false, every dish and feast recipe is disabled, while the items
            // themselves stay registered.
            _enabled = Bind("Food","Enabled",true,"Enable fish dish crafting. Existing dishes remain registered and edible when disabled.");
            var names = new Dictionary<string,string>();
            foreach (var d in FoodCatalog.All)
            {
                var section = "Food - " + d.Id;
                // The ranges bound the values: Amount 1 to 10 servings, Health 1 to 200, Stamina
                // and Eitr 0 to 200, Duration 60 to 7200 seconds (one minute to two hours), and
                // Regen 1 to 10.
                var entry = new Entry
                {
                    Definition = d,
                    Enabled = Bind(section,"Enabled",true,"Enable crafting this dish; existing items stay usable."),
                    Amount = Bind(section,"Amount",2,"Servings per fish recipe.",new AcceptableValueRange<int>(1,10)),
                    Costs = Bind(section,"Ingredients",d.Costs,"VanillaPrefab:Amount pairs. Invalid requirements disable the whole recipe."),
                    Health = Bind(section,"Health",d.Health,"Maximum health provided.",new AcceptableValueRange<int>(1,200)),
                    Stamina = Bind(section,"Stamina",d.Stamina,"Maximum stamina provided.",new AcceptableValueRange<int>(0,200)),
                    Eitr = Bind(section,"Eitr",d.Eitr,"Maximum eitr provided.",new AcceptableValueRange<int>(0,200)),
                    Duration = Bind(section,"Duration",d.Duration,"Food duration in seconds.",new AcceptableValueRange<int>(60,7200)),
                    Regen = Bind(section,"Regen",d.Regen,"Health restored per food regeneration tick.",new AcceptableValueRange<int>(1,10))
                };
                _entries.Add(entry);
                // These keys match the $item_ba_ names that Register assigns, so translations
                // exist before the items are created.
                names.Add("item_ba_" + d.Id.ToLowerInvariant(), d.Name);
                names.Add("item_ba_" + d.Id.ToLowerInvariant() + "_desc", d.Description);
            }
            LocalizationManager.Instance.GetLocalization().AddTranslation("English", names);
            // Register needs vanilla prefabs such as the cauldron and the template foods, so it
            // waits for this event; the feasts join the serving tray only once pieces are
            // registered.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            PieceManager.OnPiecesRegistered += _feasts.AddToServingTray;
        }

        private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // Every setting is admin-only, and each one is wired to Changed here, so any edit
            // marks the dishes dirty.
            var entry = _config.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            entry.SettingChanged += Changed;
            _unsubscribe.Add(() => entry.SettingChanged -= Changed);
            return entry;
        }
        private void Changed(object sender, EventArgs args) { _dirty = true; }
        private static ItemDrop FindItem(string name) { return PelagicFishing.Ingredient(name); }

        private void Register()
        {
            // Prevents a second run if the event fires again. The cauldron early return below
            // leaves this flag unset, so a later event tries again.
            if (_ready) return;
            var cauldron = PrefabManager.Cache.GetPrefab<GameObject>("piece_cauldron")?.GetComponent<CraftingStation>();
            // Without a station no dish can be registered, so nothing is created on this path,
            // feasts included.
            if (cauldron == null) { _log.LogError("Cauldron not found; fish dishes were not registered."); return; }
            foreach (var entry in _entries)
            {
                var definition = entry.Definition;
                // Failures are isolated per dish: the error is logged, that recipe stays disabled,
                // and the loop moves on to the next entry.
                try
                {
                    var template = FindItem(definition.Template);
                    if (template == null) throw new InvalidOperationException("Missing food template " + definition.Template);
                    entry.TemplateData = template.m_itemData.m_shared;
                    // The template's original stats are recorded so ValidateRegistered can confirm
                    // that no write reached the vanilla item.
                    entry.OriginalHealth = entry.TemplateData.m_food;
                    entry.OriginalStamina = entry.TemplateData.m_foodStamina;
                    entry.OriginalEitr = entry.TemplateData.m_foodEitr;
                    entry.Item = new CustomItem(definition.Prefab, definition.Template);
                    var data = entry.Item.ItemDrop.m_itemData.m_shared;
                    // The stat writes below must land on the clone only; shared SharedData would
                    // change the vanilla food as well.
                    if (ReferenceEquals(data, entry.TemplateData)) throw new InvalidOperationException("Food clone shares vanilla item data.");
                    data.m_name = "$item_ba_" + definition.Id.ToLowerInvariant();
                    data.m_description = data.m_name + "_desc";
                    data.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    // With the consume effect cleared and weight 1 and stack 20 fixed, only the
                    // food stats remain tied to the config.
                    data.m_consumeStatusEffect = null;
                    data.m_weight = 1;
                    data.m_maxStackSize = 20;
                    if (!ItemManager.Instance.AddItem(entry.Item)) throw new InvalidOperationException("Could not register " + definition.Prefab);
                    FoodItemArt.Apply(entry.Item.ItemPrefab);
                    var recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + definition.Prefab;
                    recipe.m_item = entry.Item.ItemDrop;
                    recipe.m_craftingStation = cauldron;
                    // Tier is used directly as the required cauldron level.
                    recipe.m_minStationLevel = definition.Tier;
                    // The recipe starts with no costs and disabled; Apply fills in the costs and
                    // enables it only when the ingredient string parses.
                    recipe.m_resources = Array.Empty<Piece.Requirement>();
                    recipe.m_enabled = false;
                    entry.Recipe = recipe;
                    // Apply runs before AddRecipe, so the recipe is registered with its configured
                    // amount and costs already in place.
                    Apply(entry);
                    if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false))) throw new InvalidOperationException("Could not register " + recipe.name);
                }
                catch (Exception ex)
                {
                    _log.LogError("Could not create " + definition.Name + ": " + ex);
                    if (entry.Recipe != null) entry.Recipe.m_enabled = false;
                }
            }
            // Feasts register after the dish loop and take the master switch as their starting
            // crafting state.
            _feasts.Register(_enabled.Value);
            _ready = true;
            // Counts entries that got both an item and a recipe object.
            _log.LogInfo("Registered " + _entries.FindAll(e => e.Item != null && e.Recipe != null).Count + " fish dishes.");
        }

        private void Apply(Entry entry)
        {
            // Skips entries whose registration failed before their recipe existed.
            if (entry.Item == null || entry.Recipe == null) return;
            var data = entry.Item.ItemDrop.m_itemData.m_shared;
            data.m_food = entry.Health.Value;
            data.m_foodStamina = entry.Stamina.Value;
            data.m_foodEitr = entry.Eitr.Value;
            data.m_foodBurnTime = entry.Duration.Value;
            data.m_foodRegen = entry.Regen.Value;
            // Disabled first, so any early return below leaves the recipe uncraftable.
            entry.Recipe.m_enabled = false;
            entry.Recipe.m_amount = entry.Amount.Value;
            Ingredient[] costs;
            string error;
            // The validator accepts a name only when FindItem resolves it; one bad pair rejects
            // the whole string, and the recipe keeps its previous resources.
            if (!IngredientParser.TryParse(entry.Costs.Value, name => FindItem(name) != null, out costs, out error))
            {
                _log.LogWarning(entry.Definition.Name + " recipe disabled: " + error);
                return;
            }
            var requirements = new List<Piece.Requirement>();
            foreach (var cost in costs)
                requirements.Add(new Piece.Requirement { m_resItem = FindItem(cost.Item), m_amount = cost.Amount, m_amountPerLevel = 0, m_recover = false });
            entry.Recipe.m_resources = requirements.ToArray();
            // The recipe is craftable only when both the master switch and this dish's own switch
            // are on.
            entry.Recipe.m_enabled = _enabled.Value && entry.Enabled.Value;
        }

        internal void Update()
        {
            if (!_ready || !_dirty) return;
            // Cleared before the reapply, so a change raised during the pass sets the flag again
            // and is handled on the next call.
            _dirty = false;
            foreach (var entry in _entries) Apply(entry);
            _feasts.SetCraftingEnabled(_enabled.Value);
            // Updates the local player's recipe list so it reflects recipes that were just enabled
            // or disabled.
            if (Player.m_localPlayer != null) Player.m_localPlayer.UpdateKnownRecipesList();
        }

        internal bool ValidateRegistered()
        {
            var valid = 0;
            foreach (var entry in _entries)
            {
                var recipe = entry.Recipe;
                var item = entry.Item?.ItemDrop;
                // To pass, the registered prefab must be this exact clone and the recipe must be
                // in ObjectDB, point at the clone, and have a station, the definition's tier, the
                // configured amount and at least one requirement.
                var recipeValid = recipe != null && item != null && ObjectDB.instance != null &&
                    ObjectDB.instance.GetItemPrefab(entry.Definition.Prefab) == entry.Item.ItemPrefab && ObjectDB.instance.m_recipes.Contains(recipe) &&
                    recipe.m_item == item && recipe.m_craftingStation != null && recipe.m_minStationLevel == entry.Definition.Tier &&
                    recipe.m_amount == entry.Amount.Value && recipe.m_resources.Length != 0;
                if (recipeValid)
                {
                    var data = item.m_itemData.m_shared;
                    // Stats must equal the current config and the item must be consumable with a
                    // first icon. Its name must localize to the definition name, and the vanilla
                    // template must still hold the stats recorded in Register.
                    recipeValid = data.m_food == entry.Health.Value && data.m_foodStamina == entry.Stamina.Value &&
                        data.m_foodEitr == entry.Eitr.Value && data.m_foodBurnTime == entry.Duration.Value &&
                        data.m_foodRegen == entry.Regen.Value && data.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                        data.m_icons.Length != 0 && data.m_icons[0] != null && Localization.instance.Localize(data.m_name) == entry.Definition.Name &&
                        entry.TemplateData.m_food == entry.OriginalHealth && entry.TemplateData.m_foodStamina == entry.OriginalStamina &&
                        entry.TemplateData.m_foodEitr == entry.OriginalEitr;
                    // Any requirement with a missing item or an amount of zero or less fails the
                    // entry.
                    foreach (var requirement in recipe.m_resources) recipeValid &= requirement.m_resItem != null && requirement.m_amount > 0;
                }
                if (recipeValid) valid++; else _log.LogError("Fish dish validation failed: " + entry.Definition.Prefab);
            }
            _log.LogInfo("Fish dish validation: " + valid + "/" + _entries.Count + " items, recipes, food stats, icons, and names valid.");
            // True only when every entry passed; with no entries, 0 equals 0 and it returns true.
            return valid == _entries.Count;
        }

        public void Dispose()
        {
            // Removes both event hooks and every SettingChanged handler that Bind added.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            PieceManager.OnPiecesRegistered -= _feasts.AddToServingTray;
            foreach (var unsubscribe in _unsubscribe) unsubscribe();
        }

        /// <summary>
        /// Per-dish state: the definition, its bound settings, the created clone and recipe, and
        /// the template's original stats for validation.
        /// </summary>
        private sealed class Entry
        {
            internal FoodDefinition Definition;
            internal ConfigEntry<bool> Enabled;
            internal ConfigEntry<int> Amount, Health, Stamina, Eitr, Duration, Regen;
            internal ConfigEntry<string> Costs;
            internal CustomItem Item;
            internal Recipe Recipe;
            internal ItemDrop.ItemData.SharedData TemplateData;
            internal float OriginalHealth, OriginalStamina, OriginalEitr;
        }
    }
}
